/*
 * Moves the hand's container up or down and dims non-dragged cards as the game phase and the
 * player's input change, using DOTween. Phase events from GameLoopManager set `_currentPhase` and
 * whether the controller is active, and Update then polls card hover and drag state every frame.
 * In Setup, an idle timer sinks the hand; in Shopping, the hand stays sunk and peeks up while the
 * pointer is near it. Drag callbacks push a `DragHidden` state that stops both polling paths until
 * `OnCardDragEnded` picks the next state. Every container move goes through `AnimateHandPosition`,
 * so only one container tween runs at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using CraftCards;
using Forge.Core.Systems;
using Forge.Core.Enums;

namespace Forge.View.UI
{
    /// <summary>
    /// Controls the visibility and positioning of player cards (hand) during state transitions.
    /// Three modes:
    ///   - Drawing/Merchant (Normal):   hand sits at natural position
    ///   - Crafting (Setup):            auto-hide after idle, return on interaction
    ///   - Shopping:                    always hidden, peek on card hover
    /// </summary>
    public class HandVisibilityController : MonoBehaviour
    {
        #region State Machine
        
        /// <summary>
        /// The current visual state. Together with `_currentPhase`, it decides which transitions
        /// Update may trigger, and each `TransitionTo*` method returns early when it is already in
        /// its target state.
        /// </summary>
        private enum HandState
        {
            Normal,         // Default visible state (Drawing, Merchant)
            Idle,           // No interaction for X seconds (Setup only)
            DragHidden,     // During card drag
            ShoppingHidden, // Always hidden in Shopping phase
            ShoppingPeek    // Peek preview on card hover during Shopping
        }
        
        #endregion

        #region Inspector Fields - References
        
        [Header("References")]
        [SerializeField] private HandManager _handManager;
        /// <summary>
        /// If this is left empty, `CacheOriginalPosition` falls back to the RectTransform on the
        /// HandManager's own GameObject.
        /// </summary>
        [SerializeField] private RectTransform _handContainer;
        
        #endregion

        #region Inspector Fields - Idle Animation
        
        [Header("Idle Sink Effect")]
        [Tooltip("Quanto as cards afundam quando idle (pixels)")]
        [SerializeField] private float _idleSinkAmount = 80f;
        
        [Tooltip("Tempo sem interacao para considerar idle")]
        [SerializeField] private float _idleTimeout = 2f;
        
        [Tooltip("Duracao da animacao de afundar")]
        [SerializeField] private float _sinkDuration = 0.4f;
        
        #endregion
        
        #region Inspector Fields - Shopping Phase
        
        [Header("Shopping Phase")]
        [Tooltip("Quanto as cards ficam escondidas durante Shopping (pixels)")]
        [SerializeField] private float _shoppingSinkAmount = 120f;
        
        [Tooltip("Quanto as cards sobem no hover durante Shopping (pixels, relativo ao sink)")]
        [SerializeField] private float _hoverPeekAmount = 40f;
        
        [Tooltip("Duracao do peek no hover")]
        [SerializeField] private float _peekDuration = 0.3f;
        
        #endregion
        
        #region Inspector Fields - Drag Animation
        
        [Header("Drag Hide Effect")]
        [Tooltip("Quanto as outras cards descem durante drag")]
        [SerializeField] private float _dragHideAmount = 200f;
        
        [Tooltip("Duracao da animacao de esconder")]
        [SerializeField] private float _hideDuration = 0.25f;
        
        [Tooltip("Escala da card sendo arrastada"), Range(0.5f, 1f)]
        [SerializeField] private float _draggedCardScale = 0.85f;
        
        #endregion

        #region Inspector Fields - DOTween
        
        [Header("Easing")]
        [SerializeField] private Ease _sinkEase = Ease.OutQuad;
        [SerializeField] private Ease _riseEase = Ease.OutBack;
        [SerializeField] private Ease _hideEase = Ease.InQuad;
        [SerializeField] private Ease _showEase = Ease.OutBack;
        [SerializeField] private Ease _peekEase = Ease.OutQuint;
        
        #endregion

        #region Private Fields
        
        /// <summary>
        /// Set by the `TransitionTo*` methods and by the drag callbacks. `DragHidden` blocks both
        /// `CheckIdleState` and `UpdateShoppingHover`.
        /// </summary>
        private HandState _currentState = HandState.Normal;
        private GamePhase _currentPhase = GamePhase.Setup;
        /// <summary>
        /// `Time.time` of the last hover, drag or public reset. Setup idling is measured from this
        /// value.
        /// </summary>
        private float _lastInteractionTime;
        
        // Drag tracking
        private CardInteraction _currentDraggedCard;
        private Dictionary<CardInteraction, Vector3> _originalPositions = new Dictionary<CardInteraction, Vector3>();
        
        // Hand tween
        private Tween _handTween;
        /// <summary>
        /// The rest position that every sink, peek and reset target is offset from, read from
        /// `anchoredPosition`.
        /// </summary>
        private Vector3 _originalHandPosition;
        
        // Guards
        private bool _isEnabled;
        /// <summary>
        /// Makes the rest position a one-time capture, so calling `CacheOriginalPosition` again
        /// while the hand is sunk cannot store a sunk position as the rest point.
        /// </summary>
        private bool _originalPositionCached;
        /// <summary>
        /// Set while a Shopping peek comes from the pointer. `ReturnToHiddenAfterPeek` checks it so
        /// a timed peek does not hide a hand that is in use.
        /// </summary>
        private bool _isHoveringHand;
        /// <summary>
        /// Set by `NotifySold` and stays set until the next drag end in Shopping consumes it.
        /// </summary>
        private bool _soldCardThisFrame;
        /// <summary>
        /// During Shopping, hover loss cannot hide the peeked hand before this time.
        /// </summary>
        private float _newCardPeekEndTime;
        
        #endregion

        /// <summary>
        /// A single-instance accessor. The last instance to wake overwrites it.
        /// </summary>
        public static HandVisibilityController Instance { get; private set; }

        #region Unity Lifecycle
        
        private void Awake()
        {
            Instance = this;
            CacheOriginalPosition();
        }

        private void OnDestroy()
        {
            // Clears the reference only when it still points here, so destroying an older instance
            // does not wipe out a newer one.
            if (Instance == this) Instance = null;
        }
        
        private void OnEnable()
        {
            SubscribeEvents();
            
            // Catches up with a phase that is already running, since the event subscription only
            // reports later changes.
            if (GameLoopManager.Instance != null)
            {
                _currentPhase = GameLoopManager.Instance.CurrentPhase;
                // Only Setup and Shopping turn the controller on. In any other phase, Update does
                // nothing.
                _isEnabled = IsActivePhase(_currentPhase);
                
                if (_isEnabled)
                {
                    CacheOriginalPosition();
                    _lastInteractionTime = Time.time;
                    ApplyPhaseState(_currentPhase);
                }
            }
            else
            {
                _lastInteractionTime = Time.time;
            }
        }
        
        private void OnDisable()
        {
            UnsubscribeEvents();
            KillTweens();
        }
        
        private void Update()
        {
            // Not enabled means a phase other than Setup or Shopping, or an OnEnable that ran
            // without a GameLoopManager.
            if (!_isEnabled) return;
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
            
            DetectInteraction();
            
            // Only Setup and Shopping reach this point, so the else branch is the Setup idle
            // logic.
            if (_currentPhase == GamePhase.Shopping)
            {
                UpdateShoppingHover();
            }
            else
            {
                CheckIdleState();
            }
        }
        
        #endregion

        #region Original Position
        
        private void CacheOriginalPosition()
        {
            // Tries to find the container before deciding whether it can cache a rest position.
            if (_handContainer == null && _handManager != null)
            {
                _handContainer = _handManager.GetComponent<RectTransform>();
            }
            
            // If the container is still missing, nothing is cached, and a later phase change or
            // OnEnable tries again.
            if (_handContainer != null && !_originalPositionCached)
            {
                _originalHandPosition = _handContainer.anchoredPosition;
                _originalPositionCached = true;
            }
        }
        
        #endregion
        
        #region Phase State Machine
        
        /// <summary>
        /// Returns true if this phase should have hand animations enabled.
        /// Drawing and Merchant phases show hand in normal visible state.
        /// </summary>
        private bool IsActivePhase(GamePhase phase)
        {
            // For any other phase, `OnPhaseChanged` snaps the hand back at once with
            // `ResetToNormal`.
            return phase == GamePhase.Setup || phase == GamePhase.Shopping;
        }
        
        private void SubscribeEvents()
        {
            if (GameLoopManager.Instance == null) return;
            GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
        }
        
        private void UnsubscribeEvents()
        {
            // Needs the same GameLoopManager instance that `SubscribeEvents` used. If the manager
            // is gone, there is nothing to detach.
            if (GameLoopManager.Instance == null) return;
            GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
        }
        
        private void OnPhaseChanged(GamePhase phase)
        {
            _currentPhase = phase;
            _isEnabled = IsActivePhase(phase);
            
            // Leaving the active phases snaps the hand back without animation and restores every
            // card.
            if (!_isEnabled)
            {
                ResetToNormal();
                return;
            }
            
            CacheOriginalPosition();
            // Restarts the idle clock, so a new Setup phase does not sink the hand right away
            // because of an old timestamp.
            _lastInteractionTime = Time.time;
            ApplyPhaseState(phase);
        }
        
        private void ApplyPhaseState(GamePhase phase)
        {
            // Shopping starts sunk. Setup starts in Normal and leaves sinking to `CheckIdleState`.
            switch (phase)
            {
                case GamePhase.Shopping:
                    TransitionToShoppingHidden();
                    break;
                    
                default:
                    // Setup: idle auto-hide / return handled in Update
                    _currentState = HandState.Normal;
                    break;
            }
        }
        
        #endregion

        #region Shopping Hover
        
        private void UpdateShoppingHover()
        {
            // While a card is dragged, `OnCardDragEnded` decides what comes next, so hover polling
            // must not compete with it.
            if (_currentState == HandState.DragHidden) return;
            
            bool mouseInHand = IsMouseOverHand();
            
            // Only the change into peek starts a tween. Staying in the hand while already peeking
            // does nothing.
            if (mouseInHand && _currentState != HandState.ShoppingPeek)
            {
                _isHoveringHand = true;
                TransitionToShoppingPeek();
            }
            else if (!mouseInHand && _currentState == HandState.ShoppingPeek && Time.time >= _newCardPeekEndTime)
            {
                // Reached only when the pointer has left and any new-card peek window set by
                // `PeekForNewCard` has passed.
                _isHoveringHand = false;
                TransitionToShoppingHidden();
            }
        }
        
        private bool IsMouseOverHand()
        {
            // Check if HandManager reports any card dragging (buy or free)
            if (_handManager != null && _handManager.IsAnyCardDragging)
                return true;
            
            // Check individual card interactions
            var cards = _handManager?.GetComponentsInChildren<CardInteraction>();
            // A card's hover or drag counts even when the pointer is above the bottom zone.
            if (cards != null)
            {
                foreach (var card in cards)
                {
                    if (card != null && (card.IsHovering || card.IsDragging))
                        return true;
                }
            }
            
            // Check if mouse is in the hand zone (bottom portion of screen)
            if (_handContainer != null)
            {
                float mouseY = Input.mousePosition.y;
                // The bottom 15% of the screen counts as the hand zone. For example, on a screen
                // 1080 pixels high, any pointer y below 162 counts as over the hand.
                float handZoneBottom = Screen.height * 0.15f;
                return mouseY < handZoneBottom;
            }
            
            return false;
        }
        
        #endregion

        #region Shopping Hidden/Peek
        
        private void TransitionToShoppingHidden()
        {
            if (_currentState == HandState.ShoppingHidden) return;
            
            _currentState = HandState.ShoppingHidden;
            
            // Shopping rest point. With the defaults, this is the rest position moved down by 120.
            Vector3 sinkTarget = _originalHandPosition + Vector3.down * _shoppingSinkAmount;
            AnimateHandPosition(sinkTarget, _sinkDuration, _sinkEase);
        }
        
        private void TransitionToShoppingPeek()
        {
            if (_currentState == HandState.ShoppingPeek) return;
            
            _currentState = HandState.ShoppingPeek;
            
            // Peek: show cards slightly above their hidden position
            Vector3 peekTarget = _originalHandPosition + Vector3.down * (_shoppingSinkAmount - _hoverPeekAmount);
            AnimateHandPosition(peekTarget, _peekDuration, _peekEase);
        }
        
        #endregion
        
        #region Interaction Detection
        
        private void DetectInteraction()
        {
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
            
            // Check if any card is being dragged
            if (_handManager != null && _handManager.IsAnyCardDragging)
            {
                // A drag anywhere in the hand keeps the idle timer fresh, even if no
                // CardInteraction child reports it.
                _lastInteractionTime = Time.time;
            }
            
            // Check if mouse is hovering over cards
            var cards = _handManager?.GetComponentsInChildren<CardInteraction>();
            if (cards != null)
            {
                foreach (var card in cards)
                {
                    // One hovering or dragging card is enough to refresh the timer, so the loop
                    // stops at the first match.
                    if (card.IsHovering || card.IsDragging)
                    {
                        _lastInteractionTime = Time.time;
                        break;
                    }
                }
            }
        }
        
        #endregion
        
        #region Idle State Management (Setup phase only)
        
        private void CheckIdleState()
        {
            // During a drag, `OnCardDragEnded` sets the next state, so idle checks wait.
            if (_currentState == HandState.DragHidden) return;
            
            float idleTime = Time.time - _lastInteractionTime;
            
            // Example with the defaults: after the last interaction at t=10, the hand sinks at
            // t=12. Any hover after that makes idleTime smaller than 2 again and raises the hand.
            if (idleTime >= _idleTimeout && _currentState != HandState.Idle)
            {
                TransitionToIdle();
            }
            else if (idleTime < _idleTimeout && _currentState == HandState.Idle)
            {
                // User returned, bring hand back
                TransitionToNormal();
            }
        }
        
        private void TransitionToIdle()
        {
            if (_currentState == HandState.Idle) return;
            
            _currentState = HandState.Idle;
            Vector3 sinkTarget = _originalHandPosition + Vector3.down * _idleSinkAmount;
            AnimateHandPosition(sinkTarget, _sinkDuration, _sinkEase);
        }
        
        private void TransitionToNormal()
        {
            if (_currentState == HandState.Normal) return;
            
            HandState previousState = _currentState;
            _currentState = HandState.Normal;
            
            // Rising from idle uses the rise ease. Coming back from a drag uses the show ease.
            Ease ease = previousState == HandState.Idle ? _riseEase : _showEase;
            AnimateHandPosition(_originalHandPosition, _sinkDuration, ease);
            
            // Only a drag has lowered and faded the other cards, so only that case needs them
            // restored.
            if (previousState == HandState.DragHidden)
            {
                ShowAllCards();
            }
        }
        
        private void ResetToNormal()
        {
            // Stops any container tween first, so it cannot move the hand away from the position
            // snapped below.
            KillTweens();
            _currentState = HandState.Normal;
            _isHoveringHand = false;
            
            if (_handContainer != null)
            {
                // Sets the position at once rather than animating, so the hand is at rest when the
                // phase becomes inactive.
                _handContainer.anchoredPosition = _originalHandPosition;
            }
            
            ShowAllCards();
        }
        
        #endregion

        #region Drag Effects
        
        /// <summary>
        /// Called when a card drag starts.
        /// </summary>
        public void OnCardDragStarted(CardInteraction draggedCard)
        {
            // Outside Setup and Shopping, drags get no hide effect.
            if (!_isEnabled) return;
            
            // A repeated start for the same card only refreshes the timer, so the hide and scale
            // tweens are not restarted.
            if (_currentState == HandState.DragHidden && _currentDraggedCard == draggedCard)
            {
                _lastInteractionTime = Time.time;
                return;
            }
            
            _currentDraggedCard = draggedCard;
            // Entering this state stops idle and hover polling, but the container stays where it
            // was. Only the cards move and fade.
            _currentState = HandState.DragHidden;
            _lastInteractionTime = Time.time;
            
            HideOtherCards(draggedCard);
            
            if (draggedCard != null)
            {
                draggedCard.VisualTarget.DOKill();
                // Scales from `BaseScale`, not from the current scale, so repeated drags do not
                // shrink the card further. With the defaults, the target is 0.85 × BaseScale.
                draggedCard.VisualTarget.DOScale(draggedCard.BaseScale * _draggedCardScale, _hideDuration)
                    .SetEase(Ease.OutQuad);
            }
        }
        
        /// <summary>
        /// Called when card drag ends.
        /// </summary>
        public void OnCardDragEnded()
        {
            if (!_isEnabled) return;
            
            // Restores the dragged card to its base scale with an overshooting ease.
            if (_currentDraggedCard != null)
            {
                var t = _currentDraggedCard.VisualTarget;
                t?.DOScale(_currentDraggedCard.BaseScale, _hideDuration)
                    .SetEase(Ease.OutBack);
            }
            
            _currentDraggedCard = null;
            _lastInteractionTime = Time.time;
            
            if (_currentPhase == GamePhase.Shopping)
            {
                // Clears the hover flag so the state chosen below does not depend on hover left
                // over from before the drag.
                _isHoveringHand = false;
                ShowAllCards();
                
                // If a card was bought, stay in peek/show state so new card isn't hidden
                if (_soldCardThisFrame)
                {
                    _soldCardThisFrame = false;
                    TransitionToShoppingPeek();
                    return;
                }
                
                // `TransitionToShoppingHidden` runs fully here because the state is still
                // `DragHidden`, not `ShoppingHidden`.
                TransitionToShoppingHidden();
            }
            else
            {
                // In Setup, this restores the container and, because the previous state was
                // `DragHidden`, every card.
                TransitionToNormal();
            }
        }
        
        /// <summary>
        /// Called when a card is sold, so we can react.
        /// </summary>
        public void NotifySold()
        {
            // Only sets a flag. The visible reaction happens when `OnCardDragEnded` runs next in
            // Shopping.
            _soldCardThisFrame = true;
        }
        
        /// <summary>
        /// Hides all cards except the one being dragged.
        /// </summary>
        private void HideOtherCards(CardInteraction except)
        {
            // Uses the same child lookup as `ShowAllCards`, so cards added during a drag are
            // restored even though they were never hidden.
            var cards = _handManager?.GetComponentsInChildren<CardInteraction>();
            if (cards == null) return;
            
            foreach (var card in cards)
            {
                if (card == null || card == except) continue;
                
                if (card.VisualTarget != null)
                {
                    card.VisualTarget.DOKill();
                    // Moves each card's visual child, not the card root, to a local Y of -200 with
                    // the defaults. `ShowAllCards` returns it to 0.
                    card.VisualTarget
                        .DOLocalMoveY(-_dragHideAmount, _hideDuration)
                        .SetEase(_hideEase);
                }
                
                var canvasGroup = card.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    // Fades to 30% opacity rather than fully hiding the cards.
                    DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0.3f, _hideDuration);
                }
            }
        }
        
        /// <summary>
        /// Shows all cards (resets positions).
        /// </summary>
        private void ShowAllCards()
        {
            var cards = _handManager?.GetComponentsInChildren<CardInteraction>();
            if (cards == null) return;
            
            foreach (var card in cards)
            {
                if (card == null) continue;
                
                if (card.VisualTarget != null)
                {
                    // Kills the visual's current tweens so this return to local Y 0 replaces any
                    // hide still running.
                    card.VisualTarget.DOKill();
                    card.VisualTarget
                        .DOLocalMoveY(0f, _hideDuration)
                        .SetEase(_showEase);
                }
                
                var canvasGroup = card.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    canvasGroup.DOKill();
                    DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 1f, _hideDuration);
                }
            }
            
            // Runs on every restore, so the dictionary is empty after each drag ends or phase
            // reset.
            _originalPositions.Clear();
        }
        
        #endregion
        
        #region Animation
        
        private void AnimateHandPosition(Vector3 target, float duration, Ease ease)
        {
            // With no container there is nothing to move. State changes still happen in the
            // callers.
            if (_handContainer == null) return;
            
            // Only one container tween exists at a time. A new transition replaces the old one
            // partway instead of running alongside it.
            KillTweens();
            
            // The cast to Vector2 drops z, since `anchoredPosition` is two-dimensional.
            _handTween = DOTween.To(
                () => _handContainer.anchoredPosition,
                x => _handContainer.anchoredPosition = x,
                (Vector2)target,
                duration
            ).SetEase(ease);
        }
        
        private void KillTweens()
        {
            _handTween?.Kill();
            _handTween = null;
        }
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Forces the hand to return to normal visible state.
        /// </summary>
        public void ForceNormalState()
        {
            // Resetting the timer first keeps `CheckIdleState` in Setup from sinking the hand
            // again on the next frame.
            _lastInteractionTime = Time.time;
            ResetToNormal();
        }
        
        /// <summary>
        /// Resets the idle timer (call when player performs an action).
        /// </summary>
        public void ResetIdleTimer()
        {
            _lastInteractionTime = Time.time;
        }
        
        /// <summary>
        /// Briefly shows the hand peeked up, then sinks back.
        /// Useful when a new card is drawn during Shopping.
        /// </summary>
        public void PeekForNewCard()
        {
            // Outside Shopping the hand is not sunk, so there is nothing to peek.
            if (_currentPhase != GamePhase.Shopping) return;
            
            TransitionToShoppingPeek();
            // The 2-second window blocks `UpdateShoppingHover` from hiding the hand early. Note
            // that it is set even when the hand is already peeking.
            _newCardPeekEndTime = Time.time + 2f;
            // Cancelling first means repeated calls restart the 2-second countdown instead of
            // stacking several hide calls.
            CancelInvoke(nameof(ReturnToHiddenAfterPeek));
            Invoke(nameof(ReturnToHiddenAfterPeek), 2f);
        }
        
        private void ReturnToHiddenAfterPeek()
        {
            // If the pointer has made the hand peek meanwhile, the hand stays up, and hover
            // polling hides it after the pointer leaves.
            if (!_isHoveringHand)
            {
                TransitionToShoppingHidden();
            }
        }
        
        #endregion
    }
}
