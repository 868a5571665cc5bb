/*
 * Runs one unit's abilities during battle. Triggers arrive from BattleEventBus damage, kill and
 * heal events, from the public Notify methods and from Update's periodic and low-health checks.
 * Each trigger builds an AbilityContext and passes the gates in TryQueueAbility before joining a
 * FIFO queue. Update releases at most one queued ability per GLOBAL_QUEUE_DELAY; execution then
 * plays VFX, may be deferred by the cast delay, re-applies the cooldown, raises events and lets
 * living allies react with their OnAbilityCast abilities. Initialize subscribes to the bus and
 * Dispose unsubscribes, so the two calls belong together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Core.VFX;
using Forge.Core.Abilities.VFX;
using Forge.Core.Abilities.Debug;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Plain object owned by a unit; it has no Unity update of its own, so the owner must call
    /// Update each frame for cooldowns, timers and the queue to advance.
    /// </summary>
    public class UnitAbilityHandler
    {
        private List<AbilitySO> _abilities = new List<AbilitySO>();
        /// <summary>
        /// An ability is on cooldown exactly while it has a key here; the value is the seconds
        /// left, and expired entries are removed instead of being kept at zero.
        /// </summary>
        private Dictionary<AbilitySO, float> _cooldowns = new Dictionary<AbilitySO, float>();
        /// <summary>
        /// Seconds gathered toward each Periodic ability's next attempt; entries are created lazily
        /// on the first Update.
        /// </summary>
        private Dictionary<AbilitySO, float> _periodicTimers = new Dictionary<AbilitySO, float>();
        /// <summary>
        /// The context is captured when the trigger fires, so targets and amounts reflect that
        /// moment, not the moment of execution.
        /// </summary>
        private List<(AbilitySO ability, AbilityContext context)> _pendingExecutions = new List<(AbilitySO, AbilityContext)>();

        private readonly UnitEntity _owner;
        private readonly Transform _transform;
        private readonly Func<UnitStatsSO> _getStats;

        private int _attackCounter;
        private int _damageTakenCounter;
        /// <summary>
        /// Latch for the low-health check; once set, no OnLowHealth ability is tried again until
        /// NotifyBattleStart, Reset or Initialize clears it.
        /// </summary>
        private bool _lowHealthTriggered;
        /// <summary>
        /// Cleared only by Initialize and Reset, not by NotifyBattleStart, so passives run once per
        /// reset cycle.
        /// </summary>
        private bool _passivesApplied;

        // Sistema de fila global com cadência forçada
        private float _queueProcessTimer; // Usado como timer de cadência
        private const float GLOBAL_QUEUE_DELAY = 0.25f; // Tempo forçado entre execuções da fila
        private const float MIN_SAFETY_COOLDOWN = 0.10f; // Cooldown mínimo de segurança se o asset tiver 0

        /// <summary>
        /// Raised when an ability is queued, which can be well before it executes.
        /// </summary>
        public event Action<AbilitySO> OnAbilityTriggered;
        /// <summary>
        /// Raised after execution finishes, which with a cast delay happens inside the scheduler's
        /// callback.
        /// </summary>
        public event Action<AbilitySO> OnAbilityExecuted;

        public int AttackCounter => _attackCounter;
        public IReadOnlyList<AbilitySO> Abilities => _abilities;

        /// <summary>
        /// Leaves the ability list empty and unsubscribed; Initialize must follow before the
        /// handler reacts to anything.
        /// </summary>
        public UnitAbilityHandler(UnitEntity owner, Transform transform, Func<UnitStatsSO> getStats)
        {
            _owner = owner;
            _transform = transform;
            _getStats = getStats;
        }

        /// <summary>
        /// Rebuilds state from scratch: only stats.SpecialAbility is loaded, so null stats or a
        /// null special ability leave the unit with no abilities.
        /// </summary>
        public void Initialize(UnitStatsSO stats)
        {
            _abilities.Clear();
            _cooldowns.Clear();
            _periodicTimers.Clear();
            _pendingExecutions.Clear();
            _attackCounter = 0;
            _damageTakenCounter = 0;
            _lowHealthTriggered = false;
            _passivesApplied = false;

            if (stats?.SpecialAbility != null)
            {
                _abilities.Add(stats.SpecialAbility);
            }

            SubscribeToEvents();
        }

        public void Dispose()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            // When no bus exists at this moment nothing is subscribed and bus-driven triggers
            // never reach this handler; the public Notify methods still work.
            if (BattleEventBus.Instance != null)
            {
                var bus = BattleEventBus.Instance;
                bus.OnDamageDealt += HandleDamageDealt;
                bus.OnEntityKilled += HandleEntityKilled;
                bus.OnHealReceived += HandleHealReceived;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (BattleEventBus.Instance != null)
            {
                var bus = BattleEventBus.Instance;
                bus.OnDamageDealt -= HandleDamageDealt;
                bus.OnEntityKilled -= HandleEntityKilled;
                bus.OnHealReceived -= HandleHealReceived;
            }
        }

        /// <summary>
        /// Keeps the ability list and bus subscriptions, but clears _passivesApplied so the next
        /// NotifyBattleStart runs passives again.
        /// </summary>
        public void Reset()
        {
            _cooldowns.Clear();
            _periodicTimers.Clear();
            _pendingExecutions.Clear();
            _attackCounter = 0;
            _damageTakenCounter = 0;
            _lowHealthTriggered = false;
            _passivesApplied = false;
            _queueProcessTimer = 0f;
        }

        /// <summary>
        /// Order matters: expired cooldowns are cleared first so this frame's periodic and
        /// low-health attempts can pass, and the queue runs last so something queued this frame can
        /// run at once if the cadence allows it.
        /// </summary>
        public void Update(float deltaTime)
        {
            UpdateCooldowns(deltaTime);
            UpdatePeriodicAbilities(deltaTime);
            CheckLowHealthTrigger();
            ProcessPendingExecutions(deltaTime);
        }

        /// <summary>
        /// Two passes because a dictionary cannot change while it is enumerated. Example: 0.034
        /// left with delta 0.016 becomes 0.018; 0.01 left with delta 0.016 is removed.
        /// </summary>
        private void UpdateCooldowns(float deltaTime)
        {
            var keysToRemove = new List<AbilitySO>();
            foreach (var kvp in _cooldowns)
            {
                if (kvp.Value - deltaTime <= 0)
                    keysToRemove.Add(kvp.Key);
            }
            foreach (var key in keysToRemove)
                _cooldowns.Remove(key);

            // The keys are copied because writing through the indexer during enumeration of Keys
            // would invalidate the enumerator.
            foreach (var key in new List<AbilitySO>(_cooldowns.Keys))
                _cooldowns[key] -= deltaTime;
        }

        private void UpdatePeriodicAbilities(float deltaTime)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger != AbilityTrigger.Periodic) continue;

                if (!_periodicTimers.ContainsKey(ability))
                    _periodicTimers[ability] = 0f;

                _periodicTimers[ability] += deltaTime;

                // The timer drops to zero whether or not the queue attempt succeeds, so a blocked
                // or unlucky attempt waits a full interval. Overshoot is lost: interval 3 with
                // timer 3.01 resets to 0, not 0.01.
                if (_periodicTimers[ability] >= ability.PeriodicInterval)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.Periodic);
                    TryQueueAbility(ability, context);
                    _periodicTimers[ability] = 0f;
                }
            }
        }

        /// <summary>
        /// The first matching ability ends the loop. Cooldown and silence skip without latching, so
        /// those retry next frame, but a failed chance roll or trigger check inside TryQueueAbility
        /// still sets the latch.
        /// </summary>
        private void CheckLowHealthTrigger()
        {
            if (_lowHealthTriggered) return;

            float healthPercent = _owner.GetHealthPercentage();

            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnLowHealth &&
                    healthPercent <= ability.LowHealthThreshold)
                {
                    if (_cooldowns.ContainsKey(ability) || IsSilenced()) continue;
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.OnLowHealth);
                    TryQueueAbility(ability, context);
                    _lowHealthTriggered = true;
                    break;
                }
            }
        }

        private void ProcessPendingExecutions(float deltaTime)
        {
            // The cadence timer only counts down while something is queued. After an execution
            // sets it to 0.25, an entry queued two idle seconds later still waits about 0.25 s.
            if (_pendingExecutions.Count == 0) return;

            // Decrementa timer de cadência. Se ainda não acabou, aguarda (FORÇA O DELAY)
            _queueProcessTimer -= deltaTime;
            if (_queueProcessTimer > 0) return;

            // FIFO (Primeira na Fila) - Ações independentes processam individualmente e em ordem
            var entry = _pendingExecutions[0];
            // One entry per call, so a burst of triggers drains at roughly four executions per
            // second.
            _pendingExecutions.RemoveAt(0);

            ExecuteAbilityInternal(entry.ability, entry.context);
            
            // Reseta timer para impor a cadência antes da próxima execução
            _queueProcessTimer = GLOBAL_QUEUE_DELAY; 
        }

        /// <summary>
        /// Gates in order: cooldown, silence (Passive is exempt), chance roll, the ability's own
        /// trigger match, then CanUseBasic; returns true only when the entry was queued.
        /// </summary>
        private bool TryQueueAbility(AbilitySO ability, AbilityContext context)
        {
            if (_cooldowns.ContainsKey(ability)) return false;
            if (ability.Trigger != AbilityTrigger.Passive && IsSilenced()) return false;
            // Chance 1 or more always passes. With chance 0.3 a roll of 0.45 rejects and 0.2
            // accepts.
            if (ability.TriggerChance < 1f && UnityEngine.Random.value > ability.TriggerChance) return false;
            
            // Validação do gatilho
            if (!ability.MatchesTrigger(context.TriggerSource, context)) return false;

            // Verifica se pode ativar no estado atual
            if (!ability.CanUseBasic(context)) return false;

            // Toda habilidade que vale a pena acionar entra na fila com o delay global.
            _pendingExecutions.Add((ability, context));

            // ENFORCE MIN COOLDOWN SAFETY (Avoid permanent double-activation)
            float cd = ability.Cooldown;
            // The cooldown starts at queue time, so one ability cannot sit in the queue twice.
            // Near-zero cooldowns become 0.10 s, except for OnAbilityCast, OnKill and OnAllyDeath,
            // which keep theirs and may queue once per event.
            if (cd <= 0.01f && 
                ability.Trigger != AbilityTrigger.OnAbilityCast && 
                ability.Trigger != AbilityTrigger.OnKill && 
                ability.Trigger != AbilityTrigger.OnAllyDeath)
            {
                cd = MIN_SAFETY_COOLDOWN;
            }

            // For the exempt triggers a zero or negative cooldown creates no entry at all.
            if (cd > 0)
                _cooldowns[ability] = cd;

            OnAbilityTriggered?.Invoke(ability);

            if (AbilityDebugger.Instance != null)
            {
                AbilityDebugger.Instance.LogAbilityTriggered(_owner, ability);
            }

            return true;
        }

        /// <summary>
        /// VFX starts as soon as the entry leaves the queue, before any cast delay runs out.
        /// </summary>
        private void ExecuteAbilityInternal(AbilitySO ability, AbilityContext context, bool ignoreCooldown = false)
        {
            // VFX de execução no caster
            if (AbilityVFXOrchestrator.Instance != null && context.Caster != null)
            {
                AbilityVFXOrchestrator.Instance.PlayAbilityVFX(ability, context);
            }

            if (ability.CastDelay > 0f)
            {
                // The scheduler takes over and the completion work runs in its callback; without
                // the scheduler the cast delay is ignored and execution is immediate.
                if (AbilityExecutionSystem.Instance != null)
                {
                    AbilityExecutionSystem.Instance.ScheduleAbilityWithCallback(ability, context, ability.CastDelay, () => {
                        OnAbilityExecutionComplete(ability, context, ignoreCooldown);
                    });
                    return;
                }
                else
                {
                    ExecuteAbilityNow(ability, context, ignoreCooldown);
                    return;
                }
            }

            ExecuteAbilityNow(ability, context, ignoreCooldown);
        }

        private void ExecuteAbilityNow(AbilitySO ability, AbilityContext context, bool ignoreCooldown)
        {
            ability.Execute(context);
            OnAbilityExecutionComplete(ability, context, ignoreCooldown);
        }

        /// <summary>
        /// The cooldown is set before any listener hears of the execution, so a handler reacting to
        /// these events sees the ability already on cooldown.
        /// </summary>
        private void OnAbilityExecutionComplete(AbilitySO ability, AbilityContext context, bool ignoreCooldown)
        {
            ApplyCooldownAfterExecution(ability, ignoreCooldown);
            OnAbilityExecuted?.Invoke(ability);

            BattleEventBus.Instance?.TriggerAbilityExecuted(_owner.gameObject, ability);
            
            if (AbilityDebugger.Instance != null)
            {
                AbilityDebugger.Instance.LogAbilityExecuted(_owner, ability, context.ResolvedTargets?.Count ?? 0);
            }

            // Notifica aliados
            NotifyAbilityCastInternal(ability);
        }

        /// <summary>
        /// ignoreCooldown is true only on the NotifyDeath path. Otherwise the cooldown restarts in
        /// full at completion: cooldown 5, dequeued at 0.25 s with a 1 s cast delay, locks until
        /// 6.25 s.
        /// </summary>
        private void ApplyCooldownAfterExecution(AbilitySO ability, bool ignoreCooldown)
        {
            if (ignoreCooldown) return;
            
            float cd = ability.Cooldown;
            if (cd <= 0.01f && 
                ability.Trigger != AbilityTrigger.OnAbilityCast && 
                ability.Trigger != AbilityTrigger.OnKill && 
                ability.Trigger != AbilityTrigger.OnAllyDeath)
            {
                cd = MIN_SAFETY_COOLDOWN;
            }

            if (cd > 0)
                _cooldowns[ability] = cd;
        }

        // === Event Handlers ===

        public void NotifyBattleStart()
        {
            // Counters and the latch restart each battle, but cooldowns, the queue and the cadence
            // timer carry over unless Reset was called.
            _attackCounter = 0;
            _damageTakenCounter = 0;
            _lowHealthTriggered = false;

            ApplyPassiveAbilities();

            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnBattleStart)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.OnBattleStart);
                    TryQueueAbility(ability, context);
                }
            }
        }

        /// <summary>
        /// Passives run directly: no queue, cooldown, chance, events or ally notification, and the
        /// flag lets ApplyPassiveAbilities run them once until the next Reset or Initialize.
        /// </summary>
        private void ApplyPassiveAbilities()
        {
            if (_passivesApplied) return;

            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.Passive)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.Passive);
                    context.IsPassiveApplication = true;
                    ability.Execute(context);
                }
            }

            _passivesApplied = true;
        }

        public void NotifyAttack(UnitEntity target)
        {
            // Incremented first, so the first attack counts as 1.
            _attackCounter++;

            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnAttackCount)
                {
                    if (AbilityDebugger.Instance != null)
                    {
                        AbilityDebugger.Instance.LogAttackProgress(_owner, _attackCounter, ability.AttackCountThreshold, ability.AbilityName);
                    }

                    // Threshold 3 fires on attacks 3, 6, 9; the counter is never reset to zero
                    // when it fires.
                    if (_attackCounter % ability.AttackCountThreshold == 0)
                    {
                        var context = AbilityContext.CreateForOnAttackCount(_owner, target, ability, _attackCounter);
                        TryQueueAbility(ability, context);
                    }
                }
                else if (ability.Trigger == AbilityTrigger.OnAttack)
                {
                    var context = AbilityContext.CreateForOnAttack(_owner, target, ability, _attackCounter);
                    TryQueueAbility(ability, context);
                }
            }
        }

        private void HandleDamageDealt(DamageEventData data)
        {
            if (_owner == null) return;

            // Both branches can run for one event if the owner critically hits itself.
            if (data.Target == _owner.gameObject)
                NotifyDamageTaken(data.Damage, data.Attacker?.GetComponent<UnitEntity>());

            if (data.Attacker == _owner.gameObject && data.IsCritical)
                NotifyCriticalHit(data.Target?.GetComponent<UnitEntity>(), data.Damage);
        }

        private void HandleEntityKilled(GameObject killer, GameObject victim)
        {
            if (_owner == null) return;

            // Victim is checked first, so the owner's own death never counts as a kill; the killer
            // check returns early, so an ally killed by the owner triggers OnKill, not
            // OnAllyDeath.
            if (victim == _owner.gameObject)
            {
                NotifyDeath();
                return;
            }

            if (killer == _owner.gameObject)
            {
                NotifyKill(victim?.GetComponent<UnitEntity>());
                return;
            }

            // Enemy victims fall through here and are ignored by the team comparison.
            if (victim != null)
            {
                var victimUnit = victim.GetComponent<UnitEntity>();
                if (victimUnit != null && victimUnit.Team == _owner.Team)
                    NotifyAllyDeath(victimUnit);
            }
        }

        private void HandleHealReceived(GameObject target, float amount)
        {
            if (_owner == null) return;

            if (target == _owner.gameObject)
                NotifyHealReceived(amount);
        }

        private void NotifyDamageTaken(float damage, UnitEntity attacker)
        {
            _damageTakenCounter++;

            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnDamageTaken)
                {
                    // AttackCountThreshold is reused as a hit count: 1 or less fires on every hit,
                    // and 4 fires on hits 4 and 8.
                    int threshold = ability.AttackCountThreshold;
                    if (threshold <= 1 || _damageTakenCounter % threshold == 0)
                    {
                        var context = AbilityContext.CreateForDamageTaken(_owner, attacker, damage, ability);
                        TryQueueAbility(ability, context);
                    }
                }
            }
        }

        private void NotifyKill(UnitEntity victim)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnKill)
                {
                    // The victim may be null when the victim object has no UnitEntity.
                    var context = AbilityContext.CreateForKill(_owner, victim, ability);
                    TryQueueAbility(ability, context);
                }
            }
        }

        /// <summary>
        /// Skips the queue and every gate in TryQueueAbility, and writes no cooldown, so each
        /// OnDeath ability runs immediately.
        /// </summary>
        public void NotifyDeath()
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnDeath)
                {
                    var context = AbilityContext.CreateForDeath(_owner, ability);
                    ExecuteAbilityInternal(ability, context, true);
                }
            }
        }

        public void NotifyCriticalHit(UnitEntity target, float damage)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnCriticalHit)
                {
                    var context = AbilityContext.CreateForCritical(_owner, target, ability, damage);
                    TryQueueAbility(ability, context);
                }
            }
        }

        private void NotifyAllyDeath(UnitEntity ally)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnAllyDeath)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.OnAllyDeath);
                    // The ally is non-null here because HandleEntityKilled checks it before
                    // calling this method.
                    context.PrimaryTarget = ally;
                    context.CastPosition = ally.transform.position;
                    TryQueueAbility(ability, context);
                }
            }
        }

        private void NotifyHealReceived(float amount)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnHealReceived)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.OnHealReceived);
                    context.TriggerHealAmount = amount;
                    TryQueueAbility(ability, context);
                }
            }
        }

        /// <summary>
        /// Not wired to the bus; the healer's code must call this directly.
        /// </summary>
        public void NotifyHealGiven(UnitEntity target, float amount)
        {
            foreach (var ability in _abilities)
            {
                if (ability.Trigger == AbilityTrigger.OnHealGiven)
                {
                    var context = AbilityContext.Create(_owner, ability, AbilityTrigger.OnHealGiven);
                    context.PrimaryTarget = target;
                    context.TriggerHealAmount = amount;
                    TryQueueAbility(ability, context);
                }
            }
        }

        private void NotifyAbilityCastInternal(AbilitySO castedAbility)
        {
            if (BattleManager.Instance == null) return;
            // Reactions cast by OnAbilityCast abilities do not notify allies again, so two units
            // with such abilities cannot keep triggering each other.
            if (castedAbility.Trigger == AbilityTrigger.OnAbilityCast || castedAbility.Trigger == AbilityTrigger.Passive) return;

            var allies = BattleManager.Instance.GetUnitsOfTeam(_owner.Team);
            foreach (var ally in allies)
            {
                // The caster and dead or destroyed allies are skipped.
                if (ally == null || ally == _owner || ally.IsDead) continue;

                var allyHandler = ally.GetAbilityHandler();
                if (allyHandler != null)
                {
                    allyHandler.OnAllyAbilityCast(_owner, castedAbility);
                }
            }
        }

        /// <summary>
        /// Reactions go through TryQueueAbility, so they obey this unit's own cooldown, silence,
        /// chance and cadence.
        /// </summary>
        public void OnAllyAbilityCast(UnitEntity ally, AbilitySO ability)
        {
            foreach (var myAbility in _abilities)
            {
                if (myAbility.Trigger == AbilityTrigger.OnAbilityCast)
                {
                    var context = AbilityContext.Create(_owner, myAbility, AbilityTrigger.OnAbilityCast);
                    context.TriggerSourceUnit = ally;
                    context.TriggerAbility = ability;
                    TryQueueAbility(myAbility, context);
                }
            }
        }

        /// <summary>
        /// Any single SilenceStatusEffect in the owner's effect list counts; no status system or no
        /// list means not silenced.
        /// </summary>
        public bool IsSilenced()
        {
            if (_owner == null || StatusEffectSystem.Instance == null) return false;
            var effects = StatusEffectSystem.Instance.GetEffects(_owner);
            if (effects == null) return false;
            foreach (var effect in effects)
            {
                if (effect is Forge.Core.StatusEffects.SilenceStatusEffect)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Duplicates are ignored. A passive added after battle start stays inactive until
        /// _passivesApplied is cleared and NotifyBattleStart runs again.
        /// </summary>
        public void AddAbility(AbilitySO ability)
        {
            if (ability != null && !_abilities.Contains(ability))
                _abilities.Add(ability);
        }

        /// <summary>
        /// Entries already in _pendingExecutions stay there and still execute.
        /// </summary>
        public void RemoveAbility(AbilitySO ability)
        {
            _abilities.Remove(ability);
            _cooldowns.Remove(ability);
            _periodicTimers.Remove(ability);
        }

        public bool IsOnCooldown(AbilitySO ability) => _cooldowns.ContainsKey(ability);
        /// <summary>
        /// Returns 0 for abilities not on cooldown.
        /// </summary>
        public float GetRemainingCooldown(AbilitySO ability) => _cooldowns.TryGetValue(ability, out float cd) ? cd : 0f;

        public float GetAttackCountProgress(AbilitySO ability)
        {
            if (ability == null || ability.Trigger != AbilityTrigger.OnAttackCount) return 0f;
            int threshold = ability.AttackCountThreshold;
            if (threshold <= 1) return 1f;
            // Threshold 4 with 6 attacks gives 2/4 = 0.5; right after a firing it reads 0.
            return (float)(_attackCounter % threshold) / threshold;
        }

        public float GetPeriodicProgress(AbilitySO ability)
        {
            if (ability == null || ability.Trigger != AbilityTrigger.Periodic || ability.PeriodicInterval <= 0) return 0f;
            // No timer exists until the first Update, so the result is 0 before then.
            if (_periodicTimers.TryGetValue(ability, out float timer))
                return Mathf.Clamp01(timer / ability.PeriodicInterval);
            return 0f;
        }

        public float GetDamageTakenProgress(AbilitySO ability)
        {
            if (ability == null || ability.Trigger != AbilityTrigger.OnDamageTaken) return 0f;
            int threshold = ability.AttackCountThreshold;
            if (threshold <= 1) return 1f;
            // Same formula as attack progress, using the hits counted in NotifyDamageTaken.
            return (float)(_damageTakenCounter % threshold) / threshold;
        }
    }
}
