/*
 * FUNCTIONAL SUMMON EFFECT - Spawns actual player-controlled units
 */

using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Enums;
using System.Collections;
using Forge.Core.VFX.Abilities;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Functional Summon effect that spawns actual units using the same prefab/pipeline as player units.
    /// The spawned unit uses Template_Unit2.5D prefab.
    /// </summary>
    [System.Serializable]
    public class FunctionalSummonEffect : AbilityEffect
    {
        [Header("--- SUMMON CONFIG ---")]
        [Tooltip("Prefab de unidade do player (Template_Unit2.5D.prefab)")]
        public GameObject PlayerSummonPrefab;

        [Tooltip("Stats da unidade invocada (UnitStatsSO)")]
        public UnitStatsSO SummonStats;

        [Tooltip("Quantas unidades invocar")]
        [Min(1)]
        public int Count = 1;

        [Tooltip("Duração em segundos (0 = permanente até morrer)")]
        public float Duration = 15f;

        [Tooltip("% das stats do caster herdada (0 = usa stats base do SO)")]
        [Range(0f, 1f)]
        public float StatInheritance = 0f;

        [Tooltip("Herda o elemento do caster")]
        public bool InheritElement = true;

        [Header("--- AI BEHAVIOR ---")]
        [Tooltip("Comportamento da AI da unidade invocada")]
        public SummonAIBehavior AiBehavior = SummonAIBehavior.AttackNearest;

        [Tooltip("Remove as unidades invocadas quando o caster morrer")]
        public bool RemoveOnCasterDeath = true;

        [Tooltip("Raio de spawn em torno do caster")]
        public float SpawnRadius = 2f;

        /// <summary>
        /// Count is scaled by 30% of the evolution bonus above 1 and rounded, with a floor of 1;
        /// e.g. Count 2 with EvolutionMultiplier 2 gives 2 × 1.3 = 2.6, rounded to 3. The summon
        /// colour comes from the caster's element when InheritElement is set, otherwise from the
        /// stats asset, and falls back to white without the VFX system.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            // Every later step reads the caster for position, team and coroutine host, so nothing
            // happens without one.
            if (context.Caster == null) return;

            var prefab = PlayerSummonPrefab;
            if (prefab == null)
            {
                UnityEngine.Debug.LogWarning("[FunctionalSummonEffect] Nenhum prefab configurado. Atribua 'Template_Unit2.5D.prefab' ao campo PlayerSummonPrefab.");
                return;
            }

            if (SummonStats == null)
            {
                UnityEngine.Debug.LogWarning("[FunctionalSummonEffect] SummonStats não configurado. Atribua um UnitStatsSO ao campo SummonStats.");
                return;
            }

            // Calculate count with evolution multiplier
            int scaledCount = Mathf.Max(1, Mathf.RoundToInt(Count * (1f + (context.EvolutionMultiplier - 1f) * 0.3f)));

            // Color instanciado — não altera o asset
            var summonColor = Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance?.GetElementColorHDR(InheritElement ? context.Caster.Element : SummonStats.Element) ?? Color.white;

            // The coroutine runs on the caster, so it is tied to the caster's GameObject rather
            // than to this serializable effect.
            context.Caster.StartCoroutine(SpawnSummonsWithVFX(context, prefab, scaledCount, summonColor));
        }

        /// <summary>
        /// Plays the ground circle first, then spawns the units one by one, 0.1 s apart.
        /// </summary>
        IEnumerator SpawnSummonsWithVFX(AbilityContext context, GameObject prefab, int count, Color color)
        {
            // VFX puro: só o círculo no chão, sem orb
            bool vfxDone = false;
            if (context.Caster != null)
            {
                // The circle radius is 0.5 larger than SpawnRadius so that it encloses the spawn
                // ring, and the callback flips vfxDone once the summon moment is reached.
                context.Caster.StartCoroutine(SummonCircleVFX.Play(
                    context.Caster,
                    context.Caster.transform.position,
                    SpawnRadius + 0.5f,
                    0.6f,
                    color,
                    onSummonComplete: () => vfxDone = true));
            }
            else
            {
                vfxDone = true;
            }

            float wait = 0f;
            // Waits for the VFX callback but gives up after about 0.8 s, so the spawns still
            // happen if the callback never fires.
            while (!vfxDone && wait < 0.8f) { wait += Time.deltaTime; yield return null; }

            // Summona as unidades logo em seguida
            for (int i = 0; i < count; i++)
            {
                // Stops the remaining spawns if the caster is destroyed partway through the
                // sequence.
                if (context.Caster == null) yield break;

                Vector3 spawnPos = GetSpawnPosition(context.Caster, i, count);

                // Raycast para posicionar no chão
                if (Physics.Raycast(spawnPos + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 15f,
                    LayerMask.GetMask("Arena", "Default", "Ground"), QueryTriggerInteraction.Ignore))
                    spawnPos = hit.point;

                SpawnSummonUnit(context, prefab, spawnPos, color);

                yield return new WaitForSeconds(0.10f);
            }
        }

        /// <summary>
        /// Creates one unit, gives it the caster's team and the stats from ApplyStatInheritance,
        /// registers it, then attaches the SummonedUnit lifetime component.
        /// </summary>
        void SpawnSummonUnit(AbilityContext context, GameObject prefab, Vector3 spawnPos, Color color)
        {
            GameObject summonGO = Object.Instantiate(prefab, spawnPos, Quaternion.identity);
            var entity = summonGO.GetComponent<UnitEntity>();

            // A prefab without UnitEntity is destroyed at once, and the remaining loop iterations
            // hit the same error.
            if (entity == null)
            {
                UnityEngine.Debug.LogError("[FunctionalSummonEffect] Prefab não tem UnitEntity!");
                Object.Destroy(summonGO);
                return;
            }

            // Set team based on caster team
            entity.SetTeam(context.Caster.Team);

            // Apply stat inheritance
            var runtimeStats = ApplyStatInheritance(SummonStats, context);

            // Initialize entity
            entity.Initialize(runtimeStats);

            // Register with BattleManager
            BattleManager.Instance?.RegisterUnit(entity);

            // Add lifetime component
            var lifetime = summonGO.AddComponent<SummonedUnit>();
            lifetime.Initialize(context.Caster, Duration, StatInheritance);

            // Setup death listener
            if (RemoveOnCasterDeath && context.Caster != null)
            {
                // The closure captures this unit's GameObject and entity, so each summon adds its
                // own handler to the caster's death event.
                context.Caster.OnDeath += () =>
                {
                    // The summonGO check uses Unity's destroyed-object equality, which skips
                    // summons already removed by their lifetime or by dying.
                    if (summonGO != null && !entity.IsDead)
                    {
                        entity.ForceDeath();
                    }
                };
            }

            UnityEngine.Debug.Log($"<color=cyan>[FunctionalSummon] Unidade invocada: {SummonStats.UnitName} " +
                     $"em {spawnPos} | Time: {context.Caster.Team} | Duração: {Duration}s</color>");
        }

        /// <summary>
        /// A single summon goes SpawnRadius ahead of the caster's facing. Several summons are
        /// spread evenly around a world-space circle that ignores the caster's rotation.
        /// </summary>
        Vector3 GetSpawnPosition(UnitEntity caster, int index, int total)
        {
            if (total == 1)
            {
                // Spawn directly in front
                return caster.transform.position + caster.transform.forward * SpawnRadius;
            }

            // Spread in circle
            float angle = (360f / total) * index;
            // With four summons the angles are 0, 90, 180 and 270 degrees, measured from world
            // forward.
            Vector3 offset = Quaternion.Euler(0, angle, 0) * Vector3.forward * SpawnRadius;
            return caster.transform.position + offset;
        }

        /// <summary>
        /// Returns the shared asset unchanged unless stats or the element are inherited. Otherwise
        /// it returns a clone, so the asset on disk is never edited.
        /// </summary>
        UnitStatsSO ApplyStatInheritance(UnitStatsSO baseSO, AbilityContext context)
        {
            // With StatInheritance 0 and InheritElement set, a clone is still made: the Lerp calls
            // keep the base values and only Element changes.
            if ((StatInheritance <= 0f && !InheritElement) || context.Caster == null) return baseSO;

            // Create runtime clone of base stats
            var runtime = Object.Instantiate(baseSO);
            runtime.name = baseSO.name + "_Summon_Runtime";

            // Get caster's effective stats
            float casterDamage = context.GetCasterAttackDamage();
            float casterHealth = context.Caster.MaxHealth;

            // Apply inheritance
            runtime.AttackDamage = Mathf.Lerp(baseSO.AttackDamage, casterDamage, StatInheritance);
            // Linear blend: base damage 10, caster damage 30 and StatInheritance 0.5 give 20; the
            // same rule applies to MaxHealth.
            runtime.MaxHealth = Mathf.Lerp(baseSO.MaxHealth, casterHealth, StatInheritance);

            if (InheritElement)
            {
                runtime.Element = context.Caster.Element;
            }

            return runtime;
        }

        /// <summary>
        /// Reports the configured Count, not the evolution-scaled count used in Apply.
        /// </summary>
        public override string GetDescription()
        {
            // The fraction is shown as a whole percent, e.g. 0.25 becomes "25%".
            string inheritance = StatInheritance > 0 ? $" ({StatInheritance * 100:0}% stats do caster)" : "";
            string duration = Duration > 0 ? $" por {Duration}s" : " (permanente)";
            // Uses the asset's UnitName when SummonStats is assigned, and a generic word
            // otherwise.
            return $"Invoca {Count} {(SummonStats ? SummonStats.UnitName : "unidade")}{inheritance}{duration}.";
        }
    }
}
