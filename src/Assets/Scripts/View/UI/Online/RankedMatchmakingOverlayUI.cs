/*
 * A full-screen blocking overlay shown while searching for a match or connecting. Show ensures a
 * CanvasGroup and a top-sorted Canvas exist, builds a default background, spinner and texts in
 * code when no title text is assigned, applies messages, fades in and starts an endless spin. Hide
 * fades out and deactivates afterwards. HideImmediate resets everything at once and runs from
 * Awake, so the overlay starts hidden. Tweens use SetUpdate(true), so they play on unscaled time
 * even when the time scale is zero.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using Forge.Core.Localization;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Matchmaking and Connection Overlay.
    /// Full-screen blocking overlay shown while searching for a match or connecting.
    /// Ensures the player cannot interact with menus during this state.
    /// </summary>
    public class RankedMatchmakingOverlayUI : MonoBehaviour
    {
        /// <summary>
        /// The first instance to run Awake keeps this; duplicates destroy themselves.
        /// </summary>
        public static RankedMatchmakingOverlayUI Instance { get; private set; }

        [Header("UI References")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TextMeshProUGUI _txtTitle;
        [SerializeField] private TextMeshProUGUI _txtSubtitle;
        [SerializeField] private Transform _spinnerIcon; // Rotating ring

        /// <summary>
        /// True from Show until Hide or HideImmediate; the fade-out completion checks it before
        /// deactivating.
        /// </summary>
        private bool _isShowing;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Only looks up an existing CanvasGroup here; EnsureComponents adds one later if none
            // is found.
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            HideImmediate();
        }

        /// <summary>
        /// Self-bootstraps canvas group and blocking overlays if composed incompletely.
        /// </summary>
        private void EnsureComponents()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                {
                    _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            // A new Canvas also gets a GraphicRaycaster so the overlay can catch clicks; an
            // existing one gets overrideSorting so order 999 applies even when it is nested in
            // another canvas.
            var canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 999; // Always on top
                if (gameObject.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null)
                {
                    gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                }
            }
            else
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = 999;
            }

            // Default visuals are built only when no title is assigned; building assigns
            // _txtTitle, so later Show calls skip this.
            if (_txtTitle == null)
            {
                BuildDefaultVisuals();
            }
        }

        private void BuildDefaultVisuals()
        {
            // Full-screen semi-transparent dark background overlay
            var bgGo = new GameObject("Background", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            bgGo.transform.SetParent(transform, false);
            var bgRect = bgGo.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // With anchors 0 to 1 and a zero sizeDelta, the background stretches to cover its
            // parent fully.
            bgRect.sizeDelta = Vector2.zero;
            var bgImage = bgGo.GetComponent<UnityEngine.UI.Image>();
            bgImage.color = new Color(0.05f, 0.05f, 0.08f, 0.92f);

            // Main content container
            var containerGo = new GameObject("Container", typeof(RectTransform));
            containerGo.transform.SetParent(bgGo.transform, false);
            var containerRect = containerGo.GetComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0.5f, 0.5f);
            containerRect.anchorMax = new Vector2(0.5f, 0.5f);
            containerRect.sizeDelta = new Vector2(500f, 200f);

            // Spinner Ring
            var spinnerGo = new GameObject("Spinner", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            spinnerGo.transform.SetParent(containerGo.transform, false);
            var spinnerRect = spinnerGo.GetComponent<RectTransform>();
            // Layout around the container centre: spinner 50 units up, title at -10, subtitle at
            // -45.
            spinnerRect.anchoredPosition = new Vector2(0f, 50f);
            spinnerRect.sizeDelta = new Vector2(60f, 60f);
            var spinnerImage = spinnerGo.GetComponent<UnityEngine.UI.Image>();
            spinnerImage.color = new Color(0.9f, 0.75f, 0.2f);
            // Stored so Show's rotation tween has a target.
            _spinnerIcon = spinnerGo.transform;

            // Title Text
            var titleGo = new GameObject("TxtTitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            titleGo.transform.SetParent(containerGo.transform, false);
            var titleRect = titleGo.GetComponent<RectTransform>();
            titleRect.anchoredPosition = new Vector2(0f, -10f);
            titleRect.sizeDelta = new Vector2(600f, 40f);
            _txtTitle = titleGo.GetComponent<TextMeshProUGUI>();
            _txtTitle.alignment = TextAlignmentOptions.Center;
            _txtTitle.fontSize = 28f;
            _txtTitle.fontStyle = FontStyles.Bold;
            _txtTitle.color = Color.white;

            // Subtitle Text
            var subGo = new GameObject("TxtSubtitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            subGo.transform.SetParent(containerGo.transform, false);
            var subRect = subGo.GetComponent<RectTransform>();
            subRect.anchoredPosition = new Vector2(0f, -45f);
            subRect.sizeDelta = new Vector2(600f, 30f);
            _txtSubtitle = subGo.GetComponent<TextMeshProUGUI>();
            _txtSubtitle.alignment = TextAlignmentOptions.Center;
            _txtSubtitle.fontSize = 18f;
            _txtSubtitle.color = new Color(0.7f, 0.7f, 0.8f);
        }

        /// <summary>
        /// Shows the blocking overlay with custom messages.
        /// </summary>
        public void Show(string customTitle = null, string customSubtitle = null)
        {
            EnsureComponents();

            // Null or empty arguments fall back to localized defaults.
            string title = !string.IsNullOrEmpty(customTitle) ? customTitle : "ui_ranked_connecting".Loc();
            string sub = !string.IsNullOrEmpty(customSubtitle) ? customSubtitle : "ui_ranked_connecting_sub".Loc();

            if (_txtTitle != null) _txtTitle.text = title;
            if (_txtSubtitle != null) _txtSubtitle.text = sub;

            _isShowing = true;
            gameObject.SetActive(true);

            if (_canvasGroup != null)
            {
                // Killing any running fade first lets the new fade start cleanly from zero alpha.
                _canvasGroup.DOKill();
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.DOFade(1f, 0.25f).SetUpdate(true);
            }

            // Spinner rotation juice
            if (_spinnerIcon != null)
            {
                _spinnerIcon.DOKill();
                // -360 degrees every 1.5 s; FastBeyond360 allows the full turn, and incremental
                // infinite loops keep it spinning clockwise without a jump.
                _spinnerIcon.DORotate(new Vector3(0, 0, -360), 1.5f, RotateMode.FastBeyond360)
                            .SetLoops(-1, LoopType.Incremental)
                            .SetEase(Ease.Linear)
                            .SetUpdate(true);
            }
        }

        /// <summary>
        /// Hides the blocking overlay juicily.
        /// </summary>
        public void Hide()
        {
            // Repeated Hide calls are ignored until Show runs again.
            if (!_isShowing) return;
            _isShowing = false;

            if (_canvasGroup != null)
            {
                _canvasGroup.DOKill();
                // Input is released at once, before the 0.25 s fade ends.
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.DOFade(0f, 0.25f).SetUpdate(true).OnComplete(() =>
                {
                    // Deactivates only if Show has not been called again in the meantime.
                    if (!_isShowing) gameObject.SetActive(false);
                });
            }
            else
            {
                gameObject.SetActive(false);
            }

            if (_spinnerIcon != null)
            {
                // Stops the endless rotation started by Show.
                _spinnerIcon.DOKill();
            }
        }

        /// <summary>
        /// Instantly hides without animations.
        /// </summary>
        public void HideImmediate()
        {
            // Sets alpha to zero and deactivates without any fade.
            _isShowing = false;
            if (_canvasGroup != null)
            {
                _canvasGroup.DOKill();
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }
            if (_spinnerIcon != null)
            {
                _spinnerIcon.DOKill();
            }
            gameObject.SetActive(false);
        }
    }
}
