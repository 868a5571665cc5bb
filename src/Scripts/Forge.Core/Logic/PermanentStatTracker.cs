/*
 * Stores accumulated permanent bonuses per stat type for one object and turns them into
 * multipliers through GetModifier.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Abilities;

namespace Forge.Core.Logic
{
    public class PermanentStatTracker : MonoBehaviour
    {
        /// <summary>
        /// A stat with no entry counts as a total of 0.
        /// </summary>
        private Dictionary<PermanentStatType, float> _bonuses = new Dictionary<PermanentStatType, float>();

        /// <summary>
        /// For example, a current 0.2 plus 0.15 with a max of 0.3 stores 0.3 and returns true.
        /// Further calls return false. Speed is always refused.
        /// </summary>
        public bool TryAddBonus(PermanentStatType stat, float amount, float maxTotal)
        {
            // Speed nao acumula bonus permanente por aqui
            if (stat == PermanentStatType.Speed)
            {
                return false;
            }

            float currentTotal = GetTotalBonus(stat);
            if (currentTotal >= maxTotal)
            {
                return false;
            }

            float newTotal = Mathf.Min(currentTotal + amount, maxTotal);
            _bonuses[stat] = newTotal;

            return true;
        }

        public float GetTotalBonus(PermanentStatType stat)
        {
            return _bonuses.TryGetValue(stat, out float val) ? val : 0f;
        }

        public void ResetAll()
        {
            _bonuses.Clear();
        }

        // Aplica multiplicador por cima dos status da unidade
        public float GetModifier(PermanentStatType stat)
        {
            // A total of 0.25 gives 1.25, and an untracked stat gives 1.
            return 1.0f + GetTotalBonus(stat);
        }
    }
}
