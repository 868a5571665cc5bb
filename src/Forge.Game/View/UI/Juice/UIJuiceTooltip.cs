/*
 * Animates a single tooltip panel in and out with DOTween and places it on its canvas, either at a
 * screen point or beside another RectTransform. Awake caches components and makes the panel
 * invisible. Start registers it with UIJuiceTooltipManager under its id and deactivates it, and
 * OnDestroy unregisters it. Show and Hide run one sequence at a time, and a counter bumped on
 * every restart lets a stale completion callback return without touching state. The hover-area
 * component forwards pointer enter and exit here, so a tooltip kept open on hover can cancel or
 * resume the manager's pending hide.
 */
using System;
using DG.Tweening;
using Forge;
using UnityEngine;
using UnityEngine.Events;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Componente de tooltip individual.
    /// Suporta posicionamento relativo ou seguindo mouse.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasGroup))]
    [AddComponentMenu("UI/Juice/Juice Tooltip")]
    public class UIJuiceTooltip : MonoBehaviour
    {
        // ═══════════════════════════════════════
        // INSPECTOR FIELDS
        // ═══════════════════════════════════════

        [Header("═══════════════════════════════════════")]
        [Header("          IDENTIFICATION")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("ID único para referência via string (opcional)")]
        [SerializeField] private string _tooltipId;
        /// <summary>
        /// Registration in Start also needs a non-empty _tooltipId; with an empty id the tooltip is
        /// never registered, whatever this flag says.
        /// </summary>
        [Tooltip("Registra automaticamente no manager")]
        [SerializeField] private bool _autoRegister = true;

        [Header("═══════════════════════════════════════")]
        [Header("            ANIMATION")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Usa configuração global ou override local")]
        [SerializeField] private bool _useGlobalConfig = true;

        /// <summary>
        /// Local animation values, read only when _useGlobalConfig is off or the manager has no
        /// config.
        /// </summary>
        [Space(5)]
        [SerializeField] private float _showDuration = 0.2f;
        [SerializeField] private float _hideDuration = 0.15f;
        [SerializeField] private Ease _showEase = Ease.OutBack;
        [SerializeField] private Ease _hideEase = Ease.InQuad;

        /// <summary>
        /// Show starts at _originalScale times this factor and shifted this far on Y. With the
        /// defaults 0.8 and -10, a panel at scale 1 grows from 0.8 and rises 10 units into place.
        /// Hide shrinks back to the same factor.
        /// </summary>
        [SerializeField] private float _startScale = 0.8f;
        [SerializeField] private float _startOffsetY = -10f;

        [Header("════��══════════════════════════════════")]
        [Header("           POSITIONING")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Pivot para posicionamento")]
        [SerializeField] private Vector2 _pivotOnShow = new Vector2(0f, 1f);
        [Tooltip("Mantém tooltip dentro da tela")]
        [SerializeField] private bool _clampToScreen = true;

        [Header("═══════════════════════════════════════")]
        [Header("            BEHAVIOR")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Permite que o tooltip fique visível ao passar mouse nele")]
        [SerializeField] private bool _stayVisibleOnHover;
        /// <summary>
        /// Read only in OnPointerExit: when false, leaving the hover area does not ask the manager
        /// to hide.
        /// </summary>
        [Tooltip("Esconde quando perde foco (para tooltips interativos)")]
        [SerializeField] private bool _hideOnFocusLost = true;

        [Header("═══════════════════════════════════════")]
        [Header("             EVENTS")]
        [Header("═══════════════════════════════════════")]
        public UnityEvent OnShow;
        /// <summary>
        /// OnShow and OnHide fire when an animation starts and the Complete events fire when it
        /// finishes; the immediate variants fire each pair back to back.
        /// </summary>
        public UnityEvent OnHide;
        public UnityEvent OnShowComplete;
        public UnityEvent OnHideComplete;

        // ═══════════════════════════════════════
        // PRIVATE FIELDS
        // ═══════════════════════════════════════

        private RectTransform _rectTransform;
        private CanvasGroup _canvasGroup;
        private Canvas _parentCanvas;
        private Camera _uiCamera;
        private Sequence _activeSequence;
        private bool _isVisible;
        /// <summary>
        /// True from the start of Show or Hide until its sequence completes; Show uses it to let a
        /// call interrupt a running hide.
        /// </summary>
        private bool _isAnimating;
        private Vector2 _originalPosition;
        private Vector3 _originalScale;
        /// <summary>
        /// Each completion callback captures the value current when its sequence started and does
        /// nothing if the value has changed since.
        /// </summary>
        private int _sequenceId;
        private bool _isHoveredByMouse;

        // ═══════════════════════════════════════
        // PROPERTIES
        // ═══════════════════════════════════════

        public string TooltipId => _tooltipId;
        public RectTransform RectTransform => _rectTransform;
        public CanvasGroup CanvasGroup => _canvasGroup;
        public bool IsVisible => _isVisible;
        public bool IsAnimating => _isAnimating;
        public bool StayVisibleOnHover => _stayVisibleOnHover;
        public bool IsHoveredByMouse => _isHoveredByMouse;

        /// <summary>
        /// Null when the manager has no instance, which makes every property below fall back to its
        /// serialized local value.
        /// </summary>
        private UIJuiceTooltipConfig Config => UIJuiceTooltipManager.Instance?.Config;

        // Config values with fallbacks
        private float ShowDuration => _useGlobalConfig && Config != null ? Config.showDuration : _showDuration;
        private float HideDuration => _useGlobalConfig && Config != null ? Config.hideDuration : _hideDuration;
        private Ease ShowEase => _useGlobalConfig && Config != null ? Config.showEase : _showEase;
        private Ease HideEase => _useGlobalConfig && Config != null ? Config.hideEase : _hideEase;
        private float StartScale => _useGlobalConfig && Config != null ? Config.startScale : _startScale;
        private float StartOffsetY => _useGlobalConfig && Config != null ? Config.startOffsetY : _startOffsetY;

        // ═══════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _canvasGroup = GetComponent<CanvasGroup>();
            // The nearest Canvas up the hierarchy; without one, both positioning methods return
            // without moving anything.
            _parentCanvas = GetComponentInParent<Canvas>();

            // Get UI Camera for non-overlay canvas
            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                // Overlay canvases need a null camera in the RectTransformUtility conversions, so
                // a camera is stored only for the other render modes.
                _uiCamera = _parentCanvas.worldCamera;
            }

            // Captured once and used both as the full-size target for Show and as the base for the
            // shrunken scale.
            _originalScale = _rectTransform.localScale;
            _originalPosition = _rectTransform.anchoredPosition;

            // Start hidden
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        private void Start()
        {
            // Register with manager
            if (_autoRegister && !string.IsNullOrEmpty(_tooltipId))
            {
                UIJuiceTooltipManager.Instance?.RegisterTooltip(_tooltipId, this);
            }

            // SetHiddenState also deactivates the GameObject, so a tooltip not shown before Start
            // stays inactive until Show or ShowImmediate reactivates it.
            if (!_isVisible)
            {
                SetHiddenState();
            }
        }

        private void OnDestroy()
        {
            KillActiveSequence();

            // Unregister from manager
            if (!string.IsNullOrEmpty(_tooltipId))
            {
                UIJuiceTooltipManager.Instance?.UnregisterTooltip(_tooltipId);
            }
        }

        private void OnDisable()
        {
            // Disabling a visible tooltip snaps it straight to hidden and fires OnHide and
            // OnHideComplete without animation.
            if (_isVisible)
            {
                HideImmediate();
            }
        }

        // ═══════════════════════════════════════
        // PUBLIC METHODS - HOVER AREA
        // ═══════════════════════════════════════

        /// <summary>
        /// Called by UIJuiceTooltipHoverArea when mouse enters the hover area
        /// </summary>
        public void OnPointerEnter()
        {
            _isHoveredByMouse = true;

            // If this tooltip has StayVisibleOnHover, cancel any pending hide
            if (_stayVisibleOnHover && _isVisible)
            {
                // Only tooltips that stay visible on hover cancel the hide the manager may have
                // pending for its current trigger.
                UIJuiceTooltipManager.Instance?.CancelHide(UIJuiceTooltipManager.Instance?.CurrentTrigger);
            }
        }

        /// <summary>
        /// Called by UIJuiceTooltipHoverArea when mouse exits the hover area
        /// </summary>
        public void OnPointerExit()
        {
            _isHoveredByMouse = false;

            // If this tooltip has StayVisibleOnHover and was waiting to hide, resume hide timer
            if (_stayVisibleOnHover && _isVisible && _hideOnFocusLost)
            {
                UIJuiceTooltipManager.Instance?.RequestHide(UIJuiceTooltipManager.Instance?.CurrentTrigger);
            }
        }

        // ═══════════════════════════════════════
        // PUBLIC METHODS - SHOW/HIDE
        // ═══════════════════════════════════════

        /// <summary>
        /// Shows this tooltip with animation
        /// </summary>
        public void Show(Action onComplete = null)
        {
            // A tooltip in the middle of Hide is still visible but animating, so it passes this
            // check and Show reverses the hide; a settled visible tooltip is left alone.
            if (_isVisible && !_isAnimating) return;

            // Reactivation is needed because SetHiddenState deactivates the GameObject.
            gameObject.SetActive(true);
            _isVisible = true;
            _isAnimating = true;
            OnShow?.Invoke();

            KillActiveSequence();
            // KillActiveSequence has already bumped the counter; this second increment gives the
            // new sequence its own id.
            var currentId = ++_sequenceId;

            // Set starting state
            _canvasGroup.alpha = 0f;
            // Raycasts are blocked only for tooltips meant to stay open, so that the hover-area
            // component can receive pointer events.
            _canvasGroup.blocksRaycasts = _stayVisibleOnHover;
            _canvasGroup.interactable = _stayVisibleOnHover;
            _rectTransform.localScale = _originalScale * StartScale;

            // The target is whatever anchoredPosition holds now, so SetPosition or
            // SetPositionRelativeTo must run before Show. The panel then slides from the offset
            // point back to that target.
            var targetPos = _rectTransform.anchoredPosition;
            var offsetPos = targetPos + new Vector2(0, StartOffsetY);
            _rectTransform.anchoredPosition = offsetPos;

            // SetUpdate(true) makes the tween ignore Time.timeScale, so it still plays while the
            // game is paused. The fade always uses OutQuad, while scale and position use ShowEase.
            _activeSequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject)
                .Append(_canvasGroup.DOFade(1f, ShowDuration).SetEase(Ease.OutQuad))
                .Join(_rectTransform.DOScale(_originalScale, ShowDuration).SetEase(ShowEase))
                .Join(_rectTransform.DOAnchorPos(targetPos, ShowDuration).SetEase(ShowEase))
                .OnComplete(() =>
                {
                    // A newer Show, Hide or kill has replaced this sequence, so this completion
                    // must not clear flags or fire events.
                    if (currentId != _sequenceId) return;
                    _isAnimating = false;
                    _activeSequence = null;
                    OnShowComplete?.Invoke();
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// Hides this tooltip with animation
        /// </summary>
        public void Hide(Action onComplete = null)
        {
            // _isVisible stays true until the hide completes, so a second Hide during the
            // animation restarts it instead of returning.
            if (!_isVisible) return;

            _isAnimating = true;
            OnHide?.Invoke();

            KillActiveSequence();
            var currentId = ++_sequenceId;

            // Only alpha and scale animate on hide; the position does not change.
            _activeSequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject)
                .Append(_canvasGroup.DOFade(0f, HideDuration).SetEase(HideEase))
                .Join(_rectTransform.DOScale(_originalScale * StartScale, HideDuration).SetEase(HideEase))
                .OnComplete(() =>
                {
                    if (currentId != _sequenceId) return;
                    _isAnimating = false;
                    _isVisible = false;
                    _activeSequence = null;
                    SetHiddenState();
                    OnHideComplete?.Invoke();
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// Immediately shows without animation
        /// </summary>
        public void ShowImmediate()
        {
            KillActiveSequence();

            gameObject.SetActive(true);
            _isVisible = true;
            _isAnimating = false;

            // Unlike Show, the position is neither offset nor animated; the panel appears at its
            // current anchoredPosition.
            _canvasGroup.alpha = 1f;
            _rectTransform.localScale = _originalScale;
            _canvasGroup.blocksRaycasts = _stayVisibleOnHover;
            _canvasGroup.interactable = _stayVisibleOnHover;

            OnShow?.Invoke();
            OnShowComplete?.Invoke();
        }

        /// <summary>
        /// Immediately hides without animation
        /// </summary>
        public void HideImmediate()
        {
            // Killing first bumps the sequence id, so a tween already running cannot complete
            // afterwards and overwrite this state.
            KillActiveSequence();

            _isVisible = false;
            _isAnimating = false;
            SetHiddenState();

            OnHide?.Invoke();
            OnHideComplete?.Invoke();
        }

        // ═══════════════════════════════════════
        // PUBLIC METHODS - POSITIONING
        // ═══════════════════════════════════════

        /// <summary>
        /// Positions tooltip at a screen position
        /// </summary>
        public void SetPosition(Vector2 screenPosition)
        {
            if (_parentCanvas == null) return;

            var canvasRect = _parentCanvas.transform as RectTransform;
            if (canvasRect == null) return;

            // Set pivot based on config
            _rectTransform.pivot = _pivotOnShow;

            // Convert screen position to local
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                _uiCamera, // Use stored camera, null for Overlay
                out var localPoint
            );

            // Clamp to screen if enabled
            if (_clampToScreen)
            {
                localPoint = ClampPositionToCanvas(localPoint, canvasRect);
            }

            // The pivot set above decides which corner lands on the point; with the default (0,
            // 1), that is the top-left corner.
            _rectTransform.anchoredPosition = localPoint;
        }

        /// <summary>
        /// Positions tooltip relative to a RectTransform
        /// </summary>
        public void SetPositionRelativeTo(RectTransform target, TooltipAnchor anchor, Vector2 offset)
        {
            if (target == null || _parentCanvas == null) return;

            // Get world corners of target
            var corners = new Vector3[4];
            // Unity fills the corners in the order bottom-left, top-left, top-right, bottom-right,
            // which is how the switch below indexes them.
            target.GetWorldCorners(corners);

            Vector2 targetWorldPoint = anchor switch
            {
                TooltipAnchor.Above => (corners[1] + corners[2]) / 2f,
                TooltipAnchor.Below => (corners[0] + corners[3]) / 2f,
                TooltipAnchor.Left => (corners[0] + corners[1]) / 2f,
                TooltipAnchor.Right => (corners[2] + corners[3]) / 2f,
                TooltipAnchor.TopLeft => corners[1],
                TooltipAnchor.TopRight => corners[2],
                TooltipAnchor.BottomLeft => corners[0],
                TooltipAnchor.BottomRight => corners[3],
                TooltipAnchor.Center => (corners[0] + corners[2]) / 2f,
                _ => (corners[0] + corners[2]) / 2f
            };

            // Convert to screen point
            var screenPoint = RectTransformUtility.WorldToScreenPoint(_uiCamera, targetWorldPoint);
            // The offset is added in screen pixels, before the point is converted to canvas space
            // and clamped.
            SetPosition(screenPoint + offset);
        }

        // ═══════════════════════════════════════
        // PRIVATE METHODS
        // ═══════════════════════════════════════

        private void SetHiddenState()
        {
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
            // Alpha and raycast flags are reset before deactivation, so the next activation starts
            // invisible and non-blocking.
            gameObject.SetActive(false);
        }

        private void KillActiveSequence()
        {
            _sequenceId++;
            // IsActive is checked first so that a tween that has already been killed or has
            // finished is not killed again.
            if (_activeSequence != null && _activeSequence.IsActive())
            {
                _activeSequence.Kill();
            }
            _activeSequence = null;
        }

        private Vector2 ClampPositionToCanvas(Vector2 localPoint, RectTransform canvasRect)
        {
            // Treats the canvas as spanning from minus half to plus half its sizeDelta around its
            // origin, and measures the tooltip's extent around the point from _pivotOnShow.
            var canvasSize = canvasRect.sizeDelta;
            var tooltipSize = _rectTransform.sizeDelta;

            var halfCanvas = canvasSize * 0.5f;
            // The config margin is used whenever a config exists, even when _useGlobalConfig is
            // off; without a config the margin is 10.
            var margin = Config?.screenMargin ?? 10f;

            // Calculate tooltip bounds based on pivot
            var left = localPoint.x - tooltipSize.x * _pivotOnShow.x;
            // Example: canvas 1920 by 1080, tooltip 300 by 200, pivot (0, 1), point (800, -400)
            // gives left 800, right 1100, top -400 and bottom -600.
            var right = localPoint.x + tooltipSize.x * (1f - _pivotOnShow.x);
            var bottom = localPoint.y - tooltipSize.y * _pivotOnShow.y;
            var top = localPoint.y + tooltipSize.y * (1f - _pivotOnShow.y);

            // Clamp horizontal
            if (right > halfCanvas.x - margin)
                localPoint.x -= (right - (halfCanvas.x - margin));
            // In the example, right 1100 exceeds 950, so x moves back by 150 to 650.
            if (left < -halfCanvas.x + margin)
                localPoint.x += (-halfCanvas.x + margin - left);

            // Clamp vertical
            if (top > halfCanvas.y - margin)
                localPoint.y -= (top - (halfCanvas.y - margin));
            // In the example, bottom -600 is below -530, so y rises by 70 to -330; the left and
            // bottom checks use the bounds computed before any shift.
            if (bottom < -halfCanvas.y + margin)
                localPoint.y += (-halfCanvas.y + margin - bottom);

            return localPoint;
        }
    }
}
