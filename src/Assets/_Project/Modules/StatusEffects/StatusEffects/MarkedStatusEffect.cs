/*
 * Provides a stackable debuff whose damage multiplier grows linearly with its stack count; the
 * constructor sets the stack limit to three.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class MarkedStatusEffect : StatusEffectBase
    {
        [Range(0, 1)]
        public float DamageBonus = 0.25f; // 25% dano extra

        public MarkedStatusEffect(string id, string name, float duration, float bonusPercent = 0.25f)
            : base(id, name, duration, false)
        {
            DamageBonus = bonusPercent;
            _canStack = true;
            _maxStacks = 3; // Até 75% bonus
        }

        public override void OnApply(UnitEntity target)
        {
            base.OnApply(target);
        }

        public float GetDamageMultiplier()
        {
            // With the default 0.25 bonus, 1 stack gives 1.25 and 3 stacks give 1.75; zero stacks
            // gives 1.
            return 1f + (DamageBonus * _currentStacks);
        }
    }
}
