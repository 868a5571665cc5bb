/*
 * Controls how bench slots look. It shows or hides all slots from SlotManager one after another
 * with a short stagger, then does a later pass that forces any slot still in the wrong visibility.
 * It also highlights the slot under a dragged unit or card, and moves one reusable merge marker.
 * The singleton is set in Awake. Every entry point stops both the show and the hide coroutine
 * before it acts, so only one of them runs at a time. _lastHighlightedSlot holds the single slot
 * in a hover state, and that slot is returned to normal with SoftResetVisuals.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Bench
{
    public class BenchVisualController : MonoBehaviour
    {
        /// <summary>
        /// Each slot i starts its animation after i times _slotShowDelay, so 10 slots at 0.05 s are
        /// spread over 0.45 s; hiding uses the same stagger.
        /// </summary>
        [Header("Visibility Animation")]
        [SerializeField] private float _slotShowDelay = 0.05f;
        /// <summary>
        /// Extra time after the staggered hides before the fallback pass forces any slot that is
        /// still visible to hide.
        /// </summary>
        [SerializeField] private float _hideTimeout = 1f;

        public static BenchVisualController Instance { get; private set; }

        [Header("Merge Highlight")]
        [SerializeField] private GameObject _mergeHighlightPrefab;
        
        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = false;
        
        /// <summary>
        /// The only slot currently showing a hover state; it is null when nothing is highlighted.
        /// </summary>
        private BenchSlot _lastHighlightedSlot;
        private GameObject _currentMergeHighlight;
        /// <summary>
        /// Coroutine handles are non-null only while they run, and are cleared when the coroutine
        /// ends or is stopped.
        /// </summary>
        private Coroutine _hideCoroutine;
        private Coroutine _showCoroutine;

        private void Awake()
        {
            // A second instance destroys its own GameObject, so the first one stays the singleton.
            if (Instance != null && Instance != this) 
            { 
                Destroy(gameObject); 
                return; 
            }
            Instance = this;
        }

        private void Start()
        {
            if (_mergeHighlightPrefab != null)
            {
                // One marker is created and reused; ShowMergeHighlight does nothing if there is no
                // prefab.
                _currentMergeHighlight = Instantiate(_mergeHighlightPrefab);
                _currentMergeHighlight.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
        }

        public void ShowAllSlots()
        {
            Log("ShowAllSlots");
            // Stopping a pending hide matters here: otherwise its fallback pass could force-hide
            // slots that were just shown.
            if (_hideCoroutine != null) 
            {
                StopCoroutine(_hideCoroutine);
                _hideCoroutine = null;
            }
            if (_showCoroutine != null)
            {
                StopCoroutine(_showCoroutine);
                _showCoroutine = null;
            }

            var slots = SlotManager.Instance?.GetAllSlots();
            if (slots == null) return;

            _showCoroutine = StartCoroutine(ShowSlotsSequence(slots));
        }

        public void HideAllSlots()
        {
            Log("HideAllSlots");
            // Clears the hover highlight first, so a hidden slot does not keep it.
            ClearHighlight();
            
            if (_showCoroutine != null) 
            {
                StopCoroutine(_showCoroutine);
                _showCoroutine = null;
            }
            if (_hideCoroutine != null) 
            {
                StopCoroutine(_hideCoroutine);
                _hideCoroutine = null;
            }

            var slots = SlotManager.Instance?.GetAllSlots();
            if (slots == null) return;

            _hideCoroutine = StartCoroutine(HideSlotsWithFallback(slots));
        }
        
        /// <summary>
        /// Mostra slots em sequência com delay curto (Warcraft style)
        /// </summary>
        private System.Collections.IEnumerator ShowSlotsSequence(List<BenchSlot> slots)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] != null)
                {
                    float delay = i * _slotShowDelay;
                    slots[i].Show(delay);
                }
            }
            
            // With 8 slots: 8 * 0.05 + 0.5 = 0.9 s, then any slot that did not become visible is
            // shown at once.
            float totalDuration = slots.Count * _slotShowDelay + 0.5f;
            yield return new WaitForSeconds(totalDuration);
            
            foreach (var slot in slots)
            {
                if (slot != null && !slot.IsVisible)
                {
                    Log($"Safety: Forcing slot {slot.SlotId} to show");
                    slot.ForceShowImmediate();
                }
            }
            
            _showCoroutine = null;
        }
        
        /// <summary>
        /// Esconde slots com fallback de segurança para evitar bugs
        /// </summary>
        private System.Collections.IEnumerator HideSlotsWithFallback(List<BenchSlot> slots)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] != null)
                {
                    float delay = i * _slotShowDelay;
                    slots[i].Hide(delay);
                }
            }
            
            // With 8 slots and the default 1 s timeout the fallback waits 1.4 s; a slot still
            // visible then is forced hidden.
            float totalDuration = slots.Count * _slotShowDelay + _hideTimeout;
            yield return new WaitForSeconds(totalDuration);
            
            int forcedCount = 0;
            foreach (var slot in slots)
            {
                if (slot != null && slot.IsVisible)
                {
                    Log($"Safety fallback: Forcing slot {slot.SlotId} to hide");
                    slot.ForceHideImmediate();
                    forcedCount++;
                }
            }
            
            if (forcedCount > 0)
            {
                Log($"Safety fallback forced {forcedCount} slots to hide");
            }
            
            _hideCoroutine = null;
        }

        /// <summary>
        /// Skips animation altogether; the running coroutines are stopped first so their fallback
        /// passes cannot undo this state later.
        /// </summary>
        public void SetSlotsVisibleImmediate(bool visible)
        {
            Log($"SetSlotsVisibleImmediate: {visible}");
            
            if (_hideCoroutine != null)
            {
                StopCoroutine(_hideCoroutine);
                _hideCoroutine = null;
            }
            if (_showCoroutine != null)
            {
                StopCoroutine(_showCoroutine);
                _showCoroutine = null;
            }
            
            ClearHighlight();
            
            var slots = SlotManager.Instance?.GetAllSlots();
            if (slots == null) return;

            foreach (var slot in slots)
            {
                if (slot != null) 
                {
                    if (visible) slot.ForceShowImmediate();
                    else slot.ForceHideImmediate();
                }
            }
        }

        /// <summary>
        /// Has the same effect as SetSlotsVisibleImmediate(false).
        /// </summary>
        public void ForceHideAllImmediate()
        {
            Log("ForceHideAllImmediate");
            if (_hideCoroutine != null)
            {
                StopCoroutine(_hideCoroutine);
                _hideCoroutine = null;
            }
            if (_showCoroutine != null)
            {
                StopCoroutine(_showCoroutine);
                _showCoroutine = null;
            }
            
            ClearHighlight();
            
            var slots = SlotManager.Instance?.GetAllSlots();
            if (slots == null) return;
            
            foreach (var slot in slots) 
            {
                slot?.ForceHideImmediate();
            }
        }

        public void UpdateUnitDragHover(Interaction.UnitInteractionController draggedUnit, Vector3 hoverPos)
        {
            if (SlotManager.Instance == null) return;

            // The closest slot is only a candidate; it is highlighted only if it lies within
            // SnapRadius.
            var closest = SlotManager.Instance.GetClosestSlot(hoverPos);

            // When the hover moves to another slot, the old highlight is reset before anything
            // else, so two slots are never highlighted at once.
            if (_lastHighlightedSlot != null && _lastHighlightedSlot != closest)
            {
                _lastHighlightedSlot.SoftResetVisuals();
                _lastHighlightedSlot = null;
            }

            if (closest == null) return;

            // Height is ignored, so the distance is measured on the XZ plane.
            Vector3 flatHover = new Vector3(hoverPos.x, 0, hoverPos.z);
            Vector3 flatSlot = new Vector3(closest.transform.position.x, 0, closest.transform.position.z);

            if (Vector3.Distance(flatHover, flatSlot) > SlotManager.Instance.SnapRadius)
            {
                if (_lastHighlightedSlot != null)
                {
                    _lastHighlightedSlot.SoftResetVisuals();
                    _lastHighlightedSlot = null;
                }
                return;
            }

            // The slot the dragged unit already stands on is never highlighted, and its highlight
            // is cleared if it had one.
            if (closest.Occupant == draggedUnit)
            {
                if (_lastHighlightedSlot == closest) 
                {
                    closest.SoftResetVisuals();
                    _lastHighlightedSlot = null;
                }
                return;
            }

            // An empty slot shows as a drop target; an occupied one shows as a possible merge.
            SlotState state = (closest.Occupant == null) ? SlotState.HoverEmpty : SlotState.HoverMerge;
            closest.SetState(state, false);
            _lastHighlightedSlot = closest;
        }

        public void UpdateCardDragHover(BenchSlot slot)
        {
            if (_lastHighlightedSlot != null && _lastHighlightedSlot != slot) 
            {
                _lastHighlightedSlot.SoftResetVisuals();
                _lastHighlightedSlot = null;
            }

            // Highlights only free slots, and skips the call when that slot is already
            // highlighted.
            if (slot != null && slot.IsAvailable(null) && _lastHighlightedSlot != slot)
            {
                slot.SetState(SlotState.HoverEmpty, false);
                _lastHighlightedSlot = slot;
            }
        }

        public void ResetCardHover()
        {
            ClearHighlight();
        }
        
        /// <summary>
        /// Unlike ClearHighlight, this hides the merge marker and runs the full ForceResetVisuals
        /// on every slot.
        /// </summary>
        public void ResetAllVisuals()
        {
            Log("ResetAllVisuals");
            ClearHighlight();
            HideMergeHighlight();
            
            var slots = SlotManager.Instance?.GetAllSlots();
            if (slots != null)
            {
                foreach (var slot in slots) slot?.ForceResetVisuals();
            }
        }

        private void ClearHighlight()
        {
            if (_lastHighlightedSlot != null)
            {
                _lastHighlightedSlot.SoftResetVisuals();
                _lastHighlightedSlot = null;
            }
        }
        
        public void ShowMergeHighlight(Vector3 position, bool canMerge)
        {
            if (_currentMergeHighlight == null) return;
            
            _currentMergeHighlight.SetActive(true);
            _currentMergeHighlight.transform.position = position;
            
            var renderer = _currentMergeHighlight.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Reading Renderer.material gives this renderer its own copy of the material, so
                // the green or red color does not change the prefab's shared material.
                renderer.material.color = canMerge ? Color.green : Color.red;
            }
        }
        
        public void HideMergeHighlight()
        {
            if (_currentMergeHighlight != null)
            {
                _currentMergeHighlight.SetActive(false);
            }
        }

        private void Log(string msg)
        {
            // Logs only when _showDebugLogs is on, which it is not by default.
            if (_showDebugLogs)
                Debug.Log($"<color=#AAFFAA>[BenchVisualController]</color> {msg}");
        }
    }
}
