/*
 * Builds and carries the per-cast state that ability effects read: who cast, who is targeted, why
 * it fired, and where. The factory methods all funnel through Create, which fills the shared lists
 * and evolution data and pre-sorts nearby living units into allies and enemies; trigger-specific
 * factories then overwrite target, damage or position. Scaling helpers turn base values into
 * stage- and stat-adjusted numbers. Because this is a struct, the lazily filled stat caches live
 * in whichever copy called the getter, while the three lists are shared by reference across
 * copies.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Audio;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Systems.Effects;
using Forge.Core.Abilities.VFX;
using Forge.View.CameraSystems;

namespace Forge.Core.Abilities
{
    public struct AbilityContext
    {
        // ===================== REFERÊNCIAS ÚNICAS =====================
        public UnitEntity Caster;
        /// <summary>
        /// Left unset by Create and the death factory; the damage-taken factory points it at the
        /// attacker.
        /// </summary>
        public UnitEntity PrimaryTarget;

        // ===================== POSIÇÕES (USO GERAL) =====================
        public Vector3 CastPosition;

        // ===================== METADATAS DE AÇÃO =====================
        public AbilitySO Ability;
        public AbilityTrigger TriggerSource;
        /// <summary>
        /// Only set by the attack factories; other factories leave it at zero.
        /// </summary>
        public int AttackCount;

        // ===================== CONTEXTO DE GATILHOS ESPECIAIS =====================
        public float TriggerDamage;
        /// <summary>
        /// Create sets this to zero; none of the shown factories assign a heal amount.
        /// </summary>
        public float TriggerHealAmount;
        public UnitEntity TriggerSourceUnit;
        public AbilitySO TriggerAbility;
        public bool IsPassiveApplication;

        // ===================== CONTEXTO RESOLVIDO (ESTADO MUTÁVEL) =====================
        public List<UnitEntity> ResolvedTargets;
        /// <summary>
        /// Holds living units within range on the caster's team, excluding the caster; filled once
        /// during Create.
        /// </summary>
        public List<UnitEntity> NearbyAllies;
        public List<UnitEntity> NearbyEnemies;
        /// <summary>
        /// Taken from the caster's stage at creation, or 1 with no caster, so later stage changes
        /// do not affect an existing context.
        /// </summary>
        public float EvolutionMultiplier;
        public EvolutionStage CasterStage;

        // ===================== CACHE DE STATUS (PERFORMANCE) =====================
        private float? _cachedAttackDamage;
        /// <summary>
        /// Null means not yet computed; the first getter call stores the value for the rest of this
        /// copy's life.
        /// </summary>
        private float? _cachedMoveSpeed;
        private float? _cachedCritChance;

        // ===================== FACTORY METHODS =====================

        public static AbilityContext Create(UnitEntity caster, AbilitySO ability, AbilityTrigger trigger)
        {
            var context = new AbilityContext
            {
                Caster = caster,
                Ability = ability,
                TriggerSource = trigger,
                CastPosition = caster?.transform.position ?? Vector3.zero,
                ResolvedTargets = new List<UnitEntity>(),
                NearbyAllies = new List<UnitEntity>(),
                NearbyEnemies = new List<UnitEntity>(),
                CasterStage = caster?.CurrentStage ?? EvolutionStage.Baby,
                EvolutionMultiplier = caster != null ? caster.CurrentStage.GetStatMultiplier() : 1f,
                IsPassiveApplication = false,
                TriggerHealAmount = 0f,
                TriggerAbility = null,
                _cachedAttackDamage = null,
                _cachedMoveSpeed = null,
                _cachedCritChance = null
            };

            // Uses the ability's EffectRange, or 5 units when there is no ability; runs after the
            // lists exist so Add has a target.
            context.PopulateNearbyUnits(ability?.EffectRange ?? 5f);
            return context;
        }

        public static AbilityContext CreateForAttack(UnitEntity caster, UnitEntity target, AbilitySO ability, int attackCount, AbilityTrigger trigger)
        {
            // Reuses Create so neighbour lists and evolution data are filled before the target and
            // count are layered on.
            var context = Create(caster, ability, trigger);
            context.PrimaryTarget = target;
            context.AttackCount = attackCount;
            return context;
        }

        public static AbilityContext CreateForOnAttack(UnitEntity caster, UnitEntity target, AbilitySO ability, int attackCount)
        {
            return CreateForAttack(caster, target, ability, attackCount, AbilityTrigger.OnAttack);
        }

        public static AbilityContext CreateForOnAttackCount(UnitEntity caster, UnitEntity target, AbilitySO ability, int attackCount)
        {
            return CreateForAttack(caster, target, ability, attackCount, AbilityTrigger.OnAttackCount);
        }

        public static AbilityContext CreateForDamageTaken(UnitEntity caster, UnitEntity attacker, float damage, AbilitySO ability)
        {
            var context = Create(caster, ability, AbilityTrigger.OnDamageTaken);
            context.TriggerSourceUnit = attacker;
            context.TriggerDamage = damage;
            context.PrimaryTarget = attacker;
            return context;
        }

        public static AbilityContext CreateForDeath(UnitEntity caster, AbilitySO ability)
        {
            var context = Create(caster, ability, AbilityTrigger.OnDeath);
            // Resets the position to the caster's location after Create has already filled it.
            context.CastPosition = caster.transform.position;
            return context;
        }

        public static AbilityContext CreateForKill(UnitEntity killer, UnitEntity victim, AbilitySO ability)
        {
            var context = Create(killer, ability, AbilityTrigger.OnKill);
            context.PrimaryTarget = victim;
            // Centres the cast on the victim, falling back to the killer when there is no victim.
            context.CastPosition = victim?.transform.position ?? killer.transform.position;
            return context;
        }

        public static AbilityContext CreateForCritical(UnitEntity caster, UnitEntity target, AbilitySO ability, float damage)
        {
            var context = Create(caster, ability, AbilityTrigger.OnCriticalHit);
            context.PrimaryTarget = target;
            context.TriggerDamage = damage;
            return context;
        }

        private void PopulateNearbyUnits(float range)
        {
            // Without a caster or battle manager, both neighbour lists stay empty rather than
            // null.
            if (Caster == null || BattleManager.Instance == null) return;

            var allUnits = BattleManager.Instance.GetAllUnits();
            Vector3 casterPos = Caster.transform.position;

            foreach (var unit in allUnits)
            {
                // Skips null, dead and the caster itself, so the caster is never its own ally.
                if (unit == null || unit.IsDead || unit == Caster) continue;
                // Strict greater-than, so a unit exactly at the range boundary still counts as
                // nearby.
                if (Vector3.Distance(casterPos, unit.transform.position) > range) continue;

                if (unit.Team == Caster.Team)
                    NearbyAllies.Add(unit);
                else
                    NearbyEnemies.Add(unit);
            }
        }

        // ===================== CACHED GETTERS =====================
        public float GetCasterAttackDamage()
        {
            // Mutates the struct, which is why this getter cannot be readonly like the ones below.
            if (_cachedAttackDamage.HasValue) return _cachedAttackDamage.Value;
            _cachedAttackDamage = StatModifierCalculator.GetTotalAttackDamage(Caster);
            return _cachedAttackDamage.Value;
        }

        public float GetCasterMoveSpeed()
        {
            if (_cachedMoveSpeed.HasValue) return _cachedMoveSpeed.Value;
            _cachedMoveSpeed = StatModifierCalculator.GetTotalMoveSpeed(Caster);
            return _cachedMoveSpeed.Value;
        }

        public float GetCasterCritChance()
        {
            if (_cachedCritChance.HasValue) return _cachedCritChance.Value;
            _cachedCritChance = StatModifierCalculator.GetTotalCritChance(Caster);
            return _cachedCritChance.Value;
        }

        /// <summary>
        /// Not cached, so every call recomputes through the calculator.
        /// </summary>
        public readonly float GetCasterCritMultiplier()
        {
            return StatModifierCalculator.GetTotalCritMultiplier(Caster);
        }

        public readonly float GetScaledValue(float baseValue)
        {
            // With no caster, neither the stage multiplier nor the stat modifier is applied.
            if (Caster == null) return baseValue;
            float stageScaled = baseValue * EvolutionMultiplier;
            float statMod = StatModifierCalculator.GetAttackModifier(Caster);
            // Half the attack modifier is added on top of stage scaling; for base 10, multiplier
            // 1.5 and modifier 0.2: 10 × 1.5 × 1.1 = 16.5.
            return stageScaled * (1f + statMod * 0.5f);
        }

        public readonly float GetScaledDuration(float baseDuration)
        {
            // Bonus grows by a tenth per stage; unknown stages get no bonus.
            float stageBonus = CasterStage switch
            {
                EvolutionStage.Baby => 0f,
                EvolutionStage.Child => 0.1f,
                EvolutionStage.Adult => 0.2f,
                EvolutionStage.Mega => 0.3f,
                _ => 0f
            };
            // For example, Adult turns a 5-second duration into 5 × 1.2 = 6 seconds.
            return baseDuration * (1f + stageBonus);
        }

        public readonly float GetScaledRadius(float baseRadius)
        {
            float stageBonus = CasterStage switch
            {
                EvolutionStage.Baby => 0f,
                EvolutionStage.Child => 0.15f,
                EvolutionStage.Adult => 0.3f,
                EvolutionStage.Mega => 0.5f,
                _ => 0f
            };
            // Radius bonuses climb faster than duration ones; Mega turns radius 4 into 4 × 1.5 =
            // 6.
            return baseRadius * (1f + stageBonus);
        }

        /// <summary>
        /// A destroyed Unity object compares equal to null here, so a removed caster also reads as
        /// invalid.
        /// </summary>
        public readonly bool IsCasterValid() => Caster != null && !Caster.IsDead;
        public readonly bool IsPrimaryTargetValid() => PrimaryTarget != null && !PrimaryTarget.IsDead;
    }
}
