/*
 * Sends a share of incoming damage back to the attacker for a limited number of uses, and zeroes
 * its remaining duration after the last use.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class ReflectStatusEffect : StatusEffectBase
    {
        public float ReflectPercent { get; }
        private int _reflectsUsed;
        private int _maxReflects;

        public ReflectStatusEffect(string id, string name, float duration, float reflectPct, int maxReflects)
            : base(id, name, duration, true)
        {
            ReflectPercent = reflectPct;
            _maxReflects = maxReflects;
        }

        public float TryReflect(float incomingDamage, UnitEntity attacker)
        {
            // Once the uses run out, nothing is reflected and 0 is returned.
            if (_reflectsUsed >= _maxReflects) return 0f;
            
            _reflectsUsed++;
            // For example, 100 incoming damage at 0.3 reflects 30; a use is spent and the amount
            // is returned even when the attacker is null.
            float reflectedDamage = incomingDamage * ReflectPercent;
            
            if (attacker != null)
            {
                attacker.TakeDamage(reflectedDamage, null, false);
            }
            
            // Se acabaram os usos, remove o efeito
            if (_reflectsUsed >= _maxReflects)
            {
                RemainingDuration = 0; // Força expirar
            }

            return reflectedDamage;
        }
    }
}
