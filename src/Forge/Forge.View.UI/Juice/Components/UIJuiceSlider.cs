/*
 * Adds animated feedback to a Unity UI Slider: fill colour tweens, hover and select scaling,
 * sounds, and an optional selection arrow shown only while a gamepad is in use. Awake subscribes
 * to the slider's value event and to InputReader device changes, and OnDestroy removes both.
 * Pointer and selection callbacks keep the _isHovered and _isSelected flags, and every colour or
 * scale choice reads both flags, so hover and selection can overlap without undoing each other.
 * Left and right move events change the value by a fixed step through ApplyStep, which clamps the
 * result to the slider's range.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.InputManagement;

namespace Forge.View.UI.Juice
{
    [AddComponentMenu("UI/Juice/Juice Slider")]
    [RequireComponent(typeof(Slider))]
    public class UIJuiceSlider : UIJuiceBase, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler, IMoveHandler
    {
        [Header("═══ GAMEPAD SETTINGS ═══")]
        [Tooltip("Incremento por input de gamepad/teclado")]
        [SerializeField] private float _step = 0.1f;
        [Tooltip("Velocidade de repeat quando segura o stick/DPad")]
        [SerializeField] private float _holdRepeatRate = 0.08f;
        
        /// <summary>
        /// Fill colours for the three visual states. ApplyColor only tints _fillGraphic, so these
        /// have no effect unless that field is assigned.
        /// </summary>
        [SerializeField] private Color _normalColor = new Color(0.3f, 0.6f, 1f, 1f);
        [SerializeField] private Color _hoverColor = new Color(0.4f, 0.75f, 1f, 1f);
        [SerializeField] private Color _selectColor = new Color(0.5f, 0.9f, 1f, 1f);

        [Header("═══ FILL ANIMATION ═══")]
        [Tooltip("Referência à imagem de fill (para animar cor)")]
        [SerializeField] private Graphic _fillGraphic;

        [Header("═══ SCALE FEEDBACK ═══")]
        [SerializeField] private bool _enableHoverScale = true;
        [SerializeField] private float _hoverScaleAmount = 1.02f;

        [Header("═══ GAMEPAD / SELECTION ARROW ═══")]
        [SerializeField] private bool _showSelectionIndicator = true;
        [SerializeField] private bool _useProceduralArrow = true;
        /// <summary>
        /// Can be assigned in the Inspector. If left empty, Awake may create a procedural arrow; if
        /// it is still empty after that, every arrow call below is skipped through the
        /// null-conditional operator.
        /// </summary>
        [SerializeField] private UIJuiceSelectionArrow _selectionArrow;
        [SerializeField] private Vector2 _arrowOffset = new Vector2(-16, 0);
        [SerializeField] private Color _arrowColor = new Color(0.55f, 0.89f, 0.14f, 1f);

        [Header("═══ HAPTICS ═══")]
        [Tooltip("Haptic leve a cada incremento (se UIJuiceHaptics estiver presente)")]
        [SerializeField] private bool _hapticOnStep = false;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _stepSound;
        [SerializeField] private AudioCueSO _hoverSound;
        [SerializeField] private AudioCueSO _selectSound;

        [Header("═══ EVENTS ═══")]
        public UnityEngine.Events.UnityEvent<float> OnValueChanged;

        private Slider _slider;
        private bool _isSelected;
        private bool _isHovered;
        private float _holdTimer;
        private float _holdDirection;
        private bool _isHolding;
        private Tween _colorTween;

        /// <summary>
        /// Returns 0 instead of throwing when no Slider was found, for example when this is read
        /// before Awake.
        /// </summary>
        public float Value => _slider != null ? _slider.value : 0f;
        /// <summary>
        /// Treats a missing slider as interactable. ApplyStep still returns early in that case
        /// because it checks _slider for null itself.
        /// </summary>
        public bool IsInteractable => _slider == null || _slider.interactable;

        /// <summary>
        /// Setup order matters: base.Awake runs first because _rectTransform, which is used for the
        /// arrow, comes from the base class.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _slider = GetComponent<Slider>();
            if (_slider != null)
            {
                // Every change to the slider's value, whether from ApplyStep, dragging or code, is
                // forwarded to OnValueChanged. SetValueWithoutNotify bypasses this.
                _slider.onValueChanged.AddListener(OnSliderChanged);
            }

            if (_showSelectionIndicator)
            {
                // A missing config counts as permission. The arrow is generated only when none was
                // assigned and procedural arrows are allowed.
                if (UIJuiceConfig.Instance == null || UIJuiceConfig.Instance.showArrowIndicatorByDefault)
                {
                    if (_selectionArrow == null && _useProceduralArrow)
                    {
                        _selectionArrow = UIJuiceSelectionArrow.AttachArrow(_rectTransform, _arrowOffset, _arrowColor);
                    }
                }
            }

            // Applies offset and colour to assigned arrows as well as generated ones, then hides
            // the arrow so it appears only on selection.
            if (_selectionArrow != null)
            {
                _selectionArrow.Offset = _arrowOffset;
                _selectionArrow.ArrowColor = _arrowColor;
                _selectionArrow.Hide();
            }

            if (InputReader.Instance != null)
            {
                // This subscription is removed in OnDestroy. InputReader.Instance must exist at
                // Awake time, or device switches are never heard.
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;
            }
        }

        private void Start()
        {
            // A duration of 0 sets the fill colour immediately, with no tween, so the slider does
            // not visibly fade in on its first frame.
            ApplyColor(_normalColor, 0f);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_slider != null)
            {
                _slider.onValueChanged.RemoveListener(OnSliderChanged);
            }

            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;
            }

            // Kills any fill colour tween still running, so it cannot touch the graphic after this
            // component is destroyed.
            _colorTween?.Kill();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Clears all interaction flags when disabled, so a re-enabled slider starts out
            // unhovered and unselected even if no deselect or exit event arrived.
            _isSelected = false;
            _isHovered = false;
            _isHolding = false;
            _selectionArrow?.Hide();
        }

        private void Update()
        {
            if (!_isSelected || !_isHolding) return;

            _holdTimer += Time.unscaledDeltaTime;
            if (_holdTimer >= _holdRepeatRate)
            {
                _holdTimer = 0f;
                ApplyStep(_holdDirection);
            }
        }

        private void OnSliderChanged(float value)
        {
            // Runs inside the slider's own change event. Listeners therefore receive the value
            // after it has already been applied.
            OnValueChanged?.Invoke(value);
        }

        public void SetValueWithoutNotify(float value)
        {
            if (_slider != null)
            {
                // Changes the value without raising the slider's event, so neither OnSliderChanged
                // nor OnValueChanged fires.
                _slider.SetValueWithoutNotify(value);
            }
        }

        private void ApplyStep(float direction)
        {
            if (_slider == null || !IsInteractable) return;

            // Example: value 0.95, step 0.1, direction +1 on a 0..1 slider gives 1.05, which is
            // clamped to 1.0. Direction -1 from 0.05 gives 0.
            float newValue = Mathf.Clamp(_slider.value + direction * _step, _slider.minValue, _slider.maxValue);
            // Assigning value raises onValueChanged, which reaches OnValueChanged through
            // OnSliderChanged. The punch and step sound still play when the value was already at a
            // bound.
            _slider.value = newValue;
            _selectionArrow?.PlaySubmitPunch();
            PlaySound(_stepSound);
        }

        #region Gamepad Input

        public void OnMove(AxisEventData eventData)
        {
            if (!_isSelected || !IsInteractable) return;

            // Only horizontal moves change the value. Up and down fall through to the default case
            // and are not marked as used.
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    ApplyStep(-1f);
                    // Marks the move as handled after stepping, so other handlers of the same
                    // event can tell it was consumed.
                    eventData.Use();
                    _isHolding = false;
                    _holdDirection = -1f;
                    _holdTimer = 0f;
                    break;

                case MoveDirection.Right:
                    ApplyStep(1f);
                    eventData.Use();
                    _isHolding = false;
                    _holdDirection = 1f;
                    _holdTimer = 0f;
                    break;

                default:
                    _isHolding = false;
                    break;
            }
        }

        #endregion

        #region UI Events (Selection / Hover)

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            PlaySound(_hoverSound);
            // Hover always shows the hover colour, even while the slider is selected. Selection
            // colour returns on pointer exit.
            ApplyColor(_hoverColor, QuickDuration);

            if (_enableHoverScale)
            {
                RegisterTween(_rectTransform.DOScale(_originalScale * _hoverScaleAmount, QuickDuration).SetEase(EnterEase));
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            _isHolding = false;
            // Falls back to the selection colour when the pointer leaves a slider that is still
            // selected.
            ApplyColor(_isSelected ? _selectColor : _normalColor, QuickDuration);

            if (_enableHoverScale)
            {
                RegisterTween(_rectTransform.DOScale(_originalScale, QuickDuration).SetEase(ExitEase));
            }
        }

        public void OnSelect(BaseEventData eventData)
        {
            _isSelected = true;
            // Uses the hover cue when no select cue is assigned. PlaySound ignores a null cue, so
            // having neither cue is silent.
            PlaySound(_selectSound ?? _hoverSound);
            ApplyColor(_selectColor, QuickDuration);

            // Skips the scale-up when hover has already scaled the slider, so the size is not
            // multiplied twice.
            if (_enableHoverScale && !_isHovered)
            {
                RegisterTween(_rectTransform.DOScale(_originalScale * _hoverScaleAmount, QuickDuration).SetEase(EnterEase));
            }

            // The arrow is shown when no InputReader exists or the current device is a gamepad.
            // Mouse or keyboard selection hides it.
            if (InputReader.Instance == null || InputReader.Instance.IsUsingGamepad)
            {
                _selectionArrow?.Show(true);
            }
            else
            {
                _selectionArrow?.Hide();
            }
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _isSelected = false;
            _isHolding = false;
            _selectionArrow?.Hide(true);
            // After deselection the colour follows the hover state: hover colour if the pointer is
            // still over the slider, otherwise normal.
            ApplyColor(_isHovered ? _hoverColor : _normalColor, QuickDuration);

            if (_enableHoverScale && !_isHovered)
            {
                RegisterTween(_rectTransform.DOScale(_originalScale, QuickDuration).SetEase(ExitEase));
            }
        }

        #endregion

        #region Input Device Handling

        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            // Switching to a gamepad shows the arrow only for the slider that is currently
            // selected. Unselected sliders stay unchanged.
            if (deviceType == InputDeviceType.Gamepad)
            {
                if (_isSelected) _selectionArrow?.Show(true);
            }
            else
            {
                _isHolding = false;
                _selectionArrow?.Hide();
                // After leaving the gamepad, a slider that is selected but not under the pointer
                // drops back to the normal colour while keeping its selection.
                if (_isSelected && !_isHovered)
                {
                    ApplyColor(_normalColor, QuickDuration);
                }
            }
        }

        #endregion

        #region Helpers

        private void ApplyColor(Color target, float duration)
        {
            if (_fillGraphic == null) return;

            // Kills the previous colour tween first, so only one tween drives the fill colour and
            // the newest target always wins.
            _colorTween?.Kill();

            if (duration <= 0f)
            {
                _fillGraphic.color = target;
                return;
            }

            _colorTween = _fillGraphic.DOColor(target, duration);
            RegisterTween(_colorTween);
        }

        private void PlaySound(AudioCueSO cue)
        {
            if (cue == null) return;
            // Does nothing when no AudioManager instance exists.
            AudioManager.Instance?.PlayUI(cue);
        }

        #endregion
    }
}
