/*
 * Runs one unit's basic attacks: it picks a target (a taunter if one is active, otherwise the
 * nearest enemy), starts a windup once cooldown, stun state and range allow, and after the
 * cast-point delay lands the hit as direct damage or a homing projectile. UpdateCooldown is the
 * only place a pending windup resolves, so it must be ticked every frame for attacks to land. It
 * also refreshes taunts and clears dead targets. Stats and target are captured at windup start in
 * the pending fields and read back at the hit. Status effects feed stun checks, taunts, damage
 * boosts and lifesteal.
 */
using Forge.Core.Abilities;
using Forge.Core.Abilities.VFX;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Settings;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Effects;
using Forge.Core.Systems.Events;
using Forge.View.Animation;
using System;
using UnityEngine;
using Forge.Core.StatusEffects;

namespace Forge.Core.Logic.Handlers
{
    public class UnitCombatHandler
    {
        private readonly UnitEntity _owner;
        private readonly Transform _transform;
        private readonly UnitAbilityHandler _abilityHandler;

        
        /// <summary>
        /// Set in Initialize: the orchestrator's shared config if there is one, otherwise a
        /// default-constructed instance.
        /// </summary>
        private CombatTimingConfig _config;
        
        /// <summary>
        /// Seconds until the next attack may start; CanAttack blocks while this is above zero. The
        /// windup starts counting down inside this same interval, it is not added on top.
        /// </summary>
        private float _attackCooldownTimer = 0f;
        private bool _isCastingAttack = false;
        /// <summary>
        /// Seconds left in the current windup; only ticks while _isCastingAttack is true.
        /// </summary>
        private float _castPointTimer = 0f;
        
        /// <summary>
        /// Snapshot taken at windup start, so the hit uses the stats and target chosen then even if
        /// CurrentTarget changes mid-windup.
        /// </summary>
        private UnitStatsSO _pendingStats;
        private UnitEntity _pendingTarget;
        
        private UnitEntity _currentTarget;    
        /// <summary>
        /// Overrides _currentTarget through CurrentTarget and FindTarget.
        /// </summary>
        private UnitEntity _forcedTarget;
        
        public event Action OnAttackWindupStarted;
        public event Action OnAttackHit;
        public event Action OnAttackPerformed;
        public event Action<bool> OnCriticalHit;     
        public event Action OnTargetDied;

        /// <summary>
        /// A forced target wins here even when dead; the next CheckTargetStatus clears it.
        /// </summary>
        public UnitEntity CurrentTarget => _forcedTarget ?? _currentTarget;
        public bool HasForcedTarget => _forcedTarget != null && !_forcedTarget.IsDead;
        public bool IsAttacking => _isCastingAttack;
        
        public bool CanAttack 
        {
            get
            {
                // Blocked during cooldown, during an unfinished windup, or while stunned or
                // asleep; with no orchestrator, attacking is allowed.
                if (_attackCooldownTimer > 0 || _isCastingAttack || IsStunned()) return false;
                var orchestrator = CombatOrchestrator.Instance;
                return orchestrator == null || orchestrator.IsAttackingAllowed();
            }
        }

        public UnitCombatHandler(UnitEntity owner, Transform transform, UnitAbilityHandler abilityHandler)
        {
            _owner = owner;
            _transform = transform;
            _abilityHandler = abilityHandler;
        }

        public void Initialize(UnitStatsSO stats)
        {
            Reset(stats);
            _config = CombatOrchestrator.Instance?.TimingConfig ?? ScriptableObject.CreateInstance<CombatTimingConfig>();
        }
        
        public void Reset(UnitStatsSO stats)
        {
            _attackCooldownTimer = 0f;
            _isCastingAttack = false;
            _castPointTimer = 0f;
            _currentTarget = null;
            _forcedTarget = null;
            _pendingStats = null;
            _pendingTarget = null;
        }

        public void OnBattleStart(UnitStatsSO stats, ElementType element, Team team)
        {
            // Random 0 to 0.5 second delay staggers the first swings of units that start the
            // battle together.
            _attackCooldownTimer = UnityEngine.Random.Range(0f, 0.5f);
            _isCastingAttack = false;
            _forcedTarget = null;
        }

        public void UpdateCooldown(float deltaTime)
        {
            // The timer may go below zero; CanAttack only tests for greater than zero.
            if (_attackCooldownTimer > 0) _attackCooldownTimer -= deltaTime;

            if (_isCastingAttack)
            {
                _castPointTimer -= deltaTime;
                // The hit lands on the first update where the timer reaches zero; any overshoot is
                // dropped.
                if (_castPointTimer <= 0)
                {
                    ExecuteAttackHit();
                }
            }

            // Taunt refresh runs first so the death check can then clear a forced target that has
            // died.
            UpdateTauntTarget();
            CheckTargetStatus();
        }

        private void CheckTargetStatus()
        {
            // OnTargetDied fires on every update in which the current target is found dead, then
            // both references to it are cleared.
            if (CurrentTarget != null && CurrentTarget.IsDead)
            {
                OnTargetDied?.Invoke();
                if (_forcedTarget != null && _forcedTarget.IsDead) _forcedTarget = null;
                ClearTarget();
            }
        }

        public void FindTarget()
        {
            if (HasForcedTarget)
            {
                _currentTarget = _forcedTarget;
                return;
            }

            // A living target is kept; the nearest-enemy search runs only when there is none, and
            // the target stays null without a BattleManager.
            if (_currentTarget == null || _currentTarget.IsDead)
            {
                _currentTarget = BattleManager.Instance?.GetNearestEnemy(_owner);
            }
        }

        public void SetTarget(UnitEntity target)
        {
            _currentTarget = target;
        }

        public void ClearTarget()
        {
            _currentTarget = null;
        }

        public void SetForcedTarget(UnitEntity target)
        {
            _forcedTarget = target;
        }

        public void ClearForcedTarget()
        {
            _forcedTarget = null;
        }

        public bool TryPerformAttack(UnitStatsSO stats)
        {
            if (!CanAttack) return false;

            UnitEntity target = CurrentTarget;
            if (target == null || target.IsDead) return false;

            // Starting allows 0.5 units of slack past AttackRange, while the hit allows 1.5. With
            // AttackRange 2, a swing starts within 2.5 and lands within 3.5.
            if (Vector3.Distance(_transform.position, target.transform.position) > stats.AttackRange + 0.5f) return false;

            StartAttackWindup(stats, target);
            return true;
        }

        private void StartAttackWindup(UnitStatsSO stats, UnitEntity target)
        {
            _isCastingAttack = true;
            _pendingStats = stats;
            _pendingTarget = target;

            // The modifier adds to 1, so +0.3 gives 1.3; the 0.1 floor keeps a large negative
            // modifier from stopping or reversing attacks.
            float attackSpeedMod = Mathf.Max(0.1f, 1f + StatModifierCalculator.GetAttackSpeedModifier(_owner));
            float finalSpeed = Mathf.Max(0.1f, stats.AttackSpeed * _owner.CurrentStage.GetStatMultiplier() * attackSpeedMod);
            
            float windup = stats.IsRanged ? (_config?.RangedWindup ?? 0.3f) : (_config?.MeleeWindup ?? 0.25f);
            
            // Example: AttackSpeed 2, stage multiplier 1, modifier 1.3 gives finalSpeed 2.6; a
            // melee windup of 0.25 becomes about 0.096 s and the cooldown about 0.385 s.
            _castPointTimer = windup / finalSpeed;
            _attackCooldownTimer = 1f / finalSpeed;

            OnAttackWindupStarted?.Invoke();
            // OnAttackPerformed fires at windup start, not at impact; OnAttackHit marks the
            // impact.
            OnAttackPerformed?.Invoke();
        }

        private void ExecuteAttackHit()
        {
            // Cleared before the checks so the windup ends even when the hit is dropped.
            _isCastingAttack = false;
            
            // A dead or out-of-range target drops the hit with no damage, while the cooldown
            // already set keeps running.
            if (_pendingStats == null || _pendingTarget == null || _pendingTarget.IsDead) return;
            if (Vector3.Distance(_transform.position, _pendingTarget.transform.position) > _pendingStats.AttackRange + 1.5f) return;

            BattleEventBus.Instance?.TriggerAttackPerformed(_owner.gameObject, _pendingTarget.gameObject);
            PerformBasicAttack(_pendingStats, _pendingTarget);
            OnAttackHit?.Invoke();
        }

        private void PerformBasicAttack(UnitStatsSO stats, UnitEntity target)
        {
            float damageMod = 1f;
            bool forceCrit = false;
            if (StatusEffectSystem.Instance != null)
            {
                var effects = StatusEffectSystem.Instance.GetEffects(_owner);
                // Invisibility is consumed for its multiplier; otherwise a pending next-attack
                // boost multiplies damage, may force a crit, and is consumed. Several effects
                // multiply together, so 1.5 and 2 give 3.
                foreach (var effect in effects)
                {
                    if (effect is StateOverrideStatusEffect state)
                    {
                        if (state.IsInvisible)
                        {
                            damageMod *= state.ConsumeInvisibility();
                        }
                        else if (state.HasNextAttackBoost(out float boost, out bool crit))
                        {
                            damageMod *= boost;
                            forceCrit |= crit;
                            state.ConsumeNextAttack();
                        }
                    }
                }
            }

            // forceCrit is passed to the calculator and also ORed in below, so a forced crit
            // always raises the crit event and flag.
            var result = DamageCalculator.Calculate(_owner.gameObject, target.gameObject, null, forceCritical: forceCrit);
            float dmg = result.FinalDamage * damageMod;

            if (result.IsCritical || forceCrit) OnCriticalHit?.Invoke(true);
            if (result.IsElementalAdvantage && ElementalDamageSystem.Instance != null)
                ElementalDamageSystem.Instance.ShowDamageModifierFeedback(target.transform.position + Vector3.up, ElementalRelation.Strong);

            // A ranged unit without a projectile prefab deals its damage instantly, like melee.
            if (stats.IsRanged && stats.ProjectilePrefab != null)
            {
                SpawnProjectile(stats, dmg, target, result.IsCritical || forceCrit);
            }
            else
            {
                // Lifesteal and ability notification only follow when TakeDamage reports true.
                if (target.TakeDamage(dmg, _owner.gameObject, result.IsCritical || forceCrit))
                {
                    ApplyLifesteal(dmg, target);
                    _abilityHandler?.NotifyAttack(target);
                }
            }
        }

        private void ApplyLifesteal(float damageDealt, UnitEntity target)
        {
            float totalLifesteal = GetTotalLifestealPercent();
            if (totalLifesteal > 0f)
            {
                // Example: 100 damage with effects giving 0.1 and 0.05 lifesteal heals 15.
                _owner.Heal(damageDealt * totalLifesteal);
            }
        }

        private float GetTotalLifestealPercent()
        {
            // Lifesteal values from all override effects are summed with no cap; zero without a
            // status system.
            if (StatusEffectSystem.Instance == null) return 0f;

            float totalLifesteal = 0f;
            var effects = StatusEffectSystem.Instance.GetEffects(_owner);
            foreach (var effect in effects)
            {
                if (effect is StateOverrideStatusEffect state)
                {
                    totalLifesteal += state.GetLifesteal();
                }
            }
            return totalLifesteal;
        }

        private void SpawnProjectile(UnitStatsSO stats, float damage, UnitEntity target, bool isCrit)
        {
            GameObject projObj = UnityEngine.Object.Instantiate(
                stats.ProjectilePrefab, 
                _transform.position + Vector3.up, 
                Quaternion.identity
            );
            
            var proj = projObj.GetComponent<AbilityProjectile>();
            // Prefabs without the projectile component get one added so Initialize can always be
            // called.
            if (proj == null) proj = projObj.AddComponent<AbilityProjectile>();

            // Direction comes from the two root positions although the spawn point is one unit
            // higher; homing corrects the course in flight.
            Vector3 dir = (target.transform.position - _transform.position).normalized;
            
            // Crit is already decided here: CritChance 1 or 0 with a multiplier of 1 marks the
            // crit without scaling damage again, and elemental scaling is off so the calculated
            // damage is used as is.
            proj.Initialize(new AbilityProjectileConfig
            {
                Caster = _owner,
                Target = target,
                Direction = dir,
                Speed = stats.ProjectileSpeed,
                Damage = damage,
                Element = _owner.Element,
                IsHoming = true,
                HomingStrength = 10f,
                CanCrit = true,
                CritChance = isCrit ? 1.0f : 0f,
                CritMultiplier = 1.0f,
                ApplyElementalDamage = false,
                OnHitCallback = () => {
                    // Lifesteal is read at impact, so effects gained or lost during flight count,
                    // and a dead attacker does not heal.
                    float totalLifesteal = GetTotalLifestealPercent();
                    if (totalLifesteal > 0f && !_owner.IsDead)
                    {
                        _owner.Heal(damage * totalLifesteal);
                    }
                    _abilityHandler?.NotifyAttack(target);
                }
            });
        }

        /// <summary>
        /// Stun and sleep both block attacks through CanAttack.
        /// </summary>
        private bool IsStunned() => StatusEffectSystem.Instance != null &&
                                    (StatusEffectSystem.Instance.HasEffect(_owner, "debuff_stun") ||
                                     StatusEffectSystem.Instance.HasEffect(_owner, "debuff_sleep"));

        private void UpdateTauntTarget()
        {
            if (StatusEffectSystem.Instance == null) return;

            var effects = StatusEffectSystem.Instance.GetEffects(_owner);
            foreach (var effect in effects)
            {
                // The first taunt with a living taunter becomes the forced target and ends the
                // scan.
                if (effect is CrowdControlStatusEffect cc && cc.Type == CCType.Taunt)
                {
                    if (cc.Taunter != null && !cc.Taunter.IsDead)
                    {
                        _forcedTarget = cc.Taunter;
                        return;
                    }
                }
            }

            // A forced target survives while any crowd-control effect remains, taunt or not. A
            // target set through SetForcedTarget is cleared on the next update if the owner has no
            // crowd control.
            if (_forcedTarget != null)
            {
                bool hasAnyCC = false;
                foreach (var effect in effects)
                {
                    if (effect is CrowdControlStatusEffect) { hasAnyCC = true; break; }
                }
                if (!hasAnyCC) _forcedTarget = null;
            }
        }

        public float GetDistanceToTarget()
        {
            // MaxValue with no target makes IsInAttackRange false for any finite range.
            if (CurrentTarget == null) return float.MaxValue;
            return Vector3.Distance(_transform.position, CurrentTarget.transform.position);
        }

        public bool IsInAttackRange(float range)
        {
            return GetDistanceToTarget() <= range;
        }
    }
}
