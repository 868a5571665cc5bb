using System;
using UnityEngine;

namespace Forge.Core.Systems.Synergy
{
    /// <summary>
    /// Meta-level bonuses applied to the player session.
    /// </summary>
    public enum SynergyMetaBonusType { GoldBonus, InterestBonus, ShinyChance, ShopDiscount, ExtraRerollChance, HealPerWin }

    [Serializable]
    public struct SynergyMetaBonus
    {
        public SynergyMetaBonusType BonusType;
        public float Value;
    }
}
