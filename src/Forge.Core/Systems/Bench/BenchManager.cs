using System;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Systems.Evolution;
using Forge.Core.Interaction;
using Forge.View.UI;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// The Bench system manages the player's roster of units.
    /// It handles snapping logic, layout of slots, merge routing, and slot visibility.
    /// Supports both 3D unit positions and screen-space card positions.
    /// </summary>
    public class BenchManager : MonoBehaviour
    {
        private UnitEntity _lastHoveredTarget;

        // Singleton instance
        public static BenchManager Instance { get; private set; }

        /// <summary>
        /// Event invoked when any bench slot is occupied or emptied.
        /// Forwards from SlotManager for backwards compatibility.
        /// </summary>
        public event Action OnBenchChanged
        {
            add => SlotManager.Instance.OnSlotsChanged += value;
            remove => SlotManager.Instance.OnSlotsChanged -= value;
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        // ========== SLOT-BASED QUERY METHODS ==========

        /// <summary>
        /// Gets the snap radius for slot proximity detection.
        /// Delegates to SlotManager for the actual value.
        /// </summary>
        public float SnapRadius => SlotManager.Instance?.SnapRadius ?? 1.5f;

        /// <summary>
        /// Gets the maximum allowed drop distance.
        /// Delegates to SlotManager for the actual value.
        /// </summary>
        public float MaxDropDistance => SlotManager.Instance?.MaxDropDistance ?? 1.2f;

        /// <summary>
        /// Gets the closest empty slot to a position (in world space).
        /// Returns null if all slots are occupied.
        /// </summary>
        public BenchSlot GetClosestSlot(Vector3 position)
        {
            return SlotManager.Instance?.GetClosestSlot(position);
        }

        /// <summary>
        /// Gets a valid drop slot for a position (must be within snap radius and unoccupied).
        /// </summary>
        public BenchSlot GetValidDropSlot(Vector3 position)
        {
            return SlotManager.Instance?.GetValidDropSlot(position);
        }

        /// <summary>
        /// Converts a screen position to world position on the bench plane,
        /// then finds the nearest valid slot. Used for card drag-drop.
        /// </summary>
        public BenchSlot GetValidSlotAtPosition(Vector2 screenPos)
        {
            return SlotManager.Instance?.GetValidSlotAtScreenPosition(screenPos);
        }

        /// <summary>
        /// Gets the slot that a specific unit is currently bound to.
        /// </summary>
        public BenchSlot GetSlotForUnit(UnitInteractionController unit)
        {
            return SlotManager.Instance?.GetSlotForUnit(unit);
        }

        /// <summary>
        /// Occupies a slot with a unit. Handles slot-to-slot swap (displacement).
        /// </summary>
        /// <param name="unit">The unit moving to the new slot</param>
        /// <param name="slot">The target slot</param>
        /// <param name="displaced">Output: the unit that was displaced (null if none)</param>
        /// <returns>True if successful</returns>
        public bool TryOccupySlot(UnitInteractionController unit, BenchSlot slot, out UnitInteractionController displaced)
        {
            displaced = null;
            return SlotManager.Instance?.TryOccupySlot(unit, slot, out displaced) ?? false;
        }

        /// <summary>
        /// Attempts to reserve a slot for a floor unit animation.
        /// Delegates to SlotManager which uses UnitSpawner as the single source of truth.
        /// </summary>
        public bool TryReserveSlot(BenchSlot slot, UnityEngine.Object requester)
        {
            return SlotManager.Instance?.TryReserveSlot(slot, requester) ?? false;
        }

        /// <summary>
        /// Releases a slot reservation after a floor unit animation completes or destroys.
        /// </summary>
        public void ReleaseReservation(BenchSlot slot, UnityEngine.Object requester = null)
        {
            SlotManager.Instance?.ReleaseReservation(slot, requester);
        }

        /// <summary>
        /// Checks if a slot is available for a floor unit animation target.
        /// </summary>
        public bool IsSlotAvailable(BenchSlot slot, UnityEngine.Object requester = null)
        {
            return SlotManager.Instance?.IsSlotAvailable(slot, requester) ?? false;
        }

        /// <summary>
        /// Checks if a world position is close enough to any empty slot center for a valid drop.
        /// </summary>
        public bool IsValidDropPosition(Vector3 position)
        {
            return SlotManager.Instance?.IsValidDropPosition(position) ?? false;
        }

        /// <summary>
        /// Removes a unit's slot binding (call when unit is destroyed or removed).
        /// </summary>
        public void UnregisterUnit(UnitInteractionController unit)
        {
            SlotManager.Instance?.UnregisterUnit(unit);
        }

        /// <summary>
        /// Gets the count of occupied slots.
        /// </summary>
        public int GetOccupiedSlotCount()
        {
            return SlotManager.Instance?.GetOccupiedSlotCount() ?? 0;
        }

        /// <summary>
        /// Gets the total number of slots.
        /// </summary>
        public int GetTotalSlotCount()
        {
            return SlotManager.Instance?.TotalSlots ?? 0;
        }

        /// <summary>
        /// Handles a displaced unit after another unit swapped into its slot.
        /// This is the PRIMARY movement method that triggers position change.
        /// </summary>
        public void HandleDisplacedUnit(UnitInteractionController unit, BenchSlot sourceSlot)
        {
            SlotManager.Instance?.HandleDisplacedUnit(unit, sourceSlot);
        }

        // ========== UNIT SPAWNING (delegates to UnitSpawner) ==========

        /// <summary>
        /// Spawns a unit on a specific slot. Delegates to UnitSpawner.
        /// </summary>
        public UnitInteractionController SpawnUnitOnSpecificSlot(UnitStatsSO stats, GameObject prefab, BenchSlot slot)
        {
            return UnitSpawner.Instance?.SpawnUnitOnSlot(stats, prefab, slot);
        }

        /// <summary>
        /// Spawns a unit on a specific slot (uses default prefab reference).
        /// </summary>
        public UnitInteractionController SpawnUnitOnSpecificSlot(UnitStatsSO stats, BenchSlot slot)
        {
            return UnitSpawner.Instance?.SpawnUnitOnSlot(stats, slot);
        }

        // ========== VISUAL STATE DELEGATION (delegates to BenchVisualController) ==========

        /// <summary>
        /// Shows all slot markers. Delegates to BenchVisualController.
        /// </summary>
        public void ShowAllSlots()
        {
            BenchVisualController.Instance?.ShowAllSlots();
        }

        /// <summary>
        /// Hides all slot markers. Delegates to BenchVisualController.
        /// </summary>
        public void HideAllSlots()
        {
            BenchVisualController.Instance?.HideAllSlots();
        }

        /// <summary>
        /// Immediately sets visibility. Delegates to BenchVisualController.
        /// </summary>
        public void SetSlotsVisibleImmediate(bool visible)
        {
            BenchVisualController.Instance?.SetSlotsVisibleImmediate(visible);
        }

        // ========== HOVER VISUAL STATE DELEGATION ==========

        /// <summary>
        /// Updates visual state to show hover effect on the valid slot under dragged unit.
        /// Called every frame during unit drag. Delegates to BenchVisualController.
        /// </summary>
        public void UpdateHoverVisuals(Forge.Core.Interaction.UnitInteractionController unit, Vector3 pos)
        {
            BenchVisualController.Instance?.UpdateUnitDragHover(unit, pos);
        }

        /// <summary>
        /// Updates hover visuals for card drag. Called every frame during card drag.
        /// Delegates to BenchVisualController.
        /// </summary>
        public void UpdateCardHoverVisuals(BenchSlot hoveredSlot)
        {
            BenchVisualController.Instance?.UpdateCardDragHover(hoveredSlot);
        }

        /// <summary>
        /// Clears all hover effects. Called when card drag ends without valid drop.
        /// Delegates to BenchVisualController.
        /// </summary>
        public void ResetCardHoverVisuals()
        {
            BenchVisualController.Instance?.ResetCardHover();
        }

        /// <summary>
        /// Resets all hover visuals. Called when drag ends or cancels.
        /// Delegates to BenchVisualController.
        /// </summary>
        public void ResetAllVisuals()
        {
            BenchVisualController.Instance?.ResetAllVisuals();
        }

        /// <summary>
        /// Hides merge highlight. Called at end of drag or when moving to invalid target.
        /// Delegates to BenchVisualController and clears unit aura state.
        /// </summary>
        public void HideMergeHighlight()
        {
            BenchVisualController.Instance?.HideMergeHighlight();

            if (_lastHoveredTarget != null)
            {
                _lastHoveredTarget.SetMergeHoverAura(false, true);
                _lastHoveredTarget = null;
            }
        }

        /// <summary>
        /// Validates if merging is possible between the dragged unit and unit at drop position.
        /// Returns detailed result for UI feedback.
        /// </summary>
        public EvolutionSystem.MergeResult ValidateMerge(UnitInteractionController draggedController, Vector3 position)
        {
            var draggedEntity = draggedController?.GetComponent<UnitEntity>();
            var targetEntity = DetectMergeTarget(draggedController, position);

            if (targetEntity == null)
            {
                HideMergeHighlight();
                return new EvolutionSystem.MergeResult
                {
                    CanMerge = false,
                    FailReason = EvolutionSystem.MergeFailReason.NullEntity
                };
            }

            var result = EvolutionSystem.ValidateUnitMerge(targetEntity, draggedEntity);

            // Only update highlight when target changes to prevent flickering
            if (_lastHoveredTarget != targetEntity)
            {
                if (_lastHoveredTarget != null)
                {
                    _lastHoveredTarget.SetMergeHoverAura(false, true);
                }
                _lastHoveredTarget = targetEntity;
            }

            if (targetEntity != null)
            {
                targetEntity.SetMergeHoverAura(true, result.CanMerge);
            }

            BenchVisualController.Instance?.ShowMergeHighlight(targetEntity.transform.position, result.CanMerge);

            return result;
        }

        /// <summary>
        /// Attempts a merge with detailed failure feedback.
        /// Returns true if merge succeeded.
        /// </summary>
        public bool TryMerge(UnitInteractionController draggedController, Vector3 dropPosition)
        {
            var draggedEntity = draggedController?.GetComponent<UnitEntity>();
            var targetEntity = DetectMergeTarget(draggedController, dropPosition);

            if (targetEntity == null)
            {
                return false;
            }

            var result = EvolutionSystem.ValidateUnitMerge(targetEntity, draggedEntity);

            if (!result.CanMerge)
            {
                ShowInvalidMergeFeedback(targetEntity, result.Reason);
                return false;
            }

            ExecuteMerge(targetEntity, draggedEntity, draggedController);
            return true;
        }

        // --- PRIVATE ---

        public UnitEntity DetectMergeTarget(UnitInteractionController dragged, Vector3 position)
        {
            if (dragged == null) return null;

            float detectionRadius = 1.2f;

            UnitEntity target = null;
            float closestDist = detectionRadius;

            var allUnits = SlotManager.Instance?.GetAllUnits();
            if (allUnits == null) return null;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit == dragged) continue;

                Vector3 posA = new Vector3(position.x, 0, position.z);
                Vector3 posB = new Vector3(unit.transform.position.x, 0, unit.transform.position.z);
                float dist = Vector3.Distance(posA, posB);

                if (dist < closestDist)
                {
                    var entity = unit.GetComponent<UnitEntity>();
                    if (entity != null)
                    {
                        closestDist = dist;
                        target = entity;
                    }
                }
            }
            return target;
        }

        private void ExecuteMerge(UnitEntity target, UnitEntity dragged, UnitInteractionController draggedController)
        {
            SlotManager.Instance?.UnregisterUnit(draggedController);
            HideMergeHighlight();
            target.Absorb(dragged);
        }

        private void ShowInvalidMergeFeedback(UnitEntity target, string reason)
        {
            var targetController = target.GetComponent<UnitInteractionController>();
            targetController?.TriggerInvalidMergeShake(0.3f, 0.15f);

            if (FloatingTextManager.Instance != null)
            {
                FloatingTextManager.Instance.SpawnMergeFailText(target.transform.position + Vector3.up * 1.5f, reason);
            }
        }
    }
}
