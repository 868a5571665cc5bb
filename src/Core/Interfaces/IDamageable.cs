using UnityEngine;

namespace Forge.Core.Interfaces
{
    /// <summary>
    /// Any object that can receive and process damage.
    /// </summary>
    public interface IDamageable
    {
        float CurrentHealth { get; }
        float MaxHealth { get; }
        bool IsDead { get; }

        /// <summary>Applies damage. Returns true if the hit was lethal.</summary>
        bool TakeDamage(float amount, GameObject attackerSource = null, bool isCrit = false);

        void Heal(float amount);
    }
}
