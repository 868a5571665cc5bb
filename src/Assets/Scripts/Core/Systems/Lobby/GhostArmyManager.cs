/*
 * Turns the round opponent's saved army into enemy units on the enemy side of the arena, and can
 * then animate their entry. SpawnGhostArmy first clears any earlier ghosts. It then sorts the army
 * by role and by lateral position, asks FormationSolver for a slot for each unit, and builds each
 * unit with CreateGhostUnit, recording the unit and its slot in two shared collections.
 * StartInvasionSequence later reads those slots, moves every unit back by the entry distance and
 * lets PlayerFormationManager march them home, firing one stored callback at the end. DespawnUnits
 * is used both when spawning and by ClearGhostArmy: it stops a running march, destroys ghosts and
 * enemy summons, and releases any callback that is still waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Abilities;
using Forge.Core.Interaction;
using Forge.Core.Systems.Combat.Formation;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Materializa o exército do oponente da rodada (PlayerData.Army) como unidades inimigas
    /// (Team.Enemy) no lado inimigo da arena — o "exército fantasma".
    ///
    /// FLUXO:
    /// - RoundOrchestrator.PrepareOpponent / BattleSequencer (BattleIntro) → SpawnGhostArmy(oponente)
    /// - BattleSequencer → StartInvasionSequence(callback): as unidades entram pela retaguarda e
    ///   marcham até a formação; o callback libera a intro (timeout do sequencer: 15 s)
    /// - RoundOrchestrator (fim da Resolution) → ClearGhostArmy()
    ///
    /// As unidades usam o mesmo prefab das unidades do jogador e se registram no BattleManager
    /// pelo próprio UnitEntity.Initialize, que é onde o combate procura os inimigos.
    /// </summary>
    public class GhostArmyManager : MonoBehaviour
    {
        public static GhostArmyManager Instance { get; private set; }

        [Header("═══ PREFAB ═══")]
        [Tooltip("Prefab de unidade (o mesmo template das unidades do jogador, ex: Template_Unit2.5D)")]
        [SerializeField] private GameObject _unitPrefab;
        [Tooltip("Caminho em Resources usado quando o prefab não foi atribuído")]
        [SerializeField] private string _unitPrefabResourcePath = "Prefabs/Units/Template_Unit2.5D";

        [Header("═══ FORMATION ═══")]
        [SerializeField] private FormationConfigSO _formationConfig;
        [Tooltip("Âncora da formação. Vazio = GameLoopManager.ArenaCenterPoint")]
        [SerializeField] private Transform _formationAnchor;

        [Header("═══ INVASION ═══")]
        [Tooltip("Distância atrás da formação de onde as unidades entram")]
        [SerializeField] private float _entryDistance = 6f;
        [Tooltip("Tempo máximo da marcha de invasão (o BattleSequencer espera no máximo 15 s)")]
        [SerializeField] private float _invasionTimeout = 10f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string FORMATION_CONFIG_RESOURCE_PATH = "Config/FormationConfig";
        /// <summary>
        /// Side index handed to FormationSolver for every ghost slot.
        /// </summary>
        private const int ENEMY_SIDE = 1;

        /// <summary>
        /// Ghosts in spawn order. The list can hold destroyed entries, which StartInvasionSequence
        /// prunes and DestroyUnit skips.
        /// </summary>
        private readonly List<UnitEntity> _ghostUnits = new List<UnitEntity>();
        /// <summary>
        /// Target position per ghost, written at spawn and read as the march goal. It is cleared
        /// together with the list so the two stay in step.
        /// </summary>
        private readonly Dictionary<UnitEntity, Vector3> _formationSlots = new Dictionary<UnitEntity, Vector3>();
        /// <summary>
        /// Handle of the running march. It is nulled when the march finishes or is stopped, so a
        /// non-null value means a march is in flight.
        /// </summary>
        private Coroutine _invasionRoutine;
        /// <summary>
        /// Callback of the current march. Every path that ends a march copies it, nulls the field
        /// and only then invokes it, so it fires at most once.
        /// </summary>
        private Action _pendingInvasionCallback;

        /// <summary>Oponente da rodada atual (lido por UI de versus, HUD, resolução e passivas de conselheiro).</summary>
        public PlayerData CurrentOpponent { get; private set; }

        #region Lifecycle

        private void Awake()
        {
            // A second manager in the scene destroys its own GameObject and leaves the first one
            // as Instance.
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

        #region Spawn

        /// <summary>
        /// Substitui o exército fantasma atual pelo exército do oponente informado,
        /// posicionado na formação do lado inimigo.
        /// </summary>
        public void SpawnGhostArmy(PlayerData opponent)
        {
            // Clearing first also stops any march and invokes its pending callback, so a caller
            // waiting on the old march is released.
            DespawnUnits();
            // The opponent is stored even when null, so readers see null after a spawn with no
            // opponent.
            CurrentOpponent = opponent;

            if (opponent == null)
            {
                Log("SpawnGhostArmy: oponente nulo, nenhum exército criado.");
                return;
            }

            // Entries without Stats are dropped because placement and creation both read Stats; a
            // null Army becomes an empty list and ends the spawn.
            var army = opponent.Army?.Where(u => u != null && u.Stats != null).ToList() ?? new List<PlayerUnitData>();
            if (army.Count == 0)
            {
                LogWarning($"SpawnGhostArmy: {opponent.PlayerName} não tem unidades no exército.");
                return;
            }

            FormationConfigSO config = ResolveFormationConfig();
            Transform anchor = ResolveAnchor();
            GameObject prefab = ResolveUnitPrefab();

            // Formação por papel; dentro de cada papel mantém a ordem lateral do exército salvo
            var byRole = army
                .GroupBy(u => u.Stats.Role)
                .OrderBy(g => (int)g.Key);

            // Groups come out in ascending numeric order of the Role enum, and each role forms its
            // own block of the formation.
            foreach (var roleGroup in byRole)
            {
                // Sorting by saved x keeps left-to-right order. For example, saved x values of 2,
                // -1 and 0 give indices 0, 1 and 2 to the units at -1, 0 and 2.
                var ordered = roleGroup.OrderBy(u => u.Position.x).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    PlayerUnitData data = ordered[i];
                    // i and ordered.Count locate the unit inside its role block, while army.Count
                    // is the whole army, so each slot depends on both the block and the total
                    // size.
                    Vector3 slot = FormationSolver.GetFormationSlot(anchor, ENEMY_SIDE, roleGroup.Key, i, ordered.Count, army.Count, config);

                    UnitEntity unit = CreateGhostUnit(data, prefab, slot);
                    // A failed creation gets no slot entry, so the final log can report fewer
                    // units than the army holds, such as 4/5.
                    if (unit == null) continue;

                    _ghostUnits.Add(unit);
                    _formationSlots[unit] = slot;
                }
            }

            Log($"SpawnGhostArmy: {_ghostUnits.Count}/{army.Count} unidade(s) de {opponent.PlayerName}.");
        }

        private UnitEntity CreateGhostUnit(PlayerUnitData data, GameObject prefab, Vector3 position)
        {
            GameObject unitObj;
            if (prefab != null)
            {
                unitObj = Instantiate(prefab, position, Quaternion.identity);
            }
            else
            {
                // Sem template: unidade mínima (lógica de combate completa, sem visual)
                unitObj = new GameObject();
                // Kinematic, gravity-free body so physics does not move the bare unit from where
                // it was placed.
                unitObj.transform.position = position;
                var rb = unitObj.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                unitObj.AddComponent<UnitEntity>();
            }

            // The suffix is the number of ghosts created so far in this spawn, so names run _0, _1
            // and so on even when one creation fails.
            unitObj.name = $"Ghost_{data.Stats.name}_{_ghostUnits.Count}";

            UnitEntity entity = unitObj.GetComponent<UnitEntity>();
            // This can only happen on the prefab path, because the bare fallback adds its own
            // UnitEntity; the object is destroyed and the unit skipped.
            if (entity == null)
            {
                LogError($"Prefab '{prefab?.name}' sem UnitEntity!");
                Destroy(unitObj);
                return null;
            }

            // Fantasmas não são arrastáveis nem ocupam slots do banco
            UnitInteractionController drag = unitObj.GetComponent<UnitInteractionController>();
            if (drag != null)
            {
                drag.enabled = false;
            }

            // Team and multipliers are set before Initialize so the unit starts out as an enemy
            // with its multipliers already in place.
            entity.SetTeam(Team.Enemy);
            // Zero or negative saved multipliers are replaced by 1; for example 0 becomes 1, while
            // 1.25 stays 1.25.
            entity.CustomStatMultiplier = data.CustomStatMultiplier > 0f ? data.CustomStatMultiplier : 1f;
            entity.CustomScaleMultiplier = data.CustomScaleMultiplier > 0f ? data.CustomScaleMultiplier : 1f;

            entity.Initialize(data.Stats);

            // Applied after Initialize, and skipped when the unit has no EvolutionData or the save
            // has no species id.
            if (entity.EvolutionData != null && !string.IsNullOrEmpty(data.SpeciesId))
            {
                entity.EvolutionData.SpeciesId = data.SpeciesId;
            }

            // Evolution restore runs only when the save holds points or absorptions, so a unit
            // with no progress keeps its initialized state.
            if (!data.AccumulatedPoints.IsEmpty || data.AbsorptionCount > 0)
            {
                entity.RestoreEvolutionState(data.AccumulatedPoints, data.AbsorptionCount);
            }

            // Boss, shiny and cosmetic are only ever set, never cleared, here.
            if (data.IsBoss) entity.SetBoss(true);
            if (data.IsShiny) entity.SetShiny(true);
            if (!string.IsNullOrEmpty(data.EquippedCosmeticId)) entity.SetCosmeticId(data.EquippedCosmeticId);

            // HP cheio com todos os modificadores aplicados (absorções, shiny, boss)
            entity.ResetStats();

            return entity;
        }

        #endregion

        #region Invasion

        /// <summary>
        /// Coreografia de entrada: cada unidade surge atrás da sua posição de formação e marcha até ela
        /// (em cascata). O callback é chamado quando todas chegam, ou imediatamente sem exército.
        /// </summary>
        public void StartInvasionSequence(Action onComplete)
        {
            // Starting a new march while one is running stops the old one first.
            if (_invasionRoutine != null)
            {
                StopCoroutine(_invasionRoutine);
                _invasionRoutine = null;
                // A invasão anterior nunca terminou: libera quem esperava por ela
                Action previous = _pendingInvasionCallback;
                _pendingInvasionCallback = null;
                previous?.Invoke();
            }

            // Destroyed ghosts are pruned, so an army that was removed before the invasion
            // completes the callback at once.
            _ghostUnits.RemoveAll(u => u == null);
            if (_ghostUnits.Count == 0)
            {
                onComplete?.Invoke();
                return;
            }

            _pendingInvasionCallback = onComplete;
            _invasionRoutine = StartCoroutine(InvasionRoutine());
        }

        private IEnumerator InvasionRoutine()
        {
            FormationConfigSO config = ResolveFormationConfig();
            Transform anchor = ResolveAnchor();
            Quaternion anchorRot = anchor != null ? anchor.rotation : Quaternion.identity;
            Vector3 backward = anchorRot * Vector3.forward; // lado inimigo = +Z no espaço da âncora

            // Speed is floored at 0.5, so a config value of 0 becomes 0.5; a negative stagger
            // becomes 0.
            float speed = Mathf.Max(0.5f, config.EnemyMarchSpeed);
            float stagger = Mathf.Max(0f, config.StaggerDelay);

            var marching = new List<UnitEntity>();
            foreach (UnitEntity unit in _ghostUnits)
            {
                // Units without a recorded slot stay where they are and do not march.
                if (unit == null || !_formationSlots.TryGetValue(unit, out Vector3 slot)) continue;
                // Each unit starts _entryDistance behind its slot along the anchor's forward axis.
                // For example, slot (2,0,5) with identity rotation and distance 6 starts at
                // (2,0,11).
                unit.transform.position = slot + backward * _entryDistance;
                marching.Add(unit);
            }

            float marchTime = 0f;
            // MarchUnits receives the speed, the stagger and _invasionTimeout, and reports the
            // elapsed time through the lambda into marchTime.
            yield return PlayerFormationManager.MarchUnits(marching, _formationSlots, speed, stagger, _invasionTimeout, t => marchTime = t);

            // The handle is cleared before the callback runs, so a callback that starts a new
            // invasion does not stop its own routine.
            _invasionRoutine = null;
            Log($"Invasão concluída em {marchTime:F2}s ({marching.Count} unidade(s)).");

            Action callback = _pendingInvasionCallback;
            _pendingInvasionCallback = null;
            callback?.Invoke();
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Remove o exército fantasma da arena (inclusive invocações inimigas) e esquece o oponente.
        /// </summary>
        public void ClearGhostArmy()
        {
            // The count is taken before despawning so the log reports how many ghosts were
            // removed.
            int count = _ghostUnits.Count;
            DespawnUnits();
            CurrentOpponent = null;
            Log($"ClearGhostArmy: {count} unidade(s) removida(s).");
        }

        private void DespawnUnits()
        {
            if (_invasionRoutine != null)
            {
                StopCoroutine(_invasionRoutine);
                _invasionRoutine = null;
            }

            foreach (UnitEntity unit in _ghostUnits)
            {
                DestroyUnit(unit);
            }
            _ghostUnits.Clear();
            _formationSlots.Clear();

            // Invocações criadas pelos fantasmas durante a batalha
            if (BattleManager.Instance != null)
            {
                // Summons are not in _ghostUnits, so they are found through BattleManager's enemy
                // list and identified by their SummonedUnit component.
                foreach (UnitEntity unit in BattleManager.Instance.GetUnitsOfTeam(Team.Enemy))
                {
                    if (unit != null && unit.GetComponent<SummonedUnit>() != null)
                    {
                        DestroyUnit(unit);
                    }
                }
            }

            // Callback pendente de uma invasão interrompida
            Action pending = _pendingInvasionCallback;
            _pendingInvasionCallback = null;
            pending?.Invoke();
        }

        private static void DestroyUnit(UnitEntity unit)
        {
            if (unit == null) return;

            // Unregistered first so BattleManager no longer lists the unit.
            BattleManager.Instance?.UnregisterUnit(unit);
            // Deactivated now because Destroy only takes effect at the end of the frame; until
            // then the object would keep updating and rendering.
            unit.gameObject.SetActive(false);
            Destroy(unit.gameObject);
        }

        #endregion

        #region Resolution

        private GameObject ResolveUnitPrefab()
        {
            // A prefab loaded from Resources is kept in the field, so the load happens once after
            // it succeeds.
            if (_unitPrefab == null && !string.IsNullOrEmpty(_unitPrefabResourcePath))
            {
                _unitPrefab = Resources.Load<GameObject>(_unitPrefabResourcePath);
            }

            // The warning repeats on each call while nothing is found, and a null return sends
            // CreateGhostUnit down its bare-unit path.
            if (_unitPrefab == null)
            {
                LogWarning($"Prefab de unidade não atribuído nem encontrado em Resources '{_unitPrefabResourcePath}'. Usando unidade mínima sem visual.");
            }

            return _unitPrefab;
        }

        private FormationConfigSO ResolveFormationConfig()
        {
            // Falls back to a config asset in Resources, then to a new instance with the type's
            // default values, and keeps whichever it gets.
            if (_formationConfig == null)
            {
                _formationConfig = Resources.Load<FormationConfigSO>(FORMATION_CONFIG_RESOURCE_PATH);
                if (_formationConfig == null)
                {
                    _formationConfig = ScriptableObject.CreateInstance<FormationConfigSO>();
                }
            }
            return _formationConfig;
        }

        private Transform ResolveAnchor()
        {
            // Returns null when no anchor is set and GameLoopManager is absent; InvasionRoutine
            // then uses identity rotation.
            if (_formationAnchor != null) return _formationAnchor;
            return GameLoopManager.Instance != null ? GameLoopManager.Instance.ArenaCenterPoint : null;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Only info logs obey _showDebugLogs; warnings and errors print regardless.
        /// </summary>
        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#EF5350>[GhostArmy]</color> {msg}");
        }

        private void LogWarning(string msg)
        {
            Debug.LogWarning($"<color=#EF5350>[GhostArmy]</color> {msg}");
        }

        private void LogError(string msg)
        {
            Debug.LogError($"<color=#EF5350>[GhostArmy]</color> {msg}");
        }

        #endregion
    }
}
