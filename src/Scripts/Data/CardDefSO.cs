/*
 * Defines one playable card as an editor-created asset: identity, kind, economy numbers, an
 * optional linked unit or ability, and trap or building data. For unit cards, the Effective
 * properties fill gaps from LinkedUnit, so a unit card can leave its cost, icon or name empty.
 * DynamicDescription builds the display text in a fixed order. It picks the override or the
 * localized description, inserts the card's own counters, then passes the rest to the linked
 * ability or, if there is none, to localization key lookup.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data
{
    /// <summary>
    /// Input data (ScriptableObject) que define uma carta de jogo.
    /// </summary>
    [CreateAssetMenu(fileName = "NewCardDef", menuName = "Forge/Card Definition")]
    public class CardDefSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        [Tooltip("ID único do card (auto-gerado no OnValidate)")]
        public string CardId = "";
        public LocString DisplayName;
        [TextArea]
        public LocString Description;
        public string OverrideDescription;
        public Sprite Icon;
        [Min(1)]
        public int ShopMinLevel = 1;

        [Header("═══ CLASSIFICATION ═══")]
        public CardKind Kind;
        public PlayType DefaultPlayType;

        [Header("═══ ECONOMY ═══")]
        [Min(0)]
        public int Cost = 3;
        [Min(1)]
        public int DeckLimit = 6;
        [Range(0f, 1f)]
        public float RefundPercent = 0.5f;

        [Header("═══ UNIT LINK (Kind == Unit) ═══")]
        public UnitStatsSO LinkedUnit;

        [Header("═══ NON-UNIT EFFECTS ═══")]
        public AbilitySO LinkedAbility;
        public ElementalPoints BonusPoints;

        [Header("═══ BUILDING / TRAP ═══")]
        public GameObject BuildingPrefab;

        // Trap / basic card
        [Min(0)]
        public int Charges = 0;
        [Min(0)]
        public int Lifetime = 0;

        // ═══ PROPRIEDADES ═══

        public bool IsUnit => Kind == CardKind.Unit;
        public bool IsNonUnit => Kind != CardKind.Unit;
        /// <summary>Aplicada sobre uma unidade (Consumable/Enchantment/Summon), como no drop da mão.</summary>
        public bool IsConsumable => Kind == CardKind.Consumable || Kind == CardKind.Enchantment || Kind == CardKind.Summon;
        /// <summary>
        /// Example: Cost 0 on a unit whose LinkedUnit has ShopCost 4 gives 4. Cost 0 with no usable
        /// unit gives 3. Any positive Cost is used as is.
        /// </summary>
        public int EffectiveCost => Cost > 0 ? Cost : (IsUnit && LinkedUnit != null && LinkedUnit.ShopCost > 0 ? LinkedUnit.ShopCost : 3);
        public Sprite EffectiveIcon => Icon != null ? Icon : (IsUnit && LinkedUnit != null ? LinkedUnit.UnitSprite : null);
        /// <summary>
        /// The card's own name is used only when its LocString has a key; otherwise the linked
        /// unit's name, else the literal fallback.
        /// </summary>
        public string EffectiveDisplayName => DisplayName.HasKey ? DisplayName.Value : (IsUnit && LinkedUnit != null ? LinkedUnit.UnitName.Value : "Unknown Card");

        /// <summary>Descrição completa interpolada com os parâmetros da ability primária (se existir).</summary>
        public string DynamicDescription
        {
            get
            {
                string desc = !string.IsNullOrEmpty(OverrideDescription) ? OverrideDescription : Description.Value;
                if (string.IsNullOrEmpty(desc)) return desc;

                // These three tokens are replaced first, so neither the ability nor the key lookup
                // ever sees them. {Cost} takes the Cost field, not EffectiveCost.
                desc = desc.Replace("{Charges}", Charges.ToString());
                desc = desc.Replace("{Lifetime}", Lifetime.ToString());
                desc = desc.Replace("{Cost}", Cost.ToString());

                // A linked ability handles all remaining formatting, and the localization key pass
                // below is then skipped.
                if (LinkedAbility != null)
                {
                    desc = LinkedAbility.FormatDescription(desc);
                }
                else if (LocalizationManager.Instance != null)
                {
                    // Unlike the advisor pattern, this one lets a digit lead, so {0} is also tried
                    // as a key and stays literal when no such key exists.
                    desc = Regex.Replace(desc, @"\{([a-zA-Z0-9_]+)\}", match =>
                    {
                        string key = match.Groups[1].Value;
                        if (LocalizationManager.Instance.HasKey(key))
                            return LocalizationManager.Instance.Get(key);
                        return match.Value;
                    });
                }

                return desc;
            }
        }
    }
}
