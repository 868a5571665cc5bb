/*
 * Drives a switch-style toggle's visuals from the Unity Toggle on the same object. Awake
 * subscribes to the Toggle's value change; each change then either snaps or tweens the knob's
 * anchored X and the background color to the on or off setting, plays a cue and re-raises the
 * value through OnValueChanged. Hover and selection scale the whole rect, and selection shows or
 * hides an arrow depending on the input device. A gamepad shortcut polled every frame flips the
 * Toggle, which enters the same change path. OnDestroy unwires the listeners and kills the three
 * tweens.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.InputManagement;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Toggle/Switch com slide animation.
    /// Anexe este componente no GameObject que tem o Toggle.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    [AddComponentMenu("UI/Juice/Juice Toggle")]
    public class UIJuiceToggle : UIJuiceBase, 
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        #region Inspector Fields
        
        /// <summary>
        /// Knob and background are optional; the animation and snap paths skip whichever one is
        /// null.
        /// </summary>
        [Header("═══ REFERENCES ═══")]
        [Tooltip("O knob (círculo) que se move entre on/off")]
        [SerializeField] private RectTransform _knob;
        
        [Tooltip("Background do toggle (muda de cor entre on/off)")]
        [SerializeField] private Graphic _background;
        [SerializeField] private UIJuiceSelectionArrow _selectionArrow;
        /// <summary>
        /// None turns off the per-frame shortcut polling in Update.
        /// </summary>
        [SerializeField] private GamepadShortcutType _gamepadShortcut = GamepadShortcutType.None;
        
        [Header("═══ POSITIONS ═══")]
        [Tooltip("Posição X do knob quando toggle está OFF")]
        [SerializeField] private float _knobOffX = -14f;
        
        [Tooltip("Posição X do knob quando toggle está ON")]
        [SerializeField] private float _knobOnX = 14f;
        
        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _colorOn = new Color(0.3f, 0.8f, 0.4f, 1f);
        [SerializeField] private Color _colorOff = new Color(0.35f, 0.35f, 0.4f, 1f);
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _slideDuration = 0.18f;
        /// <summary>
        /// Applies only to the slide. OutBack overshoots the target slightly before it settles.
        /// </summary>
        [SerializeField] private Ease _slideEase = Ease.OutBack;
        [SerializeField] private bool _scaleKnobOnPress = true;
        /// <summary>
        /// The knob shrinks to this scale over 30% of the slide duration, then returns to 1 over
        /// 40%. With 0.18 s that is 0.054 s down and 0.072 s back.
        /// </summary>
        [SerializeField] private float _pressScale = 0.85f;
        
        [Header("═══ HOVER ═══")]
        [SerializeField] private bool _enableHoverScale = true;
        /// <summary>
        /// Multiplies the base's original scale, so 1.05 means 5% larger.
        /// </summary>
        [SerializeField] private float _hoverScaleAmount = 1.05f;
        
        [Header("═══ GAMEPAD / SELECTION ARROW ═══")]
        [SerializeField] private bool _showSelectionIndicator = true;
        [SerializeField] private bool _useProceduralArrow = true;
        /// <summary>
        /// Offset and color are pushed in Awake to a procedural arrow and to an assigned one alike.
        /// </summary>
        [SerializeField] private Vector2 _arrowOffset = new Vector2(-16f, 0f);
        [SerializeField] private Color _arrowColor = new Color(0.55f, 0.89f, 0.14f, 1f);
        
        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _toggleOnSound;
        [SerializeField] private AudioCueSO _toggleOffSound;
        [SerializeField] private AudioCueSO _hoverSound;
        [SerializeField] private AudioCueSO _selectSound;
        
        [Header("═══ EVENTS ═══")]
        /// <summary>
        /// Disparado quando o valor do toggle muda (bool = novo valor).
        /// </summary>
        public UnityEngine.Events.UnityEvent<bool> OnValueChanged;
        
        #endregion
        
        #region Private Fields
        
        private Toggle _toggle;
        /// <summary>
        /// Selection and hover are tracked separately, so losing one does not undo the hover scale
        /// while the other still holds.
        /// </summary>
        private bool _isSelected;
        private bool _isHovered;
        private bool _lastKnownValue;
        /// <summary>
        /// Each tween is kept so the next animation of the same kind can kill it before starting.
        /// </summary>
        private Tween _slideTween;
        private Tween _scaleTween;
        private Tween _colorTween;
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Retorna o valor atual do toggle.
        /// </summary>
        public bool Value => _toggle != null && _toggle.isOn;
        
        /// <summary>
        /// Retorna se o toggle está interativo.
        /// </summary>
        public bool IsInteractable => _toggle == null || _toggle.interactable;
        
        #endregion
        
        #region Unity Lifecycle
        
        protected override void Awake()
        {
            base.Awake();
            
            _toggle = GetComponent<Toggle>();
            
            // Escutar mudanças do toggle
            if (_toggle != null)
            {
                // Wired in Awake, so every later value change, including one from the shortcut,
                // goes through OnToggleChanged.
                _toggle.onValueChanged.AddListener(OnToggleChanged);
                _lastKnownValue = _toggle.isOn;
            }
            
            // Criar arrow procedural se não tiver uma do prefab
            if (_showSelectionIndicator)
            {
                // A procedural arrow is created only if the indicator is enabled, the config is
                // missing or allows it by default, and no arrow was assigned.
                if (UIJuiceConfig.Instance == null || UIJuiceConfig.Instance.showArrowIndicatorByDefault)
                {
                    if (_selectionArrow == null && _useProceduralArrow)
                    {
                        _selectionArrow = UIJuiceSelectionArrow.AttachArrow(
                            _rectTransform,
                            _arrowOffset,
                            _arrowColor);
                    }
                }
            }
            
            // Esconder arrow inicialmente
            if (_selectionArrow != null)
            {
                // Hidden instantly so the arrow appears only after a selection.
                _selectionArrow.Offset = _arrowOffset;
                _selectionArrow.ArrowColor = _arrowColor;
                _selectionArrow.Hide(instant: true);
            }

            // Subscribes only if the reader exists at Awake; nothing subscribes later.
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;
            }
        }
        
        /// <summary>
        /// Snaps the knob and color directly, with no sound and no OnValueChanged.
        /// </summary>
        private void Start()
        {
            // Setar posição inicial sem animação
            ApplyValueImmediate(_toggle != null && _toggle.isOn);
        }

        private void Update()
        {
            // Setting isOn to the opposite value fires onValueChanged, so the flip still animates,
            // plays its cue and raises the event.
            if (_gamepadShortcut != GamepadShortcutType.None && IsInteractable && gameObject.activeInHierarchy)
            {
                if (GamepadShortcutUtility.IsShortcutPressedThisFrame(_gamepadShortcut))
                {
                    if (_toggle != null)
                    {
                        _toggle.isOn = !_toggle.isOn;
                        _selectionArrow?.PlaySubmitPunch();
                    }
                }
            }
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Remover listener
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(OnToggleChanged);
            }

            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;
            }
            
            // Matar tweens
            _slideTween?.Kill();
            _scaleTween?.Kill();
            _colorTween?.Kill();
        }
        
        protected override void OnDisable()
        {
            base.OnDisable();
            // Flags are cleared so a device change after re-enabling does not reshow the arrow or
            // rely on stale hover state.
            _isSelected = false;
            _isHovered = false;
            _selectionArrow?.Hide(instant: true);
        }
        
        #endregion
        
        #region Toggle Logic
        
        private void OnToggleChanged(bool isOn)
        {
            // With juice disabled the visuals snap and the event still fires, but no cue plays.
            if (!IsJuiceEnabled)
            {
                ApplyValueImmediate(isOn);
                OnValueChanged?.Invoke(isOn);
                _lastKnownValue = isOn;
                return;
            }
            
            // Animar transição
            AnimateToggle(isOn);
            
            // Som
            var sound = isOn ? _toggleOnSound : _toggleOffSound;
            PlaySound(sound);
            
            // Disparar evento
            OnValueChanged?.Invoke(isOn);
            _lastKnownValue = isOn;
        }
        
        /// <summary>
        /// Define o valor do toggle sem disparar eventos.
        /// </summary>
        public void SetValueWithoutNotify(bool value)
        {
            if (_toggle != null)
            {
                _toggle.SetIsOnWithoutNotify(value);
            }
            ApplyValueImmediate(value);
            _lastKnownValue = value;
        }
        
        /// <summary>
        /// The slide and color tweens are killed and restarted from the current values, so a quick
        /// second toggle reverses from mid-slide.
        /// </summary>
        private void AnimateToggle(bool isOn)
        {
            if (_knob == null) return;
            
            // Matar tweens anteriores
            _slideTween?.Kill();
            _colorTween?.Kill();
            
            // Target X do knob
            float targetX = isOn ? _knobOnX : _knobOffX;
            
            // Animar scale do knob (efeito de "press")
            if (_scaleKnobOnPress)
            {
                // Only the scale tween is killed here, so with press scaling off any scale tween
                // already running is left alone.
                _scaleTween?.Kill();
                
                // Comprimir e voltar
                _scaleTween = _knob.DOScale(Vector3.one * _pressScale, _slideDuration * 0.3f)
                    .SetEase(Ease.OutQuad)
                    .OnComplete(() =>
                    {
                        // The return leg replaces _scaleTween inside OnComplete, so a later Kill
                        // stops that leg as well.
                        _scaleTween = _knob.DOScale(Vector3.one, _slideDuration * 0.4f)
                            .SetEase(Ease.OutBack);
                        RegisterTween(_scaleTween);
                    });
                
                RegisterTween(_scaleTween);
            }
            
            // Slide do knob
            _slideTween = _knob.DOAnchorPosX(targetX, _slideDuration)
                .SetEase(_slideEase);
            RegisterTween(_slideTween);
            
            // Transição de cor do background
            if (_background != null)
            {
                Color targetColor = isOn ? _colorOn : _colorOff;
                _colorTween = _background.DOColor(targetColor, _slideDuration);
                RegisterTween(_colorTween);
            }
        }
        
        /// <summary>
        /// Writes the final position and color directly and restores the knob scale to one. Used by
        /// Start, by the juice-off path and by SetValueWithoutNotify.
        /// </summary>
        private void ApplyValueImmediate(bool isOn)
        {
            if (_knob != null)
            {
                var pos = _knob.anchoredPosition;
                pos.x = isOn ? _knobOnX : _knobOffX;
                _knob.anchoredPosition = pos;
                _knob.localScale = Vector3.one;
            }
            
            if (_background != null)
            {
                _background.color = isOn ? _colorOn : _colorOff;
            }
        }
        
        #endregion
        
        #region Animations
        
        private void OnHoverEnter()
        {
            // Entering is blocked when the toggle is not interactable, but exiting checks only the
            // scale flag, so the toggle still shrinks back.
            if (!IsInteractable || !_enableHoverScale) return;
            
            PlaySound(_hoverSound);
            
            // Scales from the original scale rather than the current one, so repeated enters stay
            // at 1.05 times the original instead of compounding.
            var tween = _rectTransform
                .DOScale(_originalScale * _hoverScaleAmount, QuickDuration)
                .SetEase(EnterEase);
            
            RegisterTween(tween);
        }
        
        private void OnHoverExit()
        {
            if (!_enableHoverScale) return;
            
            var tween = _rectTransform
                .DOScale(_originalScale, QuickDuration)
                .SetEase(ExitEase);
            
            RegisterTween(tween);
        }
        
        #endregion
        
        #region Pointer Events
        
        /// <summary>
        /// The value change reaches this class through the onValueChanged listener, not through
        /// this handler.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // O Toggle nativo já trata o clique
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            OnHoverEnter();
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            OnHoverExit();
        }
        
        #endregion
        
        #region Selection Events
        
        public void OnSelect(BaseEventData eventData)
        {
            _isSelected = true;
            // Selection plays the select cue, or the hover cue when none is set, and also applies
            // the hover scale.
            PlaySound(_selectSound ?? _hoverSound);
            OnHoverEnter();
            
            // The arrow shows when a gamepad is in use or no input reader exists; otherwise it is
            // hidden instantly.
            if (InputReader.Instance == null || InputReader.Instance.IsUsingGamepad)
            {
                _selectionArrow?.Show();
            }
            else
            {
                _selectionArrow?.Hide(instant: true);
            }
        }
        
        public void OnDeselect(BaseEventData eventData)
        {
            _isSelected = false;
            _selectionArrow?.Hide();
            // The hover scale is kept while the pointer is still over the toggle.
            if (!_isHovered)
            {
                OnHoverExit();
            }
        }
        
        public void OnSubmit(BaseEventData eventData)
        {
            // Only the arrow punch happens here; the value is not flipped by this method.
            if (_toggle != null && _toggle.interactable)
            {
                _selectionArrow?.PlaySubmitPunch();
            }
        }

        /// <summary>
        /// Switching to a gamepad reshows the arrow if the toggle is selected. Any other device
        /// hides the arrow and drops the hover scale unless the pointer is over the toggle.
        /// </summary>
        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            if (deviceType == InputDeviceType.Gamepad)
            {
                if (_isSelected)
                {
                    _selectionArrow?.Show();
                }
            }
            else
            {
                _selectionArrow?.Hide(instant: true);
                if (_isSelected && !_isHovered)
                {
                    OnHoverExit();
                }
            }
        }
        
        #endregion
        
        #region Audio
        
        /// <summary>
        /// A null cue is skipped, and nothing plays when AudioManager has no instance.
        /// </summary>
        private void PlaySound(AudioCueSO cue)
        {
            if (cue == null) return;
            AudioManager.Instance?.PlayUI(cue);
        }
        
        #endregion
    }
}
