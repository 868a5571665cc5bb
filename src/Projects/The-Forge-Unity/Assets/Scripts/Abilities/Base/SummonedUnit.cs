using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Component attached to dynamically instantiated units via SummonUnit effects.
    /// Automatically self-destructs after a duration or when the owner dies.
    /// </summary>
    public class SummonedUnit : MonoBehaviour
    {
        private UnitEntity _owner;
        private UnitEntity _entity;
        private float _duration;
        private float _elapsed;
        private bool _isPermanent;
        
        // Inheritance is percentage-based (0.5f = 50%)
        private float _statInheritance;

        public UnitEntity Owner => _owner;

        public void Initialize(UnitEntity owner, float duration, float statInheritance)
        {
            _owner = owner;
            _duration = duration;
            // A zero or negative duration means the summon never expires on its own, and Update
            // skips the countdown.
            _isPermanent = duration <= 0;
            _statInheritance = statInheritance;
            _entity = GetComponent<UnitEntity>();

            // Must run after _entity is assigned, or inheritance is skipped.
            ApplyStatInheritance();

            // Temporary summons are rendered semi-transparent
            if (!_isPermanent)
            {
                var renderers = GetComponentsInChildren<SpriteRenderer>();
                foreach(var rend in renderers)
                {
                    Color c = rend.color;
                    c.a = 0.8f; // 80% Opacity 
                    rend.color = c;
                }
            }
            
            // Without an owner, only the duration ends the summon.
            if (owner != null)
            {
                owner.OnDeath += OnOwnerDeath;
            }
        }

        private void ApplyStatInheritance()
        {
            if (_owner == null || _entity == null || _statInheritance <= 0) return;

            // Calculate Dynamic Stat Gearing using EffectiveStats (no static mutation)
            float ownerAtk = Systems.Effects.StatModifierCalculator.GetTotalAttackDamage(_owner);
            float ownerMaxHp = Systems.Effects.StatModifierCalculator.GetTotalMaxHealth(_owner);

            // Apply as a temporary buff status effect so EffectiveStats picks it up
            // Instead of static Stats mutation — keeps duration-bound inheritance intact
            if (Systems.Combat.StatusEffectSystem.Instance != null)
            {
                // Permanent summons get a 999-second buff, so the inheritance is long-lived rather
                // than truly unlimited.
                float inheritDuration = _isPermanent ? 999f : _duration;
                
                float atkBonus = ownerAtk * _statInheritance;
                float summonAtk = Systems.Effects.StatModifierCalculator.GetTotalAttackDamage(_entity);
                // Converts the flat bonus into a fraction of the summon's own attack, e.g. owner
                // attack 40 at 0.5 inheritance gives 20, and summon attack 50 gives 0.4. A summon
                // with zero attack gets no bonus.
                float atkPercent = summonAtk > 0f ? atkBonus / summonAtk : 0f;
                
                // Apply attack inheritance as a temp buff
                var atkBuff = new StatModifierStatusEffect(
                    "buff_attack", 
                    "Attack Boost", 
                    inheritDuration, 
                    isBuff: true,
                    new[] { new StatModData { Stat = Enums.StatType.Attack, Value = atkPercent } } // Convert flat bonus to percentage modifier
                );
                
                Systems.Combat.StatusEffectSystem.Instance.ApplyEffect(_entity, atkBuff);
            }
        }

        private void Update()
        {
            if (_isPermanent) return;

            // Time.deltaTime is scaled, so a zero time scale pauses the countdown.
            _elapsed += Time.deltaTime;
            if (_elapsed >= _duration)
            {
                DestroySummon();
            }
        }

        private void OnOwnerDeath()
        {
            DestroySummon();
        }

        private void DestroySummon()
        {
            // Unsubscribe from the owner and unregister from BattleManager
            if (_owner != null)
            {
                _owner.OnDeath -= OnOwnerDeath;
            }
            BattleManager.Instance?.UnregisterUnit(_entity);
            
            // Let the standard death pipeline handle the cleanup or force destroy
            if (_entity != null && !_entity.IsDead)
            {
                _entity.ForceDeath();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Covers summons destroyed by other means, such as dying in combat, so the owner's
            // event keeps no handler on a destroyed component.
            if (_owner != null)
            {
                _owner.OnDeath -= OnOwnerDeath;
            }
        }
    }
}
