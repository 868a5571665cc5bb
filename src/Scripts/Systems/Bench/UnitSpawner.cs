using System;
using System.Collections;
using Forge.Core.Data;
using Forge.Core.Interaction;
using Forge.Core.Logic;
using Forge.Core.Systems.Events;
using UnityEngine;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Gerencia o spawn de unidades no campo de batalha.
    /// 
    /// RESPONSABILIDADES:
    /// - Spawnar unidades em posições determinadas (slots ou livres)
    /// - Validar se a posição é válida ANTES de spawnar
    /// - Registrar unidades no SlotManager
    /// - Disparar eventos de spawn
    /// 
    /// ARQUITETURA:
    /// O UnitSpawner NÃO controla slots diretamente. Ele solicita ao SlotManager
    /// e recebe o slot correto. O SlotManager é a única fonte de verdade para
    /// ocupação de slots.
    /// </summary>
    public class UnitSpawner : MonoBehaviour
    {
        [Header("Spawn Template")]
        [SerializeField] private GameObject _unitPrefab;

        /// <summary>
        /// Instância singleton global do UnitSpawner na cena.
        /// Permite que sistemas de drag solicitem o spawn de unidades sem
        /// precisar de referência direta ao componente.
        /// </summary>
        public static UnitSpawner Instance { get; private set; }

        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = true;

        /// <summary>
        /// Raised one frame after the spawn call, after SlotManager registration, with the same
        /// controller the spawn call returned.
        /// </summary>
        public event Action<UnitInteractionController> OnEntitySpawned;

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, not just this component, and returns
            // before logging.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            Log("UnitSpawner initialized");
        }

        #region Spawn API

        /// <summary>
        /// MÉTODO PRINCIPAL: Spawna uma unidade em um slot específico usando o prefab padrão.
        /// </summary>
        public UnitInteractionController SpawnUnitOnSlot(UnitStatsSO stats, BenchSlot slot)
        {
            // A slot id of -1 in this log means the slot was null.
            Log($"SpawnUnitOnSlot called: stats={stats?.UnitName ?? "NULL"} slot={slot?.SlotId ?? -1}");
            
            if (stats == null)
            {
                LogError($"SpawnUnitOnSlot FAILED: stats is null");
                return null;
            }
            
            if (slot == null)
            {
                LogError($"SpawnUnitOnSlot FAILED: slot is null");
                return null;
            }
            
            if (_unitPrefab == null)
            {
                LogError("SpawnUnitOnSlot FAILED: _unitPrefab is null");
                return null;
            }

            slot.EnsureInitialized();

            if (slot.IsOccupied)
            {
                LogError($"SpawnUnitOnSlot FAILED: slot {slot.SlotId} is already occupied by {slot.Occupant?.name ?? "unknown"}");
                return null;
            }

            return SpawnUnitOnSlot(stats, _unitPrefab, slot);
        }

        /// <summary>
        /// Spawna unidade com prefab customizado
        /// </summary>
        public UnitInteractionController SpawnUnitOnSlot(UnitStatsSO stats, GameObject prefab, BenchSlot slot)
        {
            Log($"SpawnUnitOnSlot (with prefab): stats={stats?.UnitName ?? "NULL"} prefab={prefab?.name ?? "NULL"} slot={slot?.SlotId ?? -1}");
            
            if (stats == null || prefab == null || slot == null)
            {
                LogError($"SpawnUnitOnSlot FAILED: null check - stats={stats!=null} prefab={prefab!=null} slot={slot!=null}");
                return null;
            }

            // This overload is public and can be called directly, so it repeats the occupancy
            // check instead of relying on the other overload.
            slot.EnsureInitialized();

            if (slot.IsOccupied)
            {
                LogError($"SpawnUnitOnSlot FAILED: slot {slot.SlotId} is occupied");
                return null;
            }

            Log($"Creating unit at position {slot.transform.position}");
            // 1. Criar a unidade física
            GameObject unitObj = Instantiate(prefab, slot.transform.position, Quaternion.identity);
            // For example, UnitName "Knight" on SlotId 3 gives "Unit_Knight_3".
            unitObj.name = $"Unit_{stats.UnitName}_{slot.SlotId}";
            
            // A missing UnitEntity is tolerated, but a missing UnitInteractionController aborts
            // the spawn.
            var entity = unitObj.GetComponent<UnitEntity>();
            var interaction = unitObj.GetComponent<UnitInteractionController>();

            if (interaction == null)
            {
                LogError("SpawnUnitOnSlot FAILED: Prefab missing UnitInteractionController!");
                // Unity destroys objects at the end of the frame, so the discarded unit still
                // exists until then.
                Destroy(unitObj);
                return null;
            }

            Log($"Unit created: {unitObj.name}, starting initialization coroutine");
            StartCoroutine(InitializeUnitDelayed(entity, stats, interaction, slot));
            return interaction;
        }

        private IEnumerator InitializeUnitDelayed(UnitEntity unitEntity, UnitStatsSO stats, UnitInteractionController interaction, BenchSlot slot)
        {
            // SpawnUnitOnSlot has already returned the controller by the time this resumes, so
            // callers get it before UnitEntity.Initialize and SlotManager registration have run.
            yield return null; // Espera um frame para que Awake dos componentes rode primeiro

            Log($"InitializeUnitDelayed: Initializing {stats.UnitName}");
            
            // 1. Inicializar lógica de combate
            if (unitEntity != null)
            {
                // A prefab without UnitEntity still gets registered, effects and events, just
                // without stats.
                unitEntity.Initialize(stats);
                Log($"UnitEntity initialized");
            }

            // 2. Registrar no SlotManager
            if (SlotManager.Instance != null)
            {
                SlotManager.Instance.RegisterUnitInSlot(interaction, slot);
                Log($"Unit registered in SlotManager");
            }
            else
            {
                LogError("SlotManager.Instance is null!");
            }

            // 3. Efeitos visuais
            slot.PlayDropEffect();
            // Runs after registration. It also runs when SlotManager is missing, in which case
            // null is passed.
            slot.ReleaseReservation(null, SlotManager.Instance);

            // Disparar eventos para o Tutorial
            Forge.Core.Domains.Tutorial.BenchSlotEvents.NotifySlotOccupied();
            
            // Invoca o evento principal (feedback visual se houver)
            OnEntitySpawned?.Invoke(interaction);

            // 4. O sistema de eventos de batalha global já foi notificado por UnitEntity.Initialize
            
            Log($"Unit spawn complete: {stats.UnitName} on slot {slot.SlotId}");
        }

        /// <summary>
        /// Spawna unidade no primeiro slot vazio disponível.
        /// </summary>
        public UnitInteractionController SpawnUnitOnEmptySlot(UnitStatsSO stats)
        {
            Log($"SpawnUnitOnEmptySlot: {stats?.UnitName ?? "NULL"}");
            
            if (SlotManager.Instance == null)
            {
                LogError("SpawnUnitOnEmptySlot FAILED: SlotManager.Instance is null");
                return null;
            }

            BenchSlot emptySlot = SlotManager.Instance.FindEmptySlot();
            if (emptySlot == null)
            {
                LogError("SpawnUnitOnEmptySlot FAILED: No empty slots available!");
                return null;
            }
            
            Log($"Found empty slot: {emptySlot.SlotId}");
            // Null stats are not checked here, so the slot is looked up first and the spawn fails
            // afterwards in SpawnUnitOnSlot.
            return SpawnUnitOnSlot(stats, emptySlot);
        }

        /// <summary>
        /// Tenta spawnar uma unidade na posição de um drop.
        /// </summary>
        public bool TrySpawnFromScreenPosition(UnitStatsSO stats, Vector2 screenPos)
        {
            Log($"TrySpawnFromScreenPosition: {stats?.UnitName ?? "NULL"} at {screenPos}");
            
            if (SlotManager.Instance == null)
            {
                LogError("TrySpawnFromScreenPosition FAILED: SlotManager.Instance is null");
                return false;
            }

            BenchSlot validSlot = SlotManager.Instance.GetValidSlotAtScreenPosition(screenPos);
            if (validSlot == null)
            {
                Log("TrySpawnFromScreenPosition: No valid slot at position");
                return false;
            }

            // A slot found at the position can still be occupied or reserved, so availability is
            // checked separately.
            if (!SlotManager.Instance.IsSlotAvailable(validSlot))
            {
                Log($"TrySpawnFromScreenPosition: Slot {validSlot.SlotId} not available");
                return false;
            }

            // True means the unit was created and its initialization was scheduled, not that it
            // has finished.
            return SpawnUnitOnSlot(stats, validSlot) != null;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Null is accepted, and later default-prefab spawns then fail with an error.
        /// </summary>
        public void SetDefaultPrefab(GameObject prefab)
        {
            _unitPrefab = prefab;
            Log($"Default prefab set to: {prefab?.name ?? "NULL"}");
        }

        #endregion

        #region Logging

        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#FFD700>[UnitSpawner]</color> {msg}");
        }

        private void LogError(string msg)
        {
            // Errors are always logged, whatever the value of _showDebugLogs.
            Debug.LogError($"<color=#FFD700>[UnitSpawner]</color> {msg}");
        }

        #endregion
    }
}
