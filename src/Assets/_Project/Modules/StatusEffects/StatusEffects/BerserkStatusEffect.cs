/*
 * Gives a buff that raises attack and lowers defense: GetStatModifier returns the constructor-set
 * AttackMultiplier for Attack, the negated DefenseReduction for Defense, and 0 for any other stat.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class BerserkStatusEffect : StatusEffectBase
    {
        [Range(0, 2)]
        public float AttackMultiplier = 1f; // +100%
        
        [Range(0, 1)]
        public float DefenseReduction = 0.5f; // -50%

        /// <summary>
        /// The constructor arguments replace the field initializers; leaving them out keeps the
        /// same 1 and 0.5.
        /// </summary>
        public BerserkStatusEffect(string id, string name, float duration, 
            float atkMult = 1f, float defReduc = 0.5f)
            : base(id, name, duration, true)
        {
            AttackMultiplier = atkMult;
            DefenseReduction = defReduc;
        }

        public override void OnApply(UnitEntity target)
        {
            base.OnApply(target);
        }

        public override float GetStatModifier(StatType statType)
        {
            switch (statType)
            {
                case StatType.Attack:
                    return AttackMultiplier; // Retorna multiplier positivo
                
                case StatType.Defense:
                    // The reduction is stored as a positive number and negated here, so the
                    // default 0.5 is returned as -0.5.
                    return -DefenseReduction; // Retorna redução negativa
                
                default:
                    return 0f;
            }
        }
    }
}
