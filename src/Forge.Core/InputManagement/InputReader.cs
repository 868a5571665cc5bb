/*
 * Polls keyboard, mouse and gamepad every frame through Unity's Input System and turns them into
 * navigation and action events plus per-frame query methods. Update always runs device detection
 * first, then, unless paused, turns the navigation axis into cardinal steps with hold-to-repeat
 * and raises the confirm, cancel and sell events. One instance is kept in a static property. A
 * single gamepad flag, shared by detection, the device events and TryGetWorldPosition, records
 * which kind of device was used last. Most queries return false while paused; IsSecondaryPressed
 * and GetPointerPosition do not check the pause.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Forge.Core.Systems;

namespace Forge.Core.InputManagement
{
    /// <summary>
    /// Core Input Bridge. 
    /// Turns keyboard, mouse and gamepad input into navigation and action events,
    /// and tracks which kind of device is in use.
    /// </summary>
    public class InputReader : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later copy destroys its own game object
        /// instead.
        /// </summary>
        public static InputReader Instance { get; private set; }

        /// <summary>
        /// Raised only when the gamepad flag flips, so CurrentDevice keeps its default value until
        /// the first switch.
        /// </summary>
        public event Action<InputDeviceType> OnDeviceChanged;
        public event Action<Vector2> OnNavigate;
        public event Action OnConfirmPressed;
        public event Action OnCancelPressed;
        public event Action OnSellPressed;

        /// <summary>
        /// Both values are in unscaled seconds: the hold time before the first repeat, then the
        /// interval between repeats.
        /// </summary>
        [Header("Gamepad Navigation Repeat Settings")]
        [SerializeField] private float _navRepeatDelay = 0.4f;
        [SerializeField] private float _navRepeatRate = 0.12f;

        private Camera _mainCamera;

        private bool _isUsingGamepad;
        public bool IsUsingGamepad => _isUsingGamepad;
        public InputDeviceType CurrentDevice => _currentDeviceType;
        private InputDeviceType _currentDeviceType;
        private Vector2 _lastNavDirection;
        /// <summary>
        /// Counts up while one cardinal direction is held; it is reset on each fired step, on a
        /// direction change and on release.
        /// </summary>
        private float _navRepeatTimer;
        private bool _navRepeatStarted;

        private static bool GameIsPaused => PauseManager.Instance != null && PauseManager.Instance.IsPaused;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // The camera may be null here, and TryGetWorldPosition retries the lookup. The lambda
            // on the next line reads the flag on each call, so CardInteraction sees later device
            // switches.
            _mainCamera = Camera.main;

            // === Bridge CraftCards input detection ===
            CraftCards.CardInteraction.ExternalGamepadCheck = () => IsUsingGamepad;
        }

        private void Update()
        {
            DetectInputDevice();

            // Device detection still runs while paused, so the device events stay accurate during
            // a pause.
            if (!GameIsPaused)
            {
                ProcessNavigationInput();
                ProcessActionInputs();
            }
        }

        /// <summary>
        /// The checks run in a fixed order. If a gamepad button and a keyboard key are both pressed
        /// in one frame, the later keyboard check wins and the result is mouse/keyboard.
        /// </summary>
        private void DetectInputDevice()
        {
            bool previous = _isUsingGamepad;

            // wasUpdatedThisFrame is a cheap filter that runs before the scan over every control.
            if (Gamepad.current != null && Gamepad.current.wasUpdatedThisFrame && WasGamepadPressedThisFrame(Gamepad.current))
            {
                _isUsingGamepad = true;
            }

            if (Mouse.current != null)
            {
                // A squared length of 0.1 means the mouse must move more than about 0.32 pixels in
                // the frame; smaller jitter does not leave gamepad mode.
                if (Mouse.current.delta.ReadValue().sqrMagnitude > 0.1f)
                {
                    _isUsingGamepad = false;
                }
            }

            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
            {
                _isUsingGamepad = false;
            }

            if (previous != _isUsingGamepad)
            {
                _currentDeviceType = _isUsingGamepad ? InputDeviceType.Gamepad : InputDeviceType.MouseKeyboard;
                OnDeviceChanged?.Invoke(_currentDeviceType);
            }
        }

        /// <summary>
        /// Counts any ButtonControl on the pad that went down this frame. Being internal and
        /// static, it can be called by other code in this assembly without an instance.
        /// </summary>
        internal static bool WasGamepadPressedThisFrame(Gamepad pad)
        {
            foreach (InputControl control in pad.allControls)
            {
                if (control is ButtonControl button && button.wasPressedThisFrame) return true;
            }
            return false;
        }

        private void ProcessNavigationInput()
        {
            if (GameIsPaused) return;

            Vector2 rawNav = ReadRawNavigationAxis();

            // Releasing all input clears the held direction, so the next press steps at once
            // instead of waiting out a delay.
            if (rawNav == Vector2.zero)
            {
                _lastNavDirection = Vector2.zero;
                _navRepeatTimer = 0f;
                _navRepeatStarted = false;
                return;
            }

            Vector2 cardinalNav = QuantizeToCardinal(rawNav);

            if (cardinalNav == Vector2.zero) return;

            // A new direction fires one step immediately and restarts the repeat timing.
            if (cardinalNav != _lastNavDirection)
            {
                _lastNavDirection = cardinalNav;
                _navRepeatTimer = 0f;
                _navRepeatStarted = false;
                OnNavigate?.Invoke(cardinalNav);
            }
            else
            {
                // Unscaled time keeps the repeat working even when Time.timeScale is zero.
                _navRepeatTimer += Time.unscaledDeltaTime;

                if (!_navRepeatStarted)
                {
                    // With the defaults, holding right steps at 0s, then at 0.4s, then every 0.12s
                    // (0.52s, 0.64s, and so on). Resetting the timer to zero drops any overshoot,
                    // so the real intervals round up to whole frames.
                    if (_navRepeatTimer >= _navRepeatDelay)
                    {
                        _navRepeatStarted = true;
                        _navRepeatTimer = 0f;
                        OnNavigate?.Invoke(cardinalNav);
                    }
                }
                else
                {
                    if (_navRepeatTimer >= _navRepeatRate)
                    {
                        _navRepeatTimer = 0f;
                        OnNavigate?.Invoke(cardinalNav);
                    }
                }
            }
        }

        /// <summary>
        /// The d-pad takes priority over the stick. The stick counts only beyond a magnitude of
        /// 0.5. Keyboard keys then override each axis, and because down and right are checked
        /// later, they win over up and left.
        /// </summary>
        private Vector2 ReadRawNavigationAxis()
        {
            Vector2 inputVec = Vector2.zero;

            if (Gamepad.current != null)
            {
                Vector2 dpad = Gamepad.current.dpad.ReadValue();
                if (dpad.sqrMagnitude > 0.01f)
                {
                    inputVec = dpad;
                }
                else
                {
                    Vector2 stick = Gamepad.current.leftStick.ReadValue();
                    if (stick.magnitude > 0.5f)
                    {
                        inputVec = stick;
                    }
                }
            }

            if (Keyboard.current != null)
            {
                if (Keyboard.current.upArrowKey.isPressed || Keyboard.current.wKey.isPressed)   inputVec.y = 1f;
                if (Keyboard.current.downArrowKey.isPressed || Keyboard.current.sKey.isPressed) inputVec.y = -1f;
                if (Keyboard.current.leftArrowKey.isPressed || Keyboard.current.aKey.isPressed) inputVec.x = -1f;
                if (Keyboard.current.rightArrowKey.isPressed || Keyboard.current.dKey.isPressed) inputVec.x = 1f;
            }

            return inputVec;
        }

        private Vector2 QuantizeToCardinal(Vector2 input)
        {
            // Ties go horizontal: (0.7, 0.7) becomes (1, 0), while (-0.3, 0.8) becomes (0, 1).
            if (Mathf.Abs(input.x) >= Mathf.Abs(input.y))
                return new Vector2(Mathf.Sign(input.x), 0f);
            return new Vector2(0f, Mathf.Sign(input.y));
        }

        /// <summary>
        /// Each check is independent, so several events can fire in the same frame.
        /// </summary>
        private void ProcessActionInputs()
        {
            if (GameIsPaused) return;

            if (IsSelectPressed()) OnConfirmPressed?.Invoke();
            if (IsSecondaryPressed()) OnCancelPressed?.Invoke();
            if (IsSellPressed()) OnSellPressed?.Invoke();
        }

        /// <summary>
        /// Space and Enter count as a press, but IsSelectReleased and IsSelectHeld check only the
        /// left mouse button and the south button.
        /// </summary>
        public bool IsSelectPressed()
        {
            if (GameIsPaused) return false;
            if (Mouse.current?.leftButton.wasPressedThisFrame ?? false) return true;
            if (Keyboard.current?.spaceKey.wasPressedThisFrame ?? false) return true;
            if (Keyboard.current?.enterKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.buttonSouth.wasPressedThisFrame ?? false) return true;
            return false;
        }

        public bool IsSelectReleased()
        {
            if (GameIsPaused) return false;
            if (Mouse.current?.leftButton.wasReleasedThisFrame ?? false) return true;
            if (Gamepad.current?.buttonSouth.wasReleasedThisFrame ?? false) return true;
            return false;
        }

        public bool IsSelectHeld()
        {
            if (GameIsPaused) return false;
            if (Mouse.current?.leftButton.isPressed ?? false) return true;
            if (Gamepad.current?.buttonSouth.isPressed ?? false) return true;
            return false;
        }

        /// <summary>
        /// Even so, OnCancelPressed is not raised during a pause, because Update skips
        /// ProcessActionInputs; code that runs while paused must poll this method.
        /// </summary>
        public bool IsSecondaryPressed()
        {
            // Stays live during pause
            if (Mouse.current?.rightButton.wasPressedThisFrame ?? false) return true;
            if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false) return true;
            return false;
        }

        public bool IsSellPressed()
        {
            if (GameIsPaused) return false;
            if (Keyboard.current?.deleteKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.leftTrigger.wasPressedThisFrame ?? false) return true;
            return false;
        }

        /// <summary>
        /// This and the methods below are single-frame edges with no matching events, so callers
        /// must poll them in the frame the press happens.
        /// </summary>
        public bool IsTooltipPressed()
        {
            if (GameIsPaused) return false;
            if (Keyboard.current?.tabKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.buttonNorth.wasPressedThisFrame ?? false) return true;
            return false;
        }

        public bool IsNextGroupPressed()
        {
            if (GameIsPaused) return false;
            if (Keyboard.current?.eKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.rightShoulder.wasPressedThisFrame ?? false) return true;
            return false;
        }

        public bool IsPrevGroupPressed()
        {
            if (GameIsPaused) return false;
            if (Keyboard.current?.qKey.wasPressedThisFrame ?? false) return true;
            if (Gamepad.current?.leftShoulder.wasPressedThisFrame ?? false) return true;
            return false;
        }

        /// <summary>
        /// Gamepad-only, so it is always false for keyboard and mouse players.
        /// </summary>
        public bool IsActionWestPressed()
        {
            if (GameIsPaused) return false;
            return Gamepad.current?.buttonWest.wasPressedThisFrame ?? false;
        }

        public bool IsStartPressed()
        {
            if (GameIsPaused) return false;
            return Gamepad.current?.startButton.wasPressedThisFrame ?? false;
        }

        public bool IsSelectButtonPressed()
        {
            if (GameIsPaused) return false;
            return Gamepad.current?.selectButton.wasPressedThisFrame ?? false;
        }

        /// <summary>Raw navigation axis of this frame (d-pad, stick, WASD/arrows), for callers that debounce it themselves.</summary>
        public Vector2 GetNavigate() => GameIsPaused ? Vector2.zero : ReadRawNavigationAxis();

        /// <summary>
        /// Not gated by pause; returns zero when no mouse is present.
        /// </summary>
        public Vector2 GetPointerPosition() => Mouse.current?.position.ReadValue() ?? Vector2.zero;

        /// <summary>
        /// Returns false with a zero vector when paused, when a gamepad is active, when no camera
        /// is found, or when the pointer ray misses the plane.
        /// </summary>
        public bool TryGetWorldPosition(float groundHeight, out Vector3 worldPos)
        {
            worldPos = Vector3.zero;

            if (GameIsPaused) return false;

            if (_isUsingGamepad)
            {
                return false;
            }

            if (_mainCamera == null)
            {
                // Retrying here picks up a main camera that did not exist when Awake ran.
                _mainCamera = Camera.main;
                if (_mainCamera == null) return false;
            }

            Vector2 screenPos = GetPointerPosition();
            Ray ray = _mainCamera.ScreenPointToRay(screenPos);
            // A horizontal plane at groundHeight. Plane.Raycast returns false when the ray runs
            // parallel to it or points away from it.
            Plane groundPlane = new Plane(Vector3.up, new Vector3(0f, groundHeight, 0f));

            if (groundPlane.Raycast(ray, out float distance))
            {
                // For example, a camera at y = 10 looking straight down with groundHeight 0 gives
                // a distance of 10 and the point directly below the camera.
                worldPos = ray.GetPoint(distance);
                return true;
            }

            return false;
        }
    }
}
