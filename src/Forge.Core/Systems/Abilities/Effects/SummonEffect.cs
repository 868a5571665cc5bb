/*
 * Spawns copies of a prefab near the caster when the effect applies. The number of copies grows
 * with the context's evolution multiplier at half its rate. A single copy is placed in front of
 * the caster, and several are spread evenly on a ring. Each copy that has a UnitEntity takes the
 * caster's team and the configured stats, provided stats are set. Every copy gets a SummonedUnit
 * component carrying the caster, duration and inheritance share, and is registered with
 * BattleManager when one exists.
 */
using Forge.Core.Data;
using Forge.Core.Logic;
using UnityEngine;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Summon Effect - Invoca unitários temporários para a arena durante o combate.
    /// Os summons herdam uma porcentagem dos atributos do conjurador.
    /// </summary>
    [System.Serializable]
    public class SummonEffect : AbilityEffect
    {
        [Header("Summon")]
        public GameObject SummonPrefab;

        public int Count = 1;

        public float Duration = 10f;

        [Range(0f, 1f)]
        public float StatInheritance = 0.5f;

        public float SpawnRadius = 2f;

        public UnitStatsSO SummonStats;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (SummonPrefab == null)
            {
                return;
            }

            // Only half of the multiplier's excess counts. For example, Count 2 with multiplier 2
            // gives 2 × 1.5 = 3, and multiplier 1 leaves Count unchanged. Max(1, …) keeps at least
            // one spawn even when Count is 0.
            int scaledCount = Mathf.Max(1, Mathf.RoundToInt(Count * (1f + (context.EvolutionMultiplier - 1f) * 0.5f)));

            for (int i = 0; i < scaledCount; i++)
            {
                Vector3 spawnPosition = GetSpawnPosition(context, i, scaledCount);
                SpawnUnit(context, spawnPosition);
            }

            PlayEffectVFX(context, context.Caster);
        }

        Vector3 GetSpawnPosition(AbilityContext context, int index, int total)
        {
            Vector3 casterPos = context.Caster.transform.position;

            if (total == 1)
            {
                // With a single summon, the caster's facing decides where it appears, at
                // SpawnRadius ahead.
                return casterPos + context.Caster.transform.forward * SpawnRadius;
            }

            // Evenly spaced angles. For example, total 4 gives 0°, 90°, 180° and 270° for indices
            // 0 to 3.
            float angle = (360f / total) * index;
            // The ring is built from world forward rotated about Y, so it does not turn with the
            // caster's facing.
            Vector3 offset = Quaternion.Euler(0, angle, 0) * (Vector3.forward * SpawnRadius);
            return casterPos + offset;
        }

        void SpawnUnit(AbilityContext context, Vector3 position)
        {
            GameObject unitObj = Object.Instantiate(SummonPrefab, position, Quaternion.identity);
            var unit = unitObj.GetComponent<UnitEntity>();

            // Team and stats are applied only when the prefab has a UnitEntity and SummonStats is
            // assigned; otherwise the object keeps its prefab defaults.
            if (unit != null && SummonStats != null)
            {
                unit.SetTeam(context.Caster.Team);
                unit.Initialize(SummonStats);
            }

            var lifetime = unitObj.AddComponent<SummonedUnit>();
            lifetime.Initialize(context.Caster, Duration, StatInheritance);

            BattleManager.Instance?.RegisterUnit(unit);
        }

        public override string GetDescription()
        {
            // The description uses the unscaled Count, so the evolution multiplier is not
            // reflected in it.
            string duration = Duration > 0 ? $" for {Duration}s" : "";
            return $"Summons {Count} unit(s){duration}";
        }
    }
}
