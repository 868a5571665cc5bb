/*
 * Declares a debuff that carries only an id, a name and a duration, adding no stat, tick or
 * removal behaviour beyond the base effect.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Abilities;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class SilenceStatusEffect : StatusEffectBase
    {
        public SilenceStatusEffect(string id, string name, float duration)
            : base(id, name, duration, false)
        {
        }

        public override void OnApply(UnitEntity target)
        {
            base.OnApply(target);
        }
    }
}
