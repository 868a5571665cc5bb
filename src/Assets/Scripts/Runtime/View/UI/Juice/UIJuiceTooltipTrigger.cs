/*
 * Turns pointer hover and gamepad selection on a UI element into show and hide requests to
 * UIJuiceTooltipManager. The tooltip comes from a direct reference or, failing that, from an id
 * looked up in the manager, and the result is cached. Enter and select must pass CanTrigger before
 * the state flag is set and a show is requested with this trigger's priority. Exit and deselect
 * always clear state and request a hide. The positioning, offset and delay settings are only
 * exposed as read-only properties, and this component does not apply them itself.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Componente que dispara o tooltip ao hover.
    /// Adicione em qualquer elemento que deve ter um tooltip associado.
    /// </summary>
    [AddComponentMenu("UI/Juice/Juice Tooltip Trigger")]
    public class UIJuiceTooltipTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler
    {
        [Header("═══════════════════════════════════════")]
        [Header("          TOOLTIP TARGET")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Referência direta ao tooltip")]
        [SerializeField] private UIJuiceTooltip _tooltipTarget;

        /// <summary>
        /// Used only when no direct tooltip reference is assigned.
        /// </summary>
        [Tooltip("Ou use um ID para buscar no registro")]
        [SerializeField] private string _tooltipId;

        /// <summary>
        /// Passed unchanged to the manager with each show request.
        /// </summary>
        [Tooltip("Prioridade deste trigger (maior = mais importante)")]
        [SerializeField] private TooltipPriority _priority = TooltipPriority.Normal;

        [Header("═══════════════════════════════════════")]
        [Header("          POSITIONING")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Como posicionar o tooltip em relação ao trigger")]
        [SerializeField] private UIJuiceTooltipPositioner.PositionMode _positionMode =
            UIJuiceTooltipPositioner.PositionMode.AutoVertical;

        [Tooltip("Offset do tooltip em relação ao trigger")]
        [SerializeField] private Vector2 _offset = new Vector2(0, 10);

        [Tooltip("Margem da borda da tela")]
        [SerializeField] private float _screenMargin = 10f;

        /// <summary>
        /// Both delays are only exposed through OverrideShowDelay and OverrideHideDelay. The -1
        /// value is not interpreted anywhere in this component.
        /// </summary>
        [Header("═══════════════════════════════════════")]
        [Header("        TIMING OVERRIDES")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("-1 = usa config global")]
        [SerializeField] private float _overrideShowDelay = -1f;

        [Tooltip("-1 = usa config global")]
        [SerializeField] private float _overrideHideDelay = -1f;

        [Header("═══════════════════════════════════════")]
        [Header("      GAMEPAD POSITIONING")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _useCustomGamepadPosition;
        [SerializeField] private UIJuiceTooltipPositioner.PositionMode _gamepadPositionMode =
            UIJuiceTooltipPositioner.PositionMode.AutoVertical;
        [SerializeField] private Vector2 _gamepadOffset = new Vector2(0, 15);

        [Header("═══════════════════════════════════════")]
        [Header("           BEHAVIOR")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Se true, tooltip só aparece se o elemento estiver enabled")]
        [SerializeField] private bool _requireInteractable = true;

        /// <summary>
        /// Awake fills this from the same GameObject when it is left empty. If none is found,
        /// CanTrigger skips the interactable check.
        /// </summary>
        [Tooltip("Componente Selectable associado (auto-detecta se null)")]
        [SerializeField] private Selectable _selectable;

        /// <summary>
        /// On press this hides every tooltip through the manager, not only this trigger's.
        /// </summary>
        [Tooltip("Esconde tooltip ao clicar neste elemento")]
        [SerializeField] private bool _hideOnClick;

        [Header("═══════════════════════════════════════")]
        [Header("            EVENTS")]
        [Header("═══════════════════════════════════════")]

        public UnityEngine.Events.UnityEvent OnTriggerEnter;
        public UnityEngine.Events.UnityEvent OnTriggerExit;
        /// <summary>
        /// Fires only after a tooltip has been resolved, just before the show request.
        /// </summary>
        public UnityEngine.Events.UnityEvent OnTooltipRequested;
        public UnityEngine.Events.UnityEvent<Vector2> OnPositionCalculated;

        // State
        private RectTransform _rectTransform;
        private bool _isHovering;
        /// <summary>
        /// A runtime switch set through SetEnabled, separate from the component's own enabled
        /// state.
        /// </summary>
        private bool _isEnabled = true;
        private bool _isSelected;
        /// <summary>
        /// Cache filled by the Tooltip getter and replaced by SetTooltip or cleared by
        /// SetTooltipById.
        /// </summary>
        private UIJuiceTooltip _resolvedTooltip;

        // ═══════════════════════════════════════════════════════════════
        // PROPERTIES
        // ═══════════════════════════════════════════════════════════════

        public TooltipPriority Priority => _priority;
        public bool IsHovering => _isHovering;
        public bool IsSelected => _isSelected;
        public RectTransform RectTransform => _rectTransform;
        public float OverrideShowDelay => _overrideShowDelay;
        public float OverrideHideDelay => _overrideHideDelay;
        public UIJuiceTooltipPositioner.PositionMode PositionMode => _positionMode;
        public Vector2 Offset => _offset;
        public float ScreenMargin => _screenMargin;

        /// <summary>
        /// With _useCustomGamepadPosition false these mirror the pointer settings, so GamepadOffset
        /// returns _offset, (0, 10) by default. With it true, GamepadOffset returns _gamepadOffset,
        /// (0, 15) by default.
        /// </summary>
        public UIJuiceTooltipPositioner.PositionMode GamepadPositionMode =>
            _useCustomGamepadPosition ? _gamepadPositionMode : _positionMode;
        public Vector2 GamepadOffset => _useCustomGamepadPosition ? _gamepadOffset : _offset;

        public UIJuiceTooltip Tooltip
        {
            get
            {
                // Only a non-null result is cached, so an unresolved tooltip is looked up again on
                // every read. The direct reference always wins over the id.
                if (_resolvedTooltip != null) return _resolvedTooltip;

                _resolvedTooltip = _tooltipTarget;

                if (_resolvedTooltip == null && !string.IsNullOrEmpty(_tooltipId))
                {
                    // The lookup depends on the manager existing. Without it the result stays
                    // null.
                    _resolvedTooltip = UIJuiceTooltipManager.Instance?.GetTooltip(_tooltipId);
                }

                return _resolvedTooltip;
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // UNITY LIFECYCLE
        // ═══════════════════════════════════════════════════════════════

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();

            if (_selectable == null)
            {
                _selectable = GetComponent<Selectable>();
            }
        }

        private void OnDisable()
        {
            // Clearing both flags lets a later enable start from idle. The guard sends a hide only
            // when this trigger had been active.
            if (_isHovering || _isSelected)
            {
                _isHovering = false;
                _isSelected = false;
                UIJuiceTooltipManager.Instance?.RequestHide(this);
            }
        }

        private void OnDestroy()
        {
            // Hides everything only when the manager's current trigger is this one, so destroying
            // an idle trigger leaves other tooltips alone.
            if (UIJuiceTooltipManager.Instance?.CurrentTrigger == this)
            {
                UIJuiceTooltipManager.Instance?.ForceHideAll();
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // POINTER EVENTS
        // ═══════════════════════════════════════════════════════════════

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!CanTrigger()) return;

            _isHovering = true;
            OnTriggerEnter?.Invoke();
            RequestShowTooltip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit is not guarded by CanTrigger. It clears the hover flag and fires OnTriggerExit
            // even if the matching enter was rejected.
            _isHovering = false;
            OnTriggerExit?.Invoke();

            // Se o tooltip tem StayVisibleOnHover e o mouse está nele, não esconde
            var tooltip = Tooltip;
            // Leaves the tooltip up while the mouse moves onto it, when the tooltip allows that.
            // _isHovering has already been cleared.
            if (tooltip != null && tooltip.StayVisibleOnHover && tooltip.IsHoveredByMouse)
            {
                return;
            }

            RequestHideTooltip();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_hideOnClick)
            {
                UIJuiceTooltipManager.Instance?.ForceHideAll();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Não faz nada especial, deixa o hover cuidar
        }

        // ═══════════════════════════════════════════════════════════════
        // SELECTION EVENTS (Gamepad)
        // ═══════════════════════════════════════════════════════════════

        public void OnSelect(BaseEventData eventData)
        {
            if (!CanTrigger()) return;

            // Selection shows a tooltip only when the manager exists and its config enables
            // showOnSelect. Otherwise _isSelected stays false and no event fires.
            var config = UIJuiceTooltipManager.Instance?.Config;
            if (config == null || !config.showOnSelect) return;

            _isSelected = true;
            OnTriggerEnter?.Invoke();
            RequestShowTooltip();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _isSelected = false;
            OnTriggerExit?.Invoke();
            RequestHideTooltip();
        }

        // ═══════════════════════════════════════════════════════════════
        // TOOLTIP REQUESTS
        // ═══════════════════════════════════════════════════════════════

        private void RequestShowTooltip()
        {
            // Logs a warning and sends nothing when neither the reference nor the id resolves.
            var tooltip = Tooltip;
            if (tooltip == null)
            {
                Debug.LogWarning($"[UIJuiceTooltipTrigger] No tooltip found for {gameObject.name}");
                return;
            }

            OnTooltipRequested?.Invoke();
            UIJuiceTooltipManager.Instance?.RequestShow(this, tooltip, _priority);
        }

        private void RequestHideTooltip()
        {
            UIJuiceTooltipManager.Instance?.RequestHide(this);
        }

        // ═══════════════════════════════════════════════════════════════
        // VALIDATION
        // ═══════════════════════════════════════════════════════════════

        private bool CanTrigger()
        {
            if (!_isEnabled) return false;
            // Example: with _requireInteractable true and a Button whose interactable is false,
            // this returns false and no tooltip is shown.
            if (_requireInteractable && _selectable != null && !_selectable.interactable) return false;
            return true;
        }

        // ═══════════════════════════════════════════════════════════════
        // PUBLIC API
        // ═══════════════════════════════════════════════════════════════

        public void SetTooltip(UIJuiceTooltip tooltip)
        {
            _tooltipTarget = tooltip;
            // Sets the cache directly so the new tooltip is used at once, replacing any tooltip
            // cached earlier.
            _resolvedTooltip = tooltip;
        }

        public void SetTooltipById(string id)
        {
            _tooltipId = id;
            // A directly assigned _tooltipTarget still takes precedence over the new id when the
            // getter resolves again.
            _resolvedTooltip = null; // Força re-resolve
        }

        public void SetEnabled(bool enabled)
        {
            _isEnabled = enabled;

            // Disabling during hover or selection clears both flags and requests a hide. Enabling
            // only affects later events.
            if (!enabled && (_isHovering || _isSelected))
            {
                _isHovering = false;
                _isSelected = false;
                RequestHideTooltip();
            }
        }

        public void SetPositionMode(UIJuiceTooltipPositioner.PositionMode mode)
        {
            _positionMode = mode;
        }

        public void SetOffset(Vector2 offset)
        {
            _offset = offset;
        }

        /// <summary>
        /// Bypasses CanTrigger and the hover state, and hands this trigger and its tooltip straight
        /// to the manager's ForceShow. Nothing happens if no tooltip resolves.
        /// </summary>
        public void ForceShow()
        {
            var tooltip = Tooltip;
            if (tooltip != null)
            {
                UIJuiceTooltipManager.Instance?.ForceShow(this, tooltip);
            }
        }

        public void ForceHide()
        {
            // Hides all tooltips, not only this trigger's, and leaves _isHovering and _isSelected
            // unchanged.
            UIJuiceTooltipManager.Instance?.ForceHideAll();
        }
    }
}
