/*
 * Shakes the ground in waves from the caster's position at cast time, with damage, scaled radius
 * and element color fixed once at cast. EarthquakeVFX.Play runs the waves on a coroutine hosted by
 * the caster and calls ApplyWaveDamage back with each wave index. Each wave damages enemies inside
 * a reach that grows with the index, pushes them outward, may slow them, and adds a small camera
 * shake.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Abilities.VFX;
using Forge.Core.VFX.Abilities;
using Forge.View.CameraSystems;

namespace Forge.Core.Abilities
{
    [System.Serializable]
    public class EarthquakeEffect : AbilityEffect
    {
        [Header("Earthquake")]
        [Min(1)] public int WaveCount = 3;
        public float WaveRadius = 6f, WaveInterval = 0.4f, DamagePerWave = 80f;
        /// <summary>
        /// Scaled by 0.1 into a direct position offset per hit, so 3 moves a unit 0.3 units.
        /// </summary>
        public float KnockbackForce = 3f;
        public bool SlowAfterward = true;
        public float SlowDuration = 1.5f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;
            // Captured once, so later waves stay put even if the caster moves.
            Vector3 epicenter = context.Caster.transform.position;
            // Scaling is fixed at 0.5, and every wave deals this same amount.
            float vfxDamage = CalculateDamageWithScaling(DamagePerWave, 0.5f, context); 
            float radius = GetScaledRadius(WaveRadius, context);
            Color c = AbilityVFXSystem.Instance?.GetElementColorHDR(context.Ability.Element) ?? new Color(0.6f, 0.4f, 0.1f);

            context.Caster.StartCoroutine(EarthquakeRoutine(context, epicenter, vfxDamage, radius, c));

            // Camera shake grandioso
            CameraJuice.Instance?.AddTrauma(0.5f);
        }

        private IEnumerator EarthquakeRoutine(AbilityContext context, Vector3 epicenter, float damage,
            float radius, Color color)
        {
            // Damage is tied to the visuals through this callback, one call per wave.
            var routine = EarthquakeVFX.Play(
                context.Caster, epicenter, WaveCount, radius, WaveInterval, color,
                (waveIndex) => ApplyWaveDamage(context, epicenter, damage, radius, waveIndex));
            if (context.Caster != null)
                yield return context.Caster.StartCoroutine(routine);
        }

        private void ApplyWaveDamage(AbilityContext context, Vector3 epicenter, float damage, float radius, int waveIndex)
        {
            // Expande o alcance levemente a cada onda
            float waveReach = radius * ((float)(waveIndex + 1) / WaveCount);
            
            // With WaveCount 3 and radius 6, indexes 0, 1, 2 reach 2, 4, 6, so a unit at 1 is hit
            // by all three waves and one at 5 only by the last.
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;

                float dist = Vector3.Distance(epicenter, unit.transform.position);
                if (dist > waveReach) continue;

                unit.TakeDamage(damage, context.Caster?.gameObject, false);
                
                // Knockback
                Vector3 dir = (unit.transform.position - epicenter).normalized;
                // Clearing height after normalizing keeps the push on the ground plane, and a unit
                // exactly at the epicenter is not moved.
                dir.y = 0;
                unit.transform.position += dir * KnockbackForce * 0.1f;
                
                // Slow
                if (SlowAfterward)
                {
                    // A new slow of -0.3 Speed is built for every hit.
                    var slow = new Forge.Core.StatusEffects.StatModifierStatusEffect(
                        "debuff_slow", "Slow", SlowDuration, false,
                        new Forge.Core.StatusEffects.StatModData[] {
                            new Forge.Core.StatusEffects.StatModData { 
                                Stat = Forge.Core.Enums.StatType.Speed, 
                                Value = -0.3f 
                            }
                        }
                    );
                    Forge.Core.Systems.Combat.StatusEffectSystem.Instance?.ApplyEffect(unit, slow);
                }
            }

            // Pequeno shake por onda
            CameraJuice.Instance?.AddTrauma(0.2f);
        }

        public override string GetDescription() =>
            $"Terremoto em {WaveCount} ondas, {DamagePerWave} de dano/onda em {WaveRadius}m. " +
            (SlowAfterward ? $"Aplica slow por {SlowDuration}s." : "");
    }
}
