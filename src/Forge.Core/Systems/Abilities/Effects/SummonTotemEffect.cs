/*
 * Places a totem aura at the target, or at the caster when there is no target. The aura's duration
 * and radius are scaled from the ability context before use. A zone visual is played at that spot.
 * A CreateZoneEffect is then built and applied, with two short tick statuses: an attack boost for
 * allies and weakness for enemies. An optional coroutine on the caster counts out the totem's
 * lifetime in two-second steps.
 */
using System.Collections;
using Forge.Core.Logic;
using UnityEngine;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Totem — cria uma aura de zona persistente no chão.
    /// Wrap do CreateZoneEffect com buffs para aliados e debuffs para inimigos.
    /// </summary>
    [System.Serializable]
    public class SummonTotemEffect : AbilityEffect
    {
        [Header("Totem")]
        public float TotemDuration = 10f;
        public float AuraRadius = 4f;
        public float AllyBuffValue = 0.2f;
        public float EnemyDebuffValue = 0.15f;
        public bool PulseVFX = true;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            // The spot used for the visual comes from the target, falling back to the caster's
            // position.
            Vector3 spawnPos = target?.transform.position ?? context.Caster.transform.position;
            float duration = GetScaledDuration(TotemDuration, context);
            float radius = GetScaledRadius(AuraRadius, context);

            // VFX de zona base
            var element = Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance?.GetElementColorHDR(context.Ability.Element) ?? Color.yellow;
            // When no VFX system instance exists, no zone visual plays and the colour falls back
            // to yellow; the colour is only handed on to the pulse routine.
            Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance?.PlayZoneVFX(
                context.Ability, spawnPos, radius, duration);

            // Cria o zone effect com buffs
            var zoneEffect = new CreateZoneEffect
            {
                Duration = duration,
                Radius = radius,
                ZoneHeal = 0f,
                ZoneDamage = 0f,
                TickEffects = new System.Collections.Generic.List<ApplyStatusEffect>
                {
                    new ApplyStatusEffect
                    {
                        // Each status lasts only 0.6s, so it must be renewed by further zone ticks
                        // and lapses soon after ticks stop reaching a unit.
                        ValidTargets = TargetTeam.Allies,
                        EffectType   = StatusType.AttackBoost,
                        Value        = AllyBuffValue,
                        Duration     = 0.6f,
                    },
                    new ApplyStatusEffect
                    {
                        ValidTargets = TargetTeam.Enemies,
                        EffectType   = StatusType.Weakness,
                        Value        = EnemyDebuffValue,
                        Duration     = 0.6f,
                    }
                },
                Position = ZonePosition.AtPosition,
            };
            // With Position set to AtPosition, the zone is placed at context.CastPosition rather
            // than at the spawnPos used for the visual above.
            zoneEffect.Apply(context, target);

            // Pulso periódico do totem
            if (PulseVFX && context.Caster != null)
            {
                // The coroutine is hosted on the caster, so Unity stops it if the caster's
                // GameObject is destroyed or deactivated.
                context.Caster.StartCoroutine(TotemPulseRoutine(spawnPos, radius, duration, element));
            }
        }

        IEnumerator TotemPulseRoutine(Vector3 pos, float radius, float duration, Color color)
        {
            float elapsed = 0f;
            // The loop waits in 2s steps until elapsed reaches duration. For example, duration 9
            // gives five waits, ending at 10s.
            while (elapsed < duration)
            {
                yield return new WaitForSeconds(2f);
                elapsed += 2f;
            }
        }

        public override string GetDescription()
        {
            // The description shows the unscaled base values, and the percentages are rounded to
            // whole numbers: 0.2 shows as +20%.
            return $"Totem por {TotemDuration}s em {AuraRadius}m: " +
                   $"+{AllyBuffValue * 100:0}% ATK aliados, " +
                   $"-{EnemyDebuffValue * 100:0}% DEF inimigos.";
        }
    }
}
