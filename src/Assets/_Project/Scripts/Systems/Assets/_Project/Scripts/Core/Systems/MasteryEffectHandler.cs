/*
 * Turns active team-synergy effects into combat behaviour for player units. It subscribes in
 * OnEnable to synergy, game-phase and battle events, but only on singletons that already exist, so
 * those systems must be created first. When combat starts it applies regeneration, shield and
 * thorns status effects and records their ids per unit, and the Resolution and Setup phases remove
 * the recorded effects. Damage, cast and kill events roll burn, stun, execute, spell-vamp and
 * on-kill area effects. Every effect applies only to a unit that DoesUnitContributeToSynergy
 * reports as contributing to the effect's source synergy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Systems.Synergy;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Core.VFX;
using Forge.Core.Abilities;

namespace Forge.Core.Systems
{
    public class MasteryEffectHandler : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; any later instance destroys its own GameObject.
        /// </summary>
        public static MasteryEffectHandler Instance { get; private set; }

        /// <summary>
        /// Synergy ids whose active tier is a mastery tier; the set check keeps OnMasteryActivated
        /// from firing twice for the same synergy.
        /// </summary>
        private HashSet<string> _activeMasteries = new HashSet<string>();
        /// <summary>
        /// Ids of the status effects this handler applied, grouped by unit, so
        /// ClearAllMasteryEffects removes only those effects.
        /// </summary>
        private Dictionary<UnitEntity, List<string>> _appliedEffects = new Dictionary<UnitEntity, List<string>>();

        public event Action<string> OnMasteryActivated;
        public event Action<string> OnMasteryDeactivated;

        public IReadOnlyCollection<string> ActiveMasteries => _activeMasteries;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// A singleton that appears after this point is never subscribed until the component is
        /// disabled and enabled again.
        /// </summary>
        private void OnEnable()
        {
            if (TeamSynergySystem.Instance != null)
            {
                TeamSynergySystem.Instance.OnSynergyActivated += OnSynergyActivated;
                TeamSynergySystem.Instance.OnSynergyDeactivated += OnSynergyDeactivated;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnDamageDealt += OnDamageDealt;
                BattleEventBus.Instance.OnAbilityExecuted += OnAbilityExecuted;
                BattleEventBus.Instance.OnEntityKilled += OnEntityKilled;
            }
        }

        /// <summary>
        /// Mirrors OnEnable so that a destroyed or disabled handler gets no further callbacks.
        /// </summary>
        private void OnDisable()
        {
            if (TeamSynergySystem.Instance != null)
            {
                TeamSynergySystem.Instance.OnSynergyActivated -= OnSynergyActivated;
                TeamSynergySystem.Instance.OnSynergyDeactivated -= OnSynergyDeactivated;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnDamageDealt -= OnDamageDealt;
                BattleEventBus.Instance.OnAbilityExecuted -= OnAbilityExecuted;
                BattleEventBus.Instance.OnEntityKilled -= OnEntityKilled;
            }
        }

        private void OnSynergyActivated(SynergyDefinitionSO synergy, SynergyTierDefinition tier)
        {
            // The mastery event fires only on the first activation. The activation VFX plays on
            // every activation of a mastery tier, including repeats of one already active.
            if (tier.IsMastery && !_activeMasteries.Contains(synergy.SynergyId))
            {
                _activeMasteries.Add(synergy.SynergyId);
                OnMasteryActivated?.Invoke(synergy.SynergyId);

                TriggerSynergyVFXOnAllUnits(synergy.ActivationVFX, synergy);
            }
            else if (tier.IsMastery)
            {
                TriggerSynergyVFXOnAllUnits(synergy.ActivationVFX, synergy);
            }

            // Tier VFX run separately from the mastery branch, so a mastery tier that also has
            // tier VFX plays both.
            if (tier.TierVFX != null && tier.TierVFX.MainPrefab != null)
            {
                TriggerSynergyVFXOnAllUnits(tier.TierVFX, synergy);
            }
        }

        private void OnSynergyDeactivated(SynergyDefinitionSO synergy)
        {
            // Runs for any synergy, but only ids added as masteries are in the set, so other
            // deactivations do nothing.
            if (_activeMasteries.Contains(synergy.SynergyId))
            {
                _activeMasteries.Remove(synergy.SynergyId);
                OnMasteryDeactivated?.Invoke(synergy.SynergyId);
            }
        }

        private void TriggerSynergyVFXOnAllUnits(Forge.Core.VFX.VFXDefinition vfx, SynergyDefinitionSO sourceSynergy = null)
        {
            if (vfx == null || vfx.MainPrefab == null || BattleManager.Instance == null) return;
            if (VFXPoolManager.Instance == null) return;

            // OPTIMIZATION: Reuse single context for all units
            AbilityContext context = default;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                // Skips missing, dead and non-player units.
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;

                // If we have a source synergy, verify this unit contributes to it
                if (sourceSynergy != null && !TeamSynergySystem.Instance.DoesUnitContributeToSynergy(unit, sourceSynergy))
                {
                    continue;
                }

                var vfxController = VFXPoolManager.Instance.Get(vfx, context);
                if (vfxController != null)
                {
                    vfxController.transform.position = unit.transform.position + vfx.PositionOffset;
                }
            }
        }

        private void OnPhaseChanged(GamePhase phase)
        {
            // Combat applies the start-of-fight effects, and Resolution or Setup strips them.
            // Other phases leave everything as it is.
            if (phase == GamePhase.Combat)
            {
                ApplyCombatStartEffects();
            }
            else if (phase == GamePhase.Resolution || phase == GamePhase.Setup)
            {
                ClearAllMasteryEffects();
            }
        }

        private void ApplyCombatStartEffects()
        {
            if (BattleManager.Instance == null) return;

            // Each list is built once before the unit loop instead of once per unit.
            var regenEffects = GetActiveEffects(SynergyEffectType.Regeneration);
            var shieldEffects = GetActiveEffects(SynergyEffectType.Shield);
            var thornsEffects = GetActiveEffects(SynergyEffectType.Thorns);

            // A unit gets one status effect for each matching effect it contributes to, so two
            // shield synergies give two applications.
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;

                foreach (var effect in regenEffects)
                {
                    if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(unit, effect.SourceSynergy)) continue;
                    ApplyRegeneration(unit, effect.Definition);
                }

                foreach (var effect in shieldEffects)
                {
                    if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(unit, effect.SourceSynergy)) continue;
                    ApplyShield(unit, effect.Definition);
                }

                foreach (var effect in thornsEffects)
                {
                    if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(unit, effect.SourceSynergy)) continue;
                    ApplyThorns(unit, effect.Definition);
                }
            }
        }

        private void OnDamageDealt(DamageEventData data)
        {
            var attacker = data.Attacker?.GetComponent<UnitEntity>();
            var target = data.Target?.GetComponent<UnitEntity>();

            // Only hits from player units on living targets can trigger mastery effects.
            if (attacker == null || target == null || target.IsDead) return;
            if (attacker.Team != Team.Player) return;

            var burnEffects = GetActiveEffects(SynergyEffectType.Burn);
            foreach (var effect in burnEffects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(attacker, effect.SourceSynergy)) continue;

                // Random.value lies in [0, 1], so a TriggerChance of 0.25 fires about a quarter of
                // the time and a value of 1 or more always fires.
                if (UnityEngine.Random.value <= effect.Definition.TriggerChance)
                {
                    ApplyFireBurn(target, data.Attacker, effect.Definition);
                }
            }

            // Stun can only be rolled on critical hits.
            if (data.IsCritical)
            {
                var stunEffects = GetActiveEffects(SynergyEffectType.Stun);
                foreach (var effect in stunEffects)
                {
                    if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(attacker, effect.SourceSynergy)) continue;

                    if (UnityEngine.Random.value <= effect.Definition.TriggerChance)
                    {
                        ApplyStun(target, effect.Definition);
                    }
                }
            }

            var executeEffects = GetActiveEffects(SynergyEffectType.ExecuteThreshold);
            foreach (var effect in executeEffects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(attacker, effect.SourceSynergy)) continue;

                // Executes when the target's health fraction is at or below PrimaryValue. The
                // MaxHealth check avoids dividing by zero.
                if (target.MaxHealth > 0 && target.CurrentHealth / target.MaxHealth <= effect.Definition.PrimaryValue)
                {
                    // Deals one more than the remaining health.
                    target.TakeDamage(target.CurrentHealth + 1, data.Attacker);
                    Debug.Log($"<color=red>[MasteryEffectHandler]</color> Execute triggered on {target.name}!");
                }
            }
        }

        private void OnAbilityExecuted(GameObject casterObj, AbilitySO ability)
        {
            var lifestealEffects = GetActiveEffects(SynergyEffectType.SpellVamp);
            // Returns before any component lookup when no spell-vamp effect is active.
            if (lifestealEffects.Count == 0) return;

            var caster = casterObj.GetComponent<UnitEntity>();
            if (caster == null || caster.Team != Team.Player || caster.IsDead) return;

            foreach (var effect in lifestealEffects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(caster, effect.SourceSynergy)) continue;

                // Only effects whose trigger is OnAbilityCast heal. The heal is MaxHealth ×
                // PrimaryValue, so 800 × 0.05 heals 40.
                if (effect.Definition.Trigger == SynergyEffectTrigger.OnAbilityCast)
                {
                    var healAmount = caster.MaxHealth * effect.Definition.PrimaryValue;
                    caster.Heal(healAmount);
                }
            }
        }

        private void OnEntityKilled(GameObject killerObj, GameObject victimObj)
        {
            if (killerObj == null || victimObj == null) return;

            var killer = killerObj.GetComponent<UnitEntity>();
            if (killer == null || killer.Team != Team.Player) return;

            var aoeEffects = GetActiveEffects(SynergyEffectType.OnKillEffect);
            if (aoeEffects.Count == 0) return;

            var killPos = victimObj.transform.position;

            foreach (var effect in aoeEffects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(killer, effect.SourceSynergy)) continue;

                // Effects with any other trigger are ignored here, even though their type is
                // OnKillEffect.
                if (effect.Definition.Trigger != SynergyEffectTrigger.OnKill) continue;
                // This is the inverse of the "<=" roll used on damage: the effect is skipped when
                // the roll exceeds the chance.
                if (UnityEngine.Random.value > effect.Definition.TriggerChance) continue;

                // The base damage is the killer's total attack damage × PrimaryValue, so 120 × 0.5
                // gives 60 before falloff.
                var baseAOEDamage = Systems.Effects.StatModifierCalculator.GetTotalAttackDamage(killer) * effect.Definition.PrimaryValue;
                // A SecondaryValue of zero or less falls back to a radius of 2.5.
                var radius = effect.Definition.SecondaryValue > 0 ? effect.Definition.SecondaryValue : 2.5f;

                ApplyAOEDamage(killPos, radius, baseAOEDamage, killerObj, Team.Enemy);

                if (VFXPoolManager.Instance != null)
                {
                    // Loaded from Resources on every trigger. If the asset is missing, only the
                    // visual is skipped, because the damage has already been applied.
                    var aoeVfx = Resources.Load<VFXDefinition>("Config/VFXDefinitions/vfx_archetype_fire_aoe");
                    if (aoeVfx != null)
                    {
                        var aoeCtrl = VFXPoolManager.Instance.Get(aoeVfx, default);
                        if (aoeCtrl != null)
                            aoeCtrl.Play(VFXPlayParams.ForAOE(killPos, radius, new Color(1.15f, 0.35f, 0f, 0.72f), 1f));
                    }
                }

                Debug.Log($"<color=orange>[MasteryEffectHandler]</color> Ash Explosion at {killPos}, dmg={baseAOEDamage:F1}, r={radius}");
            }
        }

        private void ApplyAOEDamage(Vector3 center, float radius, float damage, GameObject source, Team targetTeam)
        {
            if (BattleManager.Instance == null) return;

            var allUnits = BattleManager.Instance.GetAllUnits();
            foreach (var unit in allUnits)
            {
                // Only living units of targetTeam are hit; the caller passes Team.Enemy.
                if (unit == null || unit.IsDead || unit.Team != targetTeam) continue;

                var distance = Vector3.Distance(center, unit.transform.position);
                if (distance <= radius)
                {
                    // Falloff is linear, from full damage at the centre to half at the edge. With
                    // radius 2.5 and distance 1.25 the factor is 0.75, so 60 damage becomes 45.
                    var falloff = Mathf.Lerp(1f, 0.5f, distance / radius);
                    unit.TakeDamage(damage * falloff, source);
                }
            }
        }

        private void ApplyRegeneration(UnitEntity unit, SynergyEffectDefinition config)
        {
            if (StatusEffectSystem.Instance == null) return;

            // Each tick heals half of MaxHealth × PrimaryValue. With 1000 health and 0.02 that is
            // 10 per tick, and the interval argument is 2 seconds.
            var healPerTick = unit.MaxHealth * config.PrimaryValue / 2f;
            var regenEffect = new DamageOverTimeStatusEffect(
                "synergy_regen",
                "Synergy Regen",
                -1f, // Permanent during combat
                -healPerTick, // Negative damage = healing
                null,
                true, // isHeal
                2f, // tickInterval
                40f
            );
            regenEffect.StatusType = StatusType.Regeneration;

            StatusEffectSystem.Instance.ApplyEffect(unit, regenEffect);
            // Recorded so that the next Resolution or Setup phase removes it.
            TrackAppliedEffect(unit, regenEffect.EffectId);
        }

        private void ApplyShield(UnitEntity unit, SynergyEffectDefinition config)
        {
            if (StatusEffectSystem.Instance == null) return;

            // With 1000 MaxHealth and PrimaryValue 0.2 the shield is 200. An honor absorption
            // bonus of 0.5 raises it to 300.
            var shieldAmount = unit.MaxHealth * config.PrimaryValue;

            // Apply honor relic shield absorption bonus
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked &&
                HonorEventSystem.Instance != null)
            {
                var absorptionBonus = HonorEventSystem.Instance.GetTotalEffectValue(
                    Data.Events.RelicEffectType.IncreaseShieldAbsorption);
                if (absorptionBonus > 0f)
                    shieldAmount *= 1f + absorptionBonus;
            }

            var shield = new ShieldStatusEffect(
                "synergy_shield",
                "Synergy Shield",
                -1f, // Duration
                shieldAmount
            );
            shield.StatusType = StatusType.Shield;

            StatusEffectSystem.Instance.ApplyEffect(unit, shield);
            TrackAppliedEffect(unit, shield.EffectId);
        }

        private void ApplyThorns(UnitEntity unit, SynergyEffectDefinition config)
        {
            if (StatusEffectSystem.Instance == null) return;

            var reflectPercent = config.PrimaryValue;
            // A SecondaryValue of zero or less allows 9999 hits. Other values are truncated by the
            // cast, so 2.7 gives 2.
            var maxHits = config.SecondaryValue > 0 ? (int)config.SecondaryValue : 9999;

            var thorns = new ReflectStatusEffect(
                "synergy_thorns",
                "Synergy Thorns",
                -1f, // Duration
                reflectPercent,
                maxHits
            );
            thorns.StatusType = StatusType.Reflect;

            StatusEffectSystem.Instance.ApplyEffect(unit, thorns);
            TrackAppliedEffect(unit, thorns.EffectId);
        }

        private void ApplyStun(UnitEntity target, SynergyEffectDefinition config)
        {
            if (StatusEffectSystem.Instance == null) return;

            // A PrimaryValue of zero or less falls back to a 1-second stun.
            var stunDuration = config.PrimaryValue > 0 ? config.PrimaryValue : 1f;
            var freeze = new FreezeStatusEffect(
                "synergy_stun",
                "Seismic Impact",
                stunDuration,
                0f
            );
            freeze.StatusType = StatusType.Stun;

            StatusEffectSystem.Instance.ApplyEffect(target, freeze);
            TrackAppliedEffect(target, freeze.EffectId);

            Debug.Log($"<color=yellow>[MasteryEffectHandler]</color> Stun applied to {target.name} for {stunDuration}s");
        }

        private void ApplyFireBurn(UnitEntity target, GameObject source, SynergyEffectDefinition config)
        {
            // The duration comes from SecondaryValue, and an honor bonus scales it: 3 s with a
            // bonus of 0.5 becomes 4.5 s.
            var burnDuration = config.SecondaryValue;

            // Apply honor relic burn duration bonus
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked &&
                HonorEventSystem.Instance != null)
            {
                var burnBonus = HonorEventSystem.Instance.GetTotalEffectValue(
                    Data.Events.RelicEffectType.BurnDurationMultiplier);
                if (burnBonus > 0f)
                    burnDuration *= 1f + burnBonus;
            }

            // The per-tick damage is the target's MaxHealth × PrimaryValue, with a tick interval
            // of 1 second and the attacker as the source.
            var burnDown = target.MaxHealth * config.PrimaryValue;
            var burn = new DamageOverTimeStatusEffect(
                "synergy_burn",
                "Synergy Burn",
                burnDuration,
                burnDown,
                source,
                false,
                1f,
                0f
            );
            burn.StatusType = StatusType.Burn;

            StatusEffectSystem.Instance.ApplyEffect(target, burn);
            TrackAppliedEffect(target, burn.EffectId);
        }

        public bool HasMastery(string synergyId)
        {
            return _activeMasteries.Contains(synergyId);
        }

        /// <summary>
        /// Sums PrimaryValue over every armor-penetration effect the attacker contributes to, then
        /// clamps the sum to [0, 1], so 0.3 + 0.8 returns 1. The loop only reaches
        /// TeamSynergySystem.Instance when GetActiveEffects found that system.
        /// </summary>
        public float GetArmorPenetration(UnitEntity attacker)
        {
            var totalBonus = 0f;

            var effects = GetActiveEffects(SynergyEffectType.ArmorPenetration);
            foreach (var effect in effects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(attacker, effect.SourceSynergy)) continue;
                totalBonus += effect.Definition.PrimaryValue;
            }

            return Mathf.Clamp01(totalBonus);
        }

        /// <summary>
        /// Works the same way as GetArmorPenetration, but for dodge effects on the defender.
        /// </summary>
        public float GetDodgeBonus(UnitEntity defender)
        {
            var totalBonus = 0f;

            var effects = GetActiveEffects(SynergyEffectType.DodgeBonus);
            foreach (var effect in effects)
            {
                if (!TeamSynergySystem.Instance.DoesUnitContributeToSynergy(defender, effect.SourceSynergy)) continue;
                totalBonus += effect.Definition.PrimaryValue;
            }

            return Mathf.Clamp01(totalBonus);
        }

        /// <summary>
        /// Returns the incoming damage unchanged when there is no status system or no active
        /// shield. Otherwise it returns what the shield's AbsorbDamage gives back.
        /// </summary>
        public float ProcessDamageWithShield(UnitEntity target, float incomingDamage)
        {
            var shield = StatusEffectSystem.Instance?.GetActiveShield(target);
            if (shield == null) return incomingDamage;

            return shield.AbsorbDamage(incomingDamage);
        }

        private void ClearAllMasteryEffects()
        {
            // Removes every recorded id from its unit, then empties the map. If the status system
            // is missing, the ids are still dropped.
            foreach (var kvp in _appliedEffects)
            {
                foreach (var effectId in kvp.Value)
                {
                    StatusEffectSystem.Instance?.RemoveEffect(kvp.Key, effectId);
                }
            }
            _appliedEffects.Clear();
        }

        /// <summary>
        /// One entry per unit and id. Repeated applications reuse fixed ids such as "synergy_burn",
        /// so the list does not grow on every proc.
        /// </summary>
        private void TrackAppliedEffect(UnitEntity unit, string effectId)
        {
            if (!_appliedEffects.ContainsKey(unit))
            {
                _appliedEffects[unit] = new List<string>();
            }
            if (!_appliedEffects[unit].Contains(effectId))
            {
                _appliedEffects[unit].Add(effectId);
            }
        }

        /// <summary>
        /// Builds a new list on every call with the active effects of the given type. It returns an
        /// empty list when the synergy system or its effect collection is missing, and skips
        /// entries with no definition.
        /// </summary>
        private List<TeamSynergySystem.ActiveSynergyEffect> GetActiveEffects(SynergyEffectType type)
        {
            var results = new List<TeamSynergySystem.ActiveSynergyEffect>();
            if (TeamSynergySystem.Instance == null) return results;

            // Defensive against Collection unavailability or null returns
            var effects = TeamSynergySystem.Instance.GetActiveSynergyEffects();
            if (effects == null) return results;

            foreach (var effect in effects)
            {
                if (effect.Definition != null && effect.Definition.EffectType == type)
                {
                    results.Add(effect);
                }
            }
            return results;
        }
    }
}
