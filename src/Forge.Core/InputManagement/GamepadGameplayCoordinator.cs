/*
 * Decides which gamepad navigator owns focus in the Setup phase and moves focus between the hand
 * and the board. It tracks whether a gamepad is in use, from InputReader device events or polling
 * in Update, and the current GamePhase from GameLoopManager events. Only when both say gamepad and
 * Setup does it set up focus and read the Start and Select shortcuts. Each switch deactivates one
 * navigator before activating the other, notifies GamepadFocusController and shows the action bar.
 * Leaving Setup or changing to another device deactivates both navigators and hides the bar.
 */
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Confirmation;
using Forge.View.UI;
using Forge.View.UI.Juice;
using Forge.View.UI.Shop;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Forge.Core.InputManagement
{
    /// <summary>
    /// Coordinator managing gamepad focus, context switching, and action dispatching between Hand Navigator and Board Navigator.
    /// </summary>
    [AddComponentMenu("Infrastructure/Input/Gamepad Gameplay Coordinator")]
    public class GamepadGameplayCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, or earlier by EnsureInstance's scene search.
        /// </summary>
        public static GamepadGameplayCoordinator Instance { get; private set; }

        [Header("═══ SUB-NAVIGATORS ═══")]
        [SerializeField] private GamepadCardNavigator _cardNavigator;
        [SerializeField] private GamepadBoardNavigator _boardNavigator;
        [SerializeField] private GamepadActionBarUI _actionBarUI;

        /// <summary>
        /// Every switch method returns early while this is false.
        /// </summary>
        private bool _isUsingGamepad = false;
        private GamePhase _currentPhase = GamePhase.None;
        /// <summary>
        /// While a switch runs, any nested switch or placement call returns at once. The finally
        /// blocks reset it, so an exception cannot leave switching locked.
        /// </summary>
        private bool _isSwitching = false;

        // ─── Singleton Bootstrapper ───
        public static GamepadGameplayCoordinator EnsureInstance()
        {
            if (Instance != null) return Instance;
            // The search includes inactive objects and can return null, which leaves Instance
            // null.
            Instance = FindFirstObjectByType<GamepadGameplayCoordinator>(FindObjectsInactive.Include);
            return Instance;
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Each step only fills a field that is still null, so running this again in Start
            // changes nothing already wired.
            EnsureComponentsExist();
        }

        private void Start()
        {
            EnsureComponentsExist();

            // Subscribe to input device changes and game phase changes
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;
                // Without InputReader, any connected gamepad counts as gamepad use, both here and
                // in Update's polling.
                _isUsingGamepad = InputReader.Instance.IsUsingGamepad;
            }
            else if (Gamepad.current != null)
            {
                _isUsingGamepad = true;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
                _currentPhase = GameLoopManager.Instance.CurrentPhase;
            }
            else
            {
                _currentPhase = GamePhase.None;
            }

            // Initialize gamepad focus on partida entry if already using gamepad
            if (_isUsingGamepad && _currentPhase == GamePhase.Setup)
            {
                // Start reads the current phase directly, so a scene already in Setup with a
                // gamepad gets focus without waiting for a phase event.
                InitializeSetupFocus();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;

            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
        }

        private void Update()
        {
            if (!_isUsingGamepad)
            {
                // Check if gamepad was pressed to auto-switch
                if (InputReader.Instance != null ? InputReader.Instance.IsUsingGamepad : Gamepad.current != null)
                {
                    _isUsingGamepad = true;
                    if (_currentPhase == GamePhase.Setup)
                    {
                        InitializeSetupFocus();
                    }
                }
            }

            // Shortcuts apply only in Setup with a gamepad, and not while a confirmation is open
            // or the game is paused.
            if (!_isUsingGamepad || _currentPhase != GamePhase.Setup) return;

            // Suppress global shortcuts if modal or settings panel is active
            if (ActionConfirmationService.Instance != null && ActionConfirmationService.Instance.IsConfirming) return;
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;

            HandleGlobalShortcuts();
        }

        /// <summary>
        /// Auto-wires and creates sub-navigators and action bar UI if they are not serialized in the scene.
        /// </summary>
        private void EnsureComponentsExist()
        {
            // 1. Card Navigator
            if (_cardNavigator == null)
            {
                // Navigators are looked up on, or added to, this same GameObject.
                _cardNavigator = GetComponent<GamepadCardNavigator>();
                if (_cardNavigator == null)
                {
                    _cardNavigator = gameObject.AddComponent<GamepadCardNavigator>();
                }
            }

            // 2. Board Navigator
            if (_boardNavigator == null)
            {
                _boardNavigator = GetComponent<GamepadBoardNavigator>();
                if (_boardNavigator == null)
                {
                    _boardNavigator = gameObject.AddComponent<GamepadBoardNavigator>();
                }
            }

            // 3. Action Bar UI
            if (_actionBarUI == null)
            {
                // This search skips inactive objects. If nothing is found, a bare runtime object
                // carrying the bar is created.
                _actionBarUI = FindFirstObjectByType<GamepadActionBarUI>();
                if (_actionBarUI == null)
                {
                    GameObject actionBarGo = new GameObject("GamepadActionBar_Runtime");
                    _actionBarUI = actionBarGo.AddComponent<GamepadActionBarUI>();
                }
            }
        }

        private void HandleGlobalShortcuts()
        {
            if (InputReader.Instance == null) return;

            // [Start / Options / Menu] - Start Battle
            if (InputReader.Instance.IsStartPressed())
            {
                // Start is checked before Select, so only one of them acts in a frame.
                GameLoopManager.Instance?.ConfirmStartBattle();
                return;
            }

            // [Select / Back Button] - Return to Shop
            if (InputReader.Instance.IsSelectButtonPressed())
            {
                GameLoopManager.Instance?.ReturnToShopFromSetup();
                return;
            }
        }

        /// <summary>
        /// Focuses the active context to the Shop Hand.
        /// </summary>
        public void SwitchToHand(int defaultIndex = 0)
        {
            if (!_isUsingGamepad || _isSwitching) return;

            var hand = PlayerHandController.Instance;
            // With an empty hand nothing changes, and the current focus stays where it is.
            if (hand == null || hand.CardsInHand.Count == 0)
            {
                return; // Card hand is empty, stay on board
            }

            _isSwitching = true;
            try
            {
                // The board is deactivated before the hand is activated, so the two navigators
                // never act in the same frame.
                _boardNavigator?.Deactivate();
                _cardNavigator?.Activate(defaultIndex);

                GamepadFocusController.Instance?.NotifyHandContext();

                // Action Bar prompts
                _actionBarUI?.Show();
                // Prompts are rebuilt after Show so they appear on the now-visible bar.
                _cardNavigator?.UpdateActionBarPrompts();
            }
            finally
            {
                _isSwitching = false;
            }
        }

        /// <summary>
        /// Focuses the active context to the Player's Bench slots.
        /// </summary>
        public void SwitchToBoard(BenchSlot defaultSlot = null)
        {
            if (!_isUsingGamepad || _isSwitching) return;

            var unlockedSlots = SlotManager.Instance?.GetUnlockedSlots();
            // With no unlocked slots the request is ignored, which leaves the hand focused.
            if (unlockedSlots == null || unlockedSlots.Count == 0)
            {
                return; // No open slots, stay on hand
            }

            _isSwitching = true;
            try
            {
                _cardNavigator?.Deactivate();
                _boardNavigator?.Activate(defaultSlot);

                GamepadFocusController.Instance?.NotifyBoardContext();

                // Action Bar prompts
                _actionBarUI?.Show();
                _boardNavigator?.EvaluateReticleAndHUD();
            }
            finally
            {
                _isSwitching = false;
            }
        }

        /// <summary>
        /// Triggers placement mode for specified shop card on board.
        /// </summary>
        public void StartPlacingCard(ShopCardAdapter card)
        {
            // Unlike SwitchToBoard, this does not check for unlocked slots before handing the card
            // to the board navigator.
            if (!_isUsingGamepad || card == null || _isSwitching) return;

            _isSwitching = true;
            try
            {
                _cardNavigator?.Deactivate();
                _boardNavigator?.EnterCardPlacement(card);

                GamepadFocusController.Instance?.NotifyBoardContext();

                _actionBarUI?.Show();
            }
            finally
            {
                _isSwitching = false;
            }
        }

        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            // Any device other than a gamepad turns gamepad mode off and clears focus from both
            // navigators.
            _isUsingGamepad = (deviceType == InputDeviceType.Gamepad);
            if (_isUsingGamepad)
            {
                if (_currentPhase == GamePhase.Setup)
                {
                    InitializeSetupFocus();
                }
            }
            else
            {
                _cardNavigator?.Deactivate();
                _boardNavigator?.Deactivate();
                _actionBarUI?.Hide();
            }
        }

        private void OnPhaseChanged(GamePhase newPhase)
        {
            // Leaving Setup clears focus even while a gamepad is in use, and returning to Setup
            // restores it only with a gamepad.
            _currentPhase = newPhase;
            if (_currentPhase == GamePhase.Setup)
            {
                if (_isUsingGamepad)
                {
                    InitializeSetupFocus();
                }
            }
            else
            {
                _cardNavigator?.Deactivate();
                _boardNavigator?.Deactivate();
                _actionBarUI?.Hide();
            }
        }

        private void InitializeSetupFocus()
        {
            // Primary Entry: First card of the shop, or first unlocked board slot if hand is empty
            var hand = PlayerHandController.Instance;
            // Focus goes to the first hand card, otherwise to the board's default slot. With
            // neither available, nothing is focused until a later device or phase change.
            if (hand != null && hand.CardsInHand.Count > 0)
            {
                SwitchToHand(0);
            }
            else
            {
                var slots = SlotManager.Instance?.GetUnlockedSlots();
                if (slots != null && slots.Count > 0)
                {
                    SwitchToBoard();
                }
            }
        }
    }
}
