/*
 * A singleton button that switches partner-peek mode in duo matches and shows itself only during
 * the Setup and Shopping phases. EnsureInstance reuses an existing button or creates one under a
 * canvas. When no references are assigned, it builds the visuals in code. Visibility is re-checked
 * on enable, on Start and on each GameLoopManager phase change. The button's colors follow
 * DuoPartnerPeekController.OnPeekModeChanged rather than its own clicks. Every tween uses
 * SetUpdate(true), so the button keeps animating while Time.timeScale is zero.
 */
using DG.Tweening;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Online;
using Forge.View.UI.GameState;
using Forge.View.UI.Juice.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Online
{
    public class DuoPartnerPeekButton : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private Button _button;
        [SerializeField] private Image _buttonBackground;
        [SerializeField] private TextMeshProUGUI _txtLabel;
        [SerializeField] private Image _borderGlow;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _colorPeekOff = new Color(0.18f, 0.42f, 0.78f, 0.95f);
        [SerializeField] private Color _colorPeekOn = new Color(0.85f, 0.65f, 0.12f, 0.95f);
        [SerializeField] private Color _borderOff = new Color(0.4f, 0.65f, 1f, 0.7f);
        [SerializeField] private Color _borderOn = new Color(1f, 0.85f, 0.3f, 0.9f);

        private Tween _idlePulseTween;
        private Tween _visibilityTween;
        private bool _isVisible;

        public static DuoPartnerPeekButton Instance { get; private set; }

        /// <summary>
        /// Checks run in order: HonorUI's inline panel wins, then the cached instance, then one
        /// already in the scene, and only then a new one is created.
        /// </summary>
        public static DuoPartnerPeekButton EnsureInstance()
        {
            // Honra HonorUI quando ela já possui o painel inline do parceiro
            if (HonorUI.Instance != null && HonorUI.Instance.HasDuoPartnerPanel)
            {
                // Any existing button is hidden rather than destroyed, and null is returned, so
                // callers must handle a null result.
                if (Instance != null)
                {
                    Instance.gameObject.SetActive(false);
                }
                return null;
            }

            if (Instance != null)
            {
                return Instance;
            }

            // Inactive objects are included, so a disabled button placed in the scene is reused
            // instead of being duplicated.
            var existing = FindFirstObjectByType<DuoPartnerPeekButton>(FindObjectsInactive.Include);
            if (existing != null)
            {
                Instance = existing;
                return existing;
            }

            Canvas targetCanvas = null;
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in canvases)
            {
                // The list is unsorted, so when several canvases qualify, which one is chosen is
                // not fixed.
                if (c.renderMode == RenderMode.ScreenSpaceOverlay || c.isRootCanvas)
                {
                    targetCanvas = c;
                    break;
                }
            }

            if (targetCanvas == null && canvases.Length > 0)
            {
                targetCanvas = canvases[0];
            }

            // With no active canvas in the scene, nothing is created and null is returned.
            if (targetCanvas == null)
            {
                return null;
            }

            var go = new GameObject("[DuoPartnerPeekButton]", typeof(RectTransform));
            go.transform.SetParent(targetCanvas.transform, false);
            var btn = go.AddComponent<DuoPartnerPeekButton>();
            // AddComponent on an active object runs Awake right away, which usually builds the
            // hierarchy already; this check only builds when _button is still unset.
            if (btn._button == null)
            {
                btn.BuildRuntimeHierarchy();
            }
            Instance = btn;
            return btn;
        }

        private void Awake()
        {
            // A second copy destroys its whole GameObject, not just this component, so the first
            // registered instance stays the only one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // A button placed in the scene with its references assigned skips the code-built
            // hierarchy.
            if (_button == null)
            {
                BuildRuntimeHierarchy();
            }
        }

        private void OnEnable()
        {
            if (GameLoopManager.Instance != null)
            {
                // The subscription is made only if GameLoopManager exists at enable time;
                // otherwise phase changes are not heard until the next enable.
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }

            DuoPartnerPeekController.OnPeekModeChanged += UpdateVisualState;
            EvaluateVisibility();
        }

        private void OnDisable()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }

            DuoPartnerPeekController.OnPeekModeChanged -= UpdateVisualState;
            // Killing the tweens here stops the scale callbacks from reactivating or rescaling the
            // object after it is disabled.
            KillAllTweens();
        }

        private void Start()
        {
            // A second check runs after every object's Awake, once singletons created in the same
            // frame exist.
            EvaluateVisibility();
        }

        public void SetVisible(bool visible)
        {
            // Repeated calls with the same value do nothing, because _isVisible flips when the
            // animation starts, not when it ends.
            if (_isVisible == visible)
            {
                return;
            }

            _isVisible = visible;
            _visibilityTween?.Kill();

            if (visible)
            {
                gameObject.SetActive(true);
                // Showing always restarts from scale zero. OutBack overshoots past 1 over 0.42 s,
                // and the idle pulse begins only once it settles.
                transform.localScale = Vector3.zero;
                _visibilityTween = transform.DOScale(1f, 0.42f)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true)
                    .OnComplete(() => StartIdlePulse());
            }
            else
            {
                // The pulse is stopped first so two scale tweens don't fight over localScale
                // during the 0.22 s shrink.
                StopIdlePulse();
                _visibilityTween = transform.DOScale(0f, 0.22f)
                    .SetEase(Ease.InBack)
                    .SetUpdate(true)
                    .OnComplete(() => gameObject.SetActive(false));
            }
        }

        private void OnPhaseChanged(GamePhase newPhase)
        {
            EvaluateVisibility();
        }

        private void EvaluateVisibility()
        {
            // && binds tighter than ||, so the match counts as duo if either GameLoopManager
            // reports duo mode or a DuoCoopSystem session is active.
            bool isDuoMatch = GameLoopManager.Instance != null && GameLoopManager.Instance.IsDuoMode ||
                              DuoCoopSystem.Instance != null && DuoCoopSystem.Instance.IsSessionActive;

            // Without GameLoopManager, this is false, so the button stays hidden even in an active
            // coop session.
            bool isPlanningPhase = GameLoopManager.Instance != null &&
                                   (GameLoopManager.Instance.CurrentPhase == GamePhase.Setup ||
                                    GameLoopManager.Instance.CurrentPhase == GamePhase.Shopping);

            SetVisible(isDuoMatch && isPlanningPhase);
        }

        private void OnButtonClicked()
        {
            // This kills the idle pulse and any show or hide scale tween, so the punch starts
            // alone.
            transform.DOKill();
            // The punch adds up to 0.12 on each axis for 0.22 s with 2 vibrations, then returns to
            // the starting scale. The pulse restarts only if the button was not hidden meanwhile.
            transform.DOPunchScale(Vector3.one * 0.12f, 0.22f, 2, 1f)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    if (_isVisible)
                    {
                        StartIdlePulse();
                    }
                });

            if (UIJuiceSoundBridge.Instance != null)
            {
                UIJuiceSoundBridge.Instance.PlayButtonClick();
            }

            // Only the toggle is requested here; the colors and label change in UpdateVisualState
            // when the controller raises OnPeekModeChanged.
            var controller = DuoPartnerPeekController.EnsureInstance();
            controller.TogglePeekMode();
        }

        public void UpdateVisualState(bool isPeeking)
        {
            if (_buttonBackground != null)
            {
                // Killing the previous color tween lets rapid toggles retarget cleanly instead of
                // stacking 0.25 s fades.
                _buttonBackground.DOKill();
                _buttonBackground.DOColor(isPeeking ? _colorPeekOn : _colorPeekOff, 0.25f).SetUpdate(true);
            }

            if (_borderGlow != null)
            {
                _borderGlow.DOKill();
                _borderGlow.DOColor(isPeeking ? _borderOn : _borderOff, 0.25f).SetUpdate(true);
            }

            if (_txtLabel != null)
            {
                _txtLabel.text = isPeeking ? "↩ Meu Time" : "👁 Time do Parceiro";
                // The text turns black on the gold on-state and white on the blue off-state.
                _txtLabel.color = isPeeking ? Color.black : Color.white;
            }
        }

        private void StartIdlePulse()
        {
            StopIdlePulse();
            // This yoyos endlessly between the current scale (1 after the show) and 1.04, taking
            // 1.6 s each way.
            _idlePulseTween = transform.DOScale(1.04f, 1.6f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }

        private void StopIdlePulse()
        {
            // The tween may already be dead from transform.DOKill, so it is killed only while
            // active. The field is cleared either way.
            if (_idlePulseTween != null && _idlePulseTween.IsActive())
            {
                _idlePulseTween.Kill();
            }
            _idlePulseTween = null;
        }

        private void KillAllTweens()
        {
            StopIdlePulse();
            if (_visibilityTween != null && _visibilityTween.IsActive())
            {
                _visibilityTween.Kill();
            }
            _visibilityTween = null;
            // This also catches the click punch, which is not kept in any field.
            transform.DOKill();
        }

        /// <summary>
        /// Builds a 172x44 button anchored to the top-right corner, 18 px from the right edge and
        /// 100 px from the top. Children are added in drawing order: border, inner panel, then
        /// label.
        /// </summary>
        private void BuildRuntimeHierarchy()
        {
            var rt = GetComponent<RectTransform>();
            if (rt == null) rt = gameObject.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(172f, 44f);
            rt.anchoredPosition = new Vector2(-18f, -100f);

            _buttonBackground = gameObject.AddComponent<Image>();
            _buttonBackground.color = _colorPeekOff;

            // The clickable root is the only raycast target, because every child below turns
            // raycasts off.
            _button = gameObject.AddComponent<Button>();
            _button.onClick.AddListener(OnButtonClicked);

            var borderObj = new GameObject("Border", typeof(RectTransform));
            borderObj.transform.SetParent(transform, false);
            var borderRt = borderObj.GetComponent<RectTransform>();
            borderRt.anchorMin = Vector2.zero;
            borderRt.anchorMax = Vector2.one;
            borderRt.offsetMin = Vector2.zero;
            borderRt.offsetMax = Vector2.zero;
            _borderGlow = borderObj.AddComponent<Image>();
            _borderGlow.color = _borderOff;
            _borderGlow.raycastTarget = false;

            var innerObj = new GameObject("Inner", typeof(RectTransform));
            innerObj.transform.SetParent(transform, false);
            var innerRt = innerObj.GetComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(2f, 2f);
            // Insetting the dark inner panel 2 px on every side leaves a 2 px ring of the border
            // color showing.
            innerRt.offsetMax = new Vector2(-2f, -2f);
            var innerImg = innerObj.AddComponent<Image>();
            innerImg.color = new Color(0.10f, 0.14f, 0.24f, 0.95f);
            innerImg.raycastTarget = false;

            var labelObj = new GameObject("Txt_Label", typeof(RectTransform));
            labelObj.transform.SetParent(transform, false);
            var labelRt = labelObj.GetComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;

            _txtLabel = labelObj.AddComponent<TextMeshProUGUI>();
            _txtLabel.text = "👁 Time do Parceiro";
            _txtLabel.fontSize = 13f;
            _txtLabel.fontStyle = FontStyles.Bold;
            _txtLabel.alignment = TextAlignmentOptions.Center;
            _txtLabel.color = Color.white;
            _txtLabel.raycastTarget = false;

            // The button starts inactive, matching _isVisible being false, so the first
            // SetVisible(true) performs the pop-in.
            gameObject.SetActive(false);
        }
    }
}
