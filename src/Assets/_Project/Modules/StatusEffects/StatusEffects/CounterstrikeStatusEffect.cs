/*
 * Strikes back at attackers a limited number of times. Each successful TryCounter spends one use
 * and deals fixed damage to the attacker, with an optional random crit. The remaining duration is
 * zeroed once the uses run out.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class CounterstrikeStatusEffect : StatusEffectBase
    {
        private float _counterDamage;
        private int _maxCounters;
        private int _countersUsed;
        private bool _counterCrit;

        public CounterstrikeStatusEffect(string id, string name, float duration, float damage, int maxCounters, bool hasCrit)
            : base(id, name, duration, true)
        {
            _counterDamage = damage;
            _maxCounters = maxCounters;
            _counterCrit = hasCrit;
        }

        public void TryCounter(UnitEntity owner, UnitEntity attacker)
        {
            // A null or dead attacker does not spend a use; with maxCounters at 0 or below, no
            // counter ever fires.
            if (_countersUsed >= _maxCounters || attacker == null || attacker.IsDead) return;
            
            _countersUsed++;
            float damage = _counterDamage;
            
            // With crit enabled, a 20-damage counter becomes 30 when the roll is below 0.3.
            if (_counterCrit && Random.value < 0.3f) damage *= 1.5f; // Crit fixo: 30% de chance, +50%
            
            // Reflect melee contra direto
            attacker.TakeDamage(damage, owner.gameObject, false);
            
            if (_countersUsed >= _maxCounters)
            {
                RemainingDuration = 0;
            }
        }
    }
}
