using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities.VFX;
using Forge.Core.Systems.Combat;
using Forge.Core.StatusEffects;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Enums;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// A ground-targeted persistent area that damages or heals units once as they enter it.
    /// </summary>
    public class AbilityZone : MonoBehaviour
    {
        private UnitEntity _owner;
        private Team _ownerTeam;
        private float _radius;
        private float _duration;
        private float _baseHeal;
        private float _baseDamage;
        private float _attackScaling;
        private List<ApplyStatusEffect> _entryEffects;
        private List<ApplyStatusEffect> _tickEffects;
        private float _continuousPullForce;
        private AbilityContext _context;
        private HashSet<UnitEntity> _processedUnits = new HashSet<UnitEntity>();
        
        private float _tickTimer;
        private float _remainingDuration;
        private const float TICK_RATE = 0.1f; // Check effects 10x per second

        /// <summary>
        /// Initializes the zone's properties and behaviors. 
        /// This must be called immediately after instantiating the zone prefab.
        /// </summary>
        /// <param name="owner">The unit that cast the ability (used for teams and damage attribution).</param>
        /// <param name="radius">The radius of the affect area.</param>
        /// <param name="duration">How long the zone remains active.</param>
        /// <param name="baseHeal">Base heal amount applied to each ally entering the zone.</param>
        /// <param name="baseDamage">Base damage applied to each enemy entering the zone.</param>
        /// <param name="attackScaling">Multiplier for the zone's damage based on the caster's Attack Damage stat.</param>
        /// <param name="entryEffects">A list of StatusEffects applied ONLY ONCE when a unit enters the zone.</param>
        /// <param name="tickEffects">A list of StatusEffects also applied when a unit enters the zone.</param>
        /// <param name="continuousPullForce">If > 0, enemy units are smoothly pulled toward the zone's center each frame.</param>
        /// <param name="context">The AbilityContext, used to fetch caster stats for damage scaling.</param>
        public void Initialize(UnitEntity owner, float radius, float duration, float baseHeal, float baseDamage, float attackScaling, List<ApplyStatusEffect> entryEffects, List<ApplyStatusEffect> tickEffects, float continuousPullForce, AbilityContext context)
        {
            _owner = owner;
            _ownerTeam = owner?.Team ?? Team.Player;
            _radius = radius;
            _duration = duration;
            _baseHeal = baseHeal;
            _baseDamage = baseDamage;
            _attackScaling = attackScaling;
            _entryEffects = entryEffects;
            _tickEffects = tickEffects;
            _continuousPullForce = continuousPullForce;
            _context = context;
            
            // Scale visually by diameter
            transform.localScale = new Vector3(transform.localScale.x * radius * 2f, transform.localScale.y * radius * 2f, transform.localScale.z * radius * 2f);

            _remainingDuration = duration;
            ProcessTick(); // Apply initial impact immediately upon spawn
        }

        private void Update()
        {
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
            bool isCombatActive = false;
            if (CombatOrchestrator.Instance != null)
                isCombatActive = CombatOrchestrator.Instance.IsCombatActive;
            else if (GameLoopManager.Instance != null)
                isCombatActive = GameLoopManager.Instance.IsCombatActive;

            if (!isCombatActive)
            {
                Destroy(gameObject); // Destroy zone if combat ended abruptly
                return;
            }

            // Duration tracking
            _remainingDuration -= Time.deltaTime;
            if (_remainingDuration <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // Continuous pull behavior (every frame for smooth motion)
            if (_continuousPullForce > 0f)
            {
                ApplyContinuousPull();
            }

            // Tick logic
            _tickTimer += Time.deltaTime;
            if (_tickTimer >= TICK_RATE)
            {
                ProcessTick();
                _tickTimer = 0f;
            }
        }

        private void ProcessTick()
        {
            if (BattleManager.Instance == null) return;

            List<UnitEntity> allUnits = BattleManager.Instance.GetAllUnits();
            Vector3 myPos = transform.position;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;

                float dist = Vector3.Distance(myPos, unit.transform.position);
                if (dist <= _radius)
                {
                    // Entry check
                    // We track entries by maintaining a HashSet of units that already entered.
                    if (!_processedUnits.Contains(unit))
                    {
                        _processedUnits.Add(unit);
                        ApplyZoneImpact(unit);
                    }
                }
            }
        }

        private void ApplyZoneImpact(UnitEntity unit)
        {
            bool isAlly = unit.Team == _ownerTeam;
            
            // 1. Primary Damage or Heal
            if (isAlly && _baseHeal > 0f)
            {
                unit.Heal(_baseHeal);
            }
            else if (!isAlly && _baseDamage > 0f)
            {
                float totalFlatDamage = _baseDamage;
                if (_attackScaling > 0f && _context.Caster != null)
                {
                    totalFlatDamage += _context.GetCasterAttackDamage() * _attackScaling;
                }

                var packet = DamageCalculator.Calculate(_owner != null ? _owner.gameObject : null, unit.gameObject, overrideBaseDamage: totalFlatDamage, isAbilityDamage: true);
                unit.TakeDamage(packet.FinalDamage, _owner != null ? _owner.gameObject : null, isCrit: false);

                // Optional lightweight impact particles
                if (AbilityVFXSystem.Instance != null && _context.Ability != null)
                {
                    AbilityVFXSystem.Instance.PlayImpactVFX(_context.Ability, unit, null);
                }
            }

            // 2. Status Effects
            if (_entryEffects != null)
            {
                foreach(var eff in _entryEffects) eff?.Apply(_context, unit);
            }
            if (_tickEffects != null)
            {
                foreach(var eff in _tickEffects) eff?.Apply(_context, unit);
            }
        }

        /// <summary>
        /// Smoothly pulls enemy units toward the zone center every frame.
        /// Uses MovePosition for physics-safe displacement.
        /// </summary>
        private void ApplyContinuousPull()
        {
            if (BattleManager.Instance == null) return;
            
            Vector3 zoneCenter = transform.position;
            float pullRadius = _radius;
            List<UnitEntity> allUnits = BattleManager.Instance.GetAllUnits();
            
            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;
                if (unit.Team == _ownerTeam) continue; // Only pull enemies
                
                float dist = Vector3.Distance(zoneCenter, unit.transform.position);
                if (dist > pullRadius || dist < 0.2f) continue; // Don't pull if outside or already at center
                
                Vector3 directionToCenter = (zoneCenter - unit.transform.position).normalized;
                directionToCenter.y = 0f;
                
                // BrainUnlock + Pull displacement
                var combatBrain = unit.GetComponent<Forge.Core.Logic.Handlers.UnitCombatBrain>();
                combatBrain?.BreakLockForDisplacement(TICK_RATE);
                
                var rb = unit.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic)
                {
                    rb.MovePosition(unit.transform.position + directionToCenter * (_continuousPullForce * Time.deltaTime));
                }
                else
                {
                    unit.transform.position += directionToCenter * (_continuousPullForce * Time.deltaTime);
                }
            }
        }
    }
}
