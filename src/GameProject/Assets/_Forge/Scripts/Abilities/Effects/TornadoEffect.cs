/*
 * Spawns a moving vortex that drags enemies toward it. Apply scales damage and radius and starts a
 * coroutine on the caster. That coroutine starts the tornado visual, which reports the vortex's
 * current position through a callback. Each frame for Duration seconds, enemies in range are
 * pulled toward that position, and every half second they are damaged. Every enemy ever caught is
 * kept in a set; when the tornado ends, they are pushed outward from its last position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Logic;
using Forge.Core.VFX.Abilities;
using Forge.View.CameraSystems;
using Forge.Core.Enums;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Tornado — gera um tornado que se move pelo campo, puxando inimigos
    /// para o centro e causando dano contínuo em área ao redor.
    /// </summary>
    [Serializable]
    public class TornadoEffect : AbilityEffect
    {
        [Header("Tornado")]
        public float Radius = 4f;
        public float Duration = 6f;
        public float MoveSpeed = 3f;
        public float PullForce = 8f;
        public float DamagePerSecond = 40f;
        public bool LaunchOnExpire = true;
        public float LaunchForce = 10f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            Vector3 startPos = target?.transform.position ?? context.Caster.transform.position;
            float damagePS = GetScaledValue(DamagePerSecond, context);
            float radius = GetScaledRadius(Radius, context);

            Color color = Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance?.GetElementColorHDR(context.Ability.Element) ?? Color.white;

            // Created per cast, so each tornado tracks only the enemies it caught.
            var capturedUnits = new HashSet<UnitEntity>();
            context.Caster.StartCoroutine(TornadoRoutine(context, startPos, radius, damagePS, color, capturedUnits));
        }

        private IEnumerator TornadoRoutine(AbilityContext context, Vector3 startPos, float radius,
            float damagePS, Color color, HashSet<UnitEntity> capturedUnits)
        {
            Vector3 tornadoPos = startPos;
            float elapsed = 0f;
            float tickTimer = 0f;
            Vector3 moveDir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)).normalized *
                              MoveSpeed;

            context.Caster.StartCoroutine(TornadoVFX.Play(context.Caster, startPos, radius, Duration, MoveSpeed, color, (newPos) => {
                // The visual moves the vortex, and this coroutine only follows the position it
                // reports, so pull and damage track the drawn tornado.
                tornadoPos = newPos;
            }));

            while (elapsed < Duration)
            {
                // Half the per-second damage every 0.5 seconds keeps the rate at DamagePerSecond.
                // tickTimer is passed by reference because it must persist across frames.
                ApplyTornadoEffect(context, tornadoPos, radius, damagePS * 0.5f, capturedUnits,
                    ref tickTimer);
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (LaunchOnExpire)
            {
                foreach (var unit in capturedUnits)
                {
                    if (unit != null && !unit.IsDead)
                    {
                        Vector3 dir = (unit.transform.position - tornadoPos).normalized;
                        // Moves the transform directly rather than through physics. With
                        // LaunchForce 10, each unit is placed 3 units away from the center and 2
                        // units up. Units that left the radius earlier are still launched.
                        unit.transform.position += dir * (LaunchForce * 0.3f) + Vector3.up * 2f;
                    }
                }
            }
        }

        private void ApplyTornadoEffect(AbilityContext context, Vector3 center, float radius,
            float damage, HashSet<UnitEntity> capturedUnits, ref float tickTimer)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            // The timer only advances on frames where a unit list is available.
            tickTimer += Time.deltaTime;
            bool tick = tickTimer >= 0.5f;
            if (tick) tickTimer = 0f;

            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster?.Team) continue;

                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist > radius) continue;

                capturedUnits.Add(unit);

                Vector3 pullDir = (center - unit.transform.position).normalized;
                // The pull is frame-rate independent: with PullForce 8, an enemy moves 8 units per
                // second toward the center. A unit exactly at the center gets a zero direction and
                // stays put.
                unit.transform.position += pullDir * (PullForce * Time.deltaTime);

                if (tick)
                    unit.TakeDamage(damage, context.Caster?.gameObject);
            }
        }

        public override string GetDescription()
        {
            return
                $"Tornado ({Radius}m) por {Duration}s causando {DamagePerSecond} de dano/s e puxando inimigos.";
        }
    }
}
