/*
 * Shows one trait tooltip that follows the pointer on the UI. Show fills the text fields from a
 * UnitTraitSO, places the panel and fades its CanvasGroup in. Hide fades it out or cuts it at
 * once, and Update keeps moving it while it is shown. EnsureCanvasAndSetup caches the
 * RectTransform, root canvas and UI camera that PositionTooltip and IsPointerOverContainer read,
 * and it runs again whenever they are missing. When the UnitTooltip is visible, the panel sits
 * beside it instead of at the pointer offset; the static instance is found, loaded or created
 * lazily, and Awake removes any second copy.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Localization;
using Forge.Core.Traits;

namespace Forge.View.UI.Tooltip
{
    /// <summary>
    /// Stackable tooltip for trait descriptions.
    /// Similar to UnitTooltip but for trait information.
    /// </summary>
    public class TraitTooltipUI : MonoBehaviour
    {
        /// <summary>
        /// Backing field for Instance, set in Awake and cleared in OnDestroy only if it still
        /// refers to this object.
        /// </summary>
        private static TraitTooltipUI _instance;

        public static TraitTooltipUI Instance
        {
            get
            {
                // Lookup order is an existing scene object, then the Resources prefab at
                // Traits/TraitTooltipUI created under the first Canvas found. If neither exists
                // the getter returns null, so callers must check it.
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<TraitTooltipUI>();

                    if (_instance == null)
                    {
                        TraitTooltipUI prefab = Resources.Load<TraitTooltipUI>("Traits/TraitTooltipUI");
                        if (prefab != null)
                        {
                            Canvas canvas = FindFirstObjectByType<Canvas>();
                            if (canvas != null)
                            {
                                // Instantiate runs Awake, which already assigns _instance, so this
                                // stores the same object again.
                                _instance = Instantiate(prefab, canvas.transform);
                            }
                        }
                    }
                }
                return _instance;
            }
            private set => _instance = value;
        }

        [Header("═══ REFERENCES ═══")]
        [SerializeField] private RectTransform _container;
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _rarityText;
        [SerializeField] private TextMeshProUGUI _statsDescriptionText;
        [SerializeField] private Image _frameBorder;

        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(15f, -15f);

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fadeDuration = 0.15f;

        private RectTransform _rectTransform;
        private Canvas _parentCanvas;
        private Camera _uiCamera;
        private Tween _fadeTween;
        private bool _isShowing;
        private UnitTraitSO _currentTrait;

        public bool IsShowing => _isShowing;
        /// <summary>
        /// Falls back to the root RectTransform when no separate container is assigned.
        /// </summary>
        public RectTransform Container => _container != null ? _container : _rectTransform;

        /// <summary>
        /// Hit-tests the pointer against the shown panel, using the InputReader pointer when it
        /// exists and the legacy mouse position otherwise.
        /// </summary>
        public bool IsPointerOverContainer()
        {
            if (!_isShowing)
                return false;

            // Without a container, the same test runs on this component's own RectTransform.
            if (_container == null)
            {
                if (_rectTransform == null || !_rectTransform.gameObject.activeInHierarchy)
                    return false;

                Vector2 fallbackScreenPosition = (Vector2)Input.mousePosition;
                if (Forge.Core.InputManagement.InputReader.Instance != null)
                    fallbackScreenPosition = Forge.Core.InputManagement.InputReader.Instance.GetPointerPosition();

                // Overlay canvases need a null camera for RectangleContainsScreenPoint; other
                // render modes use the camera cached by EnsureCanvasAndSetup.
                Camera fallbackCamera = _parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? _uiCamera
                    : null;

                return RectTransformUtility.RectangleContainsScreenPoint(_rectTransform, fallbackScreenPosition, fallbackCamera);
            }

            if (!_container.gameObject.activeInHierarchy)
                return false;

            Vector2 screenPosition = (Vector2)Input.mousePosition;
            if (Forge.Core.InputManagement.InputReader.Instance != null)
                screenPosition = Forge.Core.InputManagement.InputReader.Instance.GetPointerPosition();

            Camera uiCamera = _parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _uiCamera
                : null;

            return RectTransformUtility.RectangleContainsScreenPoint(_container, screenPosition, uiCamera);
        }

        private void Awake()
        {
            // A second copy destroys its own GameObject, so only one tooltip responds to Show and
            // Hide.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            EnsureCanvasAndSetup();
            // Starts hidden with alpha 0 and the container inactive, without a fade.
            Hide(true);
        }

        private void Update()
        {
            if (_isShowing)
            {
                Vector2 screenPos = Input.mousePosition;
                if (Forge.Core.InputManagement.InputReader.Instance != null)
                    screenPos = Forge.Core.InputManagement.InputReader.Instance.GetPointerPosition();
                    
                // Repositions every frame, so the position passed to Show only holds until the
                // next Update.
                PositionTooltip(screenPos);
            }
        }

        private void OnDestroy()
        {
            _fadeTween?.Kill();

            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Show the trait tooltip.
        /// </summary>
        public void Show(UnitTraitSO trait, Vector2 screenPosition)
        {
            // A null trait leaves everything as it is, including a tooltip already shown.
            if (trait == null) return;

            _currentTrait = trait;

            EnsureCanvasAndSetup();
            if (_container != null)
            {
                _container.gameObject.SetActive(true);
            }

            Populate(trait);
            PositionTooltip(screenPosition);
            _isShowing = true;

            if (_canvasGroup != null)
            {
                // Raycasts stay off so the tooltip never takes pointer events from the element
                // under it.
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
                
                // Killing the running tween stops a pending fade-out, whose completion would
                // otherwise deactivate the container. SetUpdate(true) lets the fade run while
                // Time.timeScale is zero, and SetLink kills it when this GameObject is destroyed.
                _fadeTween?.Kill();
                _fadeTween = DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, _fadeDuration)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }
        }

        /// <summary>
        /// Hide the tooltip.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            // Cleared first so Update stops repositioning and a fade-out completion sees the
            // tooltip as hidden.
            _isShowing = false;

            _fadeTween?.Kill();

            if (immediate)
            {
                if (_canvasGroup != null)
                    _canvasGroup.alpha = 0f;
                
                if (_container != null)
                    _container.gameObject.SetActive(false);
            }
            else
            {
                if (_canvasGroup != null)
                {
                    _fadeTween = DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, _fadeDuration)
                        .SetEase(Ease.OutQuad)
                        .SetUpdate(true)
                        .OnComplete(() => 
                        {
                            // Deactivates only if the tooltip was not shown again by the time the
                            // fade ends.
                            if (!_isShowing && _container != null)
                                _container.gameObject.SetActive(false);
                        })
                        .SetLink(gameObject);
                }
            }
        }

        /// <summary>
        /// Repeatable setup called from Awake, Show and PositionTooltip. It caches the transform,
        /// canvas and camera, and it reapplies sorting and raycast settings on every call.
        /// </summary>
        private void EnsureCanvasAndSetup()
        {
            if (_rectTransform == null)
                _rectTransform = GetComponent<RectTransform>();

            if (_rectTransform == null && _container != null)
            {
                _rectTransform = _container;
            }

            // Canvas search order is this object's parents, then the parents of
            // UnitTooltip.Instance, then any Canvas in the scene.
            if (_parentCanvas == null)
            {
                _parentCanvas = GetComponentInParent<Canvas>();

                if (_parentCanvas == null && UnitTooltip.Instance != null)
                {
                    _parentCanvas = UnitTooltip.Instance.GetComponentInParent<Canvas>();
                }

                if (_parentCanvas == null)
                {
                    _parentCanvas = FindFirstObjectByType<Canvas>();
                }
            }

            if (_parentCanvas != null)
            {
                Canvas rootCanvas = _parentCanvas.rootCanvas;
                // Reparenting under the root canvas makes points computed in that canvas's space
                // usable directly as anchoredPosition.
                if (transform.parent != rootCanvas.transform)
                {
                    transform.SetParent(rootCanvas.transform, false);
                    _parentCanvas = rootCanvas;
                }

                if (_parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    _uiCamera = _parentCanvas.worldCamera != null ? _parentCanvas.worldCamera : Camera.main;
                }
                else
                {
                    _uiCamera = null;
                }
            }

            // Last sibling draws after the other children of the root canvas.
            transform.SetAsLastSibling();

            var canvas = GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();

            canvas.overrideSorting = true;
            int parentOrder = _parentCanvas != null ? _parentCanvas.sortingOrder : 0;
            // The tooltip sorts at least 50 above its parent and never below 32000. Example:
            // parent order 10 gives 32000, and parent order 32000 gives 32050.
            canvas.sortingOrder = Mathf.Max(parentOrder + 50, 32000);

            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Reset here as well as in Show, so an assigned CanvasGroup cannot block pointer
            // events.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            if (_rectTransform != null)
            {
                // Center anchors make anchoredPosition an offset from the canvas center. The
                // top-left pivot makes that point the panel's top-left corner, which the clamping
                // below assumes.
                _rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                _rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _rectTransform.pivot = new Vector2(0f, 1f);
                _rectTransform.localScale = Vector3.one;
            }

            if (_container != null && _container != _rectTransform)
            {
                // Keeps the container on the tooltip's pivot, so the panel that is seen starts at
                // the computed position.
                _container.anchoredPosition = Vector2.zero;
                _container.localPosition = Vector3.zero;
                _container.localScale = Vector3.one;
            }
        }

        private void Populate(UnitTraitSO trait)
        {
            string tName = trait.GetLocalizedName();

            if (_titleText != null)
            {
                // The localized title key is formatted with the trait's localized name.
                _titleText.text = "ui_trait_title".Loc(tName);
            }

            if (_rarityText != null)
            {
                _rarityText.text = trait.GetLocalizedRarity();
                _rarityText.color = trait.FrameColor;
            }

            if (_statsDescriptionText != null)
            {
                _statsDescriptionText.text = trait.GetFormattedStatsSummary();
            }

            if (_frameBorder != null)
            {
                // Rainbow frames use white in place of the trait's frame color.
                _frameBorder.color = trait.HasRainbowFrame ? Color.white : trait.FrameColor;
            }
        }

        private void PositionTooltip(Vector2 screenPosition)
        {
            if (_parentCanvas == null || _rectTransform == null)
                EnsureCanvasAndSetup();

            if (_parentCanvas == null || _rectTransform == null)
                return;

            RectTransform canvasRect = _parentCanvas.transform as RectTransform;
            if (canvasRect == null)
                return;

            // A zero position is taken to mean no position was given, so the current pointer is
            // read instead.
            if (screenPosition == Vector2.zero)
            {
                screenPosition = Input.mousePosition;
                if (Forge.Core.InputManagement.InputReader.Instance != null)
                    screenPosition = Forge.Core.InputManagement.InputReader.Instance.GetPointerPosition();
            }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                _uiCamera,
                out Vector2 localPosition
            );

            Vector2 tooltipSize = Vector2.zero;
            if (_container != null && _container.rect.width > 0f && _container.rect.height > 0f)
            {
                tooltipSize = new Vector2(_container.rect.width, _container.rect.height);
            }
            else if (_rectTransform != null && _rectTransform.rect.width > 0f && _rectTransform.rect.height > 0f)
            {
                tooltipSize = new Vector2(_rectTransform.rect.width, _rectTransform.rect.height);
            }

            // Unmeasured rects use a 240 by 120 default so the clamps still keep the panel inside
            // the canvas.
            if (tooltipSize.x <= 0f)
                tooltipSize.x = 240f;
            if (tooltipSize.y <= 0f)
                tooltipSize.y = 120f;

            Vector2 halfSize = canvasRect.sizeDelta * 0.5f;

            if (UnitTooltip.Instance != null && UnitTooltip.Instance.IsVisible && UnitTooltip.Instance.Container != null)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                // corners[2] is the UnitTooltip's top-right corner. The panel starts 10 units to
                // its right.
                Vector3[] corners = new Vector3[4];
                UnitTooltip.Instance.Container.GetWorldCorners(corners);
                Vector2 rightScreen = RectTransformUtility.WorldToScreenPoint(_uiCamera, corners[2]);
                
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, rightScreen, _uiCamera, out Vector2 localRight);
                localPosition.x = localRight.x + 10f;
            }
            else
            {
                localPosition.x += _offset.x;
            }

            // The vertical offset applies in both cases.
            localPosition.y += _offset.y;

            // Clamps keep the whole panel 10 units inside the canvas, given the top-left pivot.
            // Example: a 1920 by 1080 canvas and a 240 by 120 tooltip give x from -950 to 710 and
            // y from -410 to 530.
            localPosition.x = Mathf.Clamp(
                localPosition.x,
                -halfSize.x + 10f,
                halfSize.x - tooltipSize.x - 10f
            );

            float minY = (-halfSize.y) + tooltipSize.y + 10f;
            float maxY = halfSize.y - 10f;
            localPosition.y = Mathf.Clamp(localPosition.y, minY, maxY);

            _rectTransform.anchoredPosition = localPosition;
        }
    }
}
