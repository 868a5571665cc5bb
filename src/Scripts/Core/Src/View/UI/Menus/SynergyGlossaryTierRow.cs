/*
 * Fills one tier row of the glossary detail panel from a tier definition. The name and colour bar
 * use the synergy's theme colour, or gold for a mastery tier. Requirements are joined into one
 * parenthesised line. The bonus text lists mastery effect names in gold for mastery tiers with
 * effects. Otherwise it lists one line per stat or meta bonus in white, each formatted according
 * to its bonus type.
 */
using System.Text;
using Forge.Core.Localization;
using Forge.Core.Systems.Synergy;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// A single tier row in the Synergy Glossary detail panel.
    /// Shows tier name, threshold requirement, and bonus summary.
    /// </summary>
    public class SynergyGlossaryTierRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _txtTierName;
        [SerializeField] private TextMeshProUGUI _txtRequirement;
        [SerializeField] private TextMeshProUGUI _txtBonuses;
        [SerializeField] private Image _tierColorBar;

        private static readonly Color MasteryGold = new Color(1f, 0.85f, 0.2f);

        /// <summary>
        /// Populates this row from a tier definition.
        /// </summary>
        public void Setup(SynergyTierDefinition tier, Color themeColor)
        {
            // Mastery tiers always use gold, whatever the synergy's theme colour.
            Color tierColor = tier.IsMastery ? MasteryGold : themeColor;

            if (_txtTierName != null)
            {
                _txtTierName.text = tier.TierName.Value;
                _txtTierName.color = tierColor;
            }

            if (_tierColorBar != null)
                _tierColorBar.color = tierColor;

            if (_txtRequirement != null)
            {
                var sb = new StringBuilder();
                if (tier.Requirements != null)
                {
                    for (int r = 0; r < tier.Requirements.Count; r++)
                    {
                        if (r > 0) sb.Append(" + ");
                        var req = tier.Requirements[r];
                        // Requirements are joined with " + ". For example, counts 3 and 2 give "3
                        // <element> + 2 <element>", using each element's localized name.
                        sb.Append($"{req.RequiredCount} {req.Element.GetLocalizedName()}");
                    }
                }

                // A null or empty requirement list leaves the text blank instead of showing "()".
                _txtRequirement.text = sb.Length > 0 ? $"({sb})" : "";
                _txtRequirement.color = new Color(0.7f, 0.7f, 0.7f);
            }

            if (_txtBonuses != null)
            {
                var sb = new StringBuilder();

                // A mastery tier with no effects falls through to the stat and meta bonus branch
                // below.
                if (tier.IsMastery && tier.Effects != null && tier.Effects.Count > 0)
                {
                    for (int e = 0; e < tier.Effects.Count; e++)
                    {
                        if (e > 0) sb.Append(", ");
                        sb.Append(tier.Effects[e].EffectName.Loc());
                    }
                    _txtBonuses.color = MasteryGold;
                }
                else
                {
                    if (tier.StatBonuses != null)
                    {
                        foreach (var bonus in tier.StatBonuses)
                        {
                            // P0 multiplies by 100 and rounds to a whole percent, so 0.15 is shown
                            // as fifteen percent.
                            sb.AppendLine($"+{bonus.Value:P0} {bonus.StatType.GetLocalizedName()}");
                        }
                    }

                    if (tier.MetaBonuses != null)
                    {
                        foreach (var meta in tier.MetaBonuses)
                        {
                            // These three meta bonus types hold fractions and are shown as
                            // percentages like stat bonuses.
                            if (meta.BonusType == SynergyMetaBonusType.ExtraRerollChance
                                || meta.BonusType == SynergyMetaBonusType.ShopDiscount
                                || meta.BonusType == SynergyMetaBonusType.ShinyChance)
                            {
                                sb.AppendLine($"+{meta.Value:P0} {meta.BonusType.GetLocalizedName()}");
                            }
                            else if (meta.BonusType == SynergyMetaBonusType.InterestBonus || meta.BonusType == SynergyMetaBonusType.GoldBonus)
                            {
                                // Gold-type bonuses print the raw value with a "g" suffix, for
                                // example 2 becomes "+2g".
                                sb.AppendLine($"+{meta.Value}g {meta.BonusType.GetLocalizedName()}");
                            }
                            else
                            {
                                // Every other meta bonus type prints its raw value with no unit.
                                sb.AppendLine($"+{meta.Value} {meta.BonusType.GetLocalizedName()}");
                            }
                        }
                    }

                    _txtBonuses.color = Color.white;
                }

                // TrimEnd drops the newline left by the last AppendLine.
                _txtBonuses.text = sb.ToString().TrimEnd();
            }
        }
    }
}
