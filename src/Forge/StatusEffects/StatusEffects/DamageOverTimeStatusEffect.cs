/*
 * Deals damage over time, or heals when the rate is negative, and stacks up to five. OnTick
 * applies the amount every frame when TickInterval is 0 or below; otherwise it accumulates elapsed
 * time and applies whole ticks. Each amount is rate times stacks times time, and healing can be
 * capped per tick.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class DamageOverTimeStatusEffect : StatusEffectBase
    {
        [Tooltip("Dano por segundo. Se negativo, funciona como Cura (Regeneration).")]
        public float ValuePerSecond;
        
        [Tooltip("Limite máximo de cura por tick. (0 = sem limite).")]
        public float MaxHealPerTick;
        
        /// <summary>
        /// Leftover time is carried between OnTick calls so that ticks stay evenly spaced across
        /// frames.
        /// </summary>
        private float _timeSinceLastTick;
        [Tooltip("Intervalo em segundos entre cada tick de dano ou cura.")]
        public float TickInterval = 1f;

        public DamageOverTimeStatusEffect(string id, string name, float duration, float valuePerSecond, GameObject source, bool isBuff = false, float tickInterval = 1f, float maxHealPerTick = 0f)
            : base(id, name, duration, isBuff)
        {
            ValuePerSecond = valuePerSecond;
            Source = source;
            _canStack = true;
            _maxStacks = 5;
            TickInterval = tickInterval;
            MaxHealPerTick = maxHealPerTick;
            _timeSinceLastTick = 0;
        }

        public override void OnTick(UnitEntity target, float deltaTime)
        {
            if (target == null || target.IsDead) return;

            if (TickInterval <= 0)
            {
                // In per-frame mode, the heal cap applies to each frame's amount, so its effect
                // depends on the frame rate.
                float amountFrame = ValuePerSecond * _currentStacks * deltaTime;
                if (amountFrame > 0) {
                target.TakeDamage(amountFrame, Source, false);
            } else if (amountFrame < 0) {
                float healAmount = Mathf.Abs(amountFrame);
                if (MaxHealPerTick > 0 && healAmount > MaxHealPerTick) {
                    healAmount = MaxHealPerTick;
                }
                target.Heal(healAmount);
            }
                return;
            }
            
            _timeSinceLastTick += deltaTime;
            
            // The loop catches up on several ticks in one call: with an interval of 1 and 2.5
            // seconds elapsed, two ticks fire and 0.5 carries over.
            while (_timeSinceLastTick >= TickInterval)
            {
                // For example, 4 per second at 3 stacks with a 0.5 interval gives 6 per tick. A
                // rate of -10 at 1 stack with an interval of 1 heals 10, which is cut to 6 if
                // MaxHealPerTick is 6.
                float amountTick = ValuePerSecond * _currentStacks * TickInterval;
                if (amountTick > 0)
                {
                    target.TakeDamage(amountTick, Source, false);
                }
                else if (amountTick < 0)
                {
                    float healAmount = Mathf.Abs(amountTick);
                    
                    // Limite de cura por tick (ex.: Spider Poison)
                    if (MaxHealPerTick > 0 && healAmount > MaxHealPerTick)
                    {
                        healAmount = MaxHealPerTick;
                    }
                    
                    target.Heal(healAmount);
                }
                _timeSinceLastTick -= TickInterval;
            }
        }
    }
}
