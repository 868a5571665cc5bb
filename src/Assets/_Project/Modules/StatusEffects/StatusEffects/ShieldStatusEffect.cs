using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Abilities;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class ShieldStatusEffect : StatusEffectBase
    {
        public float ShieldAmount;
        public float MaxShield;

        public ShieldStatusEffect(string id, string name, float duration, float amount)
            : base(id, name, duration, true)
        {
            ShieldAmount = amount;
            MaxShield = amount;
            StatusType = StatusType.Shield;
        }

        // Absorve dano e retorna o dano restante que passa para a HP
        public float AbsorbDamage(float incomingDamage)
        {
            if (ShieldAmount <= 0) return incomingDamage;

            if (incomingDamage <= ShieldAmount)
            {
                ShieldAmount -= incomingDamage;
                return 0f; // Todo o dano foi absorvido
            }
            else
            {
                float leftOver = incomingDamage - ShieldAmount;
                ShieldAmount = 0f;
                RemainingDuration = 0f; // Remove o escudo se for quebrado
                return leftOver; // O que passar do escudo, vai pra HP
            }
        }
    }
}
