/*
 * A singleton HUD strip that shows gamepad button prompts while the game is in its setup phase.
 * Awake claims the singleton slot, finds or procedurally builds its canvas group, rect, background
 * and text, and then starts hidden. Start subscribes to device-change and phase-change events, and
 * OnDestroy removes those subscriptions and kills any running tweens. Show and Hide each stop the
 * running fade and scale tweens before starting new ones, and Hide deactivates the object only
 * when its fade finishes. Within this code, Show runs only when the device switches to a gamepad
 * during setup; entering setup on its own does not show the bar.
 */
namespace Forge.View.UI.Juice
{
    using DG.Tweening;
    using Forge.Core.Enums;
    using Forge.Core.InputManagement;
    using Forge.Core.Systems;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Bottom-center Gamepad HUD prompt strip.
    /// Shows formatted button prompts (e.g., [🅐] Buy Unit  [◄ ►] Swap) while a gamepad is used during setup,
    /// and fades out when switching to another device or when the setup phase ends.
    /// </summary>
    [AddComponentMenu("UI/Juice/Gamepad Action Bar UI")]
    public class GamepadActionBarUI : MonoBehaviour
    {
        [Header("═══ COMPONENT REFERENCES ═══")]
        [SerializeField] private CanvasGroup _canvasGroup = null;
        [SerializeField] private RectTransform _containerRect = null;
        [SerializeField] private TextMeshProUGUI _promptsText = null;
        [SerializeField] private Image _backgroundImage = null;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fadeDuration = 0.2f;
        [SerializeField] private Ease _fadeEase = Ease.OutCubic;

        /// <summary>
        /// The target state set by Show and Hide, not the current alpha. Together with alpha it
        /// decides whether a repeated call can be skipped.
        /// </summary>
        private bool _isVisible = false;
        /// <summary>
        /// Both tweens are kept so the next Show, Hide or HideImmediate can kill them before
        /// starting its own, which stops two fades fighting over alpha.
        /// </summary>
        private Tween _fadeTween;
        private Tween _scaleTween;

        public static GamepadActionBarUI Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // A duplicate destroys itself and returns before claiming Instance or building
                // anything.
                Destroy(gameObject);
                return;
            }
            Instance = this;

            EnsureComponentsExist();
            // The bar begins at alpha zero and inactive.
            HideImmediate();
        }

        private void Start()
        {
            // Subscribe to input device and game phase changes
            if (InputReader.Instance != null)
            {
                // If either singleton is null here, the bar never receives that event.
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;
            }
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;
            }
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }

            // Killing the tweens keeps Hide's OnComplete from touching this object after it is
            // destroyed.
            _fadeTween?.Kill();
            _scaleTween?.Kill();
        }

        private void EnsureComponentsExist()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                {
                    _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            if (_containerRect == null)
            {
                _containerRect = GetComponent<RectTransform>();
            }

            if (_promptsText == null)
            {
                _promptsText = GetComponentInChildren<TextMeshProUGUI>();
            }

            // The bar is built in code only when no TextMeshPro text exists on this object or its
            // children, even if a container rect was found.
            if (_promptsText == null)
            {
                BuildProceduralBar();
            }
        }

        private void BuildProceduralBar()
        {
            // Configure root rect layout
            if (_containerRect == null)
            {
                _containerRect = gameObject.AddComponent<RectTransform>();
            }

            // Anchors and pivot are both at bottom-center, so the 900 by 44 bar sits with its
            // bottom edge 150 units above the parent's bottom.
            _containerRect.anchorMin = new Vector2(0.5f, 0f);
            _containerRect.anchorMax = new Vector2(0.5f, 0f);
            _containerRect.pivot = new Vector2(0.5f, 0f);
            _containerRect.anchoredPosition = new Vector2(0f, 150f); // Bottom-center padding
            _containerRect.sizeDelta = new Vector2(900f, 44f);

            // Background dark band
            _backgroundImage = GetComponent<Image>();
            if (_backgroundImage == null)
            {
                _backgroundImage = gameObject.AddComponent<Image>();
            }
            _backgroundImage.color = new Color(0.06f, 0.08f, 0.12f, 0.88f);
            // With raycastTarget off, the band does not block clicks on the UI behind it.
            _backgroundImage.raycastTarget = false;

            // Foreground TextMeshPro layout
            GameObject textObj = new GameObject("ActionPromptsText");
            textObj.transform.SetParent(_containerRect, false);
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text fills the bar minus a 16 unit side and 4 unit top and bottom inset, leaving
            // 868 by 36.
            textRect.offsetMin = new Vector2(16f, 4f);
            textRect.offsetMax = new Vector2(-16f, -4f);

            _promptsText = textObj.AddComponent<TextMeshProUGUI>();
            _promptsText.fontSize = 17f;
            _promptsText.alignment = TextAlignmentOptions.Center;
            _promptsText.textWrappingMode = TextWrappingModes.NoWrap;
            _promptsText.color = Color.white;
            _promptsText.raycastTarget = false;
        }

        /// <summary>
        /// The string is displayed as given and does not change visibility. A missing text
        /// component makes this a silent no-op.
        /// </summary>
        public void SetPrompts(string formattedPrompts)
        {
            if (_promptsText != null)
            {
                _promptsText.text = formattedPrompts;
            }
        }

        public void Show()
        {
            if (_canvasGroup == null) return;
            // The call is skipped only when the bar is already fully shown. If a fade-in is part
            // way through, the tweens restart from the current alpha.
            if (_isVisible && _canvasGroup.alpha >= 0.99f) return;

            _isVisible = true;
            gameObject.SetActive(true);

            _fadeTween?.Kill();
            _scaleTween?.Kill();

            // Scale snaps back to 0.95 on every Show, so a Show that interrupts a Hide pops
            // slightly and then grows to full size over _fadeDuration (0.2 s by default).
            _containerRect.localScale = new Vector3(0.95f, 0.95f, 1f);
            _scaleTween = _containerRect.DOScale(Vector3.one, _fadeDuration).SetEase(_fadeEase);
            _fadeTween = _canvasGroup.DOFade(1f, _fadeDuration).SetEase(_fadeEase);
        }

        public void Hide()
        {
            if (_canvasGroup == null) return;
            // This mirrors Show: the call is skipped only when the bar is already hidden and fully
            // transparent.
            if (!_isVisible && _canvasGroup.alpha <= 0.01f) return;

            _isVisible = false;

            _fadeTween?.Kill();
            _scaleTween?.Kill();

            // Hiding is faster and always uses InQuad, whatever _fadeEase is. The default takes
            // 0.2 × 0.7 = 0.14 s.
            _scaleTween = _containerRect.DOScale(new Vector3(0.95f, 0.95f, 1f), _fadeDuration * 0.7f).SetEase(Ease.InQuad);
            _fadeTween = _canvasGroup.DOFade(0f, _fadeDuration * 0.7f).SetEase(Ease.InQuad).OnComplete(() => {
                // The object is deactivated only if no Show has set the bar visible again by the
                // time the fade completes.
                if (!_isVisible)
                {
                    gameObject.SetActive(false);
                }
            });
        }

        public void HideImmediate()
        {
            // This is used in Awake to start hidden without animation. It deactivates the object
            // even when no canvas group exists.
            _isVisible = false;
            _fadeTween?.Kill();
            _scaleTween?.Kill();
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
            gameObject.SetActive(false);
        }

        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            // Any non-gamepad device hides the bar. A gamepad outside the setup phase leaves it as
            // it is.
            if (deviceType != InputDeviceType.Gamepad)
            {
                Hide();
            }
            else if (GameLoopManager.Instance != null && GameLoopManager.Instance.CurrentPhase == GamePhase.Setup)
            {
                Show();
            }
        }

        private void OnPhaseChanged(GamePhase phase)
        {
            // Leaving setup hides the bar. Entering setup does nothing here.
            if (phase != GamePhase.Setup)
            {
                Hide();
            }
        }
    }
}
