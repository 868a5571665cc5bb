/*
 * Lets a user pan and zoom a UI content rectangle inside a viewport. Pointer drags move the
 * content's anchored position, and after release an averaged flick velocity keeps it gliding in
 * Update with damping that behaves the same at any frame rate. Zoom comes from the mouse wheel
 * (polled in Update or delivered through OnScroll), from optional HUD buttons, and from public
 * focus, reset, fit and set calls, all writing a uniform localScale on the content. Wheel zoom,
 * step zoom, a drag ended without inertia and the end of inertia then check the bounds from
 * SetContentBounds and tween back inside them. Scale and position tweens are kept in two fields
 * and killed before a new gesture or zoom takes over.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace Forge.View.UI.Glossary
{
    /// <summary>
    /// Controlador de zoom (scroll/botões) e pan (arrastar com inércia)
    /// para a Árvore de Evolução do Grimório Vivo.
    /// </summary>
    [AddComponentMenu("UI/Glossary/Evolution Tree Pan Controller")]
    public class EvolutionTreePanController : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerDownHandler, IPointerClickHandler
    {
        [Header("Transform Targets")]
        [Tooltip("Área visível da tela (geralmente o Viewport do antigo ScrollView)")]
        [SerializeField] private RectTransform _viewportRect;
        [Tooltip("Container que contém os nós e linhas da árvore")]
        [SerializeField] private RectTransform _contentRect;
        [Tooltip("Canvas raiz para cálculo de resolução")]
        [SerializeField] private Canvas _canvas;

        [Header("HUD Buttons (Optional)")]
        [SerializeField] private Button _btnZoomIn;
        [SerializeField] private Button _btnZoomOut;
        [SerializeField] private Button _btnResetView;

        [Header("Zoom Settings")]
        [SerializeField] private float _minZoom = 0.15f;
        [SerializeField] private float _maxZoom = 3.0f;
        [SerializeField] private float _defaultZoom = 1.0f;
        /// <summary>
        /// The step is added or subtracted per button press, while sensitivity multiplies per wheel
        /// unit: one notch up at zoom 1 gives 1.12 and one notch down gives 0.88.
        /// </summary>
        [SerializeField] private float _zoomStep = 0.15f;
        [SerializeField] private float _zoomSensitivity = 0.12f;

        [Header("Pan & Inertia Settings")]
        [SerializeField] private bool _enableInertia = true;
        /// <summary>
        /// This is the decay factor per frame at 60 fps. Update raises it to the power dt*60, so
        /// the loss per second stays the same at any frame rate.
        /// </summary>
        [SerializeField, Range(0.7f, 0.98f)] private float _inertiaDamping = 0.91f;
        [SerializeField] private float _dragSensitivity = 1.0f;

        [Header("Elastic Bounds")]
        [SerializeField] private bool _enableElasticBounds = true;
        /// <summary>
        /// This slack is read only by ClampPositionToBounds; the spring-back check uses the bounds
        /// without it.
        /// </summary>
        [SerializeField] private float _elasticMargin = 300f;
        [SerializeField] private float _springBackDuration = 0.35f;

        // Estado interno
        private bool _isDragging;
        private Vector2 _lastPointerPosition;
        private Vector2 _dragVelocity = Vector2.zero;
        /// <summary>
        /// Ring buffer of the latest per-event drag velocities, in canvas units per second,
        /// averaged on drag end to get the flick speed. The index keeps counting past the length
        /// and is wrapped with a modulo.
        /// </summary>
        private Vector2[] _velocitySamples = new Vector2[5];
        private int _velocitySampleIndex;

        private Tween _panTween;
        private Tween _zoomTween;

        private float _targetZoom = 1.0f;
        /// <summary>
        /// These defaults apply until SetContentBounds is called. They are in unscaled content
        /// units and are multiplied by the current zoom wherever they are compared with
        /// anchoredPosition.
        /// </summary>
        private Vector2 _contentBoundsMin = new Vector2(-1000f, -1000f);
        private Vector2 _contentBoundsMax = new Vector2(1000f, 1000f);
        /// <summary>
        /// Frame stamp of the last wheel zoom. Update skips the polled wheel in a frame that
        /// already carries this stamp.
        /// </summary>
        private int _lastScrollFrame = -1;
        private bool _isInitialized;
        /// <summary>
        /// One delegate is cached on first enable, so OnDisable removes exactly the listener
        /// OnEnable added. A freshly created lambda would not compare equal and would stay
        /// registered.
        /// </summary>
        private UnityAction _resetViewAction;

        /// <summary>
        /// Only the x scale is read; every zoom path writes Vector3.one * zoom, so all axes match.
        /// </summary>
        public float CurrentZoom => _contentRect != null ? _contentRect.localScale.x : 1f;
        public RectTransform ContentRect => _contentRect;
        public RectTransform ViewportRect => _viewportRect;

        private void Awake()
        {
            // References are resolved before any ScrollRect is switched off, so the parent
            // ScrollRect lookup for viewport and content runs first.
            EnsureReferences();
            // The raycast graphic is added only here, not in Initialize.
            EnsureRaycastTarget();
            DisableConflictingScrollRects();
        }

        private void OnEnable()
        {
            // Registra eventos dos botões se existirem
            if (_resetViewAction == null) _resetViewAction = () => ResetView(0.35f);
            if (_btnZoomIn != null) _btnZoomIn.onClick.AddListener(ZoomIn);
            if (_btnZoomOut != null) _btnZoomOut.onClick.AddListener(ZoomOut);
            if (_btnResetView != null) _btnResetView.onClick.AddListener(_resetViewAction);
        }

        private void OnDisable()
        {
            if (_btnZoomIn != null) _btnZoomIn.onClick.RemoveListener(ZoomIn);
            if (_btnZoomOut != null) _btnZoomOut.onClick.RemoveListener(ZoomOut);
            if (_btnResetView != null && _resetViewAction != null) _btnResetView.onClick.RemoveListener(_resetViewAction);

            KillTweens();
            _isDragging = false;
            _dragVelocity = Vector2.zero;
        }

        private void Update()
        {
            // 1. Process Scroll-Wheel / Trackpad Scroll Zoom
            if (Time.frameCount != _lastScrollFrame)
            {
                // The legacy Input wheel is polled here as well as through OnScroll. Zoom applies
                // only when the cursor lies inside the viewport rectangle.
                float scrollY = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scrollY) > 0.01f && _viewportRect != null && _contentRect != null)
                {
                    // Screen Space Overlay canvases need a null camera for screen-point tests;
                    // other render modes use the canvas's worldCamera.
                    Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
                    if (RectTransformUtility.RectangleContainsScreenPoint(_viewportRect, Input.mousePosition, cam))
                    {
                        _lastScrollFrame = Time.frameCount;
                        ApplyZoomAtPoint(scrollY, Input.mousePosition, cam);
                    }
                }
            }

            // 2. Process Kinetic Friction & Spring Back when pointer is released
            if (!_isDragging && _enableInertia && _dragVelocity.sqrMagnitude > 1f && _contentRect != null)
            {
                // Unscaled time keeps the glide running while Time.timeScale is zero, like the
                // tweens that use SetUpdate(true). The branch runs only while speed exceeds 1 unit
                // per second (squared magnitude above 1).
                float dt = Time.unscaledDeltaTime;
                _contentRect.anchoredPosition += _dragVelocity * dt;
                
                // Fricção cinética progressiva (Damp)
                _dragVelocity *= Mathf.Pow(_inertiaDamping, dt * 60f);

                // At 60 fps each frame multiplies velocity by 0.91. At 30 fps dt*60 is 2, giving
                // 0.8281 per frame and the same loss per second. Once speed falls to 1 unit per
                // second or less, motion stops and the spring-back check runs.
                if (_dragVelocity.sqrMagnitude <= 1f)
                {
                    _dragVelocity = Vector2.zero;
                    CheckAndApplySpringBack();
                }
            }
        }

        /// <summary>
        /// Inicializa as referências programaticamente.
        /// </summary>
        public void Initialize(RectTransform viewport, RectTransform content, Canvas canvas = null)
        {
            // Overrides any inspector references. EnsureReferences then fills only what is still
            // null and re-reads the starting zoom from the content's scale.
            _viewportRect = viewport;
            _contentRect = content;
            _canvas = canvas;
            _isInitialized = true;
            EnsureReferences();
            DisableConflictingScrollRects();
        }

        private void EnsureReferences()
        {
            if (_viewportRect == null)
            {
                // Fallback order for the viewport: the parent ScrollRect's viewport, then this
                // object's own RectTransform.
                ScrollRect sr = GetComponentInParent<ScrollRect>();
                if (sr != null && sr.viewport != null)
                {
                    _viewportRect = sr.viewport;
                }
                else
                {
                    _viewportRect = GetComponent<RectTransform>();
                }
            }

            if (_contentRect == null && _viewportRect != null)
            {
                ScrollRect sr = GetComponentInParent<ScrollRect>();
                if (sr != null && sr.content != null)
                {
                    _contentRect = sr.content;
                }
                else if (_viewportRect.childCount > 0)
                {
                    // For the content, the viewport's first child is used; the as-cast yields null
                    // if that child has no RectTransform.
                    _contentRect = _viewportRect.GetChild(0) as RectTransform;
                }
            }

            if (_canvas == null)
            {
                _canvas = GetComponentInParent<Canvas>();
            }

            if (_contentRect != null)
            {
                // The target zoom starts from the content's existing scale, not from _defaultZoom.
                _targetZoom = _contentRect.localScale.x;
            }
        }

        private void EnsureRaycastTarget()
        {
            // A Graphic with raycastTarget on the viewport lets UI raycasts hit empty areas of the
            // view, so pointer events are raised there.
            Graphic g = _viewportRect != null ? _viewportRect.GetComponent<Graphic>() : GetComponent<Graphic>();
            if (g == null)
            {
                // Cria uma imagem transparente para capturar cliques sobre a tela inteira
                GameObject targetObj = _viewportRect != null ? _viewportRect.gameObject : gameObject;
                // Color.clear keeps the added Image invisible while it still receives raycasts.
                Image img = targetObj.AddComponent<Image>();
                img.color = Color.clear;
                img.raycastTarget = true;
            }
            else
            {
                g.raycastTarget = true;
            }
        }

        private void DisableConflictingScrollRects()
        {
            // Passing true includes inactive objects. Every ScrollRect on this object, its parents
            // and its children is disabled, so none of them also moves the content under the same
            // drag or wheel.
            var scrolls = GetComponentsInParent<ScrollRect>(true);
            foreach (var s in scrolls)
            {
                if (s != null) s.enabled = false;
            }

            var childScrolls = GetComponentsInChildren<ScrollRect>(true);
            foreach (var s in childScrolls)
            {
                if (s != null) s.enabled = false;
            }
        }

        /// <summary>
        /// Define os limites virtuais do conteúdo.
        /// </summary>
        public void SetContentBounds(Vector2 min, Vector2 max)
        {
            _contentBoundsMin = min;
            _contentBoundsMax = max;
        }

        private Vector2 ClampPositionToBounds(Vector2 pos)
        {
            // Returns pos unchanged when elastic bounds are off or a reference is missing.
            if (!_enableElasticBounds || _viewportRect == null || _contentRect == null) return pos;

            float zoom = _contentRect.localScale.x;
            float halfW = _viewportRect.rect.width * 0.5f;
            float halfH = _viewportRect.rect.height * 0.5f;

            // Example: with bounds ±1000, zoom 1, an 800-wide viewport and the 300 margin, halfW
            // is 400. x is then kept within [-1700, 1700].
            float minX = -_contentBoundsMax.x * zoom - halfW - _elasticMargin;
            float maxX = -_contentBoundsMin.x * zoom + halfW + _elasticMargin;
            float minY = -_contentBoundsMax.y * zoom - halfH - _elasticMargin;
            float maxY = -_contentBoundsMin.y * zoom + halfH + _elasticMargin;

            // Min and Max order each pair of limits, so the clamp still works if the bounds were
            // passed in reverse.
            return new Vector2(
                Mathf.Clamp(pos.x, Mathf.Min(minX, maxX), Mathf.Max(minX, maxX)),
                Mathf.Clamp(pos.y, Mathf.Min(minY, maxY), Mathf.Max(minY, maxY))
            );
        }

        private void CheckAndApplySpringBack()
        {
            if (!_enableElasticBounds || _contentRect == null || _viewportRect == null) return;

            float zoom = _contentRect.localScale.x;
            Vector2 currentPos = _contentRect.anchoredPosition;
            float halfW = _viewportRect.rect.width * 0.5f;
            float halfH = _viewportRect.rect.height * 0.5f;

            // Bounds reais do conteúdo na escala atual usando as extremidades da árvore
            float minX = -_contentBoundsMax.x * zoom - halfW;
            float maxX = -_contentBoundsMin.x * zoom + halfW;
            float minY = -_contentBoundsMax.y * zoom - halfH;
            float maxY = -_contentBoundsMin.y * zoom + halfH;

            // Example: with bounds ±1000, zoom 1 and an 800-wide viewport, x may range over
            // [-1400, 1400]. At zoom 0.5 the range narrows to [-900, 900].
            float realMinX = Mathf.Min(minX, maxX);
            float realMaxX = Mathf.Max(minX, maxX);
            float realMinY = Mathf.Min(minY, maxY);
            float realMaxY = Mathf.Max(minY, maxY);

            float clampedX = Mathf.Clamp(currentPos.x, realMinX, realMaxX);
            float clampedY = Mathf.Clamp(currentPos.y, realMinY, realMaxY);

            // An offset under 2 units (squared 4) counts as already inside, so tiny differences do
            // not start a tween.
            Vector2 targetPos = new Vector2(clampedX, clampedY);

            // Se extrapolou os limites, desliza elasticamente de volta de forma suave
            if ((targetPos - currentPos).sqrMagnitude > 4f)
            {
                // The previous pan tween is killed first, so two position tweens never drive the
                // content at once.
                _panTween?.Kill();
                // SetUpdate(true) makes the slide ignore Time.timeScale.
                _panTween = _contentRect.DOAnchorPos(targetPos, _springBackDuration)
                    .SetEase(Ease.OutCubic)
                    .SetUpdate(true);
            }
        }

        #region Pointer Handlers

        public void OnPointerDown(PointerEventData eventData)
        {
            // A press stops animations and leftover glide at once, so touching a moving tree holds
            // it still even before a drag starts.
            KillTweens();
            _dragVelocity = Vector2.zero;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Duplo clique reseta a visualização
            if (eventData.clickCount == 2 && eventData.button == PointerEventData.InputButton.Left)
            {
                // Only a left-button double click resets. ResetView may fit the whole tree instead
                // of returning to the default zoom.
                ResetView(0.35f);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            KillTweens();
            _isDragging = true;
            _dragVelocity = Vector2.zero;
            _lastPointerPosition = eventData.position;
            // Clearing the index and the samples keeps velocities from the previous drag out of
            // this drag's average.
            _velocitySampleIndex = 0;
            
            for (int i = 0; i < _velocitySamples.Length; i++)
            {
                _velocitySamples[i] = Vector2.zero;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_contentRect == null) return;

            // Dividing the pixel delta by the canvas scale factor converts it to anchoredPosition
            // units. With scaleFactor 2, a 10-pixel move shifts the content 5 units before
            // _dragSensitivity applies.
            float canvasFactor = _canvas != null ? _canvas.scaleFactor : 1f;
            Vector2 moveDelta = (eventData.delta / canvasFactor) * _dragSensitivity;
            _contentRect.anchoredPosition += moveDelta;

            // Amostra velocidade instantânea (unidades/seg) para o flick inercial
            Vector2 instantaneousVelocity = (eventData.position - _lastPointerPosition) / (Time.unscaledDeltaTime > 0.0001f ? Time.unscaledDeltaTime : 0.016f) / canvasFactor;
            // The modulo wraps the ever-growing index into the five slots, overwriting the oldest
            // sample.
            _velocitySamples[_velocitySampleIndex % _velocitySamples.Length] = instantaneousVelocity;
            _velocitySampleIndex++;

            _lastPointerPosition = eventData.position;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _isDragging = false;

            if (_enableInertia)
            {
                Vector2 sum = Vector2.zero;
                // Only filled slots are averaged. After three drag events the count is 3; after
                // eight it is 5, and the buffer holds the last five. Slot order does not affect
                // the mean.
                int count = Mathf.Min(_velocitySampleIndex, _velocitySamples.Length);
                for (int i = 0; i < count; i++)
                {
                    sum += _velocitySamples[i];
                }
                // Update picks up this velocity on the next frame, glides, and springs back once
                // the glide slows.
                _dragVelocity = count > 0 ? sum / count : Vector2.zero;
            }
            else
            {
                _dragVelocity = Vector2.zero;
                // With inertia off, the bounds check runs right away instead of after a glide.
                CheckAndApplySpringBack();
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Stamping the frame makes Update skip its own wheel polling if it runs later in this
            // frame.
            _lastScrollFrame = Time.frameCount;
            ApplyZoomAtPoint(eventData.scrollDelta.y, eventData.position, eventData.pressEventCamera);
        }

        #endregion

        #region Zoom & Focus Logic

        /// <summary>
        /// Aplica zoom ao redor de um ponto de tela exato (ex: o cursor do mouse).
        /// </summary>
        public void ApplyZoomAtPoint(float scrollDelta, Vector2 screenPosition, Camera cam)
        {
            if (_contentRect == null || Mathf.Abs(scrollDelta) < 0.01f) return;

            float currentZoom = _contentRect.localScale.x;
            // Zoom is multiplicative per wheel unit, so each notch changes the scale by the same
            // proportion at any zoom level.
            float newZoom = Mathf.Clamp(currentZoom * (1f + (scrollDelta * _zoomSensitivity)), _minZoom, _maxZoom);

            // At a zoom limit the clamp leaves the scale unchanged, so the method returns without
            // moving anything.
            if (Mathf.Abs(newZoom - currentZoom) < 0.001f) return;

            // Converte o ponto de tela para coordenadas do Mundo/Canvas no Content
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(_contentRect, screenPosition, cam, out Vector3 worldPoint))
            {
                // If the conversion fails, the pivot is used as the anchor, and the zoom happens
                // around it with no shift.
                worldPoint = _contentRect.position;
            }

            float ratio = newZoom / currentZoom;

            // Compensa o deslocamento do pivô ao rescalar
            Vector3 currentDist = worldPoint - _contentRect.position;
            // This keeps the point under the cursor fixed. Example: pivot x 0, cursor x 100 and
            // ratio 1.12 give a new pivot x of 100 - 112 = -12. Content that sat 100 from the
            // pivot now sits 112 from it, which lands back at 100.
            Vector3 targetDist = worldPoint - (currentDist * ratio);

            // Running tweens are killed so they cannot overwrite the scale and position set below.
            KillTweens();
            _targetZoom = newZoom;

            // Aplica escala e posição imediatamente (sem animação)
            _contentRect.position = targetDist;
            // Position and scale are written together in the same frame, so the anchored point
            // does not visibly jump.
            _contentRect.localScale = Vector3.one * newZoom;

            _dragVelocity = Vector2.zero;
            // Zooming out can expose space beyond the tree, so the bounds check runs straight
            // after.
            CheckAndApplySpringBack();
        }

        public void ZoomIn()
        {
            ZoomByStep(1f);
        }

        public void ZoomOut()
        {
            ZoomByStep(-1f);
        }

        public void ZoomByStep(float direction)
        {
            if (_contentRect == null) return;

            float currentZoom = _contentRect.localScale.x;
            // Zoom is additive here. Example: from 1.0, ZoomIn gives 1.15 and a ratio of 1.15;
            // from 0.2, ZoomOut is clamped to 0.15.
            float newZoom = Mathf.Clamp(currentZoom + (direction * _zoomStep), _minZoom, _maxZoom);

            if (Mathf.Abs(newZoom - currentZoom) < 0.001f) return;

            // The viewport pivot's world position is the fixed point, so the view zooms around its
            // centre when that pivot is centred.
            Vector3 centerPoint = _viewportRect != null ? _viewportRect.position : _contentRect.position;
            float ratio = newZoom / currentZoom;

            Vector3 currentDist = centerPoint - _contentRect.position;
            Vector3 targetDist = centerPoint - (currentDist * ratio);

            KillTweens();
            _targetZoom = newZoom;

            _zoomTween = _contentRect.DOScale(Vector3.one * newZoom, 0.25f).SetEase(Ease.OutCubic).SetUpdate(true);
            // Scale and move tween together over 0.25 s. The bounds check runs when the move
            // completes, by which point the scale tween has also finished.
            _panTween = _contentRect.DOMove(targetDist, 0.25f).SetEase(Ease.OutCubic).SetUpdate(true).OnComplete(CheckAndApplySpringBack);
        }

        public void FocusOnNode(Vector2 nodeAnchoredPosition, float targetScale = 1f, float duration = 0.45f)
        {
            if (_contentRect == null) return;

            KillTweens();

            targetScale = Mathf.Clamp(targetScale, _minZoom, _maxZoom);
            _targetZoom = targetScale;

            // This places the node at the content's anchor reference. Example: a node at (200,
            // -50) with scale 1.5 gives a target of (-300, 75).
            Vector2 targetPos = -nodeAnchoredPosition * targetScale;

            _zoomTween = _contentRect.DOScale(Vector3.one * targetScale, duration).SetEase(Ease.OutCubic).SetUpdate(true);
            _panTween = _contentRect.DOAnchorPos(targetPos, duration).SetEase(Ease.OutCubic).SetUpdate(true);
        }

        public void ResetView(float duration = 0.4f)
        {
            if (_contentRect == null) return;

            // Se a árvore é bem mais larga que a janela visível, ajusta para enquadrar tudo
            if (_viewportRect != null)
            {
                // Example: with bounds 2000 wide and a 1200-wide viewport, the threshold is 1560,
                // so the view fits the whole tree instead of returning to the default zoom.
                float contentWidth = _contentBoundsMax.x - _contentBoundsMin.x;
                if (contentWidth > _viewportRect.rect.width * 1.3f)
                {
                    // A 60-unit margin is kept on each side.
                    FitToBounds(duration, 60f);
                    return;
                }
            }

            KillTweens();
            // Pan and zoom animate to the default scale and to anchored position zero.
            _targetZoom = _defaultZoom;
            _dragVelocity = Vector2.zero;

            _zoomTween = _contentRect.DOScale(Vector3.one * _defaultZoom, duration).SetEase(Ease.OutCubic).SetUpdate(true);
            _panTween = _contentRect.DOAnchorPos(Vector2.zero, duration).SetEase(Ease.OutCubic).SetUpdate(true);
        }

        public void FitToBounds(float duration = 0.4f, float margin = 60f)
        {
            if (_contentRect == null || _viewportRect == null) return;

            KillTweens();
            _dragVelocity = Vector2.zero;

            // Floors of 100 keep the sizes positive. Example: a 1200x800 viewport with margin 60
            // leaves 1080x680; bounds of 2000x1000 give scales of 0.54 and 0.68.
            float viewportWidth = Mathf.Max(_viewportRect.rect.width - (margin * 2f), 100f);
            float viewportHeight = Mathf.Max(_viewportRect.rect.height - (margin * 2f), 100f);

            float contentWidth = Mathf.Max(_contentBoundsMax.x - _contentBoundsMin.x, 100f);
            float contentHeight = Mathf.Max(_contentBoundsMax.y - _contentBoundsMin.y, 100f);

            float scaleX = viewportWidth / contentWidth;
            float scaleY = viewportHeight / contentHeight;
            // The smaller scale is chosen so both axes fit, which is 0.54 in that example, then
            // clamped to the zoom range.
            float targetZoom = Mathf.Min(scaleX, scaleY);
            targetZoom = Mathf.Clamp(targetZoom, _minZoom, _maxZoom);
            _targetZoom = targetZoom;

            // Sem duração, aplica zoom e posição imediatamente
            if (duration <= 0f)
            {
                // A zero or negative duration jumps straight to the result with no tween.
                _contentRect.localScale = Vector3.one * targetZoom;
                _contentRect.anchoredPosition = Vector2.zero;
                return;
            }

            _zoomTween = _contentRect.DOScale(Vector3.one * targetZoom, duration).SetEase(Ease.OutCubic).SetUpdate(true);
            // The content is moved to anchored position zero, the same target ResetView uses.
            _panTween = _contentRect.DOAnchorPos(Vector2.zero, duration).SetEase(Ease.OutCubic).SetUpdate(true);
        }

        public void SetZoom(float zoom, bool immediate = false)
        {
            if (_contentRect == null) return;

            zoom = Mathf.Clamp(zoom, _minZoom, _maxZoom);
            _targetZoom = zoom;

            if (immediate)
            {
                // An immediate change kills both tweens, so neither keeps animating over the new
                // scale.
                KillTweens();
                _contentRect.localScale = Vector3.one * zoom;
            }
            else
            {
                // The animated path replaces only the zoom tween, so a running pan tween
                // continues. Scale changes around the pivot with no position compensation.
                _zoomTween?.Kill();
                 _zoomTween = _contentRect.DOScale(Vector3.one * zoom, 0.25f).SetEase(Ease.OutCubic).SetUpdate(true);
            }
        }

        private void KillTweens()
        {
            // The null-conditional calls allow this to run before any tween has been created.
            _panTween?.Kill();
            _zoomTween?.Kill();
        }

        #endregion
    }
}
