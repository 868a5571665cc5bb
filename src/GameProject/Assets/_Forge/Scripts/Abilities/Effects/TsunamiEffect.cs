/*
 * Sends a straight wave from the caster toward the target, or along the caster's facing when there
 * is none. Apply flattens the direction, derives the wave's lifetime from length over speed,
 * shakes the camera and starts a coroutine. Every 0.12 seconds, that coroutine advances the wave
 * front and calls the hit method. Each enemy is hit at most once per cast: it takes damage, is
 * pushed along the wave, may be stunned and is slowed.
 */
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
    /// Tsunami — onda d'água que avança em direção ao alvo.
    /// Varre o campo causando dano, repulsa e stun.
    /// </summary>
    [System.Serializable]
    public class TsunamiEffect : AbilityEffect
    {
        [Header("Tsunami")]
        public float WaveWidth = 10f;
        public float WaveSpeed = 12f;
        public float WaveLength = 22f;
        public float DamagePerTick = 80f;
        public float KnockbackForce = 8f;
        public float SlowDuration = 3f;

        [Header("Status Effects")]
        public bool StunOnHit = true;
        public float StunDuration = 1.5f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 casterPos = context.Caster.transform.position;
            Vector3 direction;

            if (target != null)
                direction = (target.transform.position - casterPos).normalized;
            else
                direction = context.Caster.transform.forward;

            // Height is dropped so the wave travels flat. If almost no horizontal length remains,
            // as with a target directly above the caster, world forward is used instead.
            direction.y = 0;
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.forward;

            // With the defaults, 22 / 12 gives about 1.83 seconds of travel.
            float duration = WaveLength / WaveSpeed;
            float damage = CalculateDamageWithScaling(DamagePerTick, 0.4f, context);
            float width = GetScaledRadius(WaveWidth, context);
            Color color = new Color(0.1f, 0.4f, 0.9f, 0.75f);

            if (Forge.View.CameraSystems.CameraJuice.Instance != null)
                Forge.View.CameraSystems.CameraJuice.Instance.AddTrauma(0.4f);

            context.Caster.StartCoroutine(TsunamiRoutine(context, casterPos, direction, width, duration, damage, color));
        }

        private IEnumerator TsunamiRoutine(AbilityContext context, Vector3 origin, Vector3 direction,
            float width, float duration, float damage, Color color)
        {
            // Shared across all ticks so the once-per-cast hit rule holds for the whole wave.
            var alreadyHit = new HashSet<UnitEntity>();

            if (Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance != null)
            {
                // The visual only starts when the ability VFX system exists; damage runs either
                // way.
                context.Caster.StartCoroutine(Forge.Core.VFX.Abilities.TsunamiVFX.Play(context.Caster, origin, direction, width, WaveLength, WaveSpeed, duration, color, null));
            }

            float elapsed = 0f;
            float tickInterval = 0.12f;

            while (elapsed < duration)
            {
                Vector3 wavePos = origin + direction * (WaveSpeed * elapsed);
                ApplyWaveDamage(context, wavePos, direction, width, damage, alreadyHit);
                // Time advances by the fixed interval rather than frame time. With the defaults,
                // elapsed takes 16 values from 0 to 1.8 and the front moves 1.44 units per step.
                // That is less than the 2.5-unit hit depth, so a unit standing still cannot fall
                // between steps.
                elapsed += tickInterval;
                yield return new WaitForSeconds(tickInterval);
            }
        }

        private void ApplyWaveDamage(AbilityContext context, Vector3 wavePos, Vector3 direction,
            float width, float damage, HashSet<UnitEntity> alreadyHit)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;
                if (alreadyHit.Contains(unit)) continue;

                Vector3 toUnit = unit.transform.position - wavePos;
                // Because direction has unit length, this is the unit's sideways distance from the
                // wave's center line.
                float crossDist = Mathf.Abs(Vector3.Cross(direction, toUnit.normalized).magnitude * toUnit.magnitude);
                float forwardDist = Vector3.Dot(direction, toUnit);

                if (crossDist > width * 0.5f) continue;
                // Only units from the front up to 2.5 units ahead of it count; units behind the
                // front are skipped.
                if (forwardDist < 0f || forwardDist > 2.5f) continue;

                alreadyHit.Add(unit);
                unit.TakeDamage(damage, context.Caster?.gameObject);

                // Knockback moves the transform directly. With KnockbackForce 8, the unit shifts
                // 1.6 units along the wave.
                unit.transform.position += direction * (KnockbackForce * 0.2f);

                if (StunOnHit && Forge.Core.Systems.Combat.StatusEffectSystem.Instance != null)
                {
                    var stun = new CrowdControlStatusEffect(
                        "debuff_stun", "Stun", StunDuration, CCType.Stun, null);
                    Forge.Core.Systems.Combat.StatusEffectSystem.Instance.ApplyEffect(unit, stun);
                }

                // The slow is a fixed -0.35 Speed and is applied to every hit unit, whatever
                // StunOnHit is set to.
                var slowEffect = new StatModifierStatusEffect(
                    "debuff_slow",
                    "Slow",
                    SlowDuration,
                    false,
                    new[] { new StatModData { Stat = StatType.Speed, Value = -0.35f } }
                );
                Forge.Core.Systems.Combat.StatusEffectSystem.Instance?.ApplyEffect(unit, slowEffect);

                // Camera shake repeats for each unit hit.
                if (Forge.View.CameraSystems.CameraJuice.Instance != null)
                    Forge.View.CameraSystems.CameraJuice.Instance.AddTrauma(0.2f);
            }
        }

        public override string GetDescription()
        {
            return $"Tsunami ({WaveWidth}m de largura) avançando {WaveLength}m, {DamagePerTick} de dano/tick, repulsa e atordoamento.";
        }
    }
}
