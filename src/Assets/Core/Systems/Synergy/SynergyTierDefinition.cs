/*
 * Serializable data for one synergy tier: localized text, a mastery flag, a visual effect,
 * requirements that must all hold, and the stat, effect and meta bonuses it grants.
 */
using System.Collections.Generic;
using Forge.Core.Localization;
using Forge.Core.VFX;
using UnityEngine;

namespace Forge.Core.Systems.Synergy
{
    [System.Serializable]
    public class SynergyTierDefinition
    {
        [Header("Identity")]
        public LocString TierName;
        [TextArea(1, 3)] public LocString TierDescription;

        [Header("Display / System")]
        [Tooltip("Marque se este tier representa a 'Maestria' (Tier mais alto)")]
        public bool IsMastery = false;

        [Header("Visuals")]
        public VFXDefinition TierVFX;

        /// <summary>
        /// Reports only the first requirement's count, so requirements of 3 then 2 give 3; a null
        /// or empty list gives 0.
        /// </summary>
        public int RequiredCount => Requirements != null && Requirements.Count > 0 ? Requirements[0].RequiredCount : 0;

        [Header("Requirements (AND)")]
        [Tooltip("Unidades necessárias no time para ativar este Tier.")]
        public List<SynergyRequirement> Requirements = new List<SynergyRequirement>();

        [Header("Combat Bonuses")]
        public List<SynergyStatBonus> StatBonuses = new List<SynergyStatBonus>();

        [Header("Special Effects")]
        public List<SynergyEffectDefinition> Effects = new List<SynergyEffectDefinition>();

        [Header("Meta Bonuses (Economy/Honor)")]
        public List<SynergyMetaBonus> MetaBonuses = new List<SynergyMetaBonus>();
    }
}
