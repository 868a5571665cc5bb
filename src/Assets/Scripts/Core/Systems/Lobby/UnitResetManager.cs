using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Abilities;
using Forge.Core.Interaction;
using Forge.Core.Systems.Bench;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Guarda o estado pré-combate do exército do jogador e o devolve depois da batalha.
    ///
    /// FLUXO:
    /// - Setup → ConfirmStartBattle: CollectPlayerArmy() vira o PlayerData.Army do humano (LobbyManager.SyncHumanArmy).
    /// - BattleIntro: SaveResetData() grava posição/rotação/HP máximo de cada unidade (ainda nos slots).
    /// - Fim da Resolution: ResetAllPlayerUnits() revive/cura e devolve cada unidade ao seu slot,
    ///   para a próxima fase de Loja encontrar o tabuleiro como estava.
    /// - UnitEntity.DestroyByAbsorption → NotifyUnitAbsorbed(): a unidade absorvida sai dos dados.
    /// </summary>
    public class UnitResetManager : MonoBehaviour
    {
        public static UnitResetManager Instance { get; private set; }

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        // Estado pré-combate de cada unidade do jogador
        private readonly Dictionary<UnitEntity, UnitResetData> _resetData = new Dictionary<UnitEntity, UnitResetData>();

        #region Lifecycle

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion

        #region Army Snapshot

        /// <summary>
        /// Converte as unidades do jogador no tabuleiro em PlayerUnitData (exército do humano no lobby,
        /// snapshot online). O multiplicador de stats guardado exclui o bônus Shiny, que volta via IsShiny.
        /// </summary>
        public List<PlayerUnitData> CollectPlayerArmy()
        {
            var army = new List<PlayerUnitData>();

            foreach (UnitEntity unit in GetBoardPlayerUnits(includeInactive: false))
            {
                if (unit.Stats == null) continue;

                var data = new PlayerUnitData(unit.Stats, unit.transform.position)
                {
                    Element = unit.Element,
                    Stage = unit.CurrentStage,
                    SpeciesId = !string.IsNullOrEmpty(unit.SpeciesId) ? unit.SpeciesId : (unit.Stats.SpeciesId ?? ""),
                    AccumulatedPoints = unit.EvolutionData != null ? unit.EvolutionData.Points : unit.Stats.InitialElementalPoints,
                    AbsorptionCount = unit.TotalAbsorptions,
                    IsShiny = unit.IsShiny,
                    IsBoss = unit.IsBossRuntime,
                    EquippedCosmeticId = unit.EquippedCosmeticId ?? "",
                    CustomScaleMultiplier = unit.CustomScaleMultiplier,
                    CustomStatMultiplier = unit.IsShiny
                        ? unit.CustomStatMultiplier / UnitStatsSO.GlobalShinyMultiplier
                        : unit.CustomStatMultiplier
                };

                army.Add(data);
            }

            Log($"CollectPlayerArmy: {army.Count} unidade(s).");
            return army;
        }

        #endregion

        #region Save / Reset

        /// <summary>
        /// Grava o estado pré-combate (posição, rotação, HP máximo) de cada unidade viva do jogador.
        /// Chamado ao entrar na BattleIntro, antes da formação tirar as unidades dos slots.
        /// </summary>
        public void SaveResetData()
        {
            _resetData.Clear();

            foreach (UnitEntity unit in GetAllPlayerUnits())
            {
                if (unit.IsDead || !unit.gameObject.activeSelf) continue;

                _resetData[unit] = new UnitResetData
                {
                    Position = unit.transform.position,
                    Rotation = unit.transform.rotation,
                    MaxHealth = unit.MaxHealth
                };
            }

            Log($"SaveResetData: {_resetData.Count} unidade(s) registradas.");
        }

        /// <summary>
        /// Depois do combate: remove invocações, revive as unidades mortas, restaura HP/status
        /// e devolve cada unidade ao seu slot (ou à posição gravada em SaveResetData).
        /// </summary>
        public void ResetAllPlayerUnits()
        {
            var units = new HashSet<UnitEntity>();
            foreach (UnitEntity unit in GetAllPlayerUnits()) units.Add(unit);
            foreach (UnitEntity unit in _resetData.Keys)
            {
                if (unit != null && unit.Team == Team.Player) units.Add(unit);
            }

            int revived = 0;
            int restored = 0;
            int removedSummons = 0;

            foreach (UnitEntity unit in units)
            {
                if (unit == null || unit.WasAbsorbed) continue;

                // Invocações existem só durante a batalha
                if (unit.GetComponent<SummonedUnit>() != null)
                {
                    BattleManager.Instance?.UnregisterUnit(unit);
                    unit.gameObject.SetActive(false);
                    Destroy(unit.gameObject);
                    removedSummons++;
                    continue;
                }

                if (unit.IsDead || !unit.gameObject.activeSelf)
                {
                    unit.Revive();
                    revived++;
                }
                else
                {
                    unit.ResetStats();
                }

                RestorePosition(unit);
                BattleManager.Instance?.RegisterUnit(unit);
                restored++;
            }

            PruneDestroyed();

            Log($"ResetAllPlayerUnits: {restored} restaurada(s), {revived} revivida(s), {removedSummons} invocação(ões) removida(s).");
        }

        /// <summary>
        /// Unidade consumida numa absorção: deixa de fazer parte do exército a restaurar.
        /// </summary>
        public void NotifyUnitAbsorbed(UnitEntity unit)
        {
            if (unit == null) return;

            if (_resetData.Remove(unit))
            {
                Log($"NotifyUnitAbsorbed: {unit.name} removida dos dados de reset.");
            }
        }

        private void RestorePosition(UnitEntity unit)
        {
            bool hasData = _resetData.TryGetValue(unit, out UnitResetData data);
            UnitInteractionController drag = unit.DragController;

            if (hasData)
            {
                unit.transform.rotation = data.Rotation;
            }

            // Unidade de banco: o controlador de drag a reposiciona no slot (fonte de verdade: SlotManager)
            if (drag != null && BenchManager.Instance != null && BenchManager.Instance.GetSlotForUnit(drag) != null)
            {
                drag.ReturnToCombatStart();
                return;
            }

            if (hasData)
            {
                if (drag != null)
                {
                    drag.ForceMoveToPosition(data.Position);
                }
                else
                {
                    unit.transform.position = data.Position;
                }
            }
            else if (drag != null)
            {
                drag.ReturnToCombatStart();
            }
        }

        private void PruneDestroyed()
        {
            var dead = new List<UnitEntity>();
            foreach (UnitEntity unit in _resetData.Keys)
            {
                if (unit == null || unit.WasAbsorbed) dead.Add(unit);
            }
            foreach (UnitEntity unit in dead) _resetData.Remove(unit);
        }

        #endregion

        #region Queries

        /// <summary>Unidades do jogador registradas no BattleManager e nos slots do banco (inclusive mortas/inativas).</summary>
        private List<UnitEntity> GetAllPlayerUnits()
        {
            var result = new List<UnitEntity>();
            var seen = new HashSet<UnitEntity>();

            if (BattleManager.Instance != null)
            {
                foreach (UnitEntity unit in BattleManager.Instance.GetUnitsOfTeam(Team.Player))
                {
                    if (unit != null && !unit.WasAbsorbed && seen.Add(unit)) result.Add(unit);
                }
            }

            foreach (UnitEntity unit in GetBoardPlayerUnits(includeInactive: true))
            {
                if (seen.Add(unit)) result.Add(unit);
            }

            return result;
        }

        /// <summary>Unidades do jogador nos slots do banco (o "tabuleiro" da fase de preparação).</summary>
        private List<UnitEntity> GetBoardPlayerUnits(bool includeInactive)
        {
            var result = new List<UnitEntity>();

            if (SlotManager.Instance != null)
            {
                foreach (UnitInteractionController controller in SlotManager.Instance.GetAllUnits())
                {
                    if (controller == null) continue;
                    UnitEntity unit = controller.UnitEntity;
                    if (unit == null || unit.Team != Team.Player || unit.WasAbsorbed) continue;
                    if (!includeInactive && (!unit.gameObject.activeSelf || unit.IsDead)) continue;
                    result.Add(unit);
                }
            }
            else if (BattleManager.Instance != null)
            {
                foreach (UnitEntity unit in BattleManager.Instance.GetUnitsOfTeam(Team.Player))
                {
                    if (unit == null || unit.WasAbsorbed) continue;
                    if (unit.GetComponent<SummonedUnit>() != null) continue;
                    if (!includeInactive && (!unit.gameObject.activeSelf || unit.IsDead)) continue;
                    result.Add(unit);
                }
            }

            return result;
        }

        #endregion

        #region Logging

        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#66BB6A>[UnitResetManager]</color> {msg}");
        }

        #endregion
    }
}
