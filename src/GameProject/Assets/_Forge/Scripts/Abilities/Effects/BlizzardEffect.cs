/*
 * Runs a lingering frost zone. Apply fixes the center, the scaled radius and the scaled damage per
 * second, then starts a coroutine on the caster. That coroutine plays the zone's visuals and,
 * every half second for Duration seconds, runs a tick. Each tick damages every living enemy within
 * the radius and adds one slow stack to a per-unit counter. At MaxSlowStacks the unit is frozen
 * with a stun and its counter resets. The counter dictionary is a field of the effect instance,
 * shared by its casts and emptied at each Apply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Logic;
using Forge.Core.Systems.Combat;
using Forge.Core.StatusEffects;
using Forge.Core.VFX.Abilities;
using Forge.View.CameraSystems;
using Forge.Core.Enums;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Nevasca — área de gelo que desacelera e gradualmente congela inimigos.
    /// Inimigos acumulam debuffs de slow. Com stacks máximos, ficam congelados brevemente.
    /// </summary>
    [Serializable]
    public class BlizzardEffect : AbilityEffect
    {
        [Header("Blizzard")]
        public float Radius = 6f;
        public float Duration = 8f;
        public float DamagePerSecond = 30f;
        public float SlowPerStack = 0.1f;
        [Min(1)] public int MaxSlowStacks = 5;
        public bool FreezeAtMaxStacks = true;
        public float FreezeDuration = 1.5f;

        /// <summary>
        /// Holds the slow stack count per unit for the current cast. A unit frozen at the cap goes
        /// back to 0 and starts stacking again on the next tick.
        /// </summary>
        private Dictionary<UnitEntity, int> _unitStacks = new Dictionary<UnitEntity, int>();

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 center = target?.transform.position ?? context.Caster.transform.position;
            float radius = GetScaledRadius(Radius, context);
            float damagePS = GetScaledValue(DamagePerSecond, context);
            Color color = new Color(0.6f, 0.85f, 1f, 0.7f);
            // Cleared here so stacks left from an earlier cast do not carry into this one.
            _unitStacks.Clear();

            context.Caster.StartCoroutine(BlizzardRoutine(context, center, radius, damagePS, color));
        }

        private IEnumerator BlizzardRoutine(AbilityContext context, Vector3 center, float radius,
            float damagePS, Color color)
        {
            context.Caster.StartCoroutine(BlizzardVFX.Play(context.Caster, center, radius, Duration, color));

            float elapsed = 0f;
            float tickTimer = 0f;

            while (elapsed < Duration)
            {
                tickTimer += Time.deltaTime;

                // With the default Duration of 8 this fires about 16 times. Each tick deals half
                // the per-second damage, so the overall rate matches DamagePerSecond.
                if (tickTimer >= 0.5f)
                {
                    tickTimer = 0f;
                    ApplyBlizzardTick(context, center, radius, damagePS * 0.5f);
                }

                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        private void ApplyBlizzardTick(AbilityContext context, Vector3 center, float radius, float damage)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;

                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist > radius) continue;

                unit.TakeDamage(damage, context.Caster?.gameObject);

                if (!_unitStacks.ContainsKey(unit))
                    _unitStacks[unit] = 0;

                if (_unitStacks[unit] < MaxSlowStacks)
                {
                    _unitStacks[unit]++;
                    // The slow grows with the stack count. With SlowPerStack 0.1, the third stack
                    // builds a debuff of -0.3 Speed.
                    float slowAmount = SlowPerStack * _unitStacks[unit];

                    var slowDebuff = new StatModifierStatusEffect(
                        "debuff_blizzard_slow",
                        "Blizzard Slow",
                        1.5f,
                        false,
                        new[] { new StatModData { Stat = StatType.Speed, Value = -slowAmount } }
                    );
                    Forge.Core.Systems.Combat.StatusEffectSystem.Instance?.ApplyEffect(unit, slowDebuff);
                }

                // The cap is checked after the increment, so the tick that reaches it also
                // freezes. With MaxSlowStacks 5, a unit that stays inside is frozen on its fifth
                // tick, about 2.5 seconds in, and then starts again from 0. With freezing off, a
                // capped unit gets no new slow debuff.
                if (FreezeAtMaxStacks && _unitStacks.GetValueOrDefault(unit, 0) >= MaxSlowStacks)
                {
                    var freezeEffect = new CrowdControlStatusEffect(
                        "debuff_freeze", "Freeze", FreezeDuration, CCType.Stun, null);
                    Forge.Core.Systems.Combat.StatusEffectSystem.Instance?.ApplyEffect(unit, freezeEffect);
                    _unitStacks[unit] = 0;
                }
            }
        }

        public override string GetDescription()
        {
            return $"Blizzard em {Radius}m por {Duration}s, {DamagePerSecond} de dano/s + slow acumulativo" +
                   (FreezeAtMaxStacks ? $", congela ao {MaxSlowStacks} stacks." : ".");
        }
    }
}
