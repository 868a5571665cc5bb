/*
 * Holds a list of per-stat values as a buff or debuff; when a stat is queried, the matching values
 * are summed and scaled by the current stack count.
 */
using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class StatModifierStatusEffect : StatusEffectBase
    {
        public StatModData[] Modifiers;

        public StatModifierStatusEffect(string id, string name, float duration, bool isBuff, params StatModData[] modifiers)
            : base(id, name, duration, isBuff)
        {
            Modifiers = modifiers;
        }

        public override float GetStatModifier(StatType statType)
        {
            if (Modifiers == null) return 0f;

            float totalMod = 0f;
            // Entries for the same stat add up: Attack entries of 0.1 and 0.2 at 2 stacks give
            // 0.6, and an empty list gives 0.
            foreach (var mod in Modifiers)
            {
                if (mod.Stat == statType)
                {
                    totalMod += mod.Value * CurrentStacks;
                }
            }
            return totalMod;
        }
    }
}
