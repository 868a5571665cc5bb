/*
 * Dims the screen with a full-screen image whose material cuts a rounded-rectangle hole, and lets
 * pointer events through only inside that hole. Show and Hide fade a CanvasGroup and switch
 * raycast blocking on and off. SetSpotlight and SetSpotlight3D turn a UI rect or a set of world
 * transforms into a screen-space center and size, store it as the hit-test target, and pass it to
 * AnimateSpotlight. AnimateSpotlight restarts a coroutine that moves the material's spot
 * parameters from their current values, and restarts a looping pulse on an optional ring.
 * IsRaycastLocationValid reads the stored target and the visibility flags, so its answer follows
 * the latest call rather than the hole as currently drawn.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Tutorial
{
    /// <summary>
    /// Full-screen translucent overlay with a rounded-rect "hole" spotlight.
    ///
    /// Uses a UI Image with the TutorialSpotlight material to create a dark dimming
    /// effect with a rounded-rectangle transparent hole that frames the UI element
    /// the player should focus on.  Animated transitions slide the hole between
    /// targets when the tutorial advances.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class TutorialOverlay : MonoBehaviour, ICanvasRaycastFilter
    {
        /// <summary>
        /// This value drives both the CanvasGroup fade target and the shader's own alpha parameter
        /// in Show.
        /// </summary>
        [Tooltip("Alpha of the dark overlay when fully visible.")]
        [SerializeField, Range(0f, 1f)] private float _overlayAlpha = 0.72f;

        [Tooltip("Duration of fade-in and fade-out animations.")]
        [SerializeField] private float _fadeDuration = 0.35f;

        [Header("═══ OVERLAY ═══")]
        [Tooltip("Full-screen dark image using the TutorialSpotlight material.")]
        [SerializeField] private Image _overlayImage;

        [Header("═══ SPOTLIGHT ═══")]
        [Tooltip("Padding around the highlighted RectTransform (in pixels).")]
        [SerializeField] private float _spotlightPadding = 16f;

        [Tooltip("Corner radius of the spotlight hole (shader parameter).")]
        [SerializeField, Range(0f, 80f)] private float _spotlightCornerRadius = 20f;

        [Tooltip("Duration of the spotlight position/size tween.")]
        [SerializeField] private float _spotlightMoveDuration = 0.3f;

        [Header("═══ HIGHLIGHT PULSE ═══")]
        [Tooltip("If true, plays a pulsing border glow around the spotlight.")]
        [SerializeField] private bool _pulseHighlight = true;
        /// <summary>
        /// This is the length of one leg of the pulse, so a full grow-and-shrink cycle takes twice
        /// this long.
        /// </summary>
        [SerializeField] private float _pulseDuration = 1.2f;
        /// <summary>
        /// This is optional. When it is null the pulse is skipped and the hole still animates.
        /// </summary>
        [SerializeField] private Image _pulseRing;

        private CanvasGroup _canvasGroup;
        private Canvas _canvas;
        private Tween _fadeTween;
        private Tween _spotlightTween;
        private Tween _pulseTween;
        private Coroutine _spotlightRoutine;
        private bool _isVisible;
        /// <summary>
        /// These hold the target rect used for hit testing, not the interpolated rect the shader is
        /// drawing during a move.
        /// </summary>
        private Vector2 _targetSpotlightCenter;
        private Vector2 _targetSpotlightSize;
        /// <summary>
        /// When this is false and the overlay is visible, every click is blocked, because there is
        /// no hole to let it through.
        /// </summary>
        private bool _hasSpotlight;
        /// <summary>
        /// This is true by default and is overwritten by every Show call, including calls made
        /// while the overlay is already visible.
        /// </summary>
        private bool _blockInputOutsideHighlight = true;

        // ── Shader property IDs ──────────────────────────────────────────────
        private static readonly int s_SpotCenterX = Shader.PropertyToID("_SpotCenterX");
        private static readonly int s_SpotCenterY = Shader.PropertyToID("_SpotCenterY");
        private static readonly int s_SpotWidth = Shader.PropertyToID("_SpotWidth");
        private static readonly int s_SpotHeight = Shader.PropertyToID("_SpotHeight");
        private static readonly int s_CornerRadius = Shader.PropertyToID("_CornerRadius");
        /// <summary>
        /// This is written only by Show, so the shader keeps its alpha after Hide, and only the
        /// CanvasGroup fades out.
        /// </summary>
        private static readonly int s_OverlayAlpha = Shader.PropertyToID("_OverlayAlpha");

        // ── Singleton ────────────────────────────────────────────────────────
        public static TutorialOverlay Instance { get; private set; }

        // ── Unity ────────────────────────────────────────────────────────────

        private void Awake()
        {
            // A second overlay destroys its own GameObject and returns before touching Instance,
            // so the first overlay stays registered.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            _canvas = GetComponent<Canvas>();
            // The CanvasGroup is looked up or created here because Show and Hide fade and gate
            // input through it unconditionally.
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // The overlay starts invisible and lets all raycasts pass until Show is called.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            // Initialise shader params to a neutral (invisible) state
            SetSpotlightShaderParams(Vector2.zero, Vector2.zero);

            // Disabling the image keeps the dim out of rendering while hidden. Show enables it
            // again and Hide's fade completion disables it.
            if (_overlayImage != null) _overlayImage.enabled = false;
            if (_pulseRing != null) _pulseRing.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Live tweens are killed so that their callbacks cannot touch this component's fields
            // after it is destroyed.
            _fadeTween?.Kill();
            _spotlightTween?.Kill();
            _pulseTween?.Kill();
            // Instance is cleared only when it still points here, so destroying a rejected
            // duplicate leaves the registered overlay intact.
            if (Instance == this) Instance = null;
        }

        // ── Public API ───────────────────────────────────────────────────────

        /// <summary>Fade in the overlay.</summary>
        public void Show(bool blockInputOutsideHighlight = true)
        {
            // The blocking flag is stored before the visibility check, so calling Show again only
            // changes whether outside clicks are blocked.
            _blockInputOutsideHighlight = blockInputOutsideHighlight;
            if (_isVisible) return;
            _isVisible = true;

            if (_overlayImage != null) _overlayImage.enabled = true;
            // Raycasts are enabled at once rather than after the fade, so clicks are filtered from
            // the first frame of the fade-in.
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;

            // Killing a fade-out that is still running also drops its OnComplete. Because of this,
            // a Show issued mid-Hide keeps the spotlight and the input blocking intact.
            _fadeTween?.Kill();
            // SetUpdate(true) runs the fade on unscaled time, so it still completes when
            // Time.timeScale is 0.
            _fadeTween = _canvasGroup.DOFade(_overlayAlpha, _fadeDuration).SetUpdate(true);

            // Also set the shader alpha
            SetShaderAlpha(_overlayAlpha);
        }

        /// <summary>Fade out the overlay and clear the spotlight.</summary>
        public void Hide()
        {
            if (!_isVisible) return;
            _isVisible = false;

            // The pulse stops at once, while the dim and the hole stay until the fade finishes.
            _pulseTween?.Kill();
            if (_pulseRing != null) _pulseRing.gameObject.SetActive(false);

            _fadeTween?.Kill();
            // Input blocking, the image and the spotlight are torn down only when the fade
            // completes, so the hole stays visible as the overlay fades.
            _fadeTween = _canvasGroup.DOFade(0f, _fadeDuration).SetUpdate(true).OnComplete(() =>
            {
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
                if (_overlayImage != null) _overlayImage.enabled = false;
                ClearSpotlight();
            });
        }

        /// <summary>Move/resize the spotlight hole to surround a world-space RectTransform.</summary>
        public void SetSpotlight(RectTransform target)
        {
            // A missing or inactive target falls back to a full dim with no hole, which blocks
            // every click while blocking is on.
            if (target == null || !target.gameObject.activeInHierarchy)
            {
                ClearSpotlight();
                return;
            }

            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);

            // With a null camera the world corners are taken directly as screen pixels. Corner 0
            // is bottom-left and corner 2 is top-right.
            Vector2 screenMin = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector2 screenMax = RectTransformUtility.WorldToScreenPoint(null, corners[2]);

            Vector2 center = (screenMin + screenMax) * 0.5f;
            // The padding is added on both sides. For example, a 200x80 rect with 16 padding gives
            // a 232x112 hole centered on the rect.
            Vector2 size = new Vector2(
                screenMax.x - screenMin.x + _spotlightPadding * 2f,
                screenMax.y - screenMin.y + _spotlightPadding * 2f);

            _targetSpotlightCenter = center;
            _targetSpotlightSize = size;
            _hasSpotlight = true;

            AnimateSpotlight(center, size);
        }

        /// <summary>Points the spotlight at world-space objects by converting their positions to screen coords.</summary>
        public void SetSpotlight3D(Transform[] targets)
        {
            if (targets == null || targets.Length == 0) { ClearSpotlight(); return; }

            // Compute bounding rect of all targets in screen space using the main camera
            Camera cam = Camera.main;
            // Without a main camera this returns without changing anything, so the previous
            // spotlight and hit-test rect stay as they were.
            if (cam == null) return;

            // The min and max start at the float extremes, so the first non-null target sets the
            // bounds outright.
            Vector2 minScreen = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 maxScreen = new Vector2(float.MinValue, float.MinValue);

            foreach (var t in targets)
            {
                if (t == null) continue;
                // Project the target's world position into screen space
                Vector3 screenCenter = cam.WorldToScreenPoint(t.position);
                // Estimate ~100px half-size around the projected center
                float half = 100f;
                // Each target adds a 200x200 box around its projected point. For example, a target
                // projected to (500,300) spans (400,200) to (600,400), which gives a 232x232 hole
                // with 16 padding.
                minScreen.x = Mathf.Min(minScreen.x, screenCenter.x - half);
                minScreen.y = Mathf.Min(minScreen.y, screenCenter.y - half);
                maxScreen.x = Mathf.Max(maxScreen.x, screenCenter.x + half);
                maxScreen.y = Mathf.Max(maxScreen.y, screenCenter.y + half);
            }

            Vector2 center = (minScreen + maxScreen) * 0.5f;
            Vector2 size = new Vector2(
                maxScreen.x - minScreen.x + _spotlightPadding * 2f,
                maxScreen.y - minScreen.y + _spotlightPadding * 2f);

            _targetSpotlightCenter = center;
            _targetSpotlightSize = size;
            _hasSpotlight = true;

            AnimateSpotlight(center, size);
        }

        private void AnimateSpotlight(Vector2 center, Vector2 size)
        {
            // The running move coroutine is stopped before a new one starts, so two coroutines
            // never write the shader parameters at the same time.
            _spotlightTween?.Kill();
            if (_spotlightRoutine != null) StopCoroutine(_spotlightRoutine);
            _spotlightRoutine = StartCoroutine(TweenSpotlightTo(center, size, _spotlightMoveDuration));

            if (_pulseHighlight && _pulseRing != null)
            {
                _pulseRing.gameObject.SetActive(true);
                // The ring is placed with the screen-space center as its world position, which
                // matches screen pixels only on a canvas whose world units are pixels.
                _pulseRing.rectTransform.position = center;
                _pulseRing.rectTransform.sizeDelta = size;
                _pulseTween?.Kill();
                // The ring scales to 1.06 and back forever in yoyo loops, on unscaled time, until
                // it is killed by ClearSpotlight, Hide or the next AnimateSpotlight call.
                _pulseTween = _pulseRing.transform
                    .DOScale(Vector3.one * 1.06f, _pulseDuration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetUpdate(true)
                    .SetEase(Ease.InOutSine);
            }
        }

        /// <summary>Remove the spotlight hole (full-screen dim with no hole).</summary>
        public void ClearSpotlight()
        {
            // Clearing the flag first makes the raycast filter block everything at once, even
            // before the shader is reset.
            _hasSpotlight = false;
            if (_spotlightRoutine != null) { StopCoroutine(_spotlightRoutine); _spotlightRoutine = null; }
            _pulseTween?.Kill();
            if (_pulseRing != null) _pulseRing.gameObject.SetActive(false);
            // A zero center and size mean the next move starts from the origin with no hole and
            // grows outward from there.
            SetSpotlightShaderParams(Vector2.zero, Vector2.zero);
        }

        // ── ICanvasRaycastFilter ─────────────────────────────────────────────
        // Called by Unity's GraphicRaycaster to decide whether this Canvas should
        // consume a pointer event.  Returns false for clicks inside the spotlight
        // hole (so the UI element underneath receives the event) and true for clicks
        // outside the hole (blocking world clicks during a tutorial sequence).
        public bool IsRaycastLocationValid(Vector2 screenPos, Camera eventCamera)
        {
            // While hidden, this canvas never consumes a click.
            if (!_isVisible) return false;
            // When blocking is off pass all events through.
            if (!_blockInputOutsideHighlight) return false;
            if (!_hasSpotlight) return true; // fully dim — block everything

            // The hit test is an axis-aligned rectangle that ignores the corner radius, so clicks
            // in the rounded-off corners still count as inside.
            float halfW = _targetSpotlightSize.x * 0.5f;
            float halfH = _targetSpotlightSize.y * 0.5f;
            bool insideX = screenPos.x >= _targetSpotlightCenter.x - halfW &&
                           screenPos.x <= _targetSpotlightCenter.x + halfW;
            bool insideY = screenPos.y >= _targetSpotlightCenter.y - halfH &&
                           screenPos.y <= _targetSpotlightCenter.y + halfH;

            // Inside the hole → let the click through (return false so the canvas
            // ignores it and the raycast continues to elements below).
            // Outside the hole → block it.
            return !(insideX && insideY);
        }

        // ── Private helpers ──────────────────────────────────────────────────

        private IEnumerator TweenSpotlightTo(Vector2 targetCenter, Vector2 targetSize, float duration)
        {
            // Without a material there is nothing to animate, so the coroutine ends at once and
            // the hit-test target is still updated.
            if (_overlayImage?.material == null) yield break;

            Material mat = _overlayImage.material;

            // The move starts from the values currently in the material, so a new target that
            // interrupts a move continues smoothly from the partway position.
            Vector2 startCenter = new Vector2(
                mat.GetFloat(s_SpotCenterX),
                mat.GetFloat(s_SpotCenterY));
            Vector2 startSize = new Vector2(
                mat.GetFloat(s_SpotWidth),
                mat.GetFloat(s_SpotHeight));

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Unscaled time keeps the hole moving while the game is paused. SmoothStep eases
                // the ends of the move, so at 0.15s of a 0.3s move t is 0.5.
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                Vector2 c = Vector2.Lerp(startCenter, targetCenter, t);
                Vector2 s = Vector2.Lerp(startSize, targetSize, t);
                SetSpotlightShaderParams(c, s);
                yield return null;
            }

            // The final values are written explicitly because the last loop step can overshoot the
            // duration, and a duration of zero or less skips the loop entirely.
            SetSpotlightShaderParams(targetCenter, targetSize);
        }

        private void SetSpotlightShaderParams(Vector2 center, Vector2 size)
        {
            if (_overlayImage?.material == null) return;
            Material mat = _overlayImage.material;
            mat.SetFloat(s_SpotCenterX, center.x);
            mat.SetFloat(s_SpotCenterY, center.y);
            mat.SetFloat(s_SpotWidth, size.x);
            mat.SetFloat(s_SpotHeight, size.y);
            // The corner radius is rewritten on every update, so changes to the serialized value
            // show up on the next spotlight write.
            mat.SetFloat(s_CornerRadius, _spotlightCornerRadius);
        }

        private void SetShaderAlpha(float alpha)
        {
            if (_overlayImage?.material == null) return;
            // This only sets the shader's alpha parameter, while the visible fade comes from the
            // CanvasGroup alpha.
            _overlayImage.material.SetFloat(s_OverlayAlpha, alpha);
        }
    }
}
