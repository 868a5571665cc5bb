/*
 * Puts a unit into one override state, with a numeric Value and a Flag whose meaning depends on
 * that state. Query methods report the state. Single-use states such as invisibility and
 * next-attack boosts are spent through consume methods, which also zero the remaining duration.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Abilities;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class StateOverrideStatusEffect : StatusEffectBase
    {
        public OverrideState State;
        public float Value;
        public bool Flag;
        
        /// <summary>
        /// This flag is shared by invisibility and the next-attack boost; since each instance holds
        /// only one state, one flag is enough.
        /// </summary>
        private bool _isConsumed = false; // Para efeitos de uso único (ex: Blink)

        public StateOverrideStatusEffect(string id, string name, float duration, OverrideState state, float value = 0f, bool flag = false)
            : base(id, name, duration, true)
        {
            State = state;
            Value = value;
            Flag = flag;
            
            // Apenas Lifesteal acumula stacks (até 3); demais efeitos não acumulam.
            _canStack = state == OverrideState.Lifesteal;
            _maxStacks = 3;
        }

        /// <summary>
        /// The out parameter is always set to Flag, even when the state is not Flying.
        /// </summary>
        public bool IsFlying(out bool immuneToMelee)
        {
            immuneToMelee = Flag;
            return State == OverrideState.Flying;
        }

        public bool IsIntangible
        {
            get => State == OverrideState.Intangible;
        }

        public bool IsInvisible
        {
            get => State == OverrideState.Invisible && !_isConsumed;
        }
        
        /// <summary>
        /// Value is returned without checking the state, and IsInvisible reads false afterwards.
        /// </summary>
        public float ConsumeInvisibility()
        {
            _isConsumed = true;
            RemainingDuration = 0; // Remove Invisibility Stealth
            return Value;
        }

        public float GetLifesteal()
        {
            if (State != OverrideState.Lifesteal) return 0f;
            // Value is returned as is, without scaling by stacks.
            return Value;
        }

        public bool HasNextAttackBoost(out float multiplier, out bool forceCrit)
        {
            multiplier = 1f;
            forceCrit = false;
            if (State == OverrideState.NextAttackBoost && !_isConsumed)
            {
                multiplier = Value;
                forceCrit = Flag;
                return true;
            }
            return false;
        }
        
        public void ConsumeNextAttack()
        {
            _isConsumed = true;
            RemainingDuration = 0;
        }
    }
}
