/*
 * Shows a hover tooltip for a WuXingEventSO. Show schedules a short delay, then fills in the
 * event's name, kanji, description and modifier lines, places the panel near the given screen
 * point, and fades and scales it in. While the tooltip is marked as showing, Update moves the
 * panel to follow the mouse. Hide cancels any pending show and fades out, clearing the showing
 * flag only when that fade ends, while HideImmediate stops the delay and fade and hides at once.
 * Every tween runs on unscaled time and is linked to the GameObject, so it keeps running while
 * game time is paused and is killed when the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Text;
using System.Collections.Generic;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.View.UI.Events
{
    public class EventTooltip : MonoBehaviour
    {
        [Header("═══ CONTAINER ═══")]
        [SerializeField] private RectTransform _tooltipRect;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Canvas _parentCanvas;

        [Header("═══ HEADER ═══")]
        [SerializeField] private Image _headerBackground;
        [SerializeField] private TextMeshProUGUI _eventNameText;
        [SerializeField] private TextMeshProUGUI _kanjiText;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private TextMeshProUGUI _modifiersText;
        [SerializeField] private GameObject _modifiersSection;

        [Header("═══ SETTINGS ═══")]
        [SerializeField] private float _showDelay = 0.1f;
        [SerializeField] private float _fadeDuration = 0.12f;
        [SerializeField] private Vector2 _offset = new Vector2(15f, -15f);
        [SerializeField] private float _targetScale = 1.2f;

        private Tween _fadeTween;
        private Tween _delayTween;
        private bool _isShowing = false;
        private Camera _uiCamera;

        private void Awake()
        {
            if (_parentCanvas == null)
            {
                _parentCanvas = GetComponentInParent<Canvas>();
            }

            // Overlay canvases leave _uiCamera null, which is what
            // ScreenPointToLocalPointInRectangle expects for them; other render modes need the
            // canvas camera.
            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                _uiCamera = _parentCanvas.worldCamera;
            }

            SetVisible(false);
        }

        private void Update()
        {
            // The flag stays true through the fade-out, so the panel keeps tracking the cursor
            // until it is fully transparent.
            if (!_isShowing) return;
            PositionTooltip(Input.mousePosition);
        }

        private void OnDestroy()
        {
            _fadeTween?.Kill();
            _delayTween?.Kill();
        }

        public void Show(WuXingEventSO eventData, Vector2 screenPosition)
        {
            if (eventData == null) return;

            // Each call restarts the delay, so fast repeated calls show only the last event, 0.1 s
            // after the final call at defaults.
            _delayTween?.Kill();
            _delayTween = DOVirtual.DelayedCall(_showDelay, () =>
            {
                // Clearing the reference here records that no show is pending any more.
                _delayTween = null;
                PopulateContent(eventData);
                PositionTooltip(screenPosition);
                FadeIn();
            }).SetUpdate(true).SetLink(gameObject);
        }

        public void Hide()
        {
            _delayTween?.Kill();
            _delayTween = null;
            FadeOut();
        }

        public void HideImmediate()
        {
            _delayTween?.Kill();
            _delayTween = null;
            _fadeTween?.Kill();
            _fadeTween = null;
            _isShowing = false;
            SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            if (_canvasGroup == null) return;
            _canvasGroup.alpha = visible ? 1f : 0f;
            // Raycasts are turned off in both states, so the panel never takes pointer events from
            // the UI beneath it.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        private void PopulateContent(WuXingEventSO eventData)
        {
            Color eventColor = eventData.EventColor;
            
            if (_headerBackground != null)
            {
                Color headerBg = eventColor;
                // The header background is the event colour at 20% opacity, while the name and
                // kanji below use the same colour at full opacity.
                headerBg.a = 0.2f;
                _headerBackground.color = headerBg;
            }

            Color tintedColor = eventColor;
            tintedColor.a = 1f;

            if (_eventNameText != null)
            {
                _eventNameText.text = eventData.EventName;
                _eventNameText.color = tintedColor;
            }

            if (_kanjiText != null)
            {
                _kanjiText.text = eventData.ElementKanji;
                _kanjiText.color = tintedColor;
            }

            if (_descriptionText != null)
            {
                _descriptionText.text = eventData.Description;
            }

            PopulateModifiers(eventData);
        }

        private void PopulateModifiers(WuXingEventSO eventData)
        {
            if (_modifiersText == null) return;

            var sb = new StringBuilder();

            foreach (var mod in eventData.ElementModifiers)
            {
                // An element with no modifier gets no line at all.
                if (!mod.HasAnyModifier) continue;

                string colorHex = ColorUtility.ToHtmlStringRGB(mod.Element.GetColor());
                // The localisation key is built from the lowercased enum name, so a value named
                // Water would look up element_water.
                sb.Append($"<color=#{colorHex}>{mod.Element.GetKanji()} {LocalizationExtensions.Loc("element_" + mod.Element.ToString().ToLowerInvariant())}</color>: ");

                var parts = new List<string>();
                if (mod.AttackModifier != 0) parts.Add(FormatModifier("ATK", mod.AttackModifier));
                if (mod.DefenseModifier != 0) parts.Add(FormatModifier("DEF", mod.DefenseModifier));
                if (mod.SpeedModifier != 0) parts.Add(FormatModifier("SPD", mod.SpeedModifier));
                if (mod.CritModifier != 0) parts.Add(FormatModifier("CRIT", mod.CritModifier));
                // Unlike the stat values, the regeneration percent is printed as is, with up to
                // one decimal: 2.5 gives +2.5% and 3 gives +3%.
                if (mod.GrantsRegeneration) parts.Add($"<color=#88FF88>+{mod.RegenerationPercent:0.#}% {LocalizationExtensions.Loc("ui_stat_regen")}</color>");

                sb.AppendLine(string.Join(", ", parts));
            }

            foreach (var gm in eventData.GlobalModifiers)
            {
                string modName = LocalizationExtensions.Loc("global_mod_" + gm.Type.ToString().ToLowerInvariant());
                sb.AppendLine($"<color=#FFD700>✦</color> {FormatModifier(modName, gm.Value)}");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            _modifiersText.text = sb.ToString().TrimEnd();

            if (_modifiersSection != null)
            {
                // The section is hidden when no lines were added.
                _modifiersSection.SetActive(sb.Length > 0);
            }
        }

        private string FormatModifier(string name, float value)
        {
            // The value is a fraction that P0 multiplies by 100 and rounds to a whole percent in
            // the current culture's format. For example, 0.15 becomes +15% in green, and -0.1
            // becomes -10% in red, with P0 adding the minus sign. Zero counts as positive.
            string sign = value >= 0 ? "#88FF88" : "#FF8888";
            string prefix = value >= 0 ? "+" : "";
            return $"<color={sign}>{prefix}{value:P0}</color> {name}";
        }

        private void PositionTooltip(Vector2 screenPosition)
        {
            if (_tooltipRect == null || _parentCanvas == null) return;

            RectTransform canvasRect = _parentCanvas.transform as RectTransform;
            Vector2 localPoint;
            // The bounds checks below compare against plus or minus half the canvas size, so they
            // treat canvas-local space as centred on the canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPosition, _uiCamera, out localPoint);

            localPoint += _offset;

            Vector2 tooltipSize = _tooltipRect.sizeDelta;
            Vector2 canvasHalf = canvasRect.sizeDelta * 0.5f;

            // The panel is treated as extending right and down from its anchored point. For
            // example, with a width of 300 and an x offset of 15, x moves left by 330, so the
            // panel's right edge sits 15 units left of the cursor.
            if (localPoint.x + tooltipSize.x > canvasHalf.x)
            {
                localPoint.x -= (tooltipSize.x + _offset.x * 2f);
            }

            // For example, with a height of 200 and a y offset of -15, y rises by 230, so the
            // panel's bottom edge sits 15 units above the cursor.
            if (localPoint.y - tooltipSize.y < -canvasHalf.y)
            {
                localPoint.y += tooltipSize.y + Mathf.Abs(_offset.y * 2f);
            }

            _tooltipRect.anchoredPosition = localPoint;
        }

        /// <summary>
        /// Alpha is reset to 0 first so the fade always starts from invisible, even if a fade-out
        /// was half done.
        /// </summary>
        private void FadeIn()
        {
            _isShowing = true;
            _fadeTween?.Kill();

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _fadeTween = _canvasGroup.DOFade(1f, _fadeDuration)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }

            if (_tooltipRect != null)
            {
                var targetScale = Vector3.one * _targetScale;
                // Starting at 92% of the target (1.104 for 1.2) gives OutBack a small
                // grow-and-settle. This tween is kept in no field, so Hide and HideImmediate do
                // not stop it.
                _tooltipRect.localScale = targetScale * 0.92f;
                _tooltipRect.DOScale(targetScale, _fadeDuration)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }
        }

        private void FadeOut()
        {
            _fadeTween?.Kill();

            // The fade-out takes 60% of the fade-in time, 0.072 s at defaults. If the panel is
            // already transparent, no tween would finish, so the flag is cleared directly.
            if (_canvasGroup != null && _canvasGroup.alpha > 0f)
            {
                _fadeTween = _canvasGroup.DOFade(0f, _fadeDuration * 0.6f)
                    .SetEase(Ease.OutQuad)
                    .OnComplete(() => _isShowing = false)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }
            else
            {
                _isShowing = false;
            }
        }
    }
}
