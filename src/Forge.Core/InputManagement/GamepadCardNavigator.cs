/*
 * Drives gamepad focus over the cards held by PlayerHandController. While active, Update reads
 * navigation and action buttons each frame and moves a wrapping index. The focused card's visual
 * target is raised and scaled with DOTween, and a runtime-built arrow slides above it. Focus
 * changes only through FocusCard, which first lowers the previously focused card, so at most one
 * card stays raised. Select, sell and board requests go to GamepadGameplayCoordinator and
 * SellZone, and the action bar prompts are rebuilt from the current card after each focus change.
 * Activate must run before any input is handled; Deactivate lowers the card and shrinks the arrow
 * away.
 */
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.Systems.Bench;
using Forge.View.UI;
using Forge.View.UI.Juice;
using Forge.View.UI.Shop;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.Core.InputManagement
{
    /// <summary>
    /// Tag Force style Card Navigator for Gamepad. 
    /// Elevates and scales the selected card in hand, with sequential navigation (LB/RB / DPad), and action handling (A, X, Y).
    /// </summary>
    public class GamepadCardNavigator : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static GamepadCardNavigator Instance { get; private set; }

        [Header("═══ VISUAL JUICE ═══")]
        [SerializeField] private float _elevateAmount = 45f;
        /// <summary>
        /// Uniform scale of the focused card's visual target; unfocused cards return to scale 1.
        /// </summary>
        [SerializeField] private float _elevateScale = 1.15f;
        /// <summary>
        /// Seconds for the card raise, lower and scale tweens and the arrow slide. The card tweens
        /// set no independent update, so they follow Time.timeScale, while the arrow tweens do not.
        /// </summary>
        [SerializeField] private float _transitionDuration = 0.18f;
        
        [Header("═══ TAG FORCE SELECTION ARROW ═══")]
        [SerializeField] private float _arrowYOffset = 145f;
        /// <summary>
        /// Read only when the arrow is first built in EnsureSelectionArrow, so later changes do not
        /// resize an existing arrow.
        /// </summary>
        [SerializeField] private Vector2 _arrowSize = new Vector2(48f, 48f);
        /// <summary>
        /// Like the size, applied only when the arrow is built.
        /// </summary>
        [SerializeField] private Color _arrowColor = Color.white;
        
        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _navigateSound;
        [SerializeField] private AudioCueSO _selectSound;
        [SerializeField] private AudioCueSO _errorSound;

        [Header("═══ NAVIGATION SETTINGS ═══")]
        [SerializeField] private float _repeatDelay = 0.2f;

        /// <summary>
        /// Gates Update, LateUpdate and UpdateActionBarPrompts; set only by Activate and
        /// Deactivate.
        /// </summary>
        private bool _isActive = false;
        /// <summary>
        /// Index into PlayerHandController.CardsInHand; it is re-clamped whenever the hand may have
        /// shrunk.
        /// </summary>
        private int _currentIndex = 0;
        private ShopCardAdapter _currentCard;
        /// <summary>
        /// Unscaled time of the last analog step, compared against _repeatDelay.
        /// </summary>
        private float _lastNavTime = 0f;

        // ─── Selection Arrow Runtime ───
        private RectTransform _arrowRoot;
        /// <summary>
        /// Child of the arrow root that holds the sprite. Its local Y is looped by the bob tween
        /// while the root follows the card, so the two motions don't overwrite each other.
        /// </summary>
        private RectTransform _arrowVisual;
        private Image _arrowImage;
        private CanvasGroup _arrowCanvasGroup;
        private Tween _arrowBobTween;
        private Tween _arrowMoveTween;
        /// <summary>
        /// True while the slide tween runs, so LateUpdate does not snap the root and cut the slide
        /// short.
        /// </summary>
        private bool _isArrowMoving = false;

        public bool IsActive => _isActive;
        public ShopCardAdapter CurrentCard => _currentCard;

        public int CurrentIndex => _currentIndex;

        private void Awake()
        {
            // A later duplicate destroys its whole GameObject, not just this component.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _arrowBobTween?.Kill();
            _arrowMoveTween?.Kill();
            // The arrow root is parented under the hand's container rather than under this object,
            // so it has to be destroyed explicitly.
            if (_arrowRoot != null) Destroy(_arrowRoot.gameObject);
        }

        private void Update()
        {
            if (!_isActive) return;

            HandleNavigationInput();
            HandleActions();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so the arrow tracks card positions the hand
            // changed earlier in the frame.
            if (!_isActive || _currentCard == null || _arrowRoot == null || !_arrowRoot.gameObject.activeSelf)
                return;

            if (!_isArrowMoving && _currentCard != null)
            {
                _arrowRoot.localPosition = _currentCard.transform.localPosition + new Vector3(0f, _arrowYOffset, 0f);
            }
        }

        /// <summary>
        /// Activates hand navigation focus and highlights the card at the specified index.
        /// </summary>
        public void Activate(int defaultIndex = 0)
        {
            // With no hand or an empty hand, navigation stays off, and any card still raised from
            // earlier is lowered before its reference is dropped.
            var hand = PlayerHandController.Instance;
            if (hand == null || hand.CardsInHand.Count == 0)
            {
                _isActive = false;
                UnfocusCurrentCard();
                _currentCard = null;
                return;
            }

            _isActive = true;
            // An out-of-range index is clamped: defaultIndex 7 with three cards focuses index 2,
            // and a negative one focuses 0.
            _currentIndex = Mathf.Clamp(defaultIndex, 0, hand.CardsInHand.Count - 1);
            
            // Highlight card at target index
            FocusCard(_currentIndex, playSound: false);

            // Suppress auto-hide of cards on gamepad hand focus
            HandVisibilityController.Instance?.ResetIdleTimer();
            
            // Update action bar prompts
            UpdateActionBarPrompts();
        }

        /// <summary>
        /// Deactivates navigation focus and restores card scales/positions.
        /// </summary>
        public void Deactivate()
        {
            // The card reference is cleared after lowering, because UnfocusCurrentCard needs it to
            // find the card.
            _isActive = false;
            UnfocusCurrentCard();
            _currentCard = null;
            
            if (_arrowRoot != null && _arrowRoot.gameObject.activeSelf)
            {
                // Stopping the slide and clearing the flag keeps a late slide from moving the root
                // while it shrinks. Because the root ends up inactive, the next FocusCard pops the
                // arrow in again from zero scale.
                _arrowMoveTween?.Kill();
                _isArrowMoving = false;
                _arrowRoot.DOScale(Vector3.zero, 0.14f).SetEase(Ease.InBack).SetUpdate(isIndependentUpdate: true)
                    .OnComplete(() => _arrowRoot.gameObject.SetActive(false));
            }
        }

        private void HandleNavigationInput()
        {
            if (InputReader.Instance == null) return;

            // Input is checked in priority order: up to the board, then LB, then RB, then the
            // horizontal axis. At most one of these acts per frame.
            Vector2 nav = InputReader.Instance.GetNavigate();

            // Transition UP to Board
            if (nav.y > 0.65f)
            {
                // Upward input above 0.65 ends this frame's navigation even when the coordinator
                // declines the switch, for example when no slots are unlocked.
                GamepadGameplayCoordinator.Instance?.SwitchToBoard();
                return;
            }

            // Sequential Navigation: LB (L1) / RB (R1) or DPad Left/Right (via horizontal navigate analog axis)
            if (InputReader.Instance.IsPrevGroupPressed()) // LB
            {
                // LB and RB step once per press, with no repeat delay.
                StepIndex(-1);
                return;
            }
            if (InputReader.Instance.IsNextGroupPressed()) // RB
            {
                StepIndex(1);
                return;
            }

            // Analog Left Stick / DPad Horizontal with cooldown
            if (Mathf.Abs(nav.x) > 0.55f && (Time.unscaledTime - _lastNavTime) >= _repeatDelay)
            {
                // A horizontal deflection past 0.55 steps at once, and holding it repeats after
                // each _repeatDelay. With 0.2, a stick held for half a second steps at about 0,
                // 0.2 and 0.4 seconds.
                _lastNavTime = Time.unscaledTime;
                if (nav.x < -0.55f)
                {
                    StepIndex(-1);
                }
                else
                {
                    StepIndex(1);
                }
            }
        }

        private void HandleActions()
        {
            // The idle timer is reset every active frame, not only on presses, so the hand is
            // never auto-hidden while it has focus.
            if (InputReader.Instance == null || _currentCard == null) return;

            // Suppress auto-hide of cards on gamepad hand focus
            HandVisibilityController.Instance?.ResetIdleTimer();

            // [A / Cross] — Select (Place Card onto Board) or Use Non-Unit Card
            if (InputReader.Instance.IsSelectPressed())
            {
                // A card locked this turn can be neither placed nor used; it shakes and plays the
                // error cue instead.
                if (_currentCard.IsLockedThisTurn)
                {
                    PlayErrorFeedback();
                    return;
                }

                PlayArrowPunch();

                if (_selectSound != null)
                {
                    AudioManager.Instance?.PlayUI(_selectSound);
                }

                // The coordinator deactivates this navigator and hands the card to the board
                // navigator's placement mode.
                GamepadGameplayCoordinator.Instance?.StartPlacingCard(_currentCard);
                return;
            }

            // [X / Square — ActionWest] — Sell Card
            if (InputReader.Instance.IsActionWestPressed() || InputReader.Instance.IsSellPressed())
            {
                // Both the west face button and the separate sell binding lead to the same sell
                // path.
                TrySellCurrentCard();
                return;
            }

            // [Y / Triangle — ActionEast] — Switch to the board
            if (InputReader.Instance.IsSecondaryPressed())
            {
                GamepadGameplayCoordinator.Instance?.SwitchToBoard();
                return;
            }
        }

        private void StepIndex(int delta)
        {
            var hand = PlayerHandController.Instance;
            if (hand == null || hand.CardsInHand.Count == 0) return;

            // Stepping wraps at both ends: with four cards, -1 from index 0 gives 3, and +1 from
            // index 3 gives 0.
            int nextIndex = _currentIndex + delta;
            if (nextIndex < 0)
            {
                nextIndex = hand.CardsInHand.Count - 1;
            }
            else if (nextIndex >= hand.CardsInHand.Count)
            {
                nextIndex = 0;
            }

            FocusCard(nextIndex, playSound: true);
            UpdateActionBarPrompts();
        }

        /// <summary>
        /// Unfocusing must run before _currentCard is reassigned, because UnfocusCurrentCard lowers
        /// whatever card the field still names.
        /// </summary>
        private void FocusCard(int index, bool playSound)
        {
            var hand = PlayerHandController.Instance;
            if (hand == null || hand.CardsInHand.Count == 0)
            {
                return;
            }

            // 1. Unfocus current card
            UnfocusCurrentCard();

            // 2. Set new focused card
            _currentIndex = Mathf.Clamp(index, 0, hand.CardsInHand.Count - 1);
            // Clamping keeps a stale index valid after the hand shrinks.
            _currentCard = hand.CardsInHand[_currentIndex];

            // 3. Elevate, scale, and sweep arrow
            if (_currentCard != null && _currentCard.Interaction != null && _currentCard.Interaction.VisualTarget != null)
            {
                // Killing the target's tweens first stops any lowering or shake still running, so
                // the raise and scale start from the current pose.
                Transform visualTarget = _currentCard.Interaction.VisualTarget;
                
                // Kill previous tweens on this card
                visualTarget.DOKill();
                
                // Elevate smoothly in Y
                visualTarget.DOLocalMoveY(_elevateAmount, _transitionDuration).SetEase(Ease.OutCubic);

                // Scale focused card up smoothly
                visualTarget.DOScale(_elevateScale, _transitionDuration).SetEase(Ease.OutBack);

                // ════════════════════════════════════════════════════════════════
                // ── Update Tag Force Selection Arrow (Sweep) ───────────────────
                // ════════════════════════════════════════════════════════════════
                EnsureSelectionArrow();
                
                // Reparent to the same parent container as the card so it stays contained in hand layout
                Transform targetParent = _currentCard.transform.parent;
                if (targetParent != null)
                {
                    // Passing false keeps the local values, so the arrow and the card share one
                    // parent space for the offset math. As last sibling the arrow draws over the
                    // cards.
                    _arrowRoot.SetParent(targetParent, false);
                    _arrowRoot.SetAsLastSibling();
                }
                
                Vector3 targetLocalPos = _currentCard.transform.localPosition + new Vector3(0f, _arrowYOffset, 0f);

                // The arrow is hidden on first use and after Deactivate. It then appears directly
                // at the target and pops in; otherwise it slides from where it was.
                if (!_arrowRoot.gameObject.activeSelf)
                {
                    _arrowRoot.gameObject.SetActive(true);
                    _arrowRoot.localPosition = targetLocalPos;
                    _arrowRoot.localScale = Vector3.zero;
                    _arrowRoot.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack).SetUpdate(isIndependentUpdate: true);
                }
                else
                {
                    _arrowMoveTween?.Kill();
                    _isArrowMoving = true;
                    _arrowMoveTween = _arrowRoot.DOLocalMove(targetLocalPos, _transitionDuration)
                        .SetEase(Ease.OutCubic)
                        .SetUpdate(isIndependentUpdate: true)
                        .OnComplete(() => _isArrowMoving = false);
                }
            }

            // 4. Play feedback sound
            if (playSound && _navigateSound != null)
            {
                AudioManager.Instance?.PlayUI(_navigateSound);
            }

            // 5. Reset idle timer
            HandVisibilityController.Instance?.ResetIdleTimer();
        }

        /// <summary>
        /// Builds the arrow once; later calls return at once because the root already exists.
        /// </summary>
        private void EnsureSelectionArrow()
        {
            if (_arrowRoot != null) return;

            // Root container (independent of layout group)
            var rootGo = new GameObject("Gamepad_HandArrow_Root", typeof(RectTransform));
            _arrowRoot = rootGo.GetComponent<RectTransform>();

            // Visual Arrow
            var visualGo = new GameObject("Arrow_Visual", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            visualGo.transform.SetParent(_arrowRoot, false);
            _arrowVisual = visualGo.GetComponent<RectTransform>();
            _arrowVisual.sizeDelta = _arrowSize;
            _arrowVisual.localEulerAngles = new Vector3(0f, 0f, -90f); // Points down to the card

            _arrowImage = visualGo.GetComponent<Image>();
            _arrowImage.sprite = UIJuiceSelectionArrow.GetOrCreateProceduralArrowSprite();
            _arrowImage.color = _arrowColor;
            // With raycasting off on both the image and the group, the arrow does not catch
            // pointer events meant for the cards under it.
            _arrowImage.raycastTarget = false;

            _arrowCanvasGroup = visualGo.GetComponent<CanvasGroup>();
            _arrowCanvasGroup.blocksRaycasts = false;

            // Float Bob Loop
            _arrowBobTween = _arrowVisual.DOLocalMoveY(10f, 0.42f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(isIndependentUpdate: true);

            // The root is left inactive, so FocusCard's first-show branch places it and plays the
            // pop-in. The bob loop, 10 units up and back every 0.42 seconds on unscaled time, runs
            // forever until OnDestroy kills it.
            rootGo.SetActive(false);
        }

        private void PlayArrowPunch()
        {
            if (_arrowVisual != null)
            {
                // Completing the visual's running tweens first keeps repeated presses from
                // stacking punch offsets.
                _arrowVisual.DOKill(complete: true);
                _arrowVisual.DOPunchPosition(Vector3.down * 18f, 0.18f, 10, 0.5f).SetUpdate(isIndependentUpdate: true);
            }
        }

        /// <summary>
        /// Restores scale 1 and local Y 0 but leaves _currentCard set, so callers decide whether to
        /// clear or replace it.
        /// </summary>
        private void UnfocusCurrentCard()
        {
            if (_currentCard != null && _currentCard.Interaction != null && _currentCard.Interaction.VisualTarget != null)
            {
                Transform visualTarget = _currentCard.Interaction.VisualTarget;
                visualTarget.DOKill();
                visualTarget.DOLocalMoveY(0f, _transitionDuration).SetEase(Ease.InCubic);
                visualTarget.DOScale(1.0f, _transitionDuration).SetEase(Ease.InCubic);
            }
        }

        private void TrySellCurrentCard()
        {
            if (_currentCard == null) return;

            // A card locked this turn cannot be sold; it gets the same shake and error cue as a
            // blocked select.
            if (_currentCard.IsLockedThisTurn)
            {
                PlayErrorFeedback();
                return;
            }

            if (SellZone.Instance != null)
            {
                // The card is held in a local before SellZone removes it from the hand, and the
                // hand count is read again afterwards.
                var cardToSell = _currentCard;
                
                SellZone.Instance.SellCard(cardToSell);
                
                // Navigate to adjacent card or board if hand is empty
                var hand = PlayerHandController.Instance;
                if (hand == null || hand.CardsInHand.Count == 0)
                {
                    GamepadGameplayCoordinator.Instance?.SwitchToBoard();
                }
                else
                {
                    // The same index stays focused, so the next card takes the sold card's place;
                    // selling the last card moves focus one step back. Selling index 2 of three
                    // leaves two cards and clamps to 1.
                    _currentIndex = Mathf.Clamp(_currentIndex, 0, hand.CardsInHand.Count - 1);
                    FocusCard(_currentIndex, playSound: false);
                    UpdateActionBarPrompts();
                }
            }
        }

        private void PlayErrorFeedback()
        {
            if (_errorSound != null)
            {
                AudioManager.Instance?.PlayUI(_errorSound);
            }

            if (_currentCard != null && _currentCard.Interaction != null && _currentCard.Interaction.VisualTarget != null)
            {
                _currentCard.Interaction.VisualTarget.DOKill();
                // A 0.25-second horizontal shake of 12 units with 20 vibrations and no randomness.
                // The preceding DOKill stops any raise or scale still in flight.
                _currentCard.Interaction.VisualTarget.DOShakePosition(0.25f, new Vector3(12f, 0f, 0f), 20, 0f, false, true);
            }
        }

        public void UpdateActionBarPrompts()
        {
            // Public so the coordinator can refresh prompts after showing the bar; nothing is
            // shown while navigation is off.
            if (GamepadActionBarUI.Instance == null || !_isActive) return;

            if (_currentCard == null)
            {
                GamepadActionBarUI.Instance.SetPrompts("<color=#00E5FF>[▲]</color> Ir para o Tabuleiro");
                return;
            }

            // The sell price comes from SellZone for the focused card, and the select label
            // depends on whether it is a non-unit card.
            int sellPrice = SellZone.CalculateAnySellPrice(_currentCard);
            string selectAction = _currentCard.IsNonUnitCard ? "Usar" : "Posicionar";
            string prompts = $"<color=#00E5FF>[A]</color> {selectAction}  " +
                             $"<color=#FFB300>[X]</color> Vender (+{sellPrice}G)  " +
                             $"<color=#BD00FF>[LB/RB]</color> Trocar Card  " +
                             $"<color=#00E5FF>[▲]</color> Tabuleiro  " +
                             $"<color=#FFFFFF>[Start]</color> Iniciar Batalha";
            
            GamepadActionBarUI.Instance.SetPrompts(prompts);
        }
    }
}
