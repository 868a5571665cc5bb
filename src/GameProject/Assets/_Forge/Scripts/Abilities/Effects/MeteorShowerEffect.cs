/*
 * Drops a timed series of meteors around a point. Apply picks the center (the target, otherwise
 * the caster), scales damage, impact radius and meteor count, and starts a coroutine on the
 * caster. For each meteor, that coroutine picks a random landing spot and snaps it to the ground.
 * It then starts a separate visual coroutine whose landing callback runs the damage method, so
 * meteors fall overlapping, spaced by DelayBetweenMeteors. Each impact damages enemies in range
 * with distance falloff, can stun, can add a status effect, and shakes the camera.
 */
using System.Collections;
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
    /// Chuva de Meteoros — múltiplos meteoros caem em sequência sobre o alvo/área.
    /// Cada meteoro causa dano em área e pode aplicar efeitos de status.
    /// </summary>
    [System.Serializable]
    public class MeteorShowerEffect : AbilityEffect
    {
        [Header("Meteor Shower")]
        [Tooltip("Número de meteoros")]
        [Min(1)] public int MeteorCount = 7;
        [Tooltip("Raio de dispersão dos meteoros (ao redor do alvo)")]
        public float SpawnRadius = 5f;
        [Tooltip("Dano de cada meteoro na área de impacto")]
        public float ImpactDamage = 35f;
        [Tooltip("Raio de dano de cada impacto")]
        public float ImpactRadius = 2.5f;
        [Tooltip("Duração da queda do meteoro")]
        public float FallDuration = 0.5f;
        [Tooltip("Delay entre meteoros (segundos)")]
        public float DelayBetweenMeteors = 0.18f;

        [Header("VFX Prefabs")]
        public GameObject MeteorPrefab;
        public GameObject ImpactPrefab;

        [Header("Status Effect on Impact")]
        public bool ApplyStatusOnHit = true;
        public StatusType StatusToApply = StatusType.Burn;
        public float StatusValue = 20f;
        public float StatusDuration = 3f;

        [Header("Stun Effect")]
        public bool StunOnImpact = false;
        [Tooltip("Duração do stun")] public float StunDuration = 0.8f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 center = target?.transform.position ?? context.Caster.transform.position;
            float damage = CalculateDamageWithScaling(ImpactDamage, 0.6f, context);
            float radius = GetScaledRadius(ImpactRadius, context);

            // The count grows by 30% of the evolution bonus. With MeteorCount 7 and
            // EvolutionMultiplier 2, 7 × 1.3 = 9.1 rounds to 9; the Max keeps at least one meteor.
            int count = Mathf.Max(1, Mathf.RoundToInt(MeteorCount * (1f + ((context.EvolutionMultiplier - 1f) * 0.3f))));

            context.Caster.StartCoroutine(MeteorRoutine(context, center, damage, radius, count));
        }

        private IEnumerator MeteorRoutine(AbilityContext context, Vector3 center, float damage, float radius,
            int count)
        {
            // Uses the ability's element color when the VFX system exists, otherwise a fixed
            // orange.
            Color elementColor = Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance != null
                ? Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance.GetElementColorHDR(context.Ability.Element)
                : new Color(1f, 0.4f, 0.1f);

            for (int i = 0; i < count; i++)
            {
                // Landing spots are spread uniformly over a disc of SpawnRadius on the horizontal
                // plane around the center.
                Vector2 offset = Random.insideUnitCircle * SpawnRadius;
                Vector3 landPos = center + new Vector3(offset.x, 0, offset.y);

                // Casts from 10 units above, straight down over 20 units, to place the impact on
                // the arena floor. On a miss, the flat position is kept.
                if (Physics.Raycast(landPos + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 20f,
                        LayerMask.GetMask("Arena", "Default", "Ground"), QueryTriggerInteraction.Ignore))
                {
                    landPos = hit.point;
                }

                if (context.Caster != null)
                {
                    // The visual coroutine calls back when the meteor lands, so damage lines up
                    // with the impact rather than with this loop.
                    context.Caster.StartCoroutine(MeteorShowerVFX.PlayMeteor(context.Caster, landPos, radius, FallDuration, elementColor, () =>
                    {
                        ApplyMeteorDamage(context, landPos, damage, radius);
                    }, MeteorPrefab, ImpactPrefab));
                }
                else
                {
                    // With no caster, no visual is started; this coroutine waits the fall time
                    // itself and then applies the damage.
                    yield return new WaitForSeconds(FallDuration);
                    ApplyMeteorDamage(context, landPos, damage, radius);
                }

                // No wait follows the last meteor.
                if (i < count - 1)
                    yield return new WaitForSeconds(DelayBetweenMeteors);
            }
        }

        private void ApplyMeteorDamage(AbilityContext context, Vector3 pos, float damage, float radius)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;

                float dist = Vector3.Distance(pos, unit.transform.position);
                if (dist > radius) continue;

                // Damage falls linearly from full at the center to half at the edge. At dist 1.25
                // with radius 2.5, falloff is 1 - 0.25 = 0.75.
                float falloff = 1f - (dist / radius * 0.5f);
                unit.TakeDamage(damage * falloff, context.Caster?.gameObject);

                // Stun and status are applied in full to each enemy hit; falloff affects damage
                // only.
                if (StunOnImpact && StatusEffectSystem.Instance != null)
                {
                    var stun = new CrowdControlStatusEffect(
                        "debuff_stun", "Stun", StunDuration, CCType.Stun, null);
                    StatusEffectSystem.Instance.ApplyEffect(unit, stun);
                }

                // Burn and Poison become damage over time, with StatusValue as the amount. Slow
                // and Weakness become negative Speed or Attack modifiers of StatusValue. Any other
                // StatusType builds nothing and is skipped.
                if (ApplyStatusOnHit && StatusEffectSystem.Instance != null)
                {
                    // Criar um efeito de status padrão do tipo selecionado
                    IStatusEffect statusEffect = StatusToApply switch
                    {
                        StatusType.Burn =>
                            new DamageOverTimeStatusEffect("debuff_burn", "Burn", StatusDuration, StatusValue,
                                context.Caster?.gameObject),
                        StatusType.Poison =>
                            new DamageOverTimeStatusEffect("debuff_poison", "Poison", StatusDuration, StatusValue,
                                context.Caster?.gameObject),
                        StatusType.Slow =>
                            new StatModifierStatusEffect("debuff_slow", "Slow", StatusDuration, false,
                                new[] { new StatModData { Stat = StatType.Speed, Value = -StatusValue } }),
                        StatusType.Weakness =>
                            new StatModifierStatusEffect("debuff_weakness", "Weakness", StatusDuration, false,
                                new[] { new StatModData { Stat = StatType.Attack, Value = -StatusValue } }),
                        _ => null
                    };

                    if (statusEffect != null)
                    {
                        // Copies the selected type onto the built effect before it is applied.
                        statusEffect.StatusType = StatusToApply;
                        StatusEffectSystem.Instance.ApplyEffect(unit, statusEffect);
                    }
                }
            }

            // Shake runs once per impact even when no enemy was in range, but not when the unit
            // list is unavailable.
            if (CameraJuice.Instance != null)
                CameraJuice.Instance.AddTrauma(0.25f);
        }

        public override string GetDescription()
        {
            return $"Chuva de {MeteorCount} meteoros causando {ImpactDamage} de dano em área de {ImpactRadius}m. " +
                   (StunOnImpact ? $"Atordoa por {StunDuration}s." : "");
        }
    }
}
