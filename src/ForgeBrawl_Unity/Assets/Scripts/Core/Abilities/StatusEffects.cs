/*
 * Ability effects that change unit stats and status effects during combat. Area versions read the
 * live roster from BattleManager.Instance.GetAllUnits(), skip null and dead units, and sort the
 * rest by comparing Team with the caster's. Timed effects are built as IStatusEffect objects,
 * given their StatusType, and handed to StatusEffectSystem.Instance.ApplyEffect, which owns them
 * after that. The permanent bonus instead goes through a PermanentStatTracker component kept on
 * the caster. Numbers go through the inherited scaling helpers or the AbilityContext scaling
 * methods before use, and floating text and VFX run only after the gameplay change.
 */
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Systems.Combat;
using Forge.Core.StatusEffects;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Core.Localization;

using DG.Tweening;
using UnityEngine;
using Forge.View.UI;
namespace Forge.Core.Abilities
{
    // --- Status Effects ---

    [System.Serializable]
    /// <summary>
    /// [METANOIA] Ganho PERMANENTE de stat ao matar inimigo.
    /// Limitado a +50% do valor original.
    /// </summary>
    public class PermanentStatBonusEffect : AbilityEffect
    {
        [Header("Permanent Bonus")]
        [Tooltip("Tipo de stat a aumentar")]
        public PermanentStatType StatType;
        
        /// <summary>
        /// A fraction of the stat. The floating text multiplies it by 100 and formats it with no
        /// decimals, so 0.10 is shown as "10".
        /// </summary>
        [Tooltip("Bnus percentual (0.1 = 10%)")]
        [Range(0f, 0.25f)]
        public float BonusPercent = 0.10f;
        
        /// <summary>
        /// Passed to the tracker on every call as the cap for the total added to this stat. It is
        /// also a fraction, so 0.5 means 50 percent.
        /// </summary>
        [Tooltip("Cap mximo total de bnus (ex: 0.5 = max 50%)")]
        [Range(0.1f, 1f)]
        public float MaxTotalBonus = 0.5f;

        [Header("Trigger Condition")]
        [Tooltip("Requer morte de inimigo perto")]
        public bool RequireNearbyDeath = true;
        
        [Tooltip("Distncia para contar como 'perto'")]
        public float NearbyRange = 3f;

        /// <summary>
        /// The bonus always goes to the caster; the target argument is not read. The tracker is
        /// fetched, or created on first use, on the caster's GameObject. Later applications find
        /// the same component, so each bonus adds to what earlier kills built up, and the cap is
        /// checked there.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;
            
            // Obter ou criar tracker de stats permanentes
            var tracker = context.Caster.GetComponent<PermanentStatTracker>();
            // Only the first application adds the component. After that GetComponent returns it,
            // which keeps one accumulated record per caster.
            if (tracker == null)
            {
                tracker = context.Caster.gameObject.AddComponent<PermanentStatTracker>();
            }
            
            // Aplicar bnus com cap
            bool applied = tracker.TryAddBonus(StatType, BonusPercent, MaxTotalBonus);
            
            // Text and VFX appear only when TryAddBonus returns true. A refused bonus gives no
            // visible feedback.
            if (applied)
            {
                // The text is skipped in scenes without a FloatingTextManager. It appears 2 units
                // above the caster and is built from two localization keys, one per stat type.
                if (FloatingTextManager.Instance != null) 
                    FloatingTextManager.Instance.SpawnText(LocalizationExtensions.Loc("combat_text_perm_stat", (BonusPercent * 100f).ToString("0"), LocalizationExtensions.Loc($"stat_{StatType}")), context.Caster.transform.position + Vector3.up * 2f, Color.yellow, 1.2f);
                
                PlayEffectVFX(context, context.Caster);
            }
        }
        
        public override string GetDescription()
        {
            // Values are shown as percentages: a BonusPercent of 0.1 and a MaxTotalBonus of 0.5
            // read as "+10%" and "max 50%".
            return $"Permanently gains +{BonusPercent*100}% {StatType} (max {MaxTotalBonus*100}%)";
        }
    }

    /// <summary>
    /// [KNOW-IT-ALL] Efeito aleatrio - N aplicaes com parmetros aleatrios.
    /// </summary>
    [System.Serializable]
    public class RandomEffectEffect : AbilityEffect
    {
        [Header("Random Effect Settings")]
        [Tooltip("Número de explosões/aplicações")]
        public int Count = 5;
        
        [Tooltip("Dano base por hit")]
        public float DamagePerHit = 100f;
        
        [Tooltip("Raio de cada explosão")]
        public float HitRadius = 2f;
        
        [Tooltip("Raio total da área de efeito")]
        public float TotalRadius = 5f;
        
        [Header("Possible Effects")]
        public bool CanStun = true;
        public float StunDuration = 1f;
        public float StunChance = 0.2f;
        
        public bool CanSlow = true;
        public float SlowPercent = 0.3f;
        public float SlowDuration = 2f;
        public float SlowChance = 0.3f;
        
        public bool CanBurn = true;
        public float BurnDPS = 20f;
        public float BurnDuration = 3f;
        public float BurnChance = 0.25f;
        
        public bool CanBonusDamage = true;
        public float BonusDamageMultiplier = 2f;
        public float BonusDamageChance = 0.25f;

        /// <summary>
        /// The burst centres on the target when there is one and falls back to the cast position.
        /// Count hits are rolled, each at its own random point inside the scaled TotalRadius. A
        /// Count of zero or less produces no hits.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;
            
            Vector3 center = target != null ? target.transform.position : context.CastPosition;
            float scaledRadius = GetScaledRadius(TotalRadius, context);
            
            for (int i = 0; i < Count; i++)
            {
                // Posição aleatria dentro do raio
                Vector2 randomOffset = Random.insideUnitCircle * scaledRadius;
                Vector3 hitPosition = center + new Vector3(randomOffset.x, 0, randomOffset.y);
                
                ApplyRandomHit(context, hitPosition);
            }
        }
        
        /// <summary>
        /// Each hit rolls its own status and bonus damage, then strikes every living unit not on
        /// the caster's team within HitRadius of the hit point. HitRadius is used unscaled, while
        /// TotalRadius was scaled. A unit standing where hits overlap is struck once per hit.
        /// </summary>
        private void ApplyRandomHit(AbilityContext context, Vector3 position)
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;
            
            // Scaled again on every hit, so the scaling applies to each explosion separately.
            float damage = GetScaledValue(DamagePerHit, context);
            StatusType? randomEffect = GetRandomEffect();
            
            // Bonus damage check
            if (CanBonusDamage && Random.value < BonusDamageChance)
            {
                damage *= BonusDamageMultiplier;
                randomEffect = null; // No status when bonus damage
            }
            
            foreach (var unit in units)
            {
                if (unit == null || unit.IsDead) continue;
                // The caster shares its own team, so the caster is also excluded.
                if (unit.Team == context.Caster.Team) continue;
                
                float dist = Vector3.Distance(position, unit.transform.position);
                if (dist <= HitRadius)
                {
                    unit.TakeDamage(damage, context.Caster.gameObject);
                    
                    // Without a status system, damage still lands but no status is applied.
                    if (randomEffect.HasValue && StatusEffectSystem.Instance != null)
                    {
                        ApplyStatusEffect(unit, randomEffect.Value, context);
                    }
                }
            }
            
            // The area VFX plays at every hit point, even when no unit was in range.
            PlayAOEVFX(context, position, HitRadius);
        }
        
        /// <summary>
        /// Options are rolled one by one in the order stun, slow, burn, and the first success wins.
        /// Later options therefore fire less often than their chance suggests. With chances 0.2,
        /// 0.3 and 0.25, stun happens 20% of the time, slow 0.8 × 0.3 = 24%, burn 0.8 × 0.7 × 0.25
        /// = 14%, and nothing 42%.
        /// </summary>
        private StatusType? GetRandomEffect()
        {
            var effectOptions = new List<(StatusType type, float chance)>();
            
            if (CanStun) effectOptions.Add((StatusType.Stun, StunChance));
            if (CanSlow) effectOptions.Add((StatusType.Slow, SlowChance));
            if (CanBurn) effectOptions.Add((StatusType.Burn, BurnChance));
            
            // With stun, slow and burn all disabled, no hit carries a status.
            if (effectOptions.Count == 0) return null;
            
            // Roll for each effect type
            foreach (var (type, chance) in effectOptions)
            {
                if (Random.value < chance)
                {
                    return type;
                }
            }
            
            return null; // No effect on this hit
        }
        
        /// <summary>
        /// A new effect instance is built for every unit that is hit. Durations and BurnDPS are
        /// used as set in the fields, without the context scaling that damage receives. The slow is
        /// a negative Speed modifier, so 0.3 becomes -0.3.
        /// </summary>
        private void ApplyStatusEffect(UnitEntity target, StatusType type, AbilityContext context)
        {
            IStatusEffect effect = type switch
            {
                StatusType.Stun => new CrowdControlStatusEffect("debuff_stun", "debuff_stun", StunDuration, CCType.Stun),
                StatusType.Slow => new StatModifierStatusEffect("debuff_slow", "debuff_slow", SlowDuration, false, 
                    new StatModData { Stat = StatType.Speed, Value = -SlowPercent }),
                StatusType.Burn => new DamageOverTimeStatusEffect("debuff_burn", "debuff_burn", BurnDuration, BurnDPS, context.Caster.gameObject),
                _ => null
            };
            
            if (effect != null)
            {
                // The StatusType is assigned after construction, the same way CreateEffect does in
                // ApplyStatusEffect.
                effect.StatusType = type;
                StatusEffectSystem.Instance.ApplyEffect(target, effect);
            }
        }

        public override string GetDescription()
        {
            return $"{Count} random explosions dealing {DamagePerHit} damage each with random effects (stun/slow/burn/bonus damage)";
        }
    }

    [System.Serializable]
    /// <summary>
    /// Applies a status effect (Buff/Debuff/DoT) to a target.
    /// Used by: Poison Fields, Freeze, Inspire, etc.
    /// </summary>
    public class ApplyStatusEffect : AbilityEffect
    {
        /// <summary>
        /// This setting is read twice. Apply uses it to pick a replacement target, and
        /// ApplyToSingleTarget uses it to filter each unit, which matters for the area loop.
        /// </summary>
        [Header("Status Effect")]
        public TargetTeam ValidTargets = TargetTeam.All;
        public StatusType EffectType = StatusType.Burn; // Default
        /// <summary>
        /// For Burn, Poison, Bleed, Regeneration and Shield, a scaled value of 1 or less is a
        /// fraction of the target's MaxHealth and anything above is a flat amount. Stat modifiers
        /// use the value directly as the modifier.
        /// </summary>
        public float Value = 5f; // e.g. 5 dmg per tick or 20% Attack Buff (0.2)
        public float Duration = 3f;
        /// <summary>
        /// The number of ApplyEffect calls made with one effect instance per target. Stacking is
        /// handled by StatusEffectSystem.
        /// </summary>
        public int Stacks = 1;   
        /// <summary>
        /// At 1 no roll is made. Below 1, a random value above ApplyChance cancels the effect for
        /// that unit.
        /// </summary>
        [Range(0, 1)] public float ApplyChance = 1f; // RNG chance to apply

        /// <summary>
        /// Runs before team resolution. With ValidTargets set to Enemies, the caster fails the team
        /// check, and the nearest enemy is used instead.
        /// </summary>
        public bool ApplySelf = false;
        [Header("AOE Configuration")]
        public bool IsAOE = false;
        public float AOERadius = 3f;

        /// <summary>
        /// A target of the wrong team, or none at all, is replaced for Allies and Enemies. With
        /// All, the given target is used as is. A missing or dead final target ends the call.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (ApplySelf) target = context.Caster;

            // Auto-resolve target for team-specific abilities (spells have no "current target")
            if (ValidTargets == TargetTeam.Allies)
            {
                // An ally target that was passed in is kept. Otherwise the living ally with the
                // lowest health is chosen.
                if (target == null || target.Team != context.Caster.Team)
                {
                    target = ResolveAllyTarget(context);
                }
            }
            else if (ValidTargets == TargetTeam.Enemies)
            {
                if (target == null || target.Team == context.Caster.Team)
                {
                    target = ResolveEnemyTarget(context);
                }
            }

            // Reached with null when resolution finds nothing, for example when no enemies are
            // alive, and then nothing is applied.
            if (target == null || target.IsDead) return;

            // The area centres on the resolved target, which falls within distance 0 of itself.
            // Every unit in range is passed on, and ApplyToSingleTarget drops the wrong team. The
            // radius here comes from context.GetScaledRadius.
            if (IsAOE)
            {
                float scaledRadius = context.GetScaledRadius(AOERadius);
                var units = BattleManager.Instance?.GetAllUnits();
                if (units != null)
                {
                    foreach (var unit in units)
                    {
                        if (unit == null || unit.IsDead) continue;
                        if (Vector3.Distance(target.transform.position, unit.transform.position) <= scaledRadius)
                        {
                            ApplyToSingleTarget(context, unit);
                        }
                    }
                }
            }
            else
            {
                ApplyToSingleTarget(context, target);
            }
        }

        /// <summary>
        /// Resolve the best ally target: lowest HP ally (emergency healing).
        /// If no other allies alive, targets the caster itself.
        /// </summary>
        private UnitEntity ResolveAllyTarget(AbilityContext context)
        {
            if (context.Caster == null) return null;
            
            var allUnits = BattleManager.Instance?.GetAllUnits();
            // Without a BattleManager, the caster is used as its own target.
            if (allUnits == null) return context.Caster;

            UnitEntity lowestHpAlly = null;
            // Any ally whose percentage is below 2 replaces this start value. The strict
            // comparison keeps the first unit in list order when two are tied. The caster is on
            // its own team, so it can be picked when it is the most hurt.
            float lowestHpPercent = 2f; // > 100% to find actual lowest

            foreach (var ally in allUnits)
            {
                if (ally == null || ally.IsDead) continue;
                if (ally.Team != context.Caster.Team) continue;

                float hpPercent = ally.GetHealthPercentage();
                if (hpPercent < lowestHpPercent)
                {
                    lowestHpPercent = hpPercent;
                    lowestHpAlly = ally;
                }
            }

            // Fallback: target the caster itself
            return lowestHpAlly ?? context.Caster;
        }

        /// <summary>
        /// Resolve the best enemy target: closest living enemy.
        /// </summary>
        private UnitEntity ResolveEnemyTarget(AbilityContext context)
        {
            if (context.Caster == null) return null;
            
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return null;

            UnitEntity closestEnemy = null;
            // Starting at float.MaxValue lets any enemy at a finite distance win. Ties keep the
            // first in list order, and null is returned when no living enemy exists.
            float closestDist = float.MaxValue;

            foreach (var enemy in allUnits)
            {
                if (enemy == null || enemy.IsDead) continue;
                if (enemy.Team == context.Caster.Team) continue;

                float dist = Vector3.Distance(context.Caster.transform.position, enemy.transform.position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestEnemy = enemy;
                }
            }

            return closestEnemy;
        }

        /// <summary>
        /// Both single and area calls end here. The team check is repeated because the area loop
        /// passes units of every team. It is followed by the system check and the ApplyChance roll.
        /// </summary>
        private void ApplyToSingleTarget(AbilityContext context, UnitEntity target)
        {
            // Confirm filter
            bool isAlly = target.Team == context.Caster.Team;
            if (ValidTargets == TargetTeam.Allies && !isAlly) return;
            if (ValidTargets == TargetTeam.Enemies && isAlly) return;

            if (StatusEffectSystem.Instance == null) return;

            // RNG Check
            if (ApplyChance < 1f && UnityEngine.Random.value > ApplyChance) return;

            // Value goes through GetScaledValue and Duration through context.GetScaledDuration
            // before the effect is built. The fraction-of-MaxHealth rule in CreateEffect is then
            // tested on the scaled value.
            float scaledValue = GetScaledValue(Value, context);
            float scaledDuration = context.GetScaledDuration(Duration);

            var effect = CreateEffect(scaledValue, scaledDuration, context, target);

            if (effect != null)
            {
                // The same instance is applied Stacks times, so a Stacks of 0 or less applies
                // nothing, though VFX still plays.
                for (int i = 0; i < Stacks; i++)
                {
                    StatusEffectSystem.Instance.ApplyEffect(target, effect);
                }
                // VFX plays once per target, whatever the stack count.
                PlayEffectVFX(context, target);
            }
        }

        /// <summary>
        /// Relic modifiers from HonorEventSystem apply only when GameLoopManager reports an Honor
        /// or Ranked match. Each modifier is used only when its total is positive.
        /// </summary>
        private IStatusEffect CreateEffect(float value, float duration, AbilityContext context, UnitEntity target)
        {
            float effectiveDuration = duration;
            // Burn duration is multiplied by (1 + buff): 3 seconds with a buff of 0.5 becomes 4.5.
            // Only the Burn case uses effectiveDuration. Poison, Bleed and the others take the
            // duration as passed in.
            if (EffectType == StatusType.Burn && GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                float buff = HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.BurnDurationMultiplier);
                if (buff > 0) effectiveDuration *= (1f + buff);
            }
            
            // "slow: +1 stack" should increase slow strength (Value), NOT change the EffectId to allow stacking (unless logic dictates otherwise).
            // ApplyStatusEffect puts value in StatModData.Value. StatusEffectSystem handles stacking by increasing Stacks count.
            // If we append +StackValue to Value, the NEXT stack will be even stronger.
            float effectiveValue = value;
            // The slow strength is multiplied the same way: 0.3 with a buff of 0.5 becomes 0.45,
            // applied as -0.45 Speed. Only the Slow case reads effectiveValue.
            if (EffectType == StatusType.Slow && GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                float buff = HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.SlowStackIncrease);
                if (buff > 0) effectiveValue *= (1f + buff);
            }

            IStatusEffect effect;
            switch (EffectType)
            {
                case StatusType.Burn:
                    // With a scaled value of 0.05 on a target with 2000 max health, the damage per
                    // second is 100. A value of 5 is taken as a flat 5.
                    effect = new DamageOverTimeStatusEffect("debuff_burn", "debuff_burn", effectiveDuration, value <= 1f ? target.MaxHealth * value : value, context.Caster.gameObject);
                    break;
                case StatusType.Poison:
                    effect = new DamageOverTimeStatusEffect("debuff_poison", "debuff_poison", duration, value <= 1f ? target.MaxHealth * value : value, context.Caster.gameObject);
                    break;
                case StatusType.Bleed:
                    effect = new DamageOverTimeStatusEffect("debuff_bleed", "debuff_bleed", duration, value <= 1f ? target.MaxHealth * value : value, context.Caster.gameObject);
                    break;
                // Regeneration passes the amount negated, using the same fraction-or-flat rule as
                // the damage cases.
                case StatusType.Regeneration:
                    // Negative DPS is healing
                    effect = new DamageOverTimeStatusEffect("buff_regen", "Regeneration", duration, -(value <= 1f ? target.MaxHealth * value : value), context.Caster.gameObject, true, 2f, 40f);
                    break;
                
                case StatusType.Slow:
                    // The slow is a negative Speed modifier and is marked as not a buff, which
                    // keeps it within reach of CleanseEffect.
                    effect = new StatModifierStatusEffect("debuff_slow", "debuff_slow", duration, false, new StatModData { Stat = StatType.Speed, Value = -effectiveValue });
                    break;
                case StatusType.SpeedBoost:
                    effect = new StatModifierStatusEffect("buff_speed", "Speed", duration, true, new StatModData { Stat = StatType.Speed, Value = value });
                    break;
                case StatusType.AttackBoost:
                    effect = new StatModifierStatusEffect("buff_attack", "Attack", duration, true, new StatModData { Stat = StatType.Attack, Value = value });
                    break;
                case StatusType.Weakness:
                    effect = new StatModifierStatusEffect("debuff_weakness", "debuff_weak", duration, false, new StatModData { Stat = StatType.Attack, Value = -value });
                    break;
                case StatusType.Stun:
                    effect = new CrowdControlStatusEffect("debuff_stun", "debuff_stun", duration, CCType.Stun);
                    break;
                case StatusType.Freeze:
                    effect = new CrowdControlStatusEffect("debuff_freeze", "Freeze", duration, CCType.Stun);
                    break;
                case StatusType.Shield:
                    // Shield size uses the fraction rule: a value of 0.2 on 1500 max health gives
                    // 300.
                    effect = new ShieldStatusEffect("buff_shield", "Shield", duration, value <= 1f ? target.MaxHealth * value : value);
                    break;
                
                case StatusType.Flying:
                    // Flying is the only state override here that passes the extra true argument,
                    // and its value is fixed at 0 rather than taken from Value.
                    effect = new StateOverrideStatusEffect("buff_flying", "Flying", duration, OverrideState.Flying, 0f, true);
                    break;
                case StatusType.Lifesteal:
                    effect = new StateOverrideStatusEffect("buff_lifesteal", "Lifesteal", duration, OverrideState.Lifesteal, value);
                    break;
                case StatusType.Invisibility:
                    effect = new StateOverrideStatusEffect("buff_invisible", "Invisible", duration, OverrideState.Invisible, value);
                    break;
                case StatusType.Intangible:
                    effect = new StateOverrideStatusEffect("buff_intangible", "Intangible", duration, OverrideState.Intangible);
                    break;

                case StatusType.Root:
                    effect = new CrowdControlStatusEffect("debuff_root", "debuff_root", duration, CCType.Root);
                    break;
                case StatusType.Taunt:
                    // Taunt is the only crowd-control case that passes the caster.
                    effect = new CrowdControlStatusEffect("debuff_taunt", "debuff_taunt", duration, CCType.Taunt, context.Caster);
                    break;
                case StatusType.Vulnerable:
                    effect = new StatModifierStatusEffect("debuff_vulnerable", "debuff_vulnerable", duration, false, new StatModData { Stat = StatType.Defense, Value = -value });
                    break;

                // Status types without a case return null, and ApplyToSingleTarget then applies
                // nothing and plays no VFX.
                default:
                    effect = null;
                    break;
            }

            if (effect != null)
            {
                // Every built effect is stamped with the configured EffectType, even when several
                // types share one constructor, as Stun and Freeze do.
                effect.StatusType = EffectType;
            }
            return effect;
        }

        public override string GetDescription()
        {
            // Shows the configured Value and Duration, before scaling and relic modifiers.
            return $"Applies {EffectType} ({Value}) for {Duration}s";
        }
    }

    [System.Serializable]
    /// <summary>
    /// [VIBRAO CALIBRAO] Remove todos os debuffs de aliados e cura.
    /// </summary>
    public class CleanseEffect : AbilityEffect
    {
        [Header("Cleanse Settings")]
        [Tooltip("Remove todos os debuffs")]
        public bool RemoveAllDebuffs = true;
        
        [Tooltip("IDs especficos para remover (se RemoveAllDebuffs = false)")]
        public string[] SpecificDebuffIds;
        
        [Tooltip("Cura por debuff removido")]
        public float HealPerDebuff = 0f;
        
        [Tooltip("Raio do AOE")]
        public float AOERadius = 4f;
        
        [Tooltip("Aplica em rea")]
        public bool IsAOE = false;

        /// <summary>
        /// The area mode ignores the target and cleanses allies around the caster. Single-target
        /// mode needs a living target.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (IsAOE)
            {
                CleanseAllInRange(context);
            }
            else if (target != null && !target.IsDead)
            {
                CleanseTarget(context, target);
            }
        }

        /// <summary>
        /// Only non-buff effects are candidates. For each target, the heal and the feedback depend
        /// on how many ids were removed.
        /// </summary>
        private void CleanseTarget(AbilityContext context, UnitEntity target)
        {
            if (StatusEffectSystem.Instance == null) return;
            
            var effects = StatusEffectSystem.Instance.GetEffects(target);
            int removedCount = 0;
            
            // Ids are gathered first and removed afterwards, so the RemoveEffect calls do not run
            // while the effects collection is being enumerated.
            var toRemove = new List<string>();
            foreach (var effect in effects)
            {
                // Buffs are never removed, whatever RemoveAllDebuffs or SpecificDebuffIds say.
                if (effect.IsBuff) continue; // Skip buffs
                
                // When RemoveAllDebuffs is true, the specific list is not consulted.
                bool shouldRemove = RemoveAllDebuffs || IsInSpecificList(effect.EffectId);
                if (shouldRemove)
                {
                    toRemove.Add(effect.EffectId);
                }
            }
            
            foreach (var id in toRemove)
            {
                StatusEffectSystem.Instance.RemoveEffect(target, id);
                // Counts collected entries. Two debuffs with the same id add 2, even though both
                // RemoveEffect calls use that one id.
                removedCount++;
            }
            
            // Heal based on debuffs removed
            if (HealPerDebuff > 0 && removedCount > 0)
            {
                // The heal is scaled per debuff and then multiplied. For example, 50 scaled to 60
                // with 3 debuffs removed heals 180.
                float scaledHealPerDebuff = GetScaledValue(HealPerDebuff, context);
                float totalHeal = scaledHealPerDebuff * removedCount;
                target.Heal(totalHeal);
            }
            
            // When nothing was removed, no VFX or text appears for this target.
            if (removedCount > 0)
            {
                PlayEffectVFX(context, target);
                if (FloatingTextManager.Instance != null) 
                    FloatingTextManager.Instance.SpawnText(LocalizationExtensions.Loc("combat_text_cleansed", removedCount), target.transform.position + Vector3.up * 1.5f, Color.cyan, 1.2f);
            }
        }
        
        /// <summary>
        /// Only allies are cleansed, and the caster counts as one, within the scaled radius around
        /// the caster.
        /// </summary>
        private void CleanseAllInRange(AbilityContext context)
        {
            float scaledRadius = GetScaledRadius(AOERadius, context);
            Vector3 center = context.Caster.transform.position;
            
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;
            
            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team != context.Caster.Team) continue; // Only allies
                
                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist <= scaledRadius)
                {
                    CleanseTarget(context, unit);
                }
            }
            
            // The area VFX plays even when no ally was in range or had debuffs.
            PlayAOEVFX(context, center, scaledRadius);
        }
        
        /// <summary>
        /// Uses exact string equality. A null array matches nothing, so with RemoveAllDebuffs off
        /// and no array, no debuff is removed.
        /// </summary>
        private bool IsInSpecificList(string effectId)
        {
            if (SpecificDebuffIds == null) return false;
            foreach (var id in SpecificDebuffIds)
            {
                if (id == effectId) return true;
            }
            return false;
        }

        public override string GetDescription()
        {
            // Shows the configured radius and heal, before scaling.
            string desc = IsAOE ? $"Cleanses debuffs from allies in {AOERadius}m" : "Cleanses debuffs from target";
            if (HealPerDebuff > 0) desc += $", heals {HealPerDebuff} per debuff";
            return desc;
        }
    }

    [System.Serializable]
    /// <summary>
    /// [SLOW START, THEN FAST FINISH] Rouba stats de inimigos.
    /// Suporta AOE e acumulao mltipla (at MaxStacks vezes).
    /// </summary>
    public class StatStealEffect : AbilityEffect
    {
        /// <summary>
        /// The three steal fractions are used as modifier values unscaled. Only Duration goes
        /// through context scaling.
        /// </summary>
        [Header("Stat Steal Settings")]
        [Tooltip("Porcentagem de ATK roubada")]
        [Range(0f, 0.5f)]
        public float AttackStealPercent = 0.15f;
        
        [Tooltip("Porcentagem de DEF roubada")]
        [Range(0f, 0.5f)]
        public float DefenseStealPercent = 0.15f;
        
        [Tooltip("Porcentagem de SPD roubada")]
        [Range(0f, 0.5f)]
        public float SpeedStealPercent = 0f;
        
        [Tooltip("Duração do roubo")]
        public float Duration = 10f;
        
        [Tooltip("Máximo de stacks")]
        public int MaxStacks = 3;
        
        [Tooltip("Aplica em área")]
        public bool IsAOE = false;
        
        [Tooltip("Raio do AOE")]
        public float AOERadius = 5f;

        /// <summary>
        /// The area mode centres on the caster and ignores the target. Single-target mode needs a
        /// living target.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;

            if (IsAOE)
            {
                StealFromAllInRange(context);
            }
            else if (target != null && !target.IsDead)
            {
                StealFromTarget(context, target);
            }
        }

        /// <summary>
        /// The same fractions are taken from the target as a debuff and given to the caster as a
        /// buff. Both last the scaled duration, and each uses a fixed id, so repeated steals reach
        /// StatusEffectSystem under the same ids.
        /// </summary>
        private void StealFromTarget(AbilityContext context, UnitEntity target)
        {
            if (StatusEffectSystem.Instance == null) return;
            
            float effectiveDuration = GetScaledDuration(Duration, context);

            // Debuff on target (-stat) - stackable with same ID
            var debuff = new StatModifierStatusEffect(
                "debuff_stat_steal",
                "Stolen Stats",
                effectiveDuration,
                false,
                new StatModData { Stat = StatType.Attack, Value = -AttackStealPercent },
                new StatModData { Stat = StatType.Defense, Value = -DefenseStealPercent },
                new StatModData { Stat = StatType.Speed, Value = -SpeedStealPercent }
            );
            // All three modifiers are always included, even a stat whose fraction is 0.
            StatusEffectSystem.Instance.ApplyEffect(target, debuff);
            
            // Buff on caster (+stat) - stackable
            var buff = new StatModifierStatusEffect(
                "buff_stat_steal",
                "Stolen Stats",
                effectiveDuration,
                true,
                new StatModData { Stat = StatType.Attack, Value = AttackStealPercent },
                new StatModData { Stat = StatType.Defense, Value = DefenseStealPercent },
                new StatModData { Stat = StatType.Speed, Value = SpeedStealPercent }
            );
            // The caster buff is applied once per robbed unit, so an area steal that hits three
            // enemies applies it three times.
            StatusEffectSystem.Instance.ApplyEffect(context.Caster, buff);

            // The VFX plays on the robbed unit, not on the caster.
            PlayEffectVFX(context, target);
        }
        
        /// <summary>
        /// Only living enemies within the scaled radius of the caster are affected. The area VFX
        /// plays even when none are in range.
        /// </summary>
        private void StealFromAllInRange(AbilityContext context)
        {
            float scaledRadius = GetScaledRadius(AOERadius, context);
            Vector3 center = context.Caster.transform.position;
            
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;
            
            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == context.Caster.Team) continue;
                
                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist <= scaledRadius)
                {
                    StealFromTarget(context, unit);
                }
            }
            
            PlayAOEVFX(context, center, scaledRadius);
        }

        /// <summary>
        /// P0 prints fractions as whole percentages, so 0.15 shows as 15 percent. Stats with a zero
        /// fraction are left out.
        /// </summary>
        public override string GetDescription()
        {
            string desc = "Steals ";
            if (AttackStealPercent > 0) desc += $"{AttackStealPercent:P0} ATK ";
            if (DefenseStealPercent > 0) desc += $"{DefenseStealPercent:P0} DEF ";
            if (SpeedStealPercent > 0) desc += $"{SpeedStealPercent:P0} SPD ";
            desc += $"for {Duration}s (max {MaxStacks} stacks)";
            return desc;
        }
    }
}
