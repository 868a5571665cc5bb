using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data.Events
{
    [System.Serializable]
    public class RelicEffect
    {
        public RelicEffectType Type;
        public float Value;
        public float SecondaryValue; // For dual-stat effects
        public ElementType TargetElement; // For element-specific effects
        public RelicTrigger Trigger; // When does this effect activate
        [Tooltip("0 = não stacka com cópias")]
        public int MaxStacks;
        [TextArea]
        public string EffectDescription; // For UI tooltip
    }

    [System.Serializable]
    public class RelicCondition
    {
        public enum ConditionType
        {
            None,
            HPBelow,           // Active when team HP < threshold
            HPAbove,           // Active when team HP > threshold
            SealsBelow,
            SealsAbove,
            GoldAbove,         // Active when gold > threshold
            UnitCountAbove,    // Active when >= threshold units on field
            WinStreak,         // Active after N wins in a row
            LossStreak,        // Active after N losses in a row
            HasElement,        // Active when team has X+ of element
            HasAdvisor         // Active when specific advisor in team
        }
        
        public ConditionType Type;
        public float Threshold;
        public ElementType Element;
        public AdvisorType Advisor;
    }

    [CreateAssetMenu(fileName = "NewHonorRelic", menuName = "Forge/Honor Mode/Relic")]
    public class HonorRelicSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public string RelicId;
        public string RelicName;
        [TextArea]
        public string Description;
        [TextArea]
        public string FlavorText;
        public Sprite Icon;

        public string LocalizedName => $"relic_{RelicId.ToLower()}_name".Loc(RelicName);
        public string LocalizedDescription => $"relic_{RelicId.ToLower()}_desc".Loc(Description);
        
        [Header("═══ CLASSIFICATION ═══")]
        public RelicRarity Rarity;
        public RelicCategory Category = RelicCategory.Utility;
        public ElementType ElementAffinity;
        [Tooltip("Relíquia negativa que pode ser removida")]
        public bool IsCursed;
        
        public Color GlowColor = Color.white;
        
        public Color GetRarityColor()
        {
            // Se tiver cor customizada, usa ela
            if (GlowColor != Color.white)
                return GlowColor;
            
            // Senão, usa cor padrão da raridade
            return Rarity switch
            {
                Forge.Core.Data.Events.RelicRarity.Common => new Color(0.7f, 0.7f, 0.7f),
                Forge.Core.Data.Events.RelicRarity.Uncommon => new Color(0.3f, 0.8f, 0.3f),
                Forge.Core.Data.Events.RelicRarity.Rare => new Color(0.3f, 0.5f, 1f),
                Forge.Core.Data.Events.RelicRarity.Legendary => new Color(1f, 0.8f, 0.2f),
                Forge.Core.Data.Events.RelicRarity.Cursed => new Color(0.6f, 0.2f, 0.8f),
                _ => Color.white
            };
        }
        
        [Header("═══ EFFECTS ═══")]
        public List<RelicEffect> Effects = new List<RelicEffect>();
        
        [Tooltip("Só pode ter 1 cópia na run")]
        public bool IsUnique = true;
        
        [Header("═══ ACTIVATION CONDITION ═══")]
        [Tooltip("Condição para a relíquia estar ativa (ex: HP abaixo de 50%)")]
        public RelicCondition ActivationCondition;
        
        [Header("═══ SYNERGIES ═══")]
        [Tooltip("IDs de relíquias que fazem sinergia com esta")]
        public List<string> SynergyRelicIds = new List<string>();
        
        [TextArea]
        public string SynergyBonusDescription;
    }
}
