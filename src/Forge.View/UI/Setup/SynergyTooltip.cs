/*
 * Shows a delayed, fading tooltip for a hovered synergy row, filled with that row's tier, bonuses,
 * next-tier requirement, mastery effects and progress pips. Show schedules a delayed call that
 * fills the content, places the panel at the given point and fades it in. From then on Update
 * keeps the panel at the mouse every frame until Hide or HideImmediate clears the shared target.
 * The panel's on/off state is held in _isShowing, which Update and RefreshIfVisible check before
 * doing anything. One instance is kept in Instance, and Awake destroys any later copy.
 */
using Forge.Core.Localization;
using Forge.Core.Systems.Synergy;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Text;

namespace Forge.View.UI.Setup
{
    /// <summary>
    /// Tooltip panel for synergy header - shows next tier + active bonuses.
    /// Follows mouse position with screen boundary clamping.
    /// </summary>
    public class SynergyTooltip : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the first instance, and cleared in OnDestroy only if it still points at
        /// this object.
        /// </summary>
        public static SynergyTooltip Instance { get; private set; }

        [Header("═══ CONTAINER ═══")]
        [SerializeField] private RectTransform _tooltipRect;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Canvas _parentCanvas;

        [Header("═══ SETTINGS ═══")]
        [SerializeField] private float _showDelay = 0.15f;
        [SerializeField] private float _fadeDuration = 0.12f;
        /// <summary>
        /// Added to the cursor's canvas-local point, so (15, -15) puts the panel to the right of
        /// and below the mouse; PositionTooltip also uses it to size the jump when the panel is
        /// flipped.
        /// </summary>
        [SerializeField] private Vector2 _offset = new Vector2(15f, -15f);
        /// <summary>
        /// Final scale that FadeIn tweens to; it is not the panel's authored scale.
        /// </summary>
        [SerializeField] private float _targetScale = 1.2f;
        [Header("═══ HEADER ═══")]
        [SerializeField] private Image _headerBackground;
        [SerializeField] private TextMeshProUGUI _elementNameText;
        [SerializeField] private TextMeshProUGUI _tierBadgeText;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _bonusListText;
        [SerializeField] private GameObject _nextTierSection;
        [SerializeField] private TextMeshProUGUI _nextTierText;

        [Header("═══ MASTERY ═══")]
        [SerializeField] private GameObject _masterySection;
        [SerializeField] private TextMeshProUGUI _masteryEffectText;

        [Header("═══ TEXT COLORS ═══")]
        [SerializeField] private Color _colorAtk = new Color(0.66f, 1f, 0.66f); // Hijau lembut
        [SerializeField] private Color _colorSpd = new Color(0.66f, 1f, 1f);    // Cyan lembut
        [SerializeField] private Color _colorCrit = new Color(1f, 1f, 0.66f);   // Kuning lembut
        [SerializeField] private Color _colorHp = new Color(1f, 0.66f, 0.66f);  // Merah lembut
        [SerializeField] private Color _colorDef = new Color(0.66f, 0.66f, 1f); // Biru lembut
        [SerializeField] private Color _colorHighlight = new Color(1f, 0.8f, 0f); // Emas
        [SerializeField] private Color _colorDisabled = new Color(0.4f, 0.4f, 0.4f);
        [SerializeField] private Color _colorDisabledDesc = new Color(0.53f, 0.53f, 0.53f);

        [Header("═══ TIER PROGRESS ═══")]
        [SerializeField] private Image[] _progressPips;

        /// <summary>
        /// Only the alpha fade is stored here, so the next fade or a kill can cut it short.
        /// </summary>
        private Tween _fadeTween;
        /// <summary>
        /// Holds the pending show call, so a later Show or Hide can cancel it before the content is
        /// filled.
        /// </summary>
        private Tween _delayTween;
        private bool _isShowing;
        /// <summary>
        /// The row the tooltip describes. Null means nothing is targeted, and Update hides the
        /// panel when it sees that while showing.
        /// </summary>
        private SynergyRowUI _currentTarget;
        /// <summary>
        /// Stays null for Screen Space Overlay canvases, which is the camera argument
        /// ScreenPointToLocalPointInRectangle expects in that mode.
        /// </summary>
        private Camera _uiCamera;

        public bool IsVisible => _isShowing;

        private void Awake()
        {
            // A second tooltip destroys its own GameObject, so only the first one registers itself
            // and answers Instance calls.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_parentCanvas == null)
                _parentCanvas = GetComponentInParent<Canvas>();

            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                _uiCamera = _parentCanvas.worldCamera;

            // Starts fully transparent. _isShowing is already false, so Update does nothing until
            // a show has run.
            SetVisible(false);
        }

        private void Update()
        {
            // Each frame the panel follows the live mouse, not the position passed to Show.
            if (!_isShowing) return;
            
            // Safety check — hide if target destroyed or inactive
            if (_currentTarget == null || !_currentTarget.gameObject.activeInHierarchy)
            {
                HideImmediate();
                return;
            }

            PositionTooltip(Input.mousePosition);
        }

        private void OnDestroy()
        {
            // Kill(false) stops the tweens without jumping to their end or running OnComplete, so
            // _isShowing is not touched during teardown.
            _fadeTween?.Kill(false);
            _delayTween?.Kill(false);
            if (Instance == this) Instance = null;
        }

        private string GetHex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

        #region Public API

        /// <summary>
        /// Show tooltip for a synergy row at the given screen position.
        /// </summary>
        public void Show(SynergyRowUI row, Vector2 screenPosition)
        {
            // A null row or a row without a synergy is ignored, and any tooltip already on screen
            // stays as it is.
            if (row == null || row.Synergy == null) return;

            // Cancels an earlier pending show, so moving quickly from row to row shows only the
            // last row after the delay.
            _delayTween?.Kill(false);
            _delayTween = null; // Pastikan referensi tween di-reset

            _currentTarget = row;
            // The delay ignores time scale (the true argument and SetUpdate(true)), so it still
            // fires while the game is paused. SetLink ties the call to this GameObject's lifetime.
            // screenPosition is captured here and used only for the first placement.
            _delayTween = DOVirtual.DelayedCall(_showDelay, () =>
            {
                _delayTween = null; // Hapus referensi setelah selesai dieksekusi
                
                // Safety check before executing
                if (_currentTarget == null || !_currentTarget.gameObject.activeInHierarchy)
                {
                    _currentTarget = null;
                    return;
                }
                
                PopulateContent();
                PositionTooltip(screenPosition);
                FadeIn();
            }, true).SetUpdate(true).SetLink(gameObject);
        }

        public void Hide()
        {
            _delayTween?.Kill(false);
            _delayTween = null;
            _currentTarget = null;
            // _isShowing stays true until the fade-out completes, or FadeOut clears it at once
            // when the panel is already transparent.
            FadeOut();
        }

        /// <summary>
        /// Skips every animation: both tweens are killed, the state is reset and alpha is set to
        /// zero in the same frame.
        /// </summary>
        public void HideImmediate()
        {
            _delayTween?.Kill(false);
            _delayTween = null;
            _fadeTween?.Kill(false);
            _fadeTween = null;
            _currentTarget = null;
            _isShowing = false;
            SetVisible(false);
        }

        /// <summary>
        /// Force re-populate data if shop state changed while the tooltip was open.
        /// </summary>
        public void RefreshIfVisible()
        {
            // Only the text and pips are rebuilt; the position and fade are left alone.
            if (_isShowing && _currentTarget != null && _currentTarget.gameObject.activeInHierarchy)
            {
                PopulateContent();
            }
        }

        #endregion

        private void SetVisible(bool visible)
        {
            if (_canvasGroup == null) return;
            _canvasGroup.alpha = visible ? 1f : 0f;
            // Raycasts and interaction are off whether the panel is shown or hidden, so the panel
            // never takes pointer events from the UI under it.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        #region Content

        /// <summary>
        /// The row supplies the count and current tier. Each Populate step reads only those and the
        /// synergy asset, so the steps can run in any order.
        /// </summary>
        private void PopulateContent()
        {
            if (_currentTarget == null || _currentTarget.Synergy == null) return;

            var synergy = _currentTarget.Synergy;
            int count = _currentTarget.CurrentCount;
            var currentTier = _currentTarget.CurrentTier;

            PopulateHeader(synergy, currentTier);
            PopulateBonusList(currentTier);
            PopulateNextTier(count, synergy);
            PopulateMasterySection(currentTier, synergy);
            PopulateProgressPips(count, synergy);
        }

        private void PopulateHeader(SynergyDefinitionSO synergy, SynergyTierDefinition tier)
        {
            if (_headerBackground != null)
            {
                Color c = synergy.ThemeColor;
                // The theme color is kept but drawn at 30% opacity behind the header text.
                c.a = 0.3f;
                _headerBackground.color = c;
            }

            if (_elementNameText != null)
            {
                string name = synergy.SynergyName.Value;
                // An empty kanji or the "○" placeholder falls back to the first two letters of the
                // name in upper case, so "Fire" gives "FI". A name shorter than two characters is
                // used whole.
                string kanji = !string.IsNullOrEmpty(synergy.Kanji) && synergy.Kanji != "○" 
                    ? synergy.Kanji 
                    : (string.IsNullOrEmpty(name) ? "" : name.Substring(0, Mathf.Min(2, name.Length)).ToUpper());
                
                _elementNameText.text = $"{kanji} {name}";
                _elementNameText.color = synergy.ThemeColor;
            }

            if (_tierBadgeText != null)
            {
                if (tier != null)
                {
                    _tierBadgeText.text = tier.TierName;
                    // Mastery tiers get the gold highlight color; other tiers use the synergy's
                    // theme color.
                    _tierBadgeText.color = tier.IsMastery ? _colorHighlight : synergy.ThemeColor;
                    _tierBadgeText.gameObject.SetActive(true);
                }
                else _tierBadgeText.gameObject.SetActive(false);
            }
        }

        private void PopulateBonusList(SynergyTierDefinition tier)
        {
            if (_bonusListText == null) return;

            // No tier, or a tier with neither stat nor meta bonuses, shows the localized "no
            // bonus" line in the disabled grey.
            if (tier == null || (tier.StatBonuses.Count == 0 && tier.MetaBonuses.Count == 0))
            {
                _bonusListText.text = $"<color={GetHex(_colorDisabled)}>{"ui_synergy_no_bonus".Loc()}</color>";
                return;
            }

            var sb = new StringBuilder();

            foreach (var bonus in tier.StatBonuses)
            {
                // Stat types not listed in the switch keep the attack color.
                Color statColor = _colorAtk;
                switch (bonus.StatType)
                {
                    case SynergyStatType.Attack:        statColor = _colorAtk; break;
                    case SynergyStatType.Speed:       statColor = _colorSpd; break;
                    case SynergyStatType.CritChance:        statColor = _colorCrit; break;
                    case SynergyStatType.CritMultiplier: statColor = _colorCrit; break;
                    case SynergyStatType.MaxHP:        statColor = _colorHp; break;
                    case SynergyStatType.Defense:         statColor = _colorDef; break;
                }

                // Stat values are fractions shown with the P0 format, so 0.15 is displayed as a
                // rounded 15 percent.
                sb.AppendLine($"<color={GetHex(statColor)}>→  +{bonus.Value:P0} {bonus.StatType.GetLocalizedName()}</color>");
            }

            foreach (var meta in tier.MetaBonuses)
            {
                // These three meta types are also fractions and use the same percent format.
                if (meta.BonusType == SynergyMetaBonusType.ExtraRerollChance || meta.BonusType == SynergyMetaBonusType.ShopDiscount || meta.BonusType == SynergyMetaBonusType.ShinyChance)
                {
                    sb.AppendLine($"<color={GetHex(_colorHighlight)}>→</color> <color=white>+{meta.Value:P0}</color> {meta.BonusType.GetLocalizedName()}");
                }
                else if (meta.BonusType == SynergyMetaBonusType.InterestBonus || (int)meta.BonusType == 0)
                {
                    // The interest bonus, and any meta type whose enum value is zero, is shown as
                    // a raw number followed by "g", so 2 becomes "+2g".
                    sb.AppendLine($"<color={GetHex(_colorHighlight)}>→</color> <color=white>+{meta.Value}g</color> {meta.BonusType.GetLocalizedName()}");
                }
                else
                {
                    sb.AppendLine($"<color={GetHex(_colorHighlight)}>→</color> <color=white>+{meta.Value}</color> {meta.BonusType.GetLocalizedName()}");
                }
            }

            // TrimEnd drops the newline that AppendLine leaves after the last entry.
            _bonusListText.text = sb.Length > 0 ? sb.ToString().TrimEnd() : $"<color={GetHex(_colorDisabled)}>{"ui_synergy_no_bonus".Loc()}</color>";
        }

        private void PopulateNextTier(int currentCount, SynergyDefinitionSO synergy)
        {
            if (_nextTierSection == null || _nextTierText == null) return;

            SynergyTierDefinition nextTier = null;
            int needed = 0;

            // Takes the first tier in list order whose requirement is above the current count.
            // With tiers needing 2, 4 and 6 and a count of 3, the next tier is the one needing 4,
            // and needed is 1.
            foreach (var tier in synergy.Tiers)
            {
                if (tier.RequiredCount > currentCount)
                {
                    nextTier = tier;
                    needed = tier.RequiredCount - currentCount;
                    break;
                }
            }

            // If no tier is still out of reach (the last tier has been met), the next-tier section
            // is hidden.
            if (nextTier != null)
            {
                _nextTierSection.SetActive(true);
                _nextTierText.text = "ui_tooltip_next_tier".Loc(needed, nextTier.TierName);
            }
            else _nextTierSection.SetActive(false);
        }

        private void PopulateMasterySection(SynergyTierDefinition currentTier, SynergyDefinitionSO synergy)
        {
            if (_masterySection == null) return;

            SynergyTierDefinition masteryTier = null;
            foreach (var tier in synergy.Tiers)
            {
                // Only the first mastery tier in the list is shown.
                if (tier.IsMastery) { masteryTier = tier; break; }
            }

            if (masteryTier == null) { _masterySection.SetActive(false); return; }

            string masteryDesc = GetMasteryDescription(masteryTier);
            // A mastery tier without any effects hides the section, just as having no mastery tier
            // at all does.
            if (string.IsNullOrEmpty(masteryDesc)) { _masterySection.SetActive(false); return; }

            _masterySection.SetActive(true);
            // The effect reads as active only while the row's current tier is itself the mastery
            // tier; otherwise it shows the required count and the description in grey.
            bool isActive = currentTier != null && currentTier.IsMastery;

            if (_masteryEffectText != null)
            {
                _masteryEffectText.text = isActive ?
                    $"<color={GetHex(_colorHighlight)}>★ {"ui_synergy_active".Loc()} ★</color>\n<size=85%><line-height=110%>{masteryDesc}</line-height></size>" :
                    $"<color={GetHex(_colorDisabled)}>{"ui_synergy_mastery_req".Loc(masteryTier.RequiredCount)}</color>\n<size=85%><line-height=110%><color={GetHex(_colorDisabledDesc)}>{masteryDesc}</color></line-height></size>";
            }
        }

        private string GetMasteryDescription(SynergyTierDefinition masteryTier)
        {
            if (masteryTier.Effects.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (var eff in masteryTier.Effects)
                    sb.AppendLine("► " + eff.Description.Loc());
                return sb.ToString().TrimEnd();
            }
            return string.Empty;
        }

        private void PopulateProgressPips(int count, SynergyDefinitionSO synergy)
        {
            if (_progressPips == null) return;

            for (int i = 0; i < _progressPips.Length; i++)
            {
                if (_progressPips[i] == null) continue;

                // Pip i is lit once the count reaches tier i's requirement. With tiers needing 2,
                // 4 and 6 and a count of 4, the first two pips are green and the third is grey.
                // Pips beyond the number of tiers are hidden.
                if (i < synergy.Tiers.Count)
                {
                    _progressPips[i].gameObject.SetActive(true);
                    bool reached = count >= synergy.Tiers[i].RequiredCount;
                    _progressPips[i].color = reached 
                        ? new Color(0.5f, 1f, 0.6f) 
                        : new Color(0.3f, 0.3f, 0.3f, 0.5f);
                }
                else _progressPips[i].gameObject.SetActive(false);
            }
        }

        #endregion

        #region Positioning

        private void PositionTooltip(Vector2 screenPosition)
        {
            if (_tooltipRect == null || _parentCanvas == null) return;

            var canvasRect = _parentCanvas.transform as RectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPosition, _uiCamera, out Vector2 localPos);

            localPos += _offset;

            var size = _tooltipRect.sizeDelta;
            // Half the canvas size is the local-space bound. This treats the canvas origin as its
            // center and the tooltip as reaching right and down from its anchored point.
            var canvasSize = canvasRect.sizeDelta * 0.5f;

            // On overflow the panel flips to the other side of the cursor. On a 1920x1080 canvas
            // (bounds 960, 540), with a 300x200 panel at (900, -500), x becomes 900 - (300 + 30) =
            // 570 and y becomes -500 + (200 + 30) = -270.
            if (localPos.x + size.x > canvasSize.x) localPos.x -= size.x + _offset.x * 2f;
            if (localPos.y - size.y < -canvasSize.y) localPos.y += size.y + Mathf.Abs(_offset.y * 2f);

            _tooltipRect.anchoredPosition = localPos;
        }

        #endregion

        #region Animation

        private void FadeIn()
        {
            // _isShowing is set before the tween starts, so Update begins following the mouse on
            // the next frame.
            _isShowing = true;
            _fadeTween?.Kill(false);

            if (_canvasGroup != null)
            {
                // Alpha is reset to zero first, so the fade always starts from transparent even if
                // a fade-out was halfway done.
                _canvasGroup.alpha = 0f;
                _fadeTween = _canvasGroup.DOFade(1f, _fadeDuration).SetEase(Ease.OutQuad).SetUpdate(true).SetLink(gameObject);
            }

            if (_tooltipRect != null)
            {
                Vector3 targetScale = Vector3.one * _targetScale;
                // The panel starts at 92% of the target (1.2 × 0.92 ≈ 1.10) and OutBack overshoots
                // a little before settling at 1.2.
                _tooltipRect.localScale = targetScale * 0.92f;
                _tooltipRect.DOScale(targetScale, _fadeDuration).SetEase(Ease.OutBack).SetUpdate(true).SetLink(gameObject);
            }
        }

        private void FadeOut()
        {
            _fadeTween?.Kill(false);

            // The fade-out runs at 60% of the fade-in time, about 0.07 s by default. A panel that
            // is already transparent skips the tween and clears _isShowing at once.
            if (_canvasGroup != null && _canvasGroup.alpha > 0f)
            {
                _fadeTween = _canvasGroup.DOFade(0f, _fadeDuration * 0.6f).SetEase(Ease.OutQuad).SetUpdate(true)
                    .OnComplete(() => _isShowing = false)
                    .SetLink(gameObject);
            }
            else _isShowing = false;
        }

        #endregion
    }
}
