/*
 * Shows and hides a tooltip in response to pointer and selection events, with delays counted in
 * unscaled time. Pointer enter or select starts a pending show that Update counts up to
 * _showDelay, and pointer exit starts a pending hide counted to _hideDelay. While the tooltip is
 * visible, Update can also hide it on scroll or when the pointer, no longer hovering, leaves the
 * element's rectangle grown by _safetyMargin, and it can move the tooltip to follow the mouse.
 * With a target, it toggles that GameObject and clamps its RectTransform inside the parent canvas;
 * without one, it only raises events for other code to act on.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Forge.View.UI.Core
{
    /// <summary>
    /// Tooltip Trigger. MELHORIAS:
    /// - Hide ao clicar
    /// - Hide se mouse sair dos bounds do objeto
    /// </summary>
    public class RobustTooltipTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        ISelectHandler, IDeselectHandler
    {
        #region Inspector

        [Header("═══ TARGET ═══")]
        [Tooltip("O GameObject do tooltip a ser controlado. Se null, use os eventos.")]
        [SerializeField] private GameObject _tooltipTarget;

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _showDelay = 0.3f;
        [SerializeField] private float _hideDelay = 0.05f;

        [Header("═══ BEHAVIOR ═══")]
        [SerializeField] private bool _followMouse = false;
        [SerializeField] private bool _hideOnClick = true;
        [SerializeField] private bool _hideOnScroll = true;

        /// <summary>
        /// Added to the pointer position, in canvas-local units when the tooltip is placed on the
        /// canvas and in screen pixels in the fallback path.
        /// </summary>
        [SerializeField] private Vector2 _offset = new Vector2(15f, -15f);

        [Header("═══ SAFETY ═══")]
        [Tooltip("Força hide se mouse sair da área de segurança")]
        [SerializeField] private bool _useSafetyBounds = true;
        /// <summary>
        /// Added on every side of the element's world-corner rectangle, so a 100x40 element gets a
        /// 200x140 hide-free zone.
        /// </summary>
        [SerializeField] private float _safetyMargin = 50f;

        #endregion

        #region Events

        public event System.Action OnShowTooltip;
        public event System.Action OnHideTooltip;
        /// <summary>
        /// Receives the clamped canvas-local point when a target rect and canvas exist, otherwise
        /// the raw screen position plus offset.
        /// </summary>
        public event System.Action<Vector2> OnUpdatePosition;

        #endregion

        #region Private

        private bool _isHovering = false;
        private bool _isTooltipVisible = false;
        private float _hoverTimer = 0f;
        private float _exitTimer = 0f;
        /// <summary>
        /// The pending flags mark which delay Update is currently timing, and each is paired with
        /// its timer.
        /// </summary>
        private bool _pendingShow = false;
        private bool _pendingHide = false;

        private RectTransform _tooltipRect;
        private Canvas _parentCanvas;
        private Camera _uiCamera;
        private Vector2 _lastMousePosition;

        #endregion

        #region Properties

        public bool IsTooltipVisible => _isTooltipVisible;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            if (_tooltipTarget != null)
            {
                _tooltipRect = _tooltipTarget.GetComponent<RectTransform>();
            }

            _parentCanvas = GetComponentInParent<Canvas>();
            // For overlay canvases _uiCamera stays null, which is what
            // ScreenPointToLocalPointInRectangle expects for that mode.
            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                _uiCamera = _parentCanvas.worldCamera;
            }
        }

        private void OnEnable()
        {
            _isHovering = false;
            _pendingShow = false;
            _pendingHide = false;
            _hoverTimer = 0f;
            _exitTimer = 0f;
            // Clears any state left from before the object was disabled. ForceHide raises
            // OnHideTooltip only if the tooltip was visible.
            ForceHide();
        }

        private void OnDisable()
        {
            ForceHide();
        }

        private void Update()
        {
            // Processa delays
            if (_pendingShow && !_isTooltipVisible)
            {
                // Unscaled time keeps the delays running when Time.timeScale is 0. At 60 fps, the
                // default 0.3 s is about 18 frames.
                _hoverTimer += Time.unscaledDeltaTime;
                if (_hoverTimer >= _showDelay)
                {
                    _pendingShow = false;
                    _hoverTimer = 0f;
                    ShowTooltip();
                }
            }

            if (_pendingHide && _isTooltipVisible)
            {
                _exitTimer += Time.unscaledDeltaTime;
                if (_exitTimer >= _hideDelay)
                {
                    _pendingHide = false;
                    _exitTimer = 0f;
                    HideTooltip();
                }
            }

            // Força hide se mouse saiu da área de segurança
            if (_isTooltipVisible && _useSafetyBounds)
            {
                CheckSafetyBounds();
            }

            // Atualiza posição se seguindo mouse
            if (_isTooltipVisible && _followMouse)
            {
                UpdateTooltipPosition(Input.mousePosition);
            }

            // Detecta scroll para esconder
            if (_isTooltipVisible && _hideOnScroll)
            {
                if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
                {
                    ForceHide();
                }
            }

            _lastMousePosition = Input.mousePosition;
        }

        #endregion

        #region Event Handlers

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovering = true;
            _pendingHide = false;
            _exitTimer = 0f;

            // Re-entering while visible only cancels the pending hide, so a quick exit and
            // re-enter keeps the tooltip open without restarting the show delay.
            if (!_isTooltipVisible)
            {
                _pendingShow = true;
                _hoverTimer = 0f;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovering = false;
            _pendingShow = false;
            _hoverTimer = 0f;

            // Leaving before the show delay has elapsed just cancels the show, so there is nothing
            // to hide.
            if (_isTooltipVisible)
            {
                _pendingHide = true;
                _exitTimer = 0f;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_hideOnClick && _isTooltipVisible)
            {
                ForceHide();
            }
        }

        /// <summary>
        /// Keyboard or gamepad selection goes through the same show delay as hovering.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            _isHovering = true;
            _pendingShow = true;
            _hoverTimer = 0f;
        }

        /// <summary>
        /// Deselection hides at once and skips _hideDelay.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            _isHovering = false;
            ForceHide();
        }

        #endregion

        #region Tooltip Control

        private void ShowTooltip()
        {
            // These guards let events fire only on a real visibility change, even when callers
            // repeat Show or Hide.
            if (_isTooltipVisible) return;

            _isTooltipVisible = true;

            if (_tooltipTarget != null)
            {
                _tooltipTarget.SetActive(true);
                // The tooltip is placed once when shown. Later frames move it only if _followMouse
                // is set.
                UpdateTooltipPosition(Input.mousePosition);
            }

            OnShowTooltip?.Invoke();
        }

        private void HideTooltip()
        {
            if (!_isTooltipVisible) return;

            _isTooltipVisible = false;

            if (_tooltipTarget != null)
            {
                _tooltipTarget.SetActive(false);
            }

            OnHideTooltip?.Invoke();
        }

        /// <summary>
        /// Public so outside code can close the tooltip; clearing the pending flags stops a queued
        /// show from reopening it.
        /// </summary>
        public void ForceHide()
        {
            _pendingShow = false;
            _pendingHide = false;
            _hoverTimer = 0f;
            _exitTimer = 0f;
            HideTooltip();
        }

        public void ForceShow()
        {
            _pendingShow = false;
            _pendingHide = false;
            _hoverTimer = 0f;
            _exitTimer = 0f;
            ShowTooltip();
        }

        #endregion

        #region Positioning

        private void UpdateTooltipPosition(Vector2 screenPosition)
        {
            // Without a rect or canvas there is nothing to clamp, so listeners get screen
            // coordinates.
            if (_tooltipRect == null || _parentCanvas == null)
            {
                OnUpdatePosition?.Invoke(screenPosition + _offset);
                return;
            }

            RectTransform canvasRect = _parentCanvas.transform as RectTransform;
            Vector2 localPoint;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                _uiCamera,
                out localPoint
            );

            localPoint += _offset;

            // Clamping horizontal
            Vector2 tooltipSize = _tooltipRect.sizeDelta;
            // The canvas size is halved to give its extent from a local origin treated as the
            // centre. For example, 1920x1080 gives ±960 and ±540.
            Vector2 canvasSize = canvasRect.sizeDelta * 0.5f;

            // The checks treat the tooltip as extending right and down from its anchored position.
            // For example, x=800 with width 300 overflows 960, so x becomes 960-300-10=650.
            if (localPoint.x + tooltipSize.x > canvasSize.x)
                localPoint.x = canvasSize.x - tooltipSize.x - 10f;

            if (localPoint.x < -canvasSize.x)
                localPoint.x = -canvasSize.x + 10f;

            // Clamping vertical
            if (localPoint.y - tooltipSize.y < -canvasSize.y)
                localPoint.y = -canvasSize.y + tooltipSize.y + 10f;

            if (localPoint.y > canvasSize.y)
                localPoint.y = canvasSize.y - 10f;

            _tooltipRect.anchoredPosition = localPoint;
            OnUpdatePosition?.Invoke(localPoint);
        }

        #endregion

        #region Safety Bounds

        private void CheckSafetyBounds()
        {
            // While hovering, OnPointerExit drives hiding, so this check only catches the pointer
            // drifting away without an exit event.
            if (!_isHovering)
            {
                // Verifica se mouse está próximo ou dentro dos bounds
                RectTransform myRect = transform as RectTransform;
                if (myRect != null)
                {
                    Vector2 mousePos = Input.mousePosition;
                    Vector3[] worldCorners = new Vector3[4];
                    myRect.GetWorldCorners(worldCorners);

                    // Expande bounds com margem de segurança
                    Rect safetyRect = new Rect(
                        worldCorners[0].x - _safetyMargin,
                        worldCorners[0].y - _safetyMargin,
                        (worldCorners[2].x - worldCorners[0].x) + (_safetyMargin * 2),
                        (worldCorners[2].y - worldCorners[0].y) + (_safetyMargin * 2)
                    );

                    // The screen-space mouse position is compared directly with the world-corner
                    // rectangle.
                    if (!safetyRect.Contains(mousePos))
                    {
                        ForceHide();
                    }
                }
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Also refreshes the cached RectTransform that positioning and clamping use.
        /// </summary>
        public void SetTooltipTarget(GameObject target)
        {
            _tooltipTarget = target;
            if (target != null)
            {
                _tooltipRect = target.GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// The new values apply to the next Update tick of any running timer; a delay of 0 acts on
        /// the next frame.
        /// </summary>
        public void SetDelays(float showDelay, float hideDelay)
        {
            _showDelay = showDelay;
            _hideDelay = hideDelay;
        }

        #endregion
    }
}
