/*
 * Holds a trait's ID, localization keys, rarity, quality, tier score, fractional stat bonuses,
 * elemental affinity and frame style as inspector data, exposed through read-only accessors.
 * GetFormattedStatsSummary builds multiline rich text with one colored line per non-zero bonus,
 * followed by the affinity line and the localized description, in a fixed order.
 */
using System.Text;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Traits
{
    /// <summary>
    /// Característica (trait) de uma criatura: bônus percentuais de atributos, afinidade elemental
    /// e a moldura exibida no card e no tooltip (TraitCardUI, TraitTooltipUI).
    /// Registrada no UnitTraitDatabaseSO pelo TraitId.
    /// </summary>
    [CreateAssetMenu(fileName = "NewUnitTrait", menuName = "Forge/Traits/Unit Trait")]
    public class UnitTraitSO : ScriptableObject
    {
        [Header("═══ IDENTIDADE ═══")]
        [SerializeField] private string _traitId = "";
        [SerializeField] private string _nameLocKey = "";
        [SerializeField] private string _descriptionLocKey = "";
        [SerializeField] private Sprite _icon;

        [Header("═══ CLASSIFICAÇÃO ═══")]
        [SerializeField] private TraitRarity _rarity = TraitRarity.Common;
        [SerializeField] private TraitQuality _quality = TraitQuality.Neutral;
        [Tooltip("Peso da trait na avaliação de uma criatura (maior = melhor).")]
        [SerializeField] private int _tierScore;

        [Header("═══ BÔNUS DE ATRIBUTOS (fração: 0.10 = +10%) ═══")]
        [SerializeField] private float _attackBonusPercent;
        [SerializeField] private float _attackSpeedBonusPercent;
        [SerializeField] private float _maxHealthBonusPercent;
        [SerializeField] private float _defenseBonusPercent;
        [SerializeField] private float _moveSpeedBonusPercent;
        [SerializeField] private float _critChanceBonusPercent;

        [Header("═══ AFINIDADE ELEMENTAL ═══")]
        [SerializeField] private ElementType _affinityElement = ElementType.None;
        [SerializeField] private int _affinityBonusPoints;

        [Header("═══ MOLDURA ═══")]
        [SerializeField] private bool _hasRainbowFrame;
        [SerializeField] private Color _frameColor = Color.gray;

        /// <summary>
        /// A null serialized ID is returned as an empty string, so callers never receive null.
        /// </summary>
        public string TraitId => _traitId ?? string.Empty;
        public Sprite Icon => _icon;
        public TraitRarity Rarity => _rarity;
        public TraitQuality Quality => _quality;
        public bool HasRainbowFrame => _hasRainbowFrame;
        public Color FrameColor => _frameColor;

        /// <summary>
        /// When no name key is set, the asset's own name is shown without localization.
        /// </summary>
        public string GetLocalizedName() => string.IsNullOrEmpty(_nameLocKey) ? name : _nameLocKey.Loc();

        /// <summary>
        /// The key is built from the lowercased enum name; for example, Common gives the key
        /// "trait_rarity_common".
        /// </summary>
        public string GetLocalizedRarity() => ("trait_rarity_" + _rarity.ToString().ToLowerInvariant()).Loc();

        /// <summary>Resumo dos bônus (uma linha por atributo alterado, afinidade e descrição).</summary>
        public string GetFormattedStatsSummary()
        {
            var sb = new StringBuilder();
            AppendPercent(sb, _attackBonusPercent, "ATK");
            AppendPercent(sb, _attackSpeedBonusPercent, "ASPD");
            AppendPercent(sb, _maxHealthBonusPercent, "HP");
            AppendPercent(sb, _defenseBonusPercent, "DEF");
            AppendPercent(sb, _moveSpeedBonusPercent, "SPD");
            AppendPercent(sb, _critChanceBonusPercent, "CRIT");

            // The affinity line appears only when an element is set and the points are positive;
            // negative points are not shown.
            if (_affinityElement != ElementType.None && _affinityBonusPoints > 0)
            {
                sb.AppendLine($"+{_affinityBonusPoints} {_affinityElement.GetKanji()}");
            }

            if (!string.IsNullOrEmpty(_descriptionLocKey))
            {
                sb.AppendLine(_descriptionLocKey.Loc());
            }

            // TrimEnd removes the newline left by the last AppendLine. A trait with no bonuses, no
            // affinity and no description returns an empty string.
            return sb.ToString().TrimEnd();
        }

        private static void AppendPercent(StringBuilder sb, float value, string label)
        {
            // Values within float tolerance of zero are skipped, so unset bonuses add no line.
            if (Mathf.Approximately(value, 0f)) return;
            string color = value > 0f ? "#7CFC00" : "#FF6B6B";
            // The fraction is multiplied by 100 and shown with no decimals. For example, 0.10
            // gives "+10% ATK" in green, and -0.05 gives "-5% SPD" in red, where the minus sign
            // comes from the number itself.
            sb.AppendLine($"<color={color}>{(value > 0f ? "+" : "")}{value * 100f:0}% {label}</color>");
        }
    }
}
