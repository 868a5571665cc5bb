/*
 * Runs a timed flamethrower on the caster, damaging every living enemy unit inside a cone in front
 * of it. Apply starts DamageRoutine as a coroutine on the caster, which scales damage and range
 * once through the context and then calls ApplyConeDamage every 0.2 seconds until Duration elapses
 * or the caster is gone or dead.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Logic;
using Forge.Core.VFX;

namespace Forge.Core.Abilities
{
    [System.Serializable]
    public class FlamethrowerEffect : AbilityEffect
    {
        [Header("Flamethrower")]
        public float DamagePerSecond = 20f;
        public float Duration = 2f;
        public float Range = 5f;
        [Range(15f, 90f)]
        public float ConeAngle = 45f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || context.Caster.IsDead) return;

            var monoBehaviour = context.Caster.GetComponent<MonoBehaviour>();
            if (monoBehaviour != null && monoBehaviour.isActiveAndEnabled)
            {
                // The coroutine belongs to the caster's component, so Unity halts it if that
                // object is deactivated or destroyed.
                monoBehaviour.StartCoroutine(DamageRoutine(context));
            }
        }

        private IEnumerator DamageRoutine(AbilityContext context)
        {
            float elapsed = 0f;
            float tickRate = 0.2f; // Flames hit 5 times a second

            // Damage per tick is scaled DPS times the tick length; with the default 20 per second,
            // each tick deals 4.
            float scaledDPS = GetScaledValue(DamagePerSecond, context);
            float scaledRange = context.GetScaledRadius(Range);

            while (elapsed < Duration)
            {
                if (context.Caster == null || context.Caster.IsDead) break;

                // Cone damage logic
                ApplyConeDamage(context, scaledDPS * tickRate, scaledRange);

                elapsed += tickRate;
                yield return new WaitForSeconds(tickRate);
            }
        }

        private void ApplyConeDamage(AbilityContext context, float tickDamage, float range)
        {
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            Vector3 casterPos = context.Caster.transform.position + Vector3.up;
            Vector3 casterFwd = context.Caster.transform.forward;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead || unit.Team == context.Caster.Team) continue;

                // Flattening the direction onto the ground plane keeps height differences out of
                // the angle test, while the distance below stays three-dimensional from a point
                // one unit above the caster.
                Vector3 toUnit = Vector3.ProjectOnPlane(unit.transform.position - casterPos, Vector3.up).normalized;
                float angle = Vector3.Angle(casterFwd, toUnit);
                float dist = Vector3.Distance(casterPos, unit.transform.position);

                // Check cone angle & distance
                if (angle <= ConeAngle / 2f && dist <= range)
                {
                    unit.TakeDamage(tickDamage, context.Caster.gameObject);
                }
            }
        }

        public override string GetDescription()
        {
            // Shows the unscaled base values, not those used in play.
            return $"Flames for {Duration}s dealing {DamagePerSecond}/s in {ConeAngle}° cone";
        }
    }
}
