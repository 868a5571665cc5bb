/*
 * Exposes an incoming-damage multiplier built from a single amplification value, which the
 * constructor sets.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class FreezeStatusEffect : StatusEffectBase
    {
        [Range(0, 1)]
        public float DamageAmplification = 0.3f; // 30% mais dano recebido

        public FreezeStatusEffect(string id, string name, float duration, float damageAmp = 0.3f)
            : base(id, name, duration, false)
        {
            DamageAmplification = damageAmp;
        }

        public override void OnApply(UnitEntity target)
        {
            base.OnApply(target);
        }

        public float GetDamageMultiplier()
        {
            // The default 0.3 gives 1.3, and an amplification of 0 gives 1; the stack count is not
            // used.
            return 1f + DamageAmplification;
        }
    }
}
