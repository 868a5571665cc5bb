/*
 * Fires a straight damaging beam from one unit above the caster, toward the target or along the
 * caster's forward direction. Aim is fixed when Apply runs. After an optional charge delay run as
 * a coroutine, the beam plays its VFX and shakes the camera. It then hits every living enemy whose
 * position lies within Width of the segment of length Range.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Logic;
using Forge.Core.VFX;
using Forge.View.CameraSystems;

namespace Forge.Core.Abilities
{
    [System.Serializable]
    public class BeamEffect : AbilityEffect
    {
        [Header("Beam")]
        public float Damage = 80f;
        [Range(0f, 3f)]
        public float AttackScaling = 1.5f;
        public float Range = 10f;
        public float Width = 1f;
        public float BeamDuration = 0.5f;
        /// <summary>
        /// With a positive value, the beam waits this many seconds on a coroutine and uses the aim
        /// captured at cast time.
        /// </summary>
        public float ChargeTime = 0.3f; // Aim delay

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 start = context.Caster.transform.position + Vector3.up;
            // Aiming at the target includes its height difference, so the beam can slope.
            Vector3 dir = target != null 
                ? (target.transform.position - start).normalized 
                : context.Caster.transform.forward;

            // Only used for the VFX; the hit test rebuilds the segment from start, dir and Range.
            Vector3 end = start + dir * Range;

            // Start aim/charge coroutine
            var monoBehaviour = context.Caster.GetComponent<MonoBehaviour>();
            // Fires at once when the caster has no MonoBehaviour or ChargeTime is zero or less.
            if (monoBehaviour != null && ChargeTime > 0)
            {
                monoBehaviour.StartCoroutine(FireBeamDelayed(context, start, end, dir));
            }
            else
            {
                FireBeam(context, start, end, dir);
            }
        }

        private IEnumerator FireBeamDelayed(AbilityContext context, Vector3 start, Vector3 end, Vector3 dir)
        {
            yield return new WaitForSeconds(ChargeTime); // Aim/Charge phase
            FireBeam(context, start, end, dir);
        }

        private void FireBeam(AbilityContext context, Vector3 start, Vector3 end, Vector3 dir)
        {
            // Spawn Beam VFX
            PlayBeamVFX(context, start, end, BeamDuration);

            // Juice: camera shake on fire
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(0.5f);
            }

            // Damage / Interaction Logic
            float finalDamage = CalculateDamage(context);
            
            // Unit lookup
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var unit in allUnits)
            {
                // Allies, dead units and nulls are skipped, so one beam can hit any number of
                // enemies.
                if (unit == null || unit.IsDead || unit.Team == context.Caster.Team) continue;

                // Check if unit is perpendicular distance from beam line within range
                if (IsInBeamPath(start, dir, Range, Width, unit.transform.position))
                {
                    unit.TakeDamage(finalDamage, context.Caster.gameObject);
                    PlayEffectVFX(context, unit);
                }
            }
        }

        private float CalculateDamage(AbilityContext context)
        {
            return CalculateDamageWithScaling(Damage, AttackScaling, context);
        }

        private bool IsInBeamPath(Vector3 start, Vector3 dir, float length, float width, Vector3 point)
        {
            // Projects the unit onto the beam line. For example, with start at the origin, dir
            // (1,0,0), point (4,1,0), Range 10 and Width 1, the projection is 4 and the nearest
            // line point is (4,0,0). The distance is then 1, which counts as a hit.
            float dotProd = Vector3.Dot(point - start, dir);
            if (dotProd < 0 || dotProd > length) return false; // Behind caster or past range

            Vector3 closestPoint = start + dir * dotProd;
            return Vector3.Distance(closestPoint, point) <= width; // Perpendicular width
        }

        public override string GetDescription()
        {
            return $"Beam dealing {Damage} damage in {Range}m line";
        }
    }
}
