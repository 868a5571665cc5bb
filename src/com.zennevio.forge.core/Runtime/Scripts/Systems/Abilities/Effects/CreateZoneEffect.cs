/*
 * Creates a zone at a chosen point and hands its behaviour to an AbilityZone component. Apply
 * first resolves the position, then scales radius and duration through the context. For the visual
 * it uses ZonePrefab, or EffectVFX when that is empty, instantiated and tinted by the ability's
 * element. Without either prefab, the visual comes from the orchestrator or the base class, and an
 * empty GameObject carries the zone. Heal and damage are scaled and passed to
 * AbilityZone.Initialize together with attack scaling, the entry and tick lists, the pull force
 * and the context.
 */
using System.Collections.Generic;
using Forge.Core.Logic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Zone Effect for environmental damage/healing.
    /// Creates zones that affect units over time.
    /// </summary>
    [System.Serializable]
    public class CreateZoneEffect : AbilityEffect
    {
        [Header("Zone")]
        public GameObject ZonePrefab;
        public float Duration = 5f;
        public float Radius = 3f;

        [Header("Effects On Entry")]
        [FormerlySerializedAs("AllyHealPerSecond")] public float ZoneHeal = 0f;
        [FormerlySerializedAs("EnemyDamagePerSecond")] public float ZoneDamage = 0f;
        [Range(0f, 5f)]
        public float AttackScaling = 1f;

        [Header("On Entry Effects")]
        public List<ApplyStatusEffect> EntryEffects = new List<ApplyStatusEffect>();

        [Header("On Tick Effects (Every 0.5s)")]
        public List<ApplyStatusEffect> TickEffects = new List<ApplyStatusEffect>();

        [Header("Zone Mechanics")]
        public float ContinuousPullForce = 0f;
        public ZonePosition Position = ZonePosition.AtCaster;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            Vector3 spawnPos = GetSpawnPosition(context, target);
            float scaledRadius = context.GetScaledRadius(Radius);
            float scaledDuration = context.GetScaledDuration(Duration);

            // ✅ USA O ZONEPREFAB CONFIGURADO NO ScriptableObject
            // Use ZonePrefab if set, fall back to EffectVFX (same GameObject may be assigned to both fields)
            GameObject zoneGO;
            var vfxPrefab = ZonePrefab != null ? ZonePrefab : EffectVFX;
            if (vfxPrefab != null)
            {
                // The prefab's own rotation is kept; only the position is reset to spawnPos after
                // the tint.
                zoneGO = Object.Instantiate(vfxPrefab, spawnPos, vfxPrefab.transform.rotation);

                // ✅ Aplica cor do elemento automaticamente
                if (Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance != null && context.Ability != null)
                {
                    Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance.ApplyElementColor(zoneGO, context.Ability.Element);
                }

                // Reposiciona no spawnPos (sobrescreve posição do prefab)
                zoneGO.transform.position = spawnPos;
            }
            else
            {
                // Without any prefab, the orchestrator plays the visual when present, and the
                // base-class PlayZoneVFX is used otherwise.
                if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null)
                {
                    Forge.Core.VFX.AbilityVFXOrchestrator.Instance.PlayStandaloneZone(
                        context.Ability, spawnPos, scaledRadius, scaledDuration);
                }
                else
                {
                    PlayZoneVFX(context, spawnPos, scaledRadius, scaledDuration); // editor fallback
                }

                zoneGO = new GameObject("AbilityZone");
                zoneGO.transform.position = spawnPos;
            }

            // Adiciona AbilityZone component
            var zone = zoneGO.GetComponent<AbilityZone>();
            // An AbilityZone already on the prefab is reused rather than duplicated.
            if (zone == null)
            {
                zone = zoneGO.AddComponent<AbilityZone>();
            }

            // Radius and duration are already scaled; heal and damage are scaled here, while
            // AttackScaling is passed unscaled.
            zone.Initialize(context.Caster, scaledRadius, scaledDuration,
                GetScaledValue(ZoneHeal, context), GetScaledValue(ZoneDamage, context),
                AttackScaling, EntryEffects, TickEffects, ContinuousPullForce, context); // ✅ Pass continuous pull
        }

        /// <summary>
        /// Returns the x and z of the first non-trigger collider's bounds centre with the unit's
        /// transform y. For example, a collider centre of (3,1,4) on a unit at (2.5,0,4) gives
        /// (3,0,4). With no such collider it returns the transform position, and with a null unit
        /// it returns Vector3.zero.
        /// </summary>
        Vector3 GetEntityGroundCenter(UnitEntity entity)
        {
            if (entity == null) return Vector3.zero;

            var colliders = entity.GetComponentsInChildren<Collider>();
            foreach (var col in colliders)
            {
                if (col.isTrigger) continue;
                var b = col.bounds.center;
                return new Vector3(b.x, entity.transform.position.y, b.z);
            }

            return entity.transform.position;
        }

        Vector3 GetSpawnPosition(AbilityContext context, UnitEntity target)
        {
            Vector3 pos;
            switch (Position)
            {
                case ZonePosition.AtCaster:
                    pos = GetEntityGroundCenter(context.Caster);
                    break;
                case ZonePosition.AtTarget:
                    // Without a target, the zone falls back to the cast position.
                    pos = target != null ? GetEntityGroundCenter(target) : context.CastPosition;
                    break;
                case ZonePosition.AtPosition:
                    pos = context.CastPosition;
                    break;
                case ZonePosition.BetweenCasterAndTarget:
                    if (target != null)
                    {
                        var casterPos = GetEntityGroundCenter(context.Caster);
                        var targetPos = GetEntityGroundCenter(target);
                        // Midpoint of the two ground centres. For example, (0,0,0) and (4,0,2)
                        // give (2,0,1).
                        pos = (casterPos + targetPos) / 2f;
                    }
                    else
                    {
                        // Without a target, the zone is placed at the caster.
                        pos = GetEntityGroundCenter(context.Caster);
                    }
                    break;
                default:
                    pos = GetEntityGroundCenter(context.Caster);
                    break;
            }
            // Every result is lifted 0.05 units. For example, ground y 0 becomes 0.05.
            return pos + Vector3.up * 0.05f;
        }

        public override string GetDescription()
        {
            // The description shows the unscaled Duration, ZoneHeal and ZoneDamage, and lists heal
            // or damage only when it is above zero.
            var desc = $"Zone for {Duration}s";
            if (ZoneHeal > 0) desc += $", heals {ZoneHeal}/s";
            if (ZoneDamage > 0) desc += $", damages {ZoneDamage}/s";
            return desc;
        }
    }
}
