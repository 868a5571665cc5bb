/*
 * Fills one tier row of a synergy display: a coloured dot and name, the element counts the tier
 * requires, and its bonuses. Setup is the only entry point and writes every assigned reference
 * from the given tier. Mastery tiers switch to a fixed gold colour, list effect names instead of
 * stat bonuses, and show a faint gold background. Other tiers use the theme colour passed in and
 * list their stat and meta bonuses in white.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Localization; // LocalizationExtensions
using Forge.Core.Systems.Synergy;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Pip/Puce représentant un palier de bonus (Tier) dans la visualisateur de synergies.
    /// </summary>
    public class DraftTierPip : MonoBehaviour
    {
        [SerializeField] private Image _colorDot;
        [SerializeField] private TextMeshProUGUI _txtTierName;
        [SerializeField] private TextMeshProUGUI _txtCount;
        [SerializeField] private TextMeshProUGUI _txtBonuses;
        [SerializeField] private Image _masteryGlowBg;

        // Couleur par défaut pour la Maîtrise (Maîtrise = Or)
        private static readonly Color MasteryGold = new Color(1f, 0.85f, 0.2f);

        /// <summary>
        /// Configure l'affichage du pip.
        /// </summary>
        public void Setup(SynergyTierDefinition tier, Color themeColor)
        {
            // The theme colour is ignored for mastery tiers; both the dot and the name use
            // MasteryGold.
            Color tierColor = tier.IsMastery ? MasteryGold : themeColor;

            if (_colorDot != null) _colorDot.color = tierColor;

            // Nom du Tier
            if (_txtTierName != null)
            {
                _txtTierName.text = tier.TierName.Value; // TierName est un LocalizedString
                _txtTierName.color = tierColor;
            }

            // Requis numéraires
            if (_txtCount != null)
            {
                // Requirements are joined with plus signs and wrapped in parentheses. Counts 3 and
                // 2 give "(3 A + 2 B)", with A and B being the localized element names. A tier
                // with no requirements leaves the text empty.
                var sb = new System.Text.StringBuilder();
                if (tier.Requirements != null)
                {
                    for (int i = 0; i < tier.Requirements.Count; i++)
                    {
                        if (i > 0) sb.Append(" + ");
                        sb.Append($"{tier.Requirements[i].RequiredCount} {tier.Requirements[i].Element.GetLocalizedName()}");
                    }
                }
                _txtCount.text = sb.Length > 0 ? $"({sb})" : "";
                _txtCount.color = new Color(0.6f, 0.6f, 0.6f); // Gris
            }

            // Les effets
            if (_txtBonuses != null)
            {
                // A mastery tier with no effects falls through to the stat and meta bonus branch
                // and is shown in white.
                if (tier.IsMastery && tier.Effects != null && tier.Effects.Count > 0)
                {
                    var sbEff = new System.Text.StringBuilder();
                    for (int i = 0; i < tier.Effects.Count; i++)
                    {
                        if (i > 0) sbEff.Append(", ");
                        sbEff.Append(tier.Effects[i].EffectName.Loc()); // EffectName est SynergyLocalizedString
                    }
                    _txtBonuses.text = sbEff.ToString();
                    _txtBonuses.color = MasteryGold;
                }
                else
                {
                    var sb = new System.Text.StringBuilder();
                    if (tier.StatBonuses != null)
                    {
                        foreach (var bonus in tier.StatBonuses)
                        {
                            // P0 formats the fraction as a whole percentage, so a value of 0.15
                            // shows as 15 percent. Meta bonuses below print their raw value with
                            // no percent sign.
                            sb.Append($"+{bonus.Value:P0} {bonus.StatType.GetLocalizedName()} ");
                        }
                    }
                    if (tier.MetaBonuses != null)
                    {
                        foreach (var bonus in tier.MetaBonuses)
                        {
                            sb.Append($"+{bonus.Value} {bonus.BonusType.GetLocalizedName()} ");
                        }
                    }
                    // Each bonus is appended with a trailing space, so the last one is trimmed
                    // here.
                    _txtBonuses.text = sb.ToString().TrimEnd();
                    _txtBonuses.color = Color.white;
                }
            }

            // Glow background pour la maîtrise
            if (_masteryGlowBg != null)
            {
                _masteryGlowBg.gameObject.SetActive(tier.IsMastery);
                if (tier.IsMastery)
                {
                    Color c = MasteryGold;
                    // Only the alpha is lowered, giving the same gold at 10 percent opacity behind
                    // the row.
                    c.a = 0.1f; // Fond subtil
                    _masteryGlowBg.color = c;
                }
            }
        }
    }
}
