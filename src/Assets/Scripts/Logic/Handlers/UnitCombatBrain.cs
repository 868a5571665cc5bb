/*
 * Runs one unit's combat AI: it picks and keeps an enemy target and moves a state machine between
 * Idle, Approaching, LockedIn, Retreating, Disengaging and Casting. UpdateBrain is the per-tick
 * entry point. It does nothing while uninitialized, dead, displaced, out of combat or casting.
 * Otherwise it counts down timers, runs targeting (taunt first, then a throttled search, aggro
 * response and closer-target check), and then changes state by the distance to the target. Every
 * target change goes through SwitchTarget, which keeps EngagementManager registrations in step
 * with the current target and starts a sticky period.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Forge.Core.Enums;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Combat;
using Forge.Core.Settings;
using Forge.Core.Systems;
using Forge.View.Animation;
using Forge.Core.Systems.Effects;
using Forge.Core.StatusEffects;

namespace Forge.Core.Logic.Handlers
{
    public class UnitCombatBrain : MonoBehaviour
    {
        private UnitEntity _owner;
        /// <summary>
        /// When no CombatOrchestrator exists, this is a fresh default CombatTimingConfig rather
        /// than null.
        /// </summary>
        private CombatTimingConfig _config;
        private UnitVisualController _cachedVisual;
        /// <summary>
        /// UpdateBrain returns immediately until Initialize has set this.
        /// </summary>
        private bool _isInitialized = false;

        private UnitMovementState _movementState;
        private UnitEntity _currentTarget;
        public UnitMovementState MovementState => _movementState;
        public UnitEntity CurrentTarget => _currentTarget;
        public bool HasTarget => _currentTarget != null && !_currentTarget.IsDead;
        public bool IsLockedIn => _movementState == UnitMovementState.LockedIn;
        public bool IsBeingDisplaced => _displacementTimer > 0f;

        public event Action<UnitMovementState> OnMovementStateChanged;
        public event Action OnLockedIn;
        public event Action OnDisengaged;

        private float _targetCheckTimer;
        private const float TARGET_CHECK_INTERVAL = 0.2f;

        /// <summary>
        /// While positive, aggro response and closer-target switching are suppressed. Taunts and a
        /// missing target still change the target.
        /// </summary>
        private float _stickyTimer;
        private float _lockInTimer;
        private float _displacementTimer;

        /// <summary>
        /// Hysteresis: with range 1.5 a unit locks in at 1.7 or closer but leaves only beyond 2.0,
        /// so small distance jitter does not flip the state.
        /// </summary>
        private const float LOCK_ENTER_TOLERANCE = 0.2f;
        private const float LOCK_EXIT_TOLERANCE = 0.5f;

        public void Initialize(UnitEntity owner)
        {
            // Re-initializing with the same owner keeps the current target and state; a different
            // owner goes through Reset.
            if (_isInitialized && _owner == owner) return;

            _owner = owner;
            _config = CombatOrchestrator.Instance?.TimingConfig ?? ScriptableObject.CreateInstance<CombatTimingConfig>();
            _cachedVisual = owner.GetComponentInChildren<UnitVisualController>();
            Reset();
            _isInitialized = true;
        }

        public void UpdateBrain(float deltaTime)
        {
            if (!_isInitialized || _owner == null || _owner.IsDead)
            {
                return;
            }

            // While displaced, every timer including sticky and lock-in is frozen and no targeting
            // or state logic runs.
            if (_displacementTimer > 0f)
            {
                _displacementTimer -= deltaTime;
                return;
            }

            // Leaving combat forces Idle but keeps the current target and its engagement
            // registration.
            if (!IsCombatActive())
            {
                if (_movementState != UnitMovementState.Idle)
                    SetState(UnitMovementState.Idle);
                return;
            }

            // Casting freezes the brain entirely, so some other caller must call SetState to leave
            // it.
            if (_movementState == UnitMovementState.Casting)
            {
                return;
            }

            // Timers run first so an expired throttle is seen this tick, and targeting runs before
            // ProcessState so transitions use the fresh target.
            UpdateTimers(deltaTime);
            UpdateTargeting();
            ProcessState();
        }

        private void UpdateTimers(float deltaTime)
        {
            if (_targetCheckTimer > 0f) _targetCheckTimer -= deltaTime;
            if (_stickyTimer > 0f) _stickyTimer -= deltaTime;
            if (_lockInTimer > 0f) _lockInTimer -= deltaTime;
        }

        private void UpdateTargeting()
        {
            // Taunt is checked every tick, ahead of the 0.2-second throttle.
            if (CheckTauntOverride()) return;

            // Target check throttle
            if (_targetCheckTimer > 0f) return;
            _targetCheckTimer = TARGET_CHECK_INTERVAL;

            // A dead or missing target is replaced at once, whatever the sticky timer.
            if (!HasTarget)
            {
                SwitchTarget(FindNearestEnemy());
                return;
            }

            // Aggro response has priority; the closer-target check runs only when no attacker was
            // taken.
            if (_stickyTimer <= 0f && CheckAggroResponse()) return;

            if (_stickyTimer <= 0f)
                EvaluateCloserTarget();
        }

        private bool CheckAggroResponse()
        {
            UnitEntity lastAttacker = BattleManager.Instance?.GetLastAttacker(_owner);
            
            if (lastAttacker != null && !lastAttacker.IsDead && lastAttacker != _currentTarget)
            {
                float range = _owner.Stats?.AttackRange ?? 1.5f;
                float distToAttacker = Vector3.Distance(transform.position, lastAttacker.transform.position);
                
                // With range 1.5, an attacker within 3.5 is taken; the 2-second sticky overrides
                // the one SwitchTarget just set.
                if (distToAttacker <= range + 2f) 
                {
                    SwitchTarget(lastAttacker);
                    _stickyTimer = 2.0f;
                    return true;
                }
            }
            return false;
        }

        private void EvaluateCloserTarget()
        {
            if (!HasTarget) return;

            UnitEntity nearest = FindNearestEnemy();
            if (nearest == null || nearest == _currentTarget) return;

            float distToCurrent = Vector3.Distance(transform.position, _currentTarget.transform.position);
            float distToNearest = Vector3.Distance(transform.position, nearest.transform.position);
            float range = _owner.Stats?.AttackRange ?? 1.5f;

            // With range 1.5, a current target at 5 (beyond 4.5) yields to one at 2.4 (within
            // 2.5). Any target 3 or more closer also wins, e.g. 6.5 against 10. Raw distances are
            // used here, without the melee saturation penalty.
            bool isMuchFurther = distToCurrent > range + 3f;
            bool isNewInRange = distToNearest <= range + 1f;

            if ((isMuchFurther && isNewInRange) || distToNearest < distToCurrent - 3f)
            {
                SwitchTarget(nearest);
            }
        }

        private bool CheckTauntOverride()
        {
            if (StatusEffectSystem.Instance == null) return false;

            List<IStatusEffect> effects = StatusEffectSystem.Instance.GetEffects(_owner);
            // The first taunt with a living taunter wins; later taunts in the list are ignored.
            foreach (var effect in effects)
            {
                if (effect is CrowdControlStatusEffect cc && cc.Type == CCType.Taunt)
                {
                    if (cc.Taunter != null && !cc.Taunter.IsDead)
                    {
                        SwitchTarget(cc.Taunter);
                        // Sticky matches the taunt's remaining time, so the taunter stays the
                        // target briefly after the effect would otherwise lapse.
                        _stickyTimer = cc.RemainingDuration;
                        return true;
                    }
                }
            }
            return false;
        }

        private UnitEntity FindNearestEnemy()
        {
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return null;

            UnitEntity nearest = null;
            float minDist = float.MaxValue;
            // Units without Stats count as melee.
            bool isMelee = !(_owner.Stats?.IsRanged ?? false);

            foreach (var unit in units)
            {
                if (IsValidTarget(unit))
                {
                    float dist = Vector3.Distance(transform.position, unit.transform.position);
                    
                    if (isMelee && EngagementManager.Instance != null && EngagementManager.Instance.IsTargetSaturatedMelee(unit))
                    {
                        // A saturated target is penalized, not excluded, so it is still chosen
                        // when nothing closer than its distance plus 8 exists.
                        dist += 8.0f; 
                    }

                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearest = unit;
                    }
                }
            }
            return nearest;
        }

        private void SwitchTarget(UnitEntity newTarget)
        {
            // Re-selecting the same target does not refresh the sticky timer or the registrations.
            if (_currentTarget == newTarget) return;

            if (_currentTarget != null && EngagementManager.Instance != null)
            {
                EngagementManager.Instance.UnregisterEngagement(_owner, _currentTarget);
            }

            _currentTarget = newTarget;

            if (_currentTarget != null && EngagementManager.Instance != null)
            {
                EngagementManager.Instance.RegisterEngagement(_owner, _currentTarget);
            }

            // Any change, including to null, restarts the sticky period.
            _stickyTimer = _config?.StickyTargetDuration ?? 1.5f;
        }

        private bool IsValidTarget(UnitEntity unit)
        {
            if (unit == null || unit == _owner || unit.IsDead) return false;
            if (unit.Team == _owner.Team) return false;
            return true;
        }

        private void ProcessState()
        {
            if (!HasTarget)
            {
                SetState(UnitMovementState.Idle);
                return;
            }

            float distance = Vector3.Distance(transform.position, _currentTarget.transform.position);
            float attackRange = _owner.Stats?.AttackRange ?? 1.5f;

            switch (_movementState)
            {
                case UnitMovementState.Idle:
                case UnitMovementState.Disengaging:
                    // A live target moves Idle or Disengaging straight to Approaching on the same
                    // tick.
                    if(HasTarget) SetState(UnitMovementState.Approaching);
                    break;

                case UnitMovementState.Approaching:
                    if (distance <= attackRange + LOCK_ENTER_TOLERANCE)
                        LockInPosition();
                    break;

                case UnitMovementState.LockedIn:
                    // The lock holds for at least the lock-in minimum even if the target moves
                    // away.
                    if (distance > attackRange + LOCK_EXIT_TOLERANCE && _lockInTimer <= 0f)
                        SetState(UnitMovementState.Approaching);
                    break;

                case UnitMovementState.Retreating:
                    // Retreating ends once the unit is more than 3 beyond its attack range.
                    if (distance > attackRange + 3f) SetState(UnitMovementState.Approaching);
                    break;
            }
        }

        public void SetState(UnitMovementState newState)
        {
            if (_movementState == newState) return;
            _movementState = newState;
            // Listeners are notified only on an actual change.
            OnMovementStateChanged?.Invoke(newState);
        }

        private void LockInPosition()
        {
            // The minimum lock duration starts before the state change so listeners see a full
            // timer.
            _lockInTimer = _config?.LockInMinDuration ?? 0.5f;
            SetState(UnitMovementState.LockedIn);
            OnLockedIn?.Invoke();
        }

        public void StartDisengage()
        {
            // Disengaging lasts only until the next ProcessState with a target, which returns it
            // to Approaching.
            SetState(UnitMovementState.Disengaging);
            OnDisengaged?.Invoke();
        }

        public void ForceRetarget()
        {
            // Clearing first means that even when the nearest enemy is the current target, it is
            // unregistered, re-registered and gets a fresh sticky period.
            SwitchTarget(null);
            SwitchTarget(FindNearestEnemy());
        }

        public void SetForcedTarget(UnitEntity target)
        {
            SwitchTarget(target);
            // A sticky of 999 pins the target against aggro and closer-target checks. Taunts and
            // the target's death still replace it.
            _stickyTimer = 999f;
        }

        public void ClearForcedTarget()
        {
            // The sticky timer is zeroed so normal target checks resume after the retarget.
            _stickyTimer = 0f;
            ForceRetarget();
        }

        public void BreakLockForDisplacement(float duration = 0.1f)
        {
            // Max keeps a longer displacement already in progress from being shortened.
            _displacementTimer = Mathf.Max(_displacementTimer, duration);
            
            if (_movementState == UnitMovementState.LockedIn)
            {
                SetState(UnitMovementState.Approaching);
            }
        }

        public void NotifyDisplacementCompleted(Vector3 finalPosition)
        {
            _displacementTimer = 0f;
            // Both timers are cleared so the next tick resumes targeting and may re-lock without
            // waiting out the old minimum.
            _lockInTimer = 0f;
            
            if (_movementState == UnitMovementState.LockedIn)
            {
                SetState(UnitMovementState.Approaching);
            }
        }

        public void Reset()
        {
            SwitchTarget(null);
            // The state is assigned directly, so OnMovementStateChanged does not fire on reset.
            _movementState = UnitMovementState.Idle;
            _targetCheckTimer = 0f;
            _stickyTimer = 0f;
            _lockInTimer = 0f;
            _displacementTimer = 0f;
        }

        /// <summary>
        /// The orchestrator takes precedence; without either manager, combat counts as inactive.
        /// </summary>
        private bool IsCombatActive()
        {
            if (CombatOrchestrator.Instance != null)
            {
                return CombatOrchestrator.Instance.IsCombatActive;
            }

            return GameLoopManager.Instance != null && GameLoopManager.Instance.CurrentPhase.IsCombatActive();
        }
        /// <summary>
        /// Retargets at once instead of waiting for the throttled check, and sets the state here
        /// rather than in the next ProcessState.
        /// </summary>
        public void NotifyTargetDied()
        {
            SwitchTarget(null);
            SwitchTarget(FindNearestEnemy());
            
            if (HasTarget)
            {
                SetState(UnitMovementState.Approaching);
            }
            else
            {
                SetState(UnitMovementState.Idle);
            }
        }

        private void OnDestroy()
        {
            // Removes every engagement this unit registered, not only the one for the current
            // target.
            if (EngagementManager.Instance != null && _owner != null)
                EngagementManager.Instance.UnregisterAttackerCompletely(_owner);
        }
    }
}
