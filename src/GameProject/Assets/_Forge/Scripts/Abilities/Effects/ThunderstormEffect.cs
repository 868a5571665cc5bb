/*
 * Calls down a series of lightning strikes around a point. Apply scales the strike damage and the
 * area radius, then starts a coroutine that hands them to the thunderstorm visual. The visual
 * reports each strike position back through a callback. Every callback damages and stuns each
 * living enemy within a fixed 2.5 units of that strike, then shakes the camera.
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
    /// Tempestade de Raios — série de raios rápidos no alvo/área.
    /// Cada raio atordoa brevemente.
    /// </summary>
    [Serializable]
    public class ThunderstormEffect : AbilityEffect
    {
        [Header("Thunderstorm")]
        [Min(1)] public int LightningCount = 6;
        public float StrikeRadius = 8f;
        public float DamagePerStrike = 100f;
        public float StunDuration = 1f;
        public float DelayBetweenStrikes = 0.5f;
        public bool ChainToNearest = true;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 center = target?.transform.position ?? context.Caster.transform.position;
            float damage = CalculateDamageWithScaling(DamagePerStrike, 0.7f, context);
            float radius = GetScaledRadius(StrikeRadius, context);
            context.Caster.StartCoroutine(ThunderstormRoutine(context, center, damage, radius));
        }

        private IEnumerator ThunderstormRoutine(AbilityContext context, Vector3 center, float damage, float radius)
        {
            // The scaled radius and the count only drive the visual; hit range per strike is
            // decided separately when damage is applied.
            var vfxRoutine = ThunderstormVFX.Play(context.Caster, center, LightningCount, radius, DelayBetweenStrikes,
                (strikePos) => {
                    ApplyStrikeDamage(context, strikePos, damage);
                });
            // Yielding on the started coroutine keeps this routine alive until the visual sequence
            // finishes.
            yield return context.Caster?.StartCoroutine(vfxRoutine);
        }

        private void ApplyStrikeDamage(AbilityContext context, Vector3 strikePos, float damage)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            float closestDist = float.MaxValue;

            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;

                float dist = Vector3.Distance(strikePos, unit.transform.position);
                // Hit range is fixed at 2.5 and does not scale with StrikeRadius or with
                // evolution.
                if (dist > 2.5f) continue;

                unit.TakeDamage(damage, context.Caster?.gameObject);

                // A new stun is built for each enemy hit, so a unit caught by several strikes is
                // stunned by each.
                var stun = new CrowdControlStatusEffect(
                    "debuff_stun", "Stun", StunDuration, CCType.Stun, null);
                Forge.Core.Systems.Combat.StatusEffectSystem.Instance?.ApplyEffect(unit, stun);

                if (ChainToNearest && dist < closestDist)
                    closestDist = dist;
            }

            Forge.View.CameraSystems.CameraJuice.Instance?.AddTrauma(0.15f);
        }

        public override string GetDescription()
        {
            return $"{LightningCount} raios em {StrikeRadius}m causando {DamagePerStrike} de dano + stun {StunDuration}s.";
        }
    }
}
