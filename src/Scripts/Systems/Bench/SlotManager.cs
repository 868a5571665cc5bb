/*
 * Keeps the scene's bench slots and decides where a unit may land, which slot holds it, and which
 * slots are unlocked. Each BenchSlot stores its own lock state, reservations and occupant. This
 * class keeps a unit-to-slot dictionary as a cache that is checked against the slot's Occupant
 * before use. Drag code gets a target from GetClosestSlot, GetValidDropSlot or
 * GetValidSlotAtScreenPosition, then calls TryOccupySlot, which moves the unit, swaps or relocates
 * anyone displaced, and raises OnSlotsChanged. Spawned units enter through FindEmptySlot and
 * RegisterUnitInSlot, and leave through UnregisterUnit or ClearAllSlots.
 */
using Forge.Core.Data;
using Forge.Core.Interaction;
using Forge.Core.Domains.Tutorial;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Gerenciador central do sistema de slots.
    /// 
    /// RESPONSABILIDADES:
    /// - Registrar e gerenciar todos os slots da cena
    /// - Fornecer API para consulta de slots disponíveis
    /// - Controlar desbloqueio progressivo de slots
    /// - Rastrear mapeamento unidade ↔ slot
    /// - Limpar slots quando batalha termina
    /// 
    /// ARQUITETURA:
    /// O SlotManager NÃO spawna unidades. Isso é responsabilidade do UnitSpawner.
    /// O SlotManager apenas gerencia os slots como posições no bench.
    /// 
    /// COMO USAR:
    /// 1. Adicione este componente a um GameObject na cena
    /// 2. Arraste os BenchSlots na lista _benchSlots
    /// 3. Chame GetClosestSlot() para encontrar o slot mais próximo de uma posição
    /// </summary>
    public class SlotManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance to wake; later instances destroy themselves, so this
        /// keeps pointing at the first one.
        /// </summary>
        public static SlotManager Instance { get; private set; }

        /// <summary>
        /// List order matters: UnlockFirstNSlots and SetSlotsLockedRange work by index, and
        /// FindEmptySlot returns the earliest free entry.
        /// </summary>
        [Header("Slots")]
        [SerializeField] private List<BenchSlot> _benchSlots = new List<BenchSlot>();

        [Header("Settings")]
        [SerializeField] private float _snapRadius = 1.5f;
        /// <summary>
        /// A second, tighter limit applied after the snap search. With the defaults, a slot 1.3
        /// units away is within the snap radius of 1.5 but is rejected as a drop target.
        /// </summary>
        [SerializeField] private float _maxDropDistance = 1.2f;
        /// <summary>
        /// Passed unchanged to BenchSlot.TryReserve as the reservation timeout.
        /// </summary>
        [SerializeField] private float _reservationTimeout = 5f;

        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = true;

        // MAPEAMENTO UNIDADE → SLOT (único local de verdade)
        private Dictionary<UnitInteractionController, BenchSlot> _unitToSlotMap = new Dictionary<UnitInteractionController, BenchSlot>();
        /// <summary>
        /// Grows only in RegisterUnitInSlot, so units that entered a slot only through
        /// TryOccupySlot are not listed here.
        /// </summary>
        private List<UnitInteractionController> _allUnits = new List<UnitInteractionController>();

        // Eventos
        public event Action OnSlotsChanged;
        /// <summary>
        /// Carries the SlotId of a slot that went from locked to unlocked. SetSlotsLockedRange and
        /// LockAllSlots never raise it.
        /// </summary>
        public event Action<int> OnSlotUnlocked;

        // Propriedades públicas
        public float SnapRadius => _snapRadius;
        /// <summary>
        /// Compared with flat (XZ) distance, like SnapRadius.
        /// </summary>
        public float MaxDropDistance => _maxDropDistance;
        /// <summary>
        /// Counts null entries in the list too, so it can exceed the number of usable slots.
        /// </summary>
        public int TotalSlots => _benchSlots?.Count ?? 0;
        /// <summary>
        /// Recounted by a full scan on every read.
        /// </summary>
        public int UnlockedSlotCount => GetUnlockedSlotCount();

        #region Initialization

        /// <summary>
        /// Runs the duplicate check before InitializeSlots, so a rejected duplicate never renumbers
        /// or touches slots.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroys the whole GameObject, not just this component, so anything else on that
                // object is removed too.
                Destroy(gameObject);
                return;
            }
            Instance = this;
            
            Log($"SlotManager Awake - found {_benchSlots?.Count ?? 0} slots");
            // Numbers the slots here so SlotIds exist before other objects' Start methods look
            // them up.
            InitializeSlots();
        }

        private void Start()
        {
            // Only counts and logs; it changes no state.
            ValidateSlots();
        }

        private void InitializeSlots()
        {
            // Guards against a null serialized list so later loops can iterate without a null
            // check on the list itself.
            if (_benchSlots == null)
            {
                _benchSlots = new List<BenchSlot>();
                Log("Created new slot list");
            }

            if (_benchSlots.Count == 0)
            {
                Log("No slots assigned, searching in children...");
                // includeInactive lets slots that start hidden still be found.
                _benchSlots.AddRange(GetComponentsInChildren<BenchSlot>(includeInactive: true));
                Log($"Found {_benchSlots.Count} slots in children");
            }

            // The counter advances only when an id is assigned. Slots whose ids are 0, 5, 0 end up
            // as 1, 5, 2.
            int nextId = 1;
            foreach (var slot in _benchSlots)
            {
                if (slot == null) continue;
                
                // Called before SlotId and IsLocked are read below.
                slot.EnsureInitialized();
                if (slot.SlotId <= 0)
                {
                    slot.SetSlotId(nextId++);
                }
                Log($"Initialized slot {slot.SlotId} at {slot.transform.position} (locked: {slot.IsLocked})");
            }
        }

        private void ValidateSlots()
        {
            int validCount = 0;
            int unlockedCount = 0;
            
            foreach (var slot in _benchSlots)
            {
                if (slot != null)
                {
                    validCount++;
                    if (!slot.IsLocked) unlockedCount++;
                }
            }
            
            Log($"Validation: {validCount}/{_benchSlots.Count} slots valid, {unlockedCount} unlocked");
        }

        #endregion

        #region Slot Locking API

        /// <summary>
        /// Define o estado de bloqueio de um slot específico pelo ID
        /// </summary>
        public void SetSlotLocked(int slotId, bool locked)
        {
            // Looks up by SlotId, not by list index.
            var slot = GetSlotById(slotId);
            if (slot == null)
            {
                LogError($"SetSlotLocked: Slot {slotId} not found");
                return;
            }

            // Captured before the change, so OnSlotUnlocked fires only on a locked-to-unlocked
            // transition and not when an unlocked slot is set unlocked again.
            bool wasLocked = slot.IsLocked;
            // This path always animates.
            slot.SetLocked(locked, true);

            if (wasLocked && !locked)
            {
                Log($"Slot {slotId} UNLOCKED");
                OnSlotUnlocked?.Invoke(slotId);
            }
        }

        /// <summary>
        /// Define o estado de bloqueio de slots em sequência (índices 0-based)
        /// </summary>
        public void SetSlotsLockedRange(int startIndex, int count, bool locked)
        {
            // The loop stops at the end of the list, so a count that runs past it is clipped. A
            // count of 0 does nothing. No events are raised here.
            for (int i = startIndex; i < startIndex + count && i < _benchSlots.Count; i++)
            {
                var slot = _benchSlots[i];
                if (slot != null)
                {
                    slot.SetLocked(locked, true);
                }
            }
        }

        /// <summary>
        /// Desbloqueia os primeiros N slots do bench
        /// </summary>
        public void UnlockFirstNSlots(int count, bool animate = true)
        {
            // Slots at index below count end unlocked and all later slots end locked. Null entries
            // still use up an index.
            Log($"UnlockFirstNSlots: {count}");
            
            for (int i = 0; i < _benchSlots.Count; i++)
            {
                var slot = _benchSlots[i];
                if (slot == null) continue;

                // Compares against the list index, not SlotId.
                bool shouldBeUnlocked = i < count;
                bool isCurrentlyLocked = slot.IsLocked;

                if (shouldBeUnlocked && isCurrentlyLocked)
                {
                    slot.SetLocked(false, animate);
                    if (animate)
                    {
                        // GetUnlockedSlotCount is read after SetLocked has run for this slot. If
                        // it returns 3 for i = 4, the delay is (4 - 3 + 1) * 0.1 = 0.2 s, and
                        // negative results are clamped to 0 below.
                        float delay = (i - GetUnlockedSlotCount() + 1) * 0.1f;
                        slot.Show(Mathf.Max(0, delay));
                    }
                    OnSlotUnlocked?.Invoke(slot.SlotId);
                }
                else if (!shouldBeUnlocked && !isCurrentlyLocked)
                {
                    // Re-locks slots beyond the first N without raising any event.
                    slot.SetLocked(true, animate);
                }
            }
        }

        /// <summary>
        /// Bloqueia todos os slots (para reset de batalha)
        /// </summary>
        public void LockAllSlots()
        {
            Log("LockAllSlots");
            foreach (var slot in _benchSlots)
            {
                if (slot != null)
                {
                    // Without animation and without OnSlotUnlocked or OnSlotsChanged.
                    slot.SetLocked(true, animate: false);
                }
            }
        }

        /// <summary>
        /// Conta quantos slots estão desbloqueados
        /// </summary>
        public int GetUnlockedSlotCount()
        {
            int count = 0;
            foreach (var slot in _benchSlots)
            {
                if (slot != null && !slot.IsLocked)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Retorna o slot pelo ID
        /// </summary>
        public BenchSlot GetSlotById(int slotId)
        {
            // Linear scan that returns the first slot with a matching id, or null if there is
            // none.
            foreach (var slot in _benchSlots)
            {
                if (slot != null && slot.SlotId == slotId)
                {
                    return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// Retorna o slot pelo índice na lista (0-based)
        /// </summary>
        public BenchSlot GetSlotByIndex(int index)
        {
            // Out-of-range indices give null instead of throwing. A null list entry is also
            // returned as null.
            if (index >= 0 && index < _benchSlots.Count)
            {
                return _benchSlots[index];
            }
            return null;
        }

        #endregion

        #region Slot Query

        /// <summary>
        /// Retorna o slot mais próximo da posição informada.
        /// Usa comparação 2D (ignora Y) e retorna null se nenhum slot estiver dentro do raio de snap.
        /// </summary>
        public BenchSlot GetClosestSlot(Vector3 position)
        {
            BenchSlot closest = null;
            // Seeding the best distance with the snap radius makes it a cap. Because the test
            // below is strictly less-than, a slot exactly at the radius is never chosen.
            float closestDistance = _snapRadius;

            foreach (var slot in _benchSlots)
            {
                if (slot == null) continue;
                // Locked slots are skipped, but occupied and reserved ones are not. Callers check
                // availability separately.
                if (slot.IsLocked) continue;

                float distance = GetFlatDistance(position, slot.transform.position);

                // Example with a radius of 1.5: slots at flat distances 1.4 and 0.9 give 0.9. A
                // slot at 1.6 alone gives null.
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = slot;
                }
            }

            return closest;
        }

        /// <summary>
        /// Retorna o slot MAIS PRÓXIMO se estiver dentro da distância máxima de drop.
        /// </summary>
        public BenchSlot GetValidDropSlot(Vector3 position)
        {
            // The closest slot within the snap radius is picked first. Only that slot is then
            // tested against the drop distance, so a farther slot is never tried as a fallback.
            BenchSlot closest = GetClosestSlot(position);
            if (closest == null) return null;

            float distance = GetFlatDistance(position, closest.transform.position);
            return distance <= _maxDropDistance ? closest : null;
        }

        /// <summary>
        /// Retorna o slot válido na posição de screen point
        /// </summary>
        public BenchSlot GetValidSlotAtScreenPosition(Vector2 screenPos)
        {
            // Camera.main is looked up on each access, so it is checked once here before use.
            if (Camera.main == null)
            {
                LogError("GetValidSlotAtScreenPosition: Camera.main is null!");
                return null;
            }

            Ray ray = Camera.main.ScreenPointToRay(screenPos);
            // Hits any collider within 100 units. Only the hit point is used, and it is then
            // measured in XZ against the slots.
            if (Physics.Raycast(ray, out RaycastHit hit, 100f))
            {
                var slot = GetValidDropSlot(hit.point);
                // Unlike GetValidDropSlot, this also rejects occupied or reserved slots through
                // IsSlotAvailable, with no requester.
                if (slot != null && IsSlotAvailable(slot))
                {
                    Log($"GetValidSlotAtScreenPosition: Found slot {slot.SlotId}");
                    return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// Retorna o slot onde a unidade está atualmente.
        /// </summary>
        public BenchSlot GetSlotForUnit(UnitInteractionController unit)
        {
            if (unit == null) return null;

            // The cached entry is trusted only if that slot still reports this unit as its
            // Occupant.
            if (_unitToSlotMap.TryGetValue(unit, out BenchSlot slot))
            {
                if (slot != null && slot.Occupant == unit)
                {
                    return slot;
                }
                // A stale entry is dropped so the scan below decides.
                _unitToSlotMap.Remove(unit);
            }

            // Fallback scan by Occupant. A hit here is returned without being written back to the
            // map.
            foreach (var s in _benchSlots)
            {
                if (s != null && s.Occupant == unit)
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Encontra o primeiro slot vazio disponível (para SPAWN de novas unidades)
        /// </summary>
        public BenchSlot FindEmptySlot()
        {
            foreach (var slot in _benchSlots)
            {
                if (slot == null) continue;
                // Skips locked slots before asking the slot whether it is available.
                if (slot.IsLocked) continue; // PULA SLOTS BLOQUEADOS
                // Requires both no occupant and IsAvailable(), which is called with no requester.
                if (!slot.IsOccupied && slot.IsAvailable())
                {
                    Log($"FindEmptySlot: Found slot {slot.SlotId}");
                    return slot;
                }
            }
            Log("FindEmptySlot: No empty slots found");
            return null;
        }

        /// <summary>
        /// Encontra um slot vazio EXCLUINDO um slot específico
        /// </summary>
        public BenchSlot FindEmptySlotExcluding(BenchSlot exclude)
        {
            foreach (var slot in _benchSlots)
            {
                if (slot == null) continue;
                // Keeps a displaced unit from being put back into the slot it was just pushed out
                // of.
                if (slot == exclude) continue;
                if (slot.IsLocked) continue;
                if (!slot.IsOccupied && slot.IsAvailable())
                    return slot;
            }
            return null;
        }

        /// <summary>
        /// Move uma unidade deslocada para o primeiro slot vazio disponível
        /// </summary>
        public void HandleDisplacedUnit(UnitInteractionController unit, BenchSlot sourceSlot)
        {
            if (unit == null) return;

            Log($"HandleDisplacedUnit: {unit.name} from slot {sourceSlot?.SlotId ?? -1}");

            // Cleared first, so if no empty slot is found the unit is left with no map entry.
            if (_unitToSlotMap.ContainsKey(unit))
            {
                _unitToSlotMap.Remove(unit);
            }

            BenchSlot emptySlot = FindEmptySlotExcluding(sourceSlot);

            if (emptySlot != null)
            {
                // ForceSetOccupant bypasses the slot's own TryOccupy rules, and the unit is
                // snapped into place with ForceMoveToPosition.
                emptySlot.ForceSetOccupant(unit);
                _unitToSlotMap[unit] = emptySlot;

                unit.ForceMoveToPosition(emptySlot.transform.position);
                emptySlot.PlayDropEffect();
                
                Log($"Displaced unit moved to slot {emptySlot.SlotId}");
            }
            else
            {
                // Se não há espaço, a unidade fica flutuando (comportamento atual)
                LogError($"No space for displaced unit {unit.name}");
            }
        }

        #endregion

        #region Slot Occupation

        /// <summary>
        /// API PRINCIPAL: Unidade quer ocupar um slot.
        /// Retorna true se sucesso.
        /// </summary>
        public bool TryOccupySlot(UnitInteractionController unit, BenchSlot targetSlot, out UnitInteractionController displaced)
        {
            // Assigned up front because every return path must set the out parameter.
            displaced = null;

            if (unit == null || targetSlot == null)
            {
                LogError($"TryOccupySlot FAILED: unit={unit != null} slot={targetSlot != null}");
                return false;
            }

            if (targetSlot.IsLocked)
            {
                Log($"TryOccupySlot: Slot {targetSlot.SlotId} is locked");
                return false;
            }

            // Slots that report IsInTransition refuse new occupants until it clears.
            if (targetSlot.IsInTransition)
            {
                Log($"TryOccupySlot: Slot {targetSlot.SlotId} is in transition");
                return false;
            }

            // Resolved before TryOccupy so the target slot is told where the unit came from, and
            // so the no-op case below can be detected.
            BenchSlot sourceSlot = GetSlotForUnit(unit);

            // Counts as success but skips NotifyChanged and visuals, since nothing moved.
            if (sourceSlot == targetSlot)
            {
                Log($"TryOccupySlot: Unit already in slot {targetSlot.SlotId}");
                return true;
            }

            // The target decides first. If it refuses, the source slot is not released and the
            // unit keeps its place.
            if (!targetSlot.TryOccupy(unit, sourceSlot, out UnitInteractionController previousOccupant))
            {
                Log($"TryOccupySlot: Slot {targetSlot.SlotId} rejected occupation");
                return false;
            }

            // The source is released only after the target accepted, so the unit is never left in
            // neither slot.
            if (sourceSlot != null)
            {
                sourceSlot.ReleaseOccupant(unit);
            }

            displaced = previousOccupant;
            // Overwrites any earlier entry, keeping one slot per unit in the cache.
            _unitToSlotMap[unit] = targetSlot;

            if (displaced != null)
            {
                // Swap: the displaced unit takes the vacated source slot if there was one and it
                // is unlocked. Otherwise it goes to the first other empty slot, and if none is
                // free it keeps no slot.
                if (sourceSlot != null && sourceSlot != targetSlot && !sourceSlot.IsLocked)
                {
                    sourceSlot.ForceSetOccupant(displaced);
                    _unitToSlotMap[displaced] = sourceSlot;
                    displaced.ForceMoveToPosition(sourceSlot.transform.position);
                    Log($"Swap: {displaced.name} moved to slot {sourceSlot.SlotId}");
                }
                else
                {
                    // The target is excluded because the moving unit now holds it.
                    HandleDisplacedUnit(displaced, targetSlot);
                }
            }

            // Runs after any swap or relocation has finished, so the visuals reflect the final
            // occupant.
            targetSlot.NotifyOccupiedVisuals();

            NotifyChanged();
            Log($"TryOccupySlot SUCCESS: {unit.name} now in slot {targetSlot.SlotId}");
            return true;
        }

        /// <summary>
        /// Registra uma unidade SPAWNADA diretamente em um slot
        /// </summary>
        public void RegisterUnitInSlot(UnitInteractionController unit, BenchSlot slot)
        {
            // Used for spawning. Unlike TryOccupySlot, it replaces any current occupant through
            // ForceSetOccupant without relocating it.
            if (unit == null || slot == null)
            {
                LogError($"RegisterUnitInSlot FAILED: unit={unit != null} slot={slot != null}");
                return;
            }

            if (slot.IsLocked)
            {
                LogError($"RegisterUnitInSlot FAILED: slot {slot.SlotId} is locked");
                return;
            }

            Log($"RegisterUnitInSlot: {unit.name} in slot {slot.SlotId}");

            // Removes the unit from any slot or reservation it still holds, so it never ends up in
            // two slots.
            ClearUnitFromAllSlots(unit);

            slot.ForceSetOccupant(unit);
            _unitToSlotMap[unit] = slot;

            // Guarded so that registering the same unit again does not add a duplicate entry.
            if (!_allUnits.Contains(unit))
            {
                _allUnits.Add(unit);
            }

            NotifyChanged();
        }

        /// <summary>
        /// Libera a unidade de seu slot atual (quando vendida ou removida)
        /// </summary>
        public void UnregisterUnit(UnitInteractionController unit)
        {
            // Frees the unit's slot and reservations. The unit's GameObject is left alone.
            if (unit == null) return;

            Log($"UnregisterUnit: {unit.name}");

            ClearUnitFromAllSlots(unit);
            _allUnits.Remove(unit);
            _unitToSlotMap.Remove(unit);

            NotifyChanged();
        }

        private void ClearUnitFromAllSlots(UnitInteractionController unit)
        {
            // Scans every slot rather than using the map, so stale cache entries cannot leave the
            // unit behind somewhere.
            foreach (var slot in _benchSlots)
            {
                if (slot == null) continue;

                if (slot.Occupant == unit)
                {
                    slot.ReleaseOccupant(unit);
                }
                // Called on every slot, whether or not it held the unit, passing this manager as
                // the owner.
                slot.ReleaseReservation(unit, this);
            }

            _unitToSlotMap.Remove(unit);
        }

        #endregion

        #region Reservation API

        /// <summary>
        /// Returns false for a null slot or requester, or a locked slot. Otherwise the slot's own
        /// TryReserve result is returned.
        /// </summary>
        public bool TryReserveSlot(BenchSlot slot, UnityEngine.Object requester)
        {
            if (slot == null || requester == null) return false;
            if (slot.IsLocked) return false;
            return slot.TryReserve(requester, this, _reservationTimeout);
        }

        /// <summary>
        /// A null slot is ignored. A null requester is passed on to BenchSlot.ReleaseReservation.
        /// </summary>
        public void ReleaseReservation(BenchSlot slot, UnityEngine.Object requester = null)
        {
            slot?.ReleaseReservation(requester, this);
        }

        /// <summary>
        /// Locked slots are never reported as available, whatever the slot itself would answer.
        /// </summary>
        public bool IsSlotAvailable(BenchSlot slot, UnityEngine.Object requester = null)
        {
            if (slot == null || slot.IsLocked) return false;
            // With a null requester, the slot decides whether an existing reservation blocks the
            // caller.
            return slot.IsAvailable(requester);
        }

        #endregion

        #region Validation

        /// <summary>
        /// Gives the same answer as GetValidDropSlot returning non-null, as a bool.
        /// </summary>
        public bool IsValidDropPosition(Vector3 position)
        {
            BenchSlot closest = GetClosestSlot(position);
            if (closest == null || closest.IsLocked) return false;

            return GetFlatDistance(position, closest.transform.position) <= _maxDropDistance;
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// The occupant is detached before its object is destroyed, so no slot keeps pointing at a
        /// destroyed unit.
        /// </summary>
        public void ClearAllSlots(bool destroyOccupants = true)
        {
            Log("ClearAllSlots executado para evitar unidades remanescentes.");
            foreach (var slot in _benchSlots)
            {
                if (slot != null && slot.IsOccupied)
                {
                    var occupant = slot.Occupant;
                    slot.ForceSetOccupant(null);

                    // With destroyOccupants false, units are only detached and stay in the scene.
                    if (destroyOccupants && occupant != null && occupant.gameObject != null)
                    {
                        Destroy(occupant.gameObject);
                    }
                }
            }

            // Both collections are emptied, even for units that were not sitting in any slot.
            _allUnits.Clear();
            _unitToSlotMap.Clear();

            NotifyChanged();
        }

        #endregion

        #region Debug Queries

        /// <summary>
        /// Occupied slots that are locked are left out of the count.
        /// </summary>
        public int GetOccupiedSlotCount()
        {
            int count = 0;
            foreach (var slot in _benchSlots)
            {
                if (slot != null && !slot.IsLocked && slot.IsOccupied)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Returns a copy, so callers can change it without affecting the manager's list.
        /// </summary>
        public List<UnitInteractionController> GetAllUnits()
        {
            return new List<UnitInteractionController>(_allUnits);
        }

        /// <summary>
        /// A copy of the list that keeps null entries and locked slots.
        /// </summary>
        public List<BenchSlot> GetAllSlots()
        {
            return new List<BenchSlot>(_benchSlots);
        }

        /// <summary>
        /// Retorna lista de slots desbloqueados
        /// </summary>
        public List<BenchSlot> GetUnlockedSlots()
        {
            // Keeps list order. Null entries are skipped.
            List<BenchSlot> result = new List<BenchSlot>();
            foreach (var slot in _benchSlots)
            {
                if (slot != null && !slot.IsLocked)
                {
                    result.Add(slot);
                }
            }
            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Ignores height: from (0, 5, 0) to (3, 0, 4) the result is 5.
        /// </summary>
        private float GetFlatDistance(Vector3 a, Vector3 b)
        {
            return Vector3.Distance(new Vector3(a.x, 0, a.z), new Vector3(b.x, 0, b.z));
        }

        /// <summary>
        /// The single place OnSlotsChanged is raised. It runs after occupation, registration,
        /// unregistration and clearing, but not on lock changes.
        /// </summary>
        private void NotifyChanged()
        {
            OnSlotsChanged?.Invoke();
        }

        /// <summary>
        /// Suppressed when _showDebugLogs is off.
        /// </summary>
        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#88AAFF>[SlotManager]</color> {msg}");
        }

        /// <summary>
        /// Always logged, whatever _showDebugLogs is set to.
        /// </summary>
        private void LogError(string msg)
        {
            Debug.LogError($"<color=#88AAFF>[SlotManager]</color> {msg}");
        }

        #endregion
    }
}
