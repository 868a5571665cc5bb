/*
 * Displays one event modifier as a UI row, either for a single element or as a global modifier,
 * and animates the row into view with DOTween. The setup methods fill in the icon or kanji, the
 * localized name, the colored stat text, the arrow and the impact bar's target fill. They also
 * decide whether the row counts as a buff, which later sets the slide direction, glow strength and
 * bar color. A caller runs a setup method, then SetInitialState to hide and offset the row, then
 * one of the appear animations or ShowImmediate, which read the _targetFill and _isBuffRow values
 * that setup stored.
 */
namespace Forge.View.UI.Events
{
    using UnityEngine;
    using UnityEngine.UI;
    using Forge.Core.Data.Events;
    using Forge.Core.Enums;
    using Forge.Core.Localization;
    using DG.Tweening;
    using TMPro;

    public class EventModifierRowUI : MonoBehaviour
    {
        [Header("═══ LAYOUT ═══")]
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private LayoutElement _layoutElement;
        [SerializeField] private Image _backgroundImage;

        [Header("═══ CONTENT CONTAINER ═══")]
        [SerializeField] private RectTransform _contentContainer;

        [Header("═══ ELEMENT INFO ═══")]
        [SerializeField] private Image _elementIcon;
        [SerializeField] private TextMeshProUGUI _elementKanjiText;
        [SerializeField] private TextMeshProUGUI _elementNameText;

        [Header("═══ MODIFIERS ═══")]
        [SerializeField] private TextMeshProUGUI _modifiersText;
        [SerializeField] private Image _arrowIndicator;

        [Header("═══ IMPACT BAR ═══")]
        [SerializeField] private Image _impactBar;
        [SerializeField] private Image _impactBarBackground;
        /// <summary>
        /// Absolute modifier value that fills the impact bar completely: with 0.5, a modifier of
        /// 0.25 gives half fill and anything at 0.5 or above clamps to full.
        /// </summary>
        [SerializeField] private float _impactNormalization = 0.5f;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _appearDuration = 0.3f;
        [SerializeField] private float _slideOffset = 20f;
        [SerializeField] private float _glowFlashDuration = 0.2f;
        /// <summary>
        /// Extra scale added by the punch tween in PlayAppearAnimation; zero or less skips the
        /// punch.
        /// </summary>
        [SerializeField] private float _punchScale = 0.05f;

        [Header("═══ VISUAL ═══")]
        [SerializeField] private Image _glowEffect;
        [SerializeField] private Image _leftAccent;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _buffColor = new Color(0.3f, 0.85f, 0.5f, 1f);
        [SerializeField] private Color _debuffColor = new Color(0.95f, 0.35f, 0.35f, 1f);
        [SerializeField] private Color _globalColor = new Color(1f, 0.85f, 0.35f, 1f);

        private ElementType _element;
        /// <summary>
        /// Fill the bar should reach, computed during setup but applied only by the appear
        /// animations or ShowImmediate, because setup itself resets the fill to zero.
        /// </summary>
        private float _targetFill;
        /// <summary>
        /// Defaults to true, so a row that was never set up slides, glows and colors as a buff.
        /// </summary>
        private bool _isBuffRow = true;
        private Sequence _animSequence;
        private bool _isInitialized;
        private float _rowHeight;

        public bool IsBuffRow => _isBuffRow;
        public ElementType Element => _element;

        #region Unity Lifecycle

        private void Awake()
        {
            CacheComponents();
        }

        /// <summary>
        /// Stops running tweens so they don't keep driving an inactive row; the row keeps whatever
        /// alpha, position and scale it had at that moment.
        /// </summary>
        private void OnDisable()
        {
            KillAnimation();
        }

        private void OnDestroy()
        {
            KillAnimation();
        }

        /// <summary>
        /// Runs once thanks to _isInitialized and only fills references left unassigned in the
        /// inspector. Public entry points call it too, so they work even if invoked before Awake
        /// has run.
        /// </summary>
        private void CacheComponents()
        {
            if (_isInitialized) return;

            if (_rectTransform == null)
                _rectTransform = GetComponent<RectTransform>();
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_layoutElement == null)
                _layoutElement = GetComponent<LayoutElement>();

            // Row height comes from LayoutElement's preferred height when present, otherwise from
            // the rect's current height.
            if (_layoutElement != null)
                _rowHeight = _layoutElement.preferredHeight;
            else if (_rectTransform != null)
                _rowHeight = _rectTransform.sizeDelta.y;

            _isInitialized = true;
        }

        #endregion

        #region Setup

        /// <summary>
        /// Order matters here: BuildModifiersText decides _isBuffRow before CalculateImpactBar
        /// reads it to pick the bar color.
        /// </summary>
        public void SetupElementModifier(ElementModifier mod)
        {
            CacheComponents();

            _element = mod.Element;
            Color elementColor = mod.Element.GetColor();

            SetupElementIcon(mod.Element, elementColor);
            SetupElementName(mod.Element, elementColor);
            SetupRowVisuals(elementColor);
            BuildModifiersText(mod);
            CalculateImpactBar(mod);
        }

        private void SetupElementIcon(ElementType element, Color elementColor)
        {
            Sprite icon = element.GetIcon();

            // The kanji text is the fallback glyph and is shown only when there is no icon slot or
            // no sprite for the element.
            bool hasIcon = _elementIcon != null && icon != null;

            if (_elementIcon != null)
            {
                if (hasIcon)
                {
                    _elementIcon.sprite = icon;
                    _elementIcon.color = Color.white;
                    _elementIcon.gameObject.SetActive(true);
                }
                else
                {
                    _elementIcon.gameObject.SetActive(false);
                }
            }

            if (_elementKanjiText != null)
            {
                _elementKanjiText.text = element.GetKanji();
                _elementKanjiText.color = elementColor;
                _elementKanjiText.gameObject.SetActive(!hasIcon);
            }
        }

        private void SetupElementName(ElementType element, Color elementColor)
        {
            if (_elementNameText != null)
            {
                // The key comes from the enum name in lower case, so a member named Water would
                // look up "element_water".
                string elementKey = "element_" + element.ToString().ToLowerInvariant();
                _elementNameText.text = elementKey.Loc();
                _elementNameText.color = elementColor;
            }
        }

        private void SetupRowVisuals(Color accentColor)
        {
            if (_leftAccent != null)
            {
                _leftAccent.color = accentColor;
            }

            if (_backgroundImage != null)
            {
                Color bgColor = accentColor;
                // The background reuses the accent hue at 8% alpha so it stays a faint tint.
                bgColor.a = 0.08f;
                _backgroundImage.color = bgColor;
            }
            if (_glowEffect != null)
            {
                Color glowColor = accentColor;
                // The glow gets the accent hue now but zero alpha, because the appear animation
                // fades only alpha and relies on the hue being set here.
                glowColor.a = 0f;
                _glowEffect.color = glowColor;
            }
        }

        /// <summary>
        /// Marks the row with ElementType.None, which also makes RefreshVisuals skip it so the
        /// global color is not overwritten. A value of zero counts as a buff.
        /// </summary>
        public void SetupGlobalModifier(GlobalModifier mod)
        {
            CacheComponents();

            _element = ElementType.None;

            if (_elementIcon != null)
                _elementIcon.gameObject.SetActive(false);

            if (_elementKanjiText != null)
            {
                _elementKanjiText.text = "✦";
                _elementKanjiText.color = _globalColor;
                _elementKanjiText.gameObject.SetActive(true);
            }

            if (_elementNameText != null)
            {
                _elementNameText.text = "ui_event_modifier_global".Loc();
                _elementNameText.color = _globalColor;
            }

            SetupRowVisuals(_globalColor);

            _isBuffRow = mod.Value >= 0;

            string modiferName = ("global_mod_" + mod.Type.ToString().ToLowerInvariant()).Loc();
            string valueText = FormatValue(mod.Value);

            // Colored signed percentage first, then the localized modifier name in gray.
            if (_modifiersText != null)
                _modifiersText.text = $"{valueText} <color=#999999>{modiferName}</color>";

            UpdateArrowIndicator(_isBuffRow);

            // Runs after _isBuffRow is set above, since the bar color depends on it.
            SetImpactBarFromValue(mod.Value);
        }

        /// <summary>
        /// Adds each nonzero stat in a fixed order (ATK, DEF, SPD, CRIT), then regeneration when it
        /// is granted with a positive percent, and joins them with three spaces. An empty list
        /// gives empty text.
        /// </summary>
        private void BuildModifiersText(ElementModifier mod)
        {
            System.Collections.Generic.List<string> parts = new();
            bool hasPositive = false;
            bool hasNegative = false;

            if (mod.AttackModifier != 0f)
            {
                parts.Add(FormatStat("ATK", mod.AttackModifier));
                if (mod.AttackModifier > 0) hasPositive = true;
                else hasNegative = true;
            }
            if (mod.DefenseModifier != 0f)
            {
                parts.Add(FormatStat("DEF", mod.DefenseModifier));
                if (mod.DefenseModifier > 0) hasPositive = true;
                else hasNegative = true;
            }
            if (mod.SpeedModifier != 0f)
            {
                parts.Add(FormatStat("SPD", mod.SpeedModifier));
                if (mod.SpeedModifier > 0) hasPositive = true;
                else hasNegative = true;
            }
            if (mod.CritModifier != 0f)
            {
                parts.Add(FormatStat("CRIT", mod.CritModifier));
                if (mod.CritModifier > 0) hasPositive = true;
                else hasNegative = true;
            }
            if (mod.GrantsRegeneration && mod.RegenerationPercent > 0)
            {
                string buffHex = ColorUtility.ToHtmlStringRGB(_buffColor);
                // RegenerationPercent is already a percentage and is shown with up to one decimal,
                // so 5 shows "+5%" and 2.5 shows "+2.5%", unlike the stats, which are fractions.
                parts.Add($"<color=#{buffHex}><b>+{mod.RegenerationPercent:0.#}%</b></color> <color=#999999>{"ui_stat_regen".Loc()}</color>");
                hasPositive = true;
            }

            if (_modifiersText != null)
                _modifiersText.text = string.Join("   ", parts);

            // Any positive entry makes the row a buff even when it also has negatives. Only a row
            // whose entries are all negative is a debuff, and a row with no entries stays a buff.
            if (hasPositive && hasNegative)
                _isBuffRow = true;
            else if (hasPositive)
                _isBuffRow = true;
            else if (hasNegative)
                _isBuffRow = false;
            else
                _isBuffRow = true;

            UpdateArrowIndicator(_isBuffRow);
        }

        /// <summary>
        /// The value is a fraction scaled to a rounded integer percent: 0.15 gives "+15%", and -0.2
        /// gives "-20%", with the minus coming from the integer itself. A tiny -0.004 rounds to 0
        /// and shows "0%" in the debuff color, since the sign and color test the unrounded value.
        /// </summary>
        private string FormatStat(string statName, float value)
        {
            string colorHex = ColorUtility.ToHtmlStringRGB(value >= 0 ? _buffColor : _debuffColor);
            string sign = value >= 0 ? "+" : "";
            int percent = Mathf.RoundToInt(value * 100f);

            return $"<color=#{colorHex}><b>{sign}{percent}%</b></color> <color=#999999>{statName}</color>";
        }

        /// <summary>
        /// Same formatting as FormatStat but without a stat label, for the single global value.
        /// </summary>
        private string FormatValue(float value)
        {
            string colorHex = ColorUtility.ToHtmlStringRGB(value >= 0 ? _buffColor : _debuffColor);
            string sign = value >= 0 ? "+" : "";
            int percent = Mathf.RoundToInt(value * 100f);

            return $"<color=#{colorHex}><b>{sign}{percent}%</b></color>";
        }

        private void UpdateArrowIndicator(bool isPositive)
        {
            if (_arrowIndicator == null) return;
            _arrowIndicator.color = isPositive ? _buffColor : _debuffColor;
            // A debuff row turns the arrow 180 degrees around Z, pointing it the other way.
            _arrowIndicator.transform.localRotation = isPositive
                ? Quaternion.identity
                : Quaternion.Euler(0f, 0f, 180f);
        }

        #endregion

        #region Impact Bar

        /// <summary>
        /// Uses the largest absolute stat modifier, so ATK 0.2 and DEF -0.3 give 0.3, which is 0.6
        /// fill with the default normalization. Regeneration does not count toward the bar.
        /// </summary>
        private void CalculateImpactBar(ElementModifier mod)
        {
            if (_impactBar == null) return;

            float maxAbsValue = Mathf.Max(
                Mathf.Abs(mod.AttackModifier),
                Mathf.Abs(mod.DefenseModifier),
                Mathf.Abs(mod.SpeedModifier),
                Mathf.Abs(mod.CritModifier)
            );

            SetImpactBarState(maxAbsValue);
        }

        private void SetImpactBarFromValue(float value)
        {
            if (_impactBar == null) return;
            float absValue = Mathf.Abs(value);
            SetImpactBarState(absValue);
        }

        /// <summary>
        /// Sets the fill back to zero so the appear animation can grow it from empty. The bar uses
        /// the buff or debuff color at 80% alpha and its background the same color at 15%.
        /// </summary>
        private void SetImpactBarState(float absValue)
        {
            _targetFill = Mathf.Clamp01(absValue / _impactNormalization);

            _impactBar.fillAmount = 0f;

            Color barColor = _isBuffRow ? _buffColor : _debuffColor;
            barColor.a = 0.8f;
            _impactBar.color = barColor;

            if (_impactBarBackground != null)
            {
                Color bgColor = barColor;
                bgColor.a = 0.15f;
                _impactBarBackground.color = bgColor;
            }
        }

        #endregion

        #region Animation

        /// <summary>
        /// Hides the row and disables raycasts until an animation completes. The content is shifted
        /// left for buffs and right for debuffs, so with an offset of 20 a buff row starts at x =
        /// -20 and slides in from the left.
        /// </summary>
        public void SetInitialState()
        {
            CacheComponents();

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
            }

            if (_contentContainer != null)
            {
                float direction = _isBuffRow ? -1f : 1f;
                _contentContainer.anchoredPosition = new Vector2(direction * _slideOffset, 0f);
            }

            if (_impactBar != null)
                _impactBar.fillAmount = 0f;

            if (_glowEffect != null)
            {
                Color glowColor = _glowEffect.color;
                glowColor.a = 0f;
                _glowEffect.color = glowColor;
            }
        }

        /// <summary>
        /// With the defaults (0.3 appear, 0.2 glow), the fade runs 0 to 0.18 s and the slide 0 to
        /// 0.3 s. The bar fills from 0.09 to 0.3 s and the punch runs 0.12 to 0.27 s. The glow
        /// rises from 0.06 to 0.14 s and falls back to zero by 0.26 s.
        /// </summary>
        public void PlayAppearAnimation()
        {
            KillAnimation();

            _animSequence = DOTween.Sequence();

            if (_canvasGroup != null)
            {
                _animSequence.Append(
                    _canvasGroup.DOFade(1f, _appearDuration * 0.6f)
                        .SetEase(Ease.OutQuad)
                );
            }

            if (_contentContainer != null)
            {
                _animSequence.Join(
                    _contentContainer.DOAnchorPos(Vector2.zero, _appearDuration)
                        .SetEase(Ease.OutCubic)
                );
            }

            // When the target fill is zero the bar tween is skipped and the fill stays at zero.
            if (_impactBar != null && _targetFill > 0f)
            {
                _animSequence.Insert(
                    _appearDuration * 0.3f,
                    _impactBar.DOFillAmount(_targetFill, _appearDuration * 0.7f)
                        .SetEase(Ease.OutQuad)
                );
            }

            if (_punchScale > 0f)
            {
                _animSequence.Insert(
                    _appearDuration * 0.4f,
                    transform.DOPunchScale(Vector3.one * _punchScale, _appearDuration * 0.5f, 4, 0.5f)
                );
            }

            if (_glowEffect != null)
            {
                // Buff rows flash a little brighter than debuff rows.
                float peakAlpha = _isBuffRow ? 0.35f : 0.25f;
                _animSequence.Insert(
                    _appearDuration * 0.2f,
                    _glowEffect.DOFade(peakAlpha, _glowFlashDuration * 0.4f)
                        .SetEase(Ease.OutQuad)
                );
                _animSequence.Insert(
                    _appearDuration * 0.2f + _glowFlashDuration * 0.4f,
                    _glowEffect.DOFade(0f, _glowFlashDuration * 0.6f)
                        .SetEase(Ease.InQuad)
                );
            }

            // Only on completion does the row accept raycasts, and scale is snapped to exactly one
            // after the punch.
            _animSequence.OnComplete(() =>
            {
                if (_canvasGroup != null)
                    _canvasGroup.blocksRaycasts = true;
                transform.localScale = Vector3.one;
            });

            // Ties the sequence's lifetime to this GameObject so DOTween kills it when the object
            // is destroyed.
            _animSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Shorter variant: fade and bar fill run together over the full appear duration, with no
        /// slide, punch or glow.
        /// </summary>
        public void PlaySimpleAppearAnimation()
        {
            KillAnimation();

            _animSequence = DOTween.Sequence();

            if (_canvasGroup != null)
            {
                _animSequence.Append(
                    _canvasGroup.DOFade(1f, _appearDuration)
                        .SetEase(Ease.OutQuad)
                );
            }

            if (_impactBar != null && _targetFill > 0f)
            {
                _animSequence.Join(
                    _impactBar.DOFillAmount(_targetFill, _appearDuration)
                        .SetEase(Ease.OutQuad)
                );
            }

            _animSequence.OnComplete(() =>
            {
                if (_canvasGroup != null)
                    _canvasGroup.blocksRaycasts = true;
            });

            _animSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Jumps straight to the final state that the full appear animation ends in.
        /// </summary>
        public void ShowImmediate()
        {
            KillAnimation();

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.blocksRaycasts = true;
            }

            if (_contentContainer != null)
                _contentContainer.anchoredPosition = Vector2.zero;

            if (_impactBar != null)
                _impactBar.fillAmount = _targetFill;

            if (_glowEffect != null)
            {
                Color glowColor = _glowEffect.color;
                glowColor.a = 0f;
                _glowEffect.color = glowColor;
            }

            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Kill(false) stops without completing, so the sequence's OnComplete never runs. Killing
        /// tweens on the transform also stops any stray scale punch.
        /// </summary>
        private void KillAnimation()
        {
            _animSequence?.Kill(false);
            _animSequence = null;
            DOTween.Kill(transform, false);
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Reapplies the accent, background and glow colors for element rows, which also resets the
        /// glow's alpha to zero.
        /// </summary>
        public void RefreshVisuals()
        {
            if (_element == ElementType.None) return;
            var accentColor = _element.GetColor();
            SetupRowVisuals(accentColor);
        }

        /// <summary>
        /// Returns the appear duration plus the glow flash duration, 0.5 s with the defaults.
        /// </summary>
        public float GetAnimationDuration()
        {
            return _appearDuration + _glowFlashDuration;
        }

        #endregion
    }
}
