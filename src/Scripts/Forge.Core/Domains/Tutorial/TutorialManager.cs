/*
 * Runs a first-launch tutorial as an ordered array of steps, each waiting for one trigger before
 * moving on. Start checks the save profile or the force flag, then a coroutine waits for the
 * Shopping phase and begins at step 0. Events from BattleEventBus, ShopManager, GameLoopManager
 * and BenchSlotEvents are hooked only while the tutorial runs, and each handler advances only when
 * the current step's AdvanceTrigger matches; Automatic steps advance from a timer, and the confirm
 * call advances whatever step is current. Every advance goes through TryAdvance, and running past
 * the last step, or skipping, marks the profile complete and saves it.
 */
using System;
using System.Collections;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.View.UI.Tutorial;
using UnityEngine;

namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// TutorialManager — orchestrates the interactive tutorial shown on first game launch.
    /// Subscribes to game events via BattleEventBus and GameLoopManager.
    /// </summary>
    public class TutorialManager : MonoBehaviour
    {
        // ─────────────── Singleton ───────────────

        public static TutorialManager Instance { get; private set; }

        // ─────────────── Inspector ───────────────

        [Header("═══ STEPS ═══")]
        [Tooltip("Ordered list of tutorial steps. Must match TutorialStepId order.")]
        [SerializeField] private TutorialStepSO[] _steps;

        [Header("═══ DEBUG ═══")]
        [Tooltip("When true, always shows the tutorial regardless of save data. Useful for testing.")]
        [SerializeField] private bool _forceTutorial;

        [SerializeField] private bool _showDebugLogs;

        // ─────────────── State ───────────────

        private bool _isActive;
        /// <summary>
        /// -1 means no step is active; CurrentStep returns null for it and for any index outside
        /// _steps.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Gate read by every advance path: true from the moment a step is shown until its first
        /// trigger is handled, so one step consumes one trigger.
        /// </summary>
        private bool _awaitingTrigger;
        /// <summary>
        /// Pending timer of an Automatic step, stopped when the step advances another way so a
        /// stale timer cannot skip the following step.
        /// </summary>
        private Coroutine _autoAdvanceCoroutine;

        // ─────────────── Public API ───────────────

        /// <summary>True if the tutorial is currently running (any step is active).</summary>
        public bool IsTutorialActive => _isActive;

        /// <summary>The currently active step, or null if none.</summary>
        public TutorialStepSO CurrentStep =>
            _currentIndex >= 0 && _currentIndex < _steps.Length ? _steps[_currentIndex] : null;

        /// <summary>The current step ID, or TutorialStepId.None.</summary>
        public TutorialStepId CurrentStepId => CurrentStep?.StepId ?? TutorialStepId.None;

        /// <summary>Current step index (0-based), or -1 if not active.</summary>
        public int CurrentIndex => _currentIndex;

        /// <summary>Fired whenever the active step changes.</summary>
        public event Action<TutorialStepSO> OnStepChanged;

        /// <summary>Fired once when the full tutorial sequence is complete.</summary>
        public event Action OnTutorialComplete;

        // ─────────────── Lifecycle ───────────────

        private void Awake()
        {
            // A duplicate manager destroys its GameObject before it can claim Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Decided once at Start; when the tutorial should not show, no game events are hooked
            // at all.
            if (ShouldShowTutorial())
                StartCoroutine(WaitForShopThenBegin());
        }

        private void OnDestroy()
        {
            // Also runs after CompleteTutorial has already unsubscribed; removing a handler that
            // is not registered does nothing.
            UnsubscribeGameEvents();
            if (Instance == this) Instance = null;
        }

        // ─────────────── Tutorial Flow ───────────────

        private bool ShouldShowTutorial()
        {
            if (_forceTutorial) return true;
            // Without a loaded profile the tutorial stays off unless forced.
            if (SaveManager.Instance?.CurrentProfile == null) return false;
            return !SaveManager.Instance.CurrentProfile.HasCompletedTutorial;
        }

        /// <summary>
        /// Polls once per frame, so if the game is already in Shopping the tutorial begins two
        /// frames later.
        /// </summary>
        private IEnumerator WaitForShopThenBegin()
        {
            // Wait for GameLoopManager to be ready
            while (GameLoopManager.Instance == null)
                yield return null;

            // Wait until we actually enter the Shopping phase
            while (GameLoopManager.Instance.CurrentPhase != GamePhase.Shopping)
                yield return null;

            // Give the UI 2 frames to finish populating shop slots
            yield return null;
            yield return null;

            BeginTutorial();
        }

        private void BeginTutorial()
        {
            // Ensure the TutorialViewController GameObject is active before the tutorial starts
            // so that step updates are visible.
            var vc = UnityEngine.Object.FindObjectOfType<TutorialViewController>(true);
            // The true argument includes inactive objects in the search, which is what lets a
            // disabled view be found and switched on.
            if (vc != null && !vc.gameObject.activeSelf)
                vc.gameObject.SetActive(true);

            _isActive = true;
            // Subscribing before AdvanceToStep(0) lets step 0's trigger fire as soon as that step
            // is shown.
            SubscribeGameEvents();
            Log("Tutorial started.");
            AdvanceToStep(0);
        }

        private void AdvanceToStep(int index)
        {
            // Running past the end completes the tutorial; with an empty _steps array,
            // AdvanceToStep(0) finishes at once and still saves completion.
            if (index >= _steps.Length)
            {
                CompleteTutorial();
                return;
            }

            _currentIndex = index;
            // Re-armed here for the new step after TryAdvance cleared it for the old one.
            _awaitingTrigger = true;

            TutorialStepSO step = _steps[_currentIndex];
            Log($"Step [{step.StepId}] — trigger: {step.AdvanceTrigger}");
            // Listeners get the step after the index is updated, so CurrentStep already returns it
            // inside the callback.
            OnStepChanged?.Invoke(step);

            // If this step is Automatic, kick off the delay coroutine
            if (step.AdvanceTrigger == TutorialTriggerType.Automatic)
            {
                // Only one auto-advance timer runs at a time.
                if (_autoAdvanceCoroutine != null)
                    StopCoroutine(_autoAdvanceCoroutine);
                _autoAdvanceCoroutine = StartCoroutine(AutoAdvanceAfterDelay(step.AutoAdvanceDelay));
            }
        }

        private IEnumerator AutoAdvanceAfterDelay(float delay)
        {
            // A realtime wait, so the delay passes even while Time.timeScale is 0; a delay of 2
            // advances two real seconds after the step appears.
            if (delay > 0f)
                yield return new WaitForSecondsRealtime(delay);
            else
                yield return null; // wait one frame

            // TryAdvance rechecks the gate, so a step already advanced, or a tutorial skipped in
            // the meantime, is left alone.
            TryAdvance();
        }

        /// <summary>
        /// Called by TutorialViewController when the player presses a confirmation button.
        /// </summary>
        public void OnPlayerConfirmed()
        {
            // Ignores the confirm when no step is waiting; the step's AdvanceTrigger is not
            // checked, so any waiting step advances.
            if (!_isActive || !_awaitingTrigger) return;

            var step = CurrentStep;
            if (step == null) return;

            TryAdvance();
        }

        /// <summary>Immediately skips the tutorial (called by the Skip Tutorial button).</summary>
        public void SkipTutorial()
        {
            // Completes from any state, so completion is saved and OnTutorialComplete fires even
            // if the tutorial never started.
            Log("Tutorial skipped by player.");
            CompleteTutorial();
        }

        // ─────────────── Trigger Handling ───────────────

        private void TryAdvance()
        {
            // The flag is cleared before the index changes, so a trigger raised during this call
            // cannot advance twice; AdvanceToStep re-arms it for the next step.
            if (!_isActive || !_awaitingTrigger) return;
            _awaitingTrigger = false;

            // Stops an Automatic step's timer when that step advanced some other way, so the timer
            // cannot later skip the next step.
            if (_autoAdvanceCoroutine != null)
            {
                StopCoroutine(_autoAdvanceCoroutine);
                _autoAdvanceCoroutine = null;
            }

            AdvanceToStep(_currentIndex + 1);
        }

        private void CompleteTutorial()
        {
            // Back to idle: with the index at -1, CurrentStep is null and CurrentStepId is None.
            _isActive = false;
            _awaitingTrigger = false;
            _currentIndex = -1;

            UnsubscribeGameEvents();

            // Persist completion to save file
            if (SaveManager.Instance?.CurrentProfile != null)
            {
                SaveManager.Instance.CurrentProfile.HasCompletedTutorial = true;
                // Completion is stored only when a profile exists; a forced tutorial without one
                // finishes without saving.
                SaveManager.Instance.SaveProfile(false);
            }

            // Fires after state is reset and events are removed, so listeners already see
            // IsTutorialActive as false.
            OnTutorialComplete?.Invoke();
            Log("Tutorial complete!");
        }

        // ─────────────── Game Event Subscriptions ───────────────

        private void SubscribeGameEvents()
        {
            // Hooks only the instances present when the tutorial begins; a missing system leaves
            // its trigger types unable to fire.
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnUnitPurchased += HandleUnitPurchased;
                BattleEventBus.Instance.OnUnitSold += HandleUnitSold;
                BattleEventBus.Instance.OnUnitReturnedToHand += HandleUnitReturnedToHand;
            }

            if (ShopManager.Instance != null)
                ShopManager.Instance.OnShopClosed += HandleShopClosed;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;

            // A static event, so this subscription is not tied to any scene object and is removed
            // only by UnsubscribeGameEvents.
            BenchSlotEvents.OnAnySlotOccupied += HandleBenchSlotOccupied;
        }

        private void UnsubscribeGameEvents()
        {
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnUnitPurchased -= HandleUnitPurchased;
                BattleEventBus.Instance.OnUnitSold -= HandleUnitSold;
                BattleEventBus.Instance.OnUnitReturnedToHand -= HandleUnitReturnedToHand;
            }

            if (ShopManager.Instance != null)
                ShopManager.Instance.OnShopClosed -= HandleShopClosed;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;

            BenchSlotEvents.OnAnySlotOccupied -= HandleBenchSlotOccupied;
        }

        // ─────────────── Event Handlers ───────────────

        private void HandleUnitPurchased(UnitStatsSO stats, bool isFree)
        {
            // Every handler follows this pattern: ignore events unless a step is waiting, then
            // advance only if the current step's trigger matches this event.
            if (!_isActive || !_awaitingTrigger) return;
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.UnitPurchased)
                TryAdvance();
        }

        private void HandleUnitSold(UnitEntity unit, int price)
        {
            if (!_isActive || !_awaitingTrigger) return;
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.UnitSold)
                TryAdvance();
        }

        private void HandleUnitReturnedToHand(UnitEntity unit)
        {
            if (!_isActive || !_awaitingTrigger) return;
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.UnitReturnedToHand)
                TryAdvance();
        }

        private void HandleShopClosed()
        {
            if (!_isActive || !_awaitingTrigger) return;
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.ShopClosed)
                TryAdvance();
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            if (!_isActive || !_awaitingTrigger) return;
            // A BattlePressed step advances when the phase becomes Combat, not on any button
            // event.
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.BattlePressed && phase == GamePhase.Combat)
                TryAdvance();
        }

        private void HandleBenchSlotOccupied()
        {
            if (!_isActive || !_awaitingTrigger) return;
            if (CurrentStep?.AdvanceTrigger == TutorialTriggerType.UnitPlacedOnBench)
                TryAdvance();
        }

        // ─────────────── Logging ───────────────

        private void Log(string message)
        {
            // Messages print only when _showDebugLogs is set.
            if (_showDebugLogs)
                Debug.Log($"<color=#FFD700>[TutorialManager]</color> {message}");
        }
    }
}
