/*
 * Animates a uGUI button with DOTween, changing scale, rotation, child tint and canvas alpha in
 * response to pointer, selection, submit and cancel events. A static flag, shared by every
 * instance, records whether the last input came from a gamepad. The InputReader device event
 * updates it, or per-frame polling in Update does when no reader exists. That flag decides whether
 * a selection arrow is shown. Normal, Hovered and Pressed go through SetState, which kills the
 * running state sequence and builds a new one. Update watches Button.interactable and switches
 * into or out of a separate Disabled look. Clicks run the target-button bindings, move focus and
 * can open a URL. Idle pulse and float loops start only from the Normal state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.InputManagement;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Botão Juice com efeitos completos para mouse e gamepad.
    /// Suporta hover, press, disabled e seleção para módulos de UI.
    ///
    /// Para Unity 6+ com New Input System.
    /// </summary>
    [AddComponentMenu("UI/Juice/Juice Button")]
    public class UIJuiceButton : UIJuiceBase,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler,
        ISubmitHandler, ICancelHandler
    {
        #region Enums

        /// <summary>
        /// Disabled is entered only through TransitionToDisabled, because SetState has no branch
        /// for it; the other three are driven through SetState.
        /// </summary>
        public enum ButtonState
        {
            Normal,
            Hovered,
            Pressed,
            Disabled
        }

        public enum DisabledHoverEffect
        {
            None,           // Nenhum efeito no hover do disabled
            ShakeHorizontal,// Tremida horizontal (padrão)
            ShakeVertical,  // Tremida vertical
            Wobble,         // Balanço
            Pulse,          // Pulsação de aviso
            Blink           // Piscada de alpha
        }

        /// <summary>
        /// Passed to TriggerHapticFeedback: Light on a gamepad select, Medium on submit and Error
        /// on a press against a disabled button.
        /// </summary>
        public enum HapticType
        {
            Light,
            Medium,
            Heavy,
            Error,
            Success
        }

        /// <summary>
        /// Read by IsUsingGamepad; Auto defers to the static last-input flag, while the other two
        /// values ignore it.
        /// </summary>
        public enum InputMode
        {
            Auto,           // Detecta automaticamente
            MouseKeyboard,  // Apenas mouse/teclado
            Gamepad         // Apenas gamepad/joystick
        }

        #endregion

        #region Serialized Fields

        [Header("═══════════════════════════════════════")]
        [Header("           HOVER EFFECT")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private bool _enableHover = true;
        /// <summary>
        /// Multiplies the base scale, so an original scale of (1,1,1) becomes (1.08,1.08,1.08) on
        /// hover. Awake overwrites it from the preset when one is assigned.
        /// </summary>
        [SerializeField] private float _hoverScale = 1.08f;
        [SerializeField] private float _hoverDuration = 0.15f;
        [SerializeField] private Ease _hoverEase = Ease.OutBack;
        [Space(5)]
        [SerializeField] private bool _hoverRotation = false;
        /// <summary>
        /// Degrees on the z axis. The hover tween goes to this angle and back within one hover
        /// duration.
        /// </summary>
        [SerializeField] private float _hoverRotationAngle = 3f;

        [Space(5)]
        [Tooltip("Cor de tint adicional no hover")]
        [SerializeField] private bool _useHoverTint = false;
        /// <summary>
        /// Multiplied per channel with each child's recorded color, so a child red of 0.5 becomes
        /// 0.55 with a value of 1.1.
        /// </summary>
        [SerializeField] private Color _hoverTintColor = new Color(1.1f, 1.1f, 1.1f, 1f);

        [Header("═══════════════════════════════════════")]
        [Header("           PRESS EFFECT")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private bool _enablePress = true;
        /// <summary>
        /// Used only when squash is off. With an original scale of 1 the button shrinks to 0.92
        /// before the release leg.
        /// </summary>
        [SerializeField] private float _pressScale = 0.92f;
        [SerializeField] private float _pressDuration = 0.08f;
        /// <summary>
        /// The second leg of the press sequence. With the defaults the whole press animation lasts
        /// 0.08 + 0.2 = 0.28 s, unless a state change kills it first.
        /// </summary>
        [SerializeField] private float _releaseDuration = 0.2f;
        [SerializeField] private Ease _releaseEase = Ease.OutElastic;

        [Space(5)]
        [SerializeField] private bool _pressSquash = false;
        /// <summary>
        /// X and y are scaled separately and z is kept, so (1,1,1) becomes (1.1,0.9,1) while
        /// pressed.
        /// </summary>
        [SerializeField] private Vector2 _squashScale = new Vector2(1.1f, 0.9f);

        [Header("═══════════════════════════════════════")]
        [Header("         DISABLED EFFECT")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private bool _enableDisabledEffect = true;
        /// <summary>
        /// Awake replaces the disabled scale, alpha and tint below with the preset values when a
        /// preset is assigned.
        /// </summary>
        [SerializeField] private float _disabledScale = 0.95f;
        [SerializeField] private float _disabledAlpha = 0.5f;
        [SerializeField] private Color _disabledTint = new Color(0.5f, 0.5f, 0.5f, 1f);
        [SerializeField] private float _disabledTransitionDuration = 0.25f;

        [Space(10)]
        [Header("Disabled Hover (quando tenta interagir)")]
        [SerializeField] private DisabledHoverEffect _disabledHoverEffect = DisabledHoverEffect.ShakeHorizontal;
        /// <summary>
        /// The meaning depends on the effect: pixels of anchored-position shake, degrees for wobble
        /// and for the rotation shake used in layout groups (scaled by 0.6), and a percentage for
        /// pulse, where 5 gives a 5% grow. Blink does not use it.
        /// </summary>
        [SerializeField] private float _disabledHoverIntensity = 5f;
        [SerializeField] private float _disabledHoverDuration = 0.3f;
        [SerializeField] private int _disabledHoverVibrato = 8;

        [Space(5)]
        [SerializeField] private float _disabledEffectCooldown = 0.4f;

        [Header("═══════════════════════════════════════")]
        [Header("          IDLE ANIMATION")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private bool _enableIdlePulse = false;
        [SerializeField] private float _pulseScale = 1.03f;
        /// <summary>
        /// A full in-and-out cycle; each half takes half of this value, so 1.5 s gives two 0.75 s
        /// legs.
        /// </summary>
        [SerializeField] private float _pulseDuration = 1.5f;

        [Space(5)]
        [SerializeField] private bool _enableIdleFloat = false;
        /// <summary>
        /// Pixels added to the anchored Y position. Float is skipped when the button sits in a
        /// layout group.
        /// </summary>
        [SerializeField] private float _floatAmount = 5f;
        [SerializeField] private float _floatDuration = 2f;

        [Header("═══════════════════════════════════════")]
        [Header("       GAMEPAD / JOYSTICK")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private InputMode _inputMode = InputMode.Auto;
        /// <summary>
        /// When true, a gamepad selection drives the Hovered look, including after a switch back to
        /// the gamepad.
        /// </summary>
        [SerializeField] private bool _useHoverOnSelect = true;

        /// <summary>
        /// Played on every gamepad selection. An interactable button falls back to the hover sound
        /// when this is empty; a disabled button plays only this cue.
        /// </summary>
        [SerializeField] private AudioCueSO _selectSound;

        /// <summary>
        /// Also gates the Medium haptic on submit and the Error haptic on disabled presses, because
        /// TriggerHapticFeedback returns early whenever this is false.
        /// </summary>
        [SerializeField] private bool _enableHapticOnSelect = false;

        [Space(5)]
        [Header("Seta Indicadora de Seleção")]
        [Tooltip("Habilita o indicador de seta verde/limão Juice para Gamepad")]
        [SerializeField] private bool _showSelectionIndicator = true;
        [Tooltip("Usa a seta procedural Juice automaticamente se nenhum objeto for atribuído")]
        [SerializeField] private bool _useProceduralArrow = true;
        [Tooltip("Offset da seta em relação à borda esquerda do botão")]
        [SerializeField] private Vector2 _arrowOffset = new Vector2(-16f, 0f);
        [Tooltip("Cor da seta indicadora")]
        [SerializeField] private Color _arrowColor = new Color(0.55f, 0.89f, 0.14f, 1f);
        [Tooltip("Referência direta à Seta Indicadora")]
        [SerializeField] private UIJuiceSelectionArrow _selectionArrow;
        [Tooltip("Objeto customizado de seleção legado/alternativo")]
        [SerializeField] private GameObject _selectionIndicatorObject;

        [Header("═══════════════════════════════════════")]
        [Header("       GAMEPAD SHORTCUTS & TARGETS")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Atalho do controle mapeado para este botão")]
        [SerializeField] private GamepadShortcutType _gamepadShortcut = GamepadShortcutType.None;
        [Tooltip("Modo de disparo do atalho")]
        [SerializeField] private ShortcutTriggerMode _shortcutTriggerMode;
        [Tooltip("Ações e botões alvos acionados ao clicar neste botão")]
        [SerializeField] private System.Collections.Generic.List<TargetButtonBinding> _targetButtonsToActivate = new System.Collections.Generic.List<TargetButtonBinding>();
        [Tooltip("Elemento que recebe o foco automaticamente após o clique")]
        [SerializeField] private Selectable _targetFocusOnSubmit;

        [Header("═══════════════════════════════════════")]
        [Header("                 LINKS")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Habilita a abertura de um link (URL) ao clicar no botão")]
        [SerializeField] private bool _openUrlOnClick = false;
        [Tooltip("A URL que será aberta no navegador")]
        [SerializeField] private string _urlToOpen = "";

        [Header("═══════════════════════════════════════")]
        [Header("       CHILD PROPAGATION")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private bool _affectChildren = true;
        [SerializeField] private bool _tintChildGraphics = true;
        /// <summary>
        /// When true, caching also records each child's RectTransform and its scale in the two
        /// parallel lists.
        /// </summary>
        [SerializeField] private bool _scaleChildGraphics = false;

        [Header("═══════════════════════════════════════")]
        [Header("             AUDIO")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private AudioCueSO _hoverSound;
        [SerializeField] private AudioCueSO _clickSound;
        [SerializeField] private AudioCueSO _disabledSound;
        [SerializeField, Range(0f, 1f)] private float _soundVolume = 0.5f;

        #endregion

        #region Private Fields

        private Button _button;
        private Selectable _selectable;
        /// <summary>
        /// Compared at the start of SetState so that repeated requests for the same state do not
        /// restart the animation.
        /// </summary>
        private ButtonState _currentState = ButtonState.Normal;
        /// <summary>
        /// Holds the Button's interactable value from the previous frame. It starts true and
        /// OnDisable sets it back to true, so a button that is not interactable gets a
        /// TransitionToDisabled call on its next Update.
        /// </summary>
        private bool _wasInteractable = true;

        // Input State
        private bool _isHovered;
        /// <summary>
        /// Combined with _isHovered and _isSelected to choose between Hovered and Normal after a
        /// release or an exit.
        /// </summary>
        private bool _isPressed;
        private bool _isSelected;

        // Child Graphics
        private System.Collections.Generic.List<Graphic> _childGraphics = new System.Collections.Generic.List<Graphic>();
        private System.Collections.Generic.List<Color> _childOriginalColors = new System.Collections.Generic.List<Color>();
        private System.Collections.Generic.List<RectTransform> _childRects = new System.Collections.Generic.List<RectTransform>();
        private System.Collections.Generic.List<Vector3> _childOriginalScales = new System.Collections.Generic.List<Vector3>();

        // Current Tweens
        private Sequence _stateSequence;
        private Sequence _idleSequence;
        private Sequence _floatSequence;

        // Disabled Effects
        private Sequence _disabledHoverSequence;
        /// <summary>
        /// Unscaled time of the last disabled hover effect, used for the cooldown check.
        /// </summary>
        private float _lastDisabledEffectTime;

        #endregion

        #region Properties

        public ButtonState CurrentState => _currentState;
        /// <summary>
        /// A missing Button counts as interactable, so a button with only a Selectable never enters
        /// the disabled path.
        /// </summary>
        public bool IsInteractable => _button == null || _button.interactable;
        public bool IsSelected => _isSelected;

        /// <summary>Detecta se usando gamepad</summary>
        private bool _lastInputWasGamepad = false;
        /// <summary>
        /// Static, so a device change seen by any instance applies to every button.
        /// </summary>
        private static bool _globalLastInputWasGamepad = false;
        
        public bool IsUsingGamepad => 
            _inputMode == InputMode.Gamepad || 
            (_inputMode == InputMode.Auto && _globalLastInputWasGamepad);

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Scale and tint values come from the preset first, so everything below uses them.
        /// Children are cached before the selection indicator is set up, which keeps an
        /// automatically created arrow out of the tint list. The device event is subscribed only if
        /// InputReader exists at this point.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _button = GetComponent<Button>();
            _selectable = GetComponent<Selectable>();

            // The right-hand values come from the base class; this copies them over the inspector
            // fields.
            if (Preset != null)
            {
                _hoverScale = HoverScale;
                _pressScale = PressedScale;
                _disabledScale = DisabledScale;
                _disabledAlpha = DisabledAlpha;
                _disabledTint = DisabledTint;
            }

            CacheChildren();
            SetupSelectionIndicator();

            // Registra no Button.onClick para abrir o link externo (quando ativado)
            if (_button != null)
            {
                _button.onClick.AddListener(OnButtonClicked);
            }

            // If no InputReader exists, Update's polling branch tracks the device instead.
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged += OnInputDeviceChanged;
            }
        }

        /// <summary>
        /// Unsubscribes the device event and the onClick listener added in Awake.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnInputDeviceChanged;
            }

            if (_button != null)
            {
                _button.onClick.RemoveListener(OnButtonClicked);
            }
        }

        /// <summary>
        /// Each instance's Start rewrites the shared device flag from the current reader state. A
        /// button that starts disabled goes straight to the disabled look with no animation and
        /// never starts its idle loop.
        /// </summary>
        private void Start()
        {
            // Sincroniza o estado inicial entre instâncias para manter a coerência global
            SyncDeviceState();

            if (!IsInteractable)
            {
                TransitionToDisabled(true);
                return;
            }

            StartIdleAnimation();
        }

        /// <summary>
        /// Every frame, Update does four things in order: it reacts to changes in interactable,
        /// polls the input device when there is no reader, auto-focuses this button on gamepad
        /// input when nothing valid is selected, and checks the gamepad shortcut.
        /// </summary>
        private void Update()
        {
            // Verifica mudança de estado interactable
            if (_button != null && _wasInteractable != _button.interactable)
            {
                _wasInteractable = _button.interactable;

                if (_wasInteractable)
                {
                    TransitionFromDisabled();
                }
                else
                {
                    TransitionToDisabled(false);
                }
            }

            // Detecta mudança de input device (fallback se não houver InputReader)
            if (InputReader.Instance == null)
            {
                // Counts as gamepad use if any button was pressed this frame, or if the d-pad or
                // left stick has a squared magnitude above 0.1, which means a magnitude above
                // about 0.32.
                bool gamepadUsed = Gamepad.current != null && 
                    (InputReader.WasGamepadPressedThisFrame(Gamepad.current) || 
                     Gamepad.current.dpad.ReadValue().sqrMagnitude > 0.1f || 
                     Gamepad.current.leftStick.ReadValue().sqrMagnitude > 0.1f);

                if (gamepadUsed)
                {
                    if (!_globalLastInputWasGamepad)
                    {
                        _globalLastInputWasGamepad = true;
                        // The indicator is refreshed only on a real change of the flag, so it is
                        // not re-shown every frame.
                        if (_isSelected) UpdateSelectionIndicator(true);
                    }
                }
                else if (Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 0.1f)
                {
                    if (_globalLastInputWasGamepad)
                    {
                        _globalLastInputWasGamepad = false;
                        if (_isSelected) UpdateSelectionIndicator(false);
                    }
                }
            }
            // Se o InputReader existe, o evento OnDeviceChanged cuidará disso

            // Detecção de foco no Gamepad: se for interativo e for visível, e nada estiver selecionado, foca automaticamente
            if (IsInteractable && gameObject.activeInHierarchy)
            {
                UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
                if (eventSystem != null)
                {
                    // An inactive selected object is treated as no selection, so focus can recover
                    // after a panel is hidden.
                    bool needsSelection = eventSystem.currentSelectedGameObject == null || 
                                          !eventSystem.currentSelectedGameObject.activeInHierarchy;
                                          
                    bool gamepadNavigated = Gamepad.current != null && 
                        (InputReader.WasGamepadPressedThisFrame(Gamepad.current) || 
                         Gamepad.current.dpad.ReadValue().sqrMagnitude > 0.1f || 
                         Gamepad.current.leftStick.ReadValue().sqrMagnitude > 0.1f);

                    // Every interactable instance runs this test. The first one to update in a
                    // frame takes focus, and later ones then see a valid selection and skip.
                    if (needsSelection && gamepadNavigated)
                    {
                        eventSystem.SetSelectedGameObject(this.gameObject);
                    }
                }
            }

            // Detecção do atalho do gamepad
            if (_gamepadShortcut != GamepadShortcutType.None && IsInteractable && gameObject.activeInHierarchy)
            {
                bool canTriggerShortcut = (_shortcutTriggerMode == ShortcutTriggerMode.GlobalWhileActive) ||
                                          (_shortcutTriggerMode == ShortcutTriggerMode.WhenFocusedOnly && _isSelected);

                if (canTriggerShortcut && GamepadShortcutUtility.IsShortcutPressedThisFrame(_gamepadShortcut))
                {
                    SimulateClick();
                }
            }
        }

        /// <summary>
        /// Clears input flags and state so that re-enabling starts from Normal. Children are tinted
        /// with white instantly, which restores their recorded colors.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();

            _stateSequence?.Kill();
            _idleSequence?.Kill();
            _disabledHoverSequence?.Kill();

            _isHovered = false;
            _isPressed = false;
            _isSelected = false;
            _currentState = ButtonState.Normal;
            _wasInteractable = true;

            UpdateSelectionIndicator(false);
            // Uses a base-class method to restore the recorded transform values.
            ResetToOriginal();
            TintChildren(Color.white, 0f);
        }

        #endregion

        #region Setup

        /// <summary>
        /// Rebuilds the child lists from every Graphic below this object, including inactive ones.
        /// The colors recorded here become the baseline for every tint, so caching while a tint is
        /// applied stores the tinted color as the original.
        /// </summary>
        private void CacheChildren()
        {
            if (!_affectChildren) return;

            _childGraphics.Clear();
            _childOriginalColors.Clear();
            _childRects.Clear();
            _childOriginalScales.Clear();

            var graphics = GetComponentsInChildren<Graphic>(true);
            foreach (var g in graphics)
            {
                // GetComponentsInChildren includes this object's own Graphic, which is skipped so
                // that only children are tinted.
                if (g.transform == transform) continue;

                // Ignora a seta indicadora (não deve ser tingida pelas cores dos botões)
                if (_selectionArrow != null && 
                   (g.transform == _selectionArrow.transform || g.transform.IsChildOf(_selectionArrow.transform)))
                {
                    continue;
                }

                // Ignora objetos de seleção customizados (legado)
                if (_selectionIndicatorObject != null && g.transform.IsChildOf(_selectionIndicatorObject.transform))
                {
                    continue;
                }

                // Any child carrying a UIJuiceIgnore component is left out of tinting and scaling.
                if (g.GetComponent<UIJuiceIgnore>() != null) continue;

                _childGraphics.Add(g);
                _childOriginalColors.Add(g.color);

                // Rects are recorded only for graphics that have a RectTransform, so these lists
                // can be shorter than the graphics list.
                if (_scaleChildGraphics)
                {
                    var rt = g.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        _childRects.Add(rt);
                        _childOriginalScales.Add(rt.localScale);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the procedural arrow only when no arrow and no legacy object are assigned and
        /// both the local and global switches allow it. Any arrow is then configured and hidden at
        /// once, and the legacy object is deactivated.
        /// </summary>
        private void SetupSelectionIndicator()
        {
            // A missing global config counts as enabled.
            bool globalArrowEnabled = UIJuiceConfig.Instance == null || UIJuiceConfig.Instance.showArrowIndicatorByDefault;

            // Cria automaticamente a seta procedural Juice se ativado e nenhum objeto customizado for atribuído
            if (_showSelectionIndicator && globalArrowEnabled && _selectionArrow == null && _selectionIndicatorObject == null && _useProceduralArrow)
            {
                _selectionArrow = UIJuiceSelectionArrow.AttachArrow(_rectTransform, _arrowOffset, _arrowColor);
            }

            // Aplica configurações ativas na seta
            if (_selectionArrow != null)
            {
                _selectionArrow.Offset = _arrowOffset;
                _selectionArrow.ArrowColor = _arrowColor;
                _selectionArrow.Hide(true); // Esconde imediatamente
            }

            if (_selectionIndicatorObject != null)
            {
                _selectionIndicatorObject.SetActive(false);
            }
        }

        /// <summary>
        /// Public entry for re-caching after children are added or recolored at runtime.
        /// </summary>
        public void RefreshChildren()
        {
            CacheChildren();
        }

        #endregion

        #region Input Device Management

        /// <summary>Sincroniza o estado inicial de dispositivo com o InputReader (global)</summary>
        private void SyncDeviceState()
        {
            // With no InputReader, a connected gamepad alone puts the shared flag into gamepad
            // mode.
            if (InputReader.Instance != null)
            {
                bool usingGamepad = InputReader.Instance.IsUsingGamepad;
                _globalLastInputWasGamepad = usingGamepad;
                _lastInputWasGamepad = usingGamepad;
            }
            else
            {
                bool hasGamepad = Gamepad.current != null;
                _globalLastInputWasGamepad = hasGamepad;
                _lastInputWasGamepad = hasGamepad;
            }
        }

        /// <summary>Detecta mudança de input device via InputReader (global)</summary>
        private void OnInputDeviceChanged(InputDeviceType deviceType)
        {
            bool isGamepad = deviceType == InputDeviceType.Gamepad;
            _globalLastInputWasGamepad = isGamepad;
            _lastInputWasGamepad = isGamepad;

            if (!isGamepad && _isSelected)
            {
                UpdateSelectionIndicator(false);
                if (!_isHovered && !_isPressed)
                {
                    SetState(ButtonState.Normal);
                }
            }
            else if (isGamepad && _isSelected)
            {
                UpdateSelectionIndicator(true);
                if (_useHoverOnSelect)
                {
                    SetState(ButtonState.Hovered);
                }
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Any pointer entry sets the shared flag back to mouse, even on a disabled button. A
        /// disabled button plays the cooldown-limited hover effect instead of hovering.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _globalLastInputWasGamepad = false; // Devolve o controle para o mouse ao mover o mouse
            if (!IsInteractable)
            {
                PlayDisabledHoverEffect();
                return;
            }

            // With hover disabled, _isHovered also stays false, so a later release or deselect
            // returns to Normal.
            if (!_enableHover) return;

            _isHovered = true;
            SetState(ButtonState.Hovered);
            PlaySound(_hoverSound);
        }

        /// <summary>
        /// A pressed button keeps its Pressed look until release, and a disabled one keeps its
        /// disabled look.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;

            if (!_isPressed && IsInteractable)
            {
                SetState(ButtonState.Normal);
            }
        }

        /// <summary>
        /// A disabled button plays the stronger press feedback with sound and haptic. The click
        /// sound plays here on pointer down, not on click.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsInteractable)
            {
                PlayDisabledFeedback();
                return;
            }

            if (!_enablePress) return;

            _isPressed = true;
            SetState(ButtonState.Pressed);
            PlaySound(_clickSound);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!IsInteractable) return;

            _isPressed = false;
            // Stays Hovered if the pointer is still over the button or the button is selected.
            SetState((_isHovered || _isSelected) ? ButtonState.Hovered : ButtonState.Normal);
        }

        /// <summary>
        /// _isSelected is set for every input device, but the arrow and hover effects appear only
        /// in gamepad mode. With a mouse the arrow is hidden.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            _isSelected = true;

            // Só mostra indicador de seleção para gamepad
            if (IsUsingGamepad)
            {
                if (!IsInteractable)
                {
                    // Se desativado, mostra indicador mas NÃO aplica efeitos visuais de hover (scale/rotation)
                    UpdateSelectionIndicator(true);
                    PlaySound(_selectSound);
                    return;
                }

                if (_useHoverOnSelect)
                {
                    SetState(ButtonState.Hovered);
                }
                UpdateSelectionIndicator(true);

                // Som distinto para seleção de gamepad
                PlaySound(_selectSound ?? _hoverSound);

                if (_enableHapticOnSelect)
                    TriggerHapticFeedback(HapticType.Light);
            }
            else
            {
                // Para mouse, apenas esconde o indicador (mas NÃO remove o foco visual)
                UpdateSelectionIndicator(false);
            }
        }

        /// <summary>
        /// Goes back to Normal only when nothing else keeps the button lit and it is interactable.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            _isSelected = false;
            UpdateSelectionIndicator(false);

            if (!_isPressed && !_isHovered && IsInteractable)
            {
                SetState(ButtonState.Normal);
            }
        }

        /// <summary>Ação via gamepad (A/Cross/Enter)</summary>
        public void OnSubmit(BaseEventData eventData)
        {
            if (!IsInteractable)
            {
                PlayDisabledFeedback();
                return;
            }

            _isPressed = true;
            SetState(ButtonState.Pressed);
            PlaySound(_clickSound);

            // Punch na seta indicadora para feedback tátil procedural
            if (_selectionArrow != null)
            {
                _selectionArrow.PlaySubmitPunch();
            }

            if (_enableHapticOnSelect)
                TriggerHapticFeedback(HapticType.Medium);

            // Executa a ação do atalho na submissão
            if (_button == null) ExecuteTargetButtonBindings();

            // Releases the press shortly after the press leg. With the defaults that is 0.08 +
            // 0.05 = 0.13 s, which cuts into the release leg and replaces it with the Hovered or
            // Normal tween. SetLink ties the call to the GameObject's lifetime.
            DOVirtual.DelayedCall(_pressDuration + 0.05f, () =>
            {
                _isPressed = false;
                SetState(_isSelected ? ButtonState.Hovered : ButtonState.Normal);
            }).SetTarget(this).SetLink(gameObject);
        }

        #region Target Button Support

        /// <summary>
        /// Executa as ações configuradas no atalho ao acionar o botão (clique ou submit).
        /// </summary>
        private void ExecuteTargetButtonBindings()
        {
            // 1. Ações dinâmicas do atalho (MÚLTIPLOS TARGETS)
            if (_targetButtonsToActivate != null && _targetButtonsToActivate.Count > 0)
            {
                foreach (var binding in _targetButtonsToActivate)
                {
                    // Null entries, and entries with no target Button, are skipped without
                    // stopping the loop.
                    if (binding == null || binding.targetButton == null) continue;

                    // Captura o binding localmente para evitar problemas de closure async
                    var bindingLocal = binding;

                    // Executa a ação do binding (com suporte a atraso/delay individual)
                    if (bindingLocal.delay > 0f)
                    {
                        // The delayed call is linked to this GameObject, so destroying the
                        // GameObject cancels any pending binding.
                        DOVirtual.DelayedCall(bindingLocal.delay, () =>
                        {
                            ApplyTargetBinding(bindingLocal);
                        }).SetTarget(this).SetLink(gameObject);
                    }
                    else
                    {
                        ApplyTargetBinding(bindingLocal);
                    }
                }
            }

            // 2. Foca o próximo elemento na navegação (caso seja definido)
            if (_targetFocusOnSubmit != null && UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_targetFocusOnSubmit.gameObject);
            }
        }

        /// <summary>
        /// Aplica a ação, simula o clique ou altera a botão alvo do atalho configurado.
        /// </summary>
        private void ApplyTargetBinding(TargetButtonBinding binding)
        {
            if (binding == null || binding.targetButton == null) return;

            switch (binding.actionMode)
            {
                case TargetButtonActionMode.SimulateClick:
                    UIJuiceButton targetJuiceBtn = binding.targetButton.GetComponent<UIJuiceButton>();
                    if (targetJuiceBtn != null)
                    {
                        targetJuiceBtn.SimulateClick();
                    }
                    else if (binding.targetButton.interactable)
                    {
                        binding.targetButton.onClick?.Invoke();
                    }
                    break;
                case TargetButtonActionMode.FocusTarget:
                    if (UnityEngine.EventSystems.EventSystem.current != null)
                    {
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(binding.targetButton.gameObject);
                    }
                    break;
                case TargetButtonActionMode.ToggleInteractable:
                    binding.targetButton.interactable = !binding.targetButton.interactable;
                    break;
                case TargetButtonActionMode.ToggleGameObjectActive:
                    binding.targetButton.gameObject.SetActive(!binding.targetButton.gameObject.activeSelf);
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Only reverts the visual press; no click or binding is triggered.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (_isPressed)
            {
                _isPressed = false;
                SetState(_isSelected ? ButtonState.Hovered : ButtonState.Normal);
            }
        }

        /// <summary>Executado quando o botão é clicado</summary>
        private void OnButtonClicked()
        {
            ExecuteTargetButtonBindings();

            // Dispara o link da URL externa (caso ativado no inspetor)
            if (_openUrlOnClick && !string.IsNullOrEmpty(_urlToOpen))
            {
                OpenLink(_urlToOpen);
            }
        }

        /// <summary>Abre manualmente qualquer URL externa atrelada a qualquer botão do jogo de forma fácil</summary>
        public void OpenLink(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Application.OpenURL(url);
            }
        }

        #endregion

        #region State Management

        /// <summary>
        /// Returns without changing _currentState when juice is disabled, so a later call for the
        /// same state will still animate. The new sequence is created before the Animate methods
        /// run because they append to it.
        /// </summary>
        private void SetState(ButtonState newState)
        {
            if (_currentState == newState) return;
            if (!IsJuiceEnabled) return;

            _currentState = newState;
            _stateSequence?.Kill();
            _stateSequence = DOTween.Sequence();

            switch (newState)
            {
                case ButtonState.Normal:
                    AnimateToNormal();
                    break;
                case ButtonState.Hovered:
                    AnimateToHovered();
                    break;
                case ButtonState.Pressed:
                    AnimateToPressed();
                    break;
            }

            // Makes the state animation run on unscaled time, so it keeps playing while the game's
            // time scale is zero.
            if (_ignoreTimeScale)
                _stateSequence.SetUpdate(true);

            _stateSequence.SetTarget(this);
            _stateSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Tinting with white restores the recorded child colors. The idle loops restart only when
        /// the scale tween finishes, so an interrupted return to Normal starts no idle loop.
        /// </summary>
        private void AnimateToNormal()
        {
            StopIdleAnimation();

            _stateSequence.Append(
                _rectTransform.DOScale(_originalScale, _hoverDuration)
                    .SetEase(Ease.OutQuad));

            if (_hoverRotation)
            {
                _stateSequence.Join(
                    _rectTransform.DOLocalRotate(Vector3.zero, _hoverDuration * 0.5f));
            }

            // Child color tweens are separate from _stateSequence, so killing the sequence leaves
            // them running. TintChildren kills them itself on its next call.
            TintChildren(Color.white, _hoverDuration);

            _stateSequence.OnComplete(() => StartIdleAnimation());
        }

        private void AnimateToHovered()
        {
            StopIdleAnimation();

            // With a 0.15 s duration, the scale goes to original × 1.08 with an overshooting ease.
            // The rotation tween is half that duration with two yoyo loops, so it reaches the
            // angle and returns within the same 0.15 s.
            _stateSequence.Append(
                _rectTransform.DOScale(_originalScale * _hoverScale, _hoverDuration)
                    .SetEase(_hoverEase));

            if (_hoverRotation)
            {
                _stateSequence.Join(
                    _rectTransform.DOLocalRotate(new Vector3(0, 0, _hoverRotationAngle), _hoverDuration * 0.5f)
                        .SetLoops(2, LoopType.Yoyo));
            }

            // The local tint wins over the preset's hover tint, and white, meaning the original
            // colors, is the fallback.
            Color hoverColor = _useHoverTint ? _hoverTintColor : (Preset != null ? Preset.hoverTint : Color.white);
            TintChildren(hoverColor, _hoverDuration);
        }

        /// <summary>
        /// Two legs: shrink, then rebound. The rebound target is chosen from the flags at press
        /// time; for example 1 → 0.92 in 0.08 s, then to 1.08 in 0.2 s while hovered, or to 1
        /// otherwise.
        /// </summary>
        private void AnimateToPressed()
        {
            StopIdleAnimation();

            Vector3 pressScale;
            if (_pressSquash)
            {
                pressScale = new Vector3(
                    _originalScale.x * _squashScale.x,
                    _originalScale.y * _squashScale.y,
                    _originalScale.z);
            }
            else
            {
                pressScale = _originalScale * _pressScale;
            }

            _stateSequence.Append(
                _rectTransform.DOScale(pressScale, _pressDuration)
                    .SetEase(Ease.InQuad));

            _stateSequence.Append(
                _rectTransform.DOScale((_isHovered || _isSelected) ? _originalScale * _hoverScale : _originalScale, _releaseDuration)
                    .SetEase(_releaseEase));

            // Without a preset, children keep whatever tint they already have while pressed.
            if (Preset != null)
            {
                TintChildren(Preset.pressedTint, _pressDuration);
            }
        }

        #endregion

        #region Disabled State

        /// <summary>
        /// When the disabled effect is off, this returns before setting the Disabled state, so
        /// _currentState keeps its previous value. With the defaults the button scales to 0.95 of
        /// its original size, fades to alpha 0.5 and tints children by the disabled tint over 0.25
        /// s, or in one step when instant.
        /// </summary>
        private void TransitionToDisabled(bool instant)
        {
            if (!_enableDisabledEffect) return;

            _currentState = ButtonState.Disabled;
            StopIdleAnimation();
            _stateSequence?.Kill();

            float duration = instant ? 0f : _disabledTransitionDuration;

            if (duration > 0)
            {
                _stateSequence = DOTween.Sequence();
                _stateSequence.Append(
                    _rectTransform.DOScale(_originalScale * _disabledScale, duration)
                        .SetEase(Ease.OutQuad));

                if (_canvasGroup != null)
                {
                    _stateSequence.Join(_canvasGroup.DOFade(_disabledAlpha, duration));
                }

                TintChildren(_disabledTint, duration);

                _stateSequence.SetTarget(this);
                _stateSequence.SetLink(gameObject);
            }
            else
            {
                _rectTransform.localScale = _originalScale * _disabledScale;
                if (_canvasGroup != null) _canvasGroup.alpha = _disabledAlpha;
                TintChildren(_disabledTint, 0);
            }
        }

        /// <summary>
        /// Restores scale, alpha and child colors together over the transition duration, then
        /// starts the idle loops from Normal. Child colors are tweened straight to the recorded
        /// originals rather than through TintChildren, so they join the sequence.
        /// </summary>
        private void TransitionFromDisabled()
        {
            _currentState = ButtonState.Normal;
            _stateSequence?.Kill();
            _stateSequence = DOTween.Sequence();

            _stateSequence.Append(
                _rectTransform.DOScale(_originalScale, _disabledTransitionDuration)
                    .SetEase(Ease.OutBack));

            if (_canvasGroup != null)
            {
                _stateSequence.Join(_canvasGroup.DOFade(_originalAlpha, _disabledTransitionDuration));
            }

            for (int i = 0; i < _childGraphics.Count; i++)
            {
                if (_childGraphics[i] != null)
                {
                    _stateSequence.Join(_childGraphics[i].DOColor(_childOriginalColors[i], _disabledTransitionDuration));
                }
            }

            _stateSequence.OnComplete(() => StartIdleAnimation());
            _stateSequence.SetTarget(this);
            _stateSequence.SetLink(gameObject);
        }

        /// <summary>
        /// The cooldown uses unscaled time; with 0.4 s, entries at 10.0 s and 10.45 s play while
        /// one at 10.3 s is skipped. Only Wobble, Pulse and Blink build _disabledHoverSequence; the
        /// shakes are standalone tweens.
        /// </summary>
        private void PlayDisabledHoverEffect()
        {
            if (_disabledHoverEffect == DisabledHoverEffect.None) return;
            if (Time.unscaledTime - _lastDisabledEffectTime < _disabledEffectCooldown) return;

            _lastDisabledEffectTime = Time.unscaledTime;
            _disabledHoverSequence?.Kill();

            switch (_disabledHoverEffect)
            {
                case DisabledHoverEffect.ShakeHorizontal:
                    _rectTransform.DOKill();
                    // A layout group positions its children, so inside one the button shakes its
                    // rotation instead, with intensity × 0.6 degrees (5 gives 3).
                    if (_isInLayoutGroup)
                    {
                        _rectTransform.localEulerAngles = _originalRotation;
                        _rectTransform.DOShakeRotation(_disabledHoverDuration, new Vector3(0, 0, _disabledHoverIntensity * 0.6f), _disabledHoverVibrato, 90, true, ShakeRandomnessMode.Harmonic)
                            .SetTarget(this)
                            .SetLink(gameObject);
                    }
                    else
                    {
                        // Resets to the recorded position before shaking so that repeated shakes
                        // do not move the button away from its place.
                        _rectTransform.anchoredPosition = _originalPosition;
                        _rectTransform.DOShakeAnchorPos(_disabledHoverDuration, new Vector2(_disabledHoverIntensity, 0), _disabledHoverVibrato, 90, false, true, ShakeRandomnessMode.Harmonic)
                            .SetTarget(this)
                            .SetLink(gameObject);
                    }
                    break;

                case DisabledHoverEffect.ShakeVertical:
                    _rectTransform.DOKill();
                    if (_isInLayoutGroup)
                    {
                        _rectTransform.localEulerAngles = _originalRotation;
                        _rectTransform.DOShakeRotation(_disabledHoverDuration, new Vector3(0, 0, _disabledHoverIntensity * 0.6f), _disabledHoverVibrato, 90, true, ShakeRandomnessMode.Harmonic)
                            .SetTarget(this)
                            .SetLink(gameObject);
                    }
                    else
                    {
                        _rectTransform.anchoredPosition = _originalPosition;
                        _rectTransform.DOShakeAnchorPos(_disabledHoverDuration, new Vector2(0, _disabledHoverIntensity), _disabledHoverVibrato, 90, false, true, ShakeRandomnessMode.Harmonic)
                            .SetTarget(this)
                            .SetLink(gameObject);
                    }
                    break;

                // Four quarter-duration legs: +angle, −angle, +angle/2, 0. With intensity 5 and
                // duration 0.3 each leg takes 0.075 s and ends at zero rotation.
                case DisabledHoverEffect.Wobble:
                    _disabledHoverSequence = DOTween.Sequence();
                    float wobbleAngle = _disabledHoverIntensity;
                    _disabledHoverSequence.Append(
                        _rectTransform.DOLocalRotate(new Vector3(0, 0, wobbleAngle), _disabledHoverDuration * 0.25f)
                            .SetEase(Ease.OutQuad));
                    _disabledHoverSequence.Append(
                        _rectTransform.DOLocalRotate(new Vector3(0, 0, -wobbleAngle), _disabledHoverDuration * 0.25f)
                            .SetEase(Ease.InOutQuad));
                    _disabledHoverSequence.Append(
                        _rectTransform.DOLocalRotate(new Vector3(0, 0, wobbleAngle * 0.5f), _disabledHoverDuration * 0.25f)
                            .SetEase(Ease.InOutQuad));
                    _disabledHoverSequence.Append(
                        _rectTransform.DOLocalRotate(Vector3.zero, _disabledHoverDuration * 0.25f)
                            .SetEase(Ease.OutQuad));
                    _disabledHoverSequence.SetTarget(this);
                    _disabledHoverSequence.SetLink(gameObject);
                    break;

                case DisabledHoverEffect.Pulse:
                    // Uses the current x scale for all axes, so a disabled scale of 0.95 with
                    // intensity 5 grows to 0.9975 in 30% of the duration and returns in the
                    // remaining 70%.
                    float pulseScale = _rectTransform.localScale.x;
                    _disabledHoverSequence = DOTween.Sequence();
                    _disabledHoverSequence.Append(
                        _rectTransform.DOScale(pulseScale * (1f + _disabledHoverIntensity * 0.01f), _disabledHoverDuration * 0.3f)
                            .SetEase(Ease.OutQuad));
                    _disabledHoverSequence.Append(
                        _rectTransform.DOScale(pulseScale, _disabledHoverDuration * 0.7f)
                            .SetEase(Ease.InOutQuad));
                    _disabledHoverSequence.SetTarget(this);
                    _disabledHoverSequence.SetLink(gameObject);
                    break;

                // Needs a CanvasGroup. The alpha halves and recovers twice from its current value,
                // for example 0.5 → 0.25 → 0.5 twice, over four legs that take 60% of the duration
                // in total.
                case DisabledHoverEffect.Blink:
                    if (_canvasGroup != null)
                    {
                        float alpha = _canvasGroup.alpha;
                        _disabledHoverSequence = DOTween.Sequence();
                        _disabledHoverSequence.Append(
                            _canvasGroup.DOFade(alpha * 0.5f, _disabledHoverDuration * 0.15f));
                        _disabledHoverSequence.Append(
                            _canvasGroup.DOFade(alpha, _disabledHoverDuration * 0.15f));
                        _disabledHoverSequence.Append(
                            _canvasGroup.DOFade(alpha * 0.5f, _disabledHoverDuration * 0.15f));
                        _disabledHoverSequence.Append(
                            _canvasGroup.DOFade(alpha, _disabledHoverDuration * 0.15f));
                        _disabledHoverSequence.SetTarget(this);
                        _disabledHoverSequence.SetLink(gameObject);
                    }
                    break;
            }
        }

        /// <summary>
        /// Stronger than the hover effect: 1.2× duration, vibrato + 4, and 1.5× horizontal or 0.8×
        /// rotation intensity. With the defaults that is a 7.5 px shake over 0.36 s with vibrato
        /// 12. It is not limited by the cooldown.
        /// </summary>
        private void PlayDisabledFeedback()
        {
            // Zeroing the timestamp means the next hover effect passes the cooldown check at once.
            _lastDisabledEffectTime = 0;

            _rectTransform.DOKill();
            if (_isInLayoutGroup)
            {
                _rectTransform.localEulerAngles = _originalRotation;
                _rectTransform.DOShakeRotation(_disabledHoverDuration * 1.2f,
                    new Vector3(0, 0, _disabledHoverIntensity * 0.8f),
                    _disabledHoverVibrato + 4, 90, true, ShakeRandomnessMode.Harmonic)
                    .SetTarget(this)
                    .SetLink(gameObject);
            }
            else
            {
                _rectTransform.anchoredPosition = _originalPosition;
                _rectTransform.DOShakeAnchorPos(_disabledHoverDuration * 1.2f,
                    new Vector2(_disabledHoverIntensity * 1.5f, 0),
                    _disabledHoverVibrato + 4, 90, false, true, ShakeRandomnessMode.Harmonic)
                    .SetTarget(this)
                    .SetLink(gameObject);
            }

            PlaySound(_disabledSound);
            TriggerHapticFeedback(HapticType.Error);
        }

        #endregion

        #region Idle Animation

        /// <summary>
        /// Idle loops run only in Normal. Pulse works on scale and float works on anchored Y, so
        /// both can loop together without fighting over one property.
        /// </summary>
        private void StartIdleAnimation()
        {
            if (_currentState != ButtonState.Normal) return;

            StopIdleAnimation();

            if (_enableIdlePulse)
            {
                _idleSequence = DOTween.Sequence();
                _idleSequence.Append(
                    _rectTransform.DOScale(_originalScale * _pulseScale, _pulseDuration / 2)
                        .SetEase(Ease.InOutSine));
                _idleSequence.Append(
                    _rectTransform.DOScale(_originalScale, _pulseDuration / 2)
                        .SetEase(Ease.InOutSine));
                // -1 loops forever; the loop stops only through StopIdleAnimation or the
                // GameObject link.
                _idleSequence.SetLoops(-1);
                _idleSequence.SetTarget(this);
                _idleSequence.SetLink(gameObject);
            }

            if (_enableIdleFloat && !_isInLayoutGroup)
            {
                var floatSeq = DOTween.Sequence();
                _floatSequence = floatSeq;
                floatSeq.Append(
                    _rectTransform.DOAnchorPosY(_originalPosition.y + _floatAmount, _floatDuration / 2)
                        .SetEase(Ease.InOutSine));
                floatSeq.Append(
                    _rectTransform.DOAnchorPosY(_originalPosition.y, _floatDuration / 2)
                        .SetEase(Ease.InOutSine));
                floatSeq.SetLoops(-1);
                floatSeq.SetTarget(this);
                floatSeq.SetLink(gameObject);
            }
        }

        /// <summary>
        /// Fields are nulled after killing so that later calls do not act on finished sequences.
        /// </summary>
        private void StopIdleAnimation()
        {
            _idleSequence?.Kill();
            _idleSequence = null;
            _floatSequence?.Kill();
            _floatSequence = null;
        }

        #endregion

        #region Visual Effects

        /// <summary>
        /// Drives both the procedural arrow and the legacy object when both are present. The legacy
        /// object pops from half scale to full over 0.2 s and fades in. On hide it fades out over
        /// 0.1 s before deactivating, or deactivates at once when it has no CanvasGroup.
        /// </summary>
        private void UpdateSelectionIndicator(bool show)
        {
            if (!_showSelectionIndicator) return;

            // Dispara a animação na Seta Procedural Juice (aparecer e sumir suavemente)
            if (_selectionArrow != null)
            {
                if (show)
                {
                    _selectionArrow.Show();
                }
                else
                {
                    _selectionArrow.Hide();
                }
            }

            // Suporte legado para Objeto de Seleção customizado
            if (_selectionIndicatorObject != null)
            {
                if (show)
                {
                    _selectionIndicatorObject.SetActive(true);

                    // Anima o indicador (pop in)
                    var rt = _selectionIndicatorObject.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        // Killing first stops a half-finished show or hide from fighting the new
                        // one.
                        rt.DOKill();
                        rt.localScale = Vector3.one * 0.5f;
                        rt.DOScale(Vector3.one, 0.2f)
                            .SetEase(Ease.OutBack)
                            .SetLink(rt.gameObject);
                    }

                    var cg = _selectionIndicatorObject.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        cg.DOKill();
                        cg.alpha = 0;
                        cg.DOFade(1, 0.15f).SetLink(cg.gameObject);
                    }
                }
                else
                {
                    var cg = _selectionIndicatorObject.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        cg.DOKill();
                        cg.DOFade(0, 0.1f).OnComplete(() =>
                        {
                            _selectionIndicatorObject.SetActive(false);
                        }).SetLink(cg.gameObject);
                    }
                    else
                    {
                        _selectionIndicatorObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Each child's target color is its recorded color multiplied by the tint, so white
        /// restores the original. For example (1,0.5,0.5,1) × (0.5,0.5,0.5,1) gives
        /// (0.5,0.25,0.25,1). A zero duration sets the color at once.
        /// </summary>
        private void TintChildren(Color tint, float duration)
        {
            if (!_tintChildGraphics) return;

            for (int i = 0; i < _childGraphics.Count; i++)
            {
                if (_childGraphics[i] == null) continue;

                Color targetColor = _childOriginalColors[i] * tint;

                if (duration > 0)
                {
                    // Kills the child's running color tween so the new tint starts from the
                    // current color.
                    _childGraphics[i].DOKill();
                    _childGraphics[i].DOColor(targetColor, duration)
                        .SetLink(_childGraphics[i].gameObject);
                }
                else
                {
                    _childGraphics[i].DOKill();
                    _childGraphics[i].color = targetColor;
                }
            }
        }

        #endregion

        #region Audio & Haptic

        /// <summary>
        /// Toca um som UI do AudioManager de forma centralizada (Zero Garbage).
        /// </summary>
        private void PlaySound(AudioCueSO cue)
        {
            if (cue == null) return;

            // Verifica config global primeiro
            if (_useGlobalConfig && UIJuiceConfig.Instance != null)
            {
                if (!UIJuiceConfig.Instance.soundsEnabled)
                    return;
            }

            AudioManager.Instance?.PlayUI(cue);
        }

        /// <summary>
        /// Ponto de entrada do feedback háptico; respeita a configuração local e a global.
        /// </summary>
        private void TriggerHapticFeedback(HapticType type)
        {
            if (!_enableHapticOnSelect) return;

            // Verifica config global primeiro
            if (_useGlobalConfig && UIJuiceConfig.Instance != null)
            {
                if (!UIJuiceConfig.Instance.hapticsEnabled)
                    return;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Forwards to a base-class punch with a fixed 0.3 s duration.
        /// </summary>
        public void DoPunchScale(float intensity = 0.15f)
        {
            PunchScale(intensity, 0.3f);
        }

        public void DoShakeHorizontal(float strength = 8f, float duration = 0.4f)
        {
            ShakeHorizontal(strength, duration);
        }

        /// <summary>
        /// Simula um clique físico no botão. Ativa todas as animações e bindings de atalho.
        /// </summary>
        public void SimulateClick()
        {
            if (!IsInteractable) return;

            _isPressed = true;
            SetState(ButtonState.Pressed);
            PlaySound(_clickSound);

            // Feedback tátil na seta via clique
            if (_selectionArrow != null)
            {
                _selectionArrow.PlaySubmitPunch();
            }

            // Dispara bindings de atalho
            if (_button == null) ExecuteTargetButtonBindings();

            // Propaga o clique para o evento padrão do botão
            if (_button != null)
            {
                _button.onClick?.Invoke();
            }

            DOVirtual.DelayedCall(_pressDuration + 0.05f, () =>
            {
                // Checks that this component still exists before touching state, since the
                // callback runs later.
                if (this != null && gameObject != null)
                {
                    _isPressed = false;
                    SetState(_isSelected ? ButtonState.Hovered : ButtonState.Normal);
                }
            }).SetTarget(this).SetLink(gameObject);
        }

        /// <summary>
        /// Works only when a Selectable is on the object and an EventSystem exists. The EventSystem
        /// then sends OnSelect, which applies the selection visuals.
        /// </summary>
        public void ForceSelect()
        {
            if (UnityEngine.EventSystems.EventSystem.current != null && _selectable != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>
        /// Takes effect on the next IsUsingGamepad check; an arrow already showing is not
        /// refreshed.
        /// </summary>
        public void SetInputMode(InputMode mode)
        {
            _inputMode = mode;
        }

        #endregion
    }
}
