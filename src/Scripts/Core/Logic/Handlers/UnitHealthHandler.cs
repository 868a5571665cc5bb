/*
 * Tracks one unit's current health and runs every incoming hit through a fixed pipeline: flying
 * immunity, intangibility, dodge, shield, defense, armor pierce, honor/ranked modifiers, reflect
 * and execute. Maximum health is never stored here; callers pass it into the setters, Heal and
 * GetHealthPercentage, while TakeDamage reads it from the owner only for the execute check.
 * Results go out through the C# events for the owner and UI, and through the global battle bus and
 * BattleManager for reports. OnDeath is raised only after OnDamageTaken, and only when the advisor
 * passives controller is missing or declines to intercept the death.
 */
using UnityEngine;
using Forge.Core.Localization;
using Forge.Core.Abilities;
using Forge.Core.Data;
using Forge.Core.Systems.Events;
using Forge.Core.VFX;
using Forge.View.UI;
using Forge.Core.Systems.Combat;
using Forge.Core.StatusEffects;
using Forge.Core.Enums;
using Forge.Core.Data.Events;
using Forge.Core.Systems;
using Forge.Core.Systems.Effects;
using Forge.Core.Systems.Economy;

namespace Forge.Core.Logic.Handlers
{
    /// <summary>
    /// Handles all health and damage-related logic for a combat unit.
    /// Manages damage intake, healing, death, armor pierce, passives interception, and visual/audio feedback.
    /// </summary>
    public class UnitHealthHandler
    {
        /// <summary>
        /// The owner supplies the stat lookups, team, element and MaxHealth that the damage
        /// pipeline reads.
        /// </summary>
        private readonly UnitEntity _owner;
        private readonly Transform _transform;
        private readonly UnitAbilityHandler _abilityHandler;
        
        /// <summary>
        /// TakeDamage and SetCurrentHealthDirect keep this at zero or above, and zero or below
        /// counts as dead; the three max-health setters assign without clamping.
        /// </summary>
        private float _currentHealth;
        /// <summary>
        /// Set on every hit that has a source, including hits that are then blocked, and never
        /// cleared here, not even by Reset.
        /// </summary>
        private GameObject _lastAttacker;

        // Events для синхронизации с UnitEntity и UI
        public event System.Action<float, GameObject, bool> OnDamageTaken;
        public event System.Action<float> OnHealed;
        public event System.Action OnDeath;
        /// <summary>
        /// True means the hit was dodged, false means a shield absorbed all of it.
        /// </summary>
        public event System.Action<bool> OnDodgeOrBlock;

        public float CurrentHealth => _currentHealth;
        public bool IsDead => _currentHealth <= 0f;
        public GameObject LastAttacker => _lastAttacker;

        public UnitHealthHandler(UnitEntity owner, Transform transform, UnitAbilityHandler abilityHandler)
        {
            _owner = owner;
            _transform = transform;
            _abilityHandler = abilityHandler;
        }

        /// <summary>
        /// Initialize, Reset and SetToMax all assign the given value unchanged, so a maxHealth of
        /// zero or less leaves the unit dead.
        /// </summary>
        public void Initialize(float maxHealth)
        {
            _currentHealth = maxHealth;
        }

        public void Reset(float maxHealth)
        {
            _currentHealth = maxHealth;
        }

        public void SetToMax(float maxHealth)
        {
            _currentHealth = maxHealth;
        }

        public void SetCurrentHealthDirect(float newHealth)
        {
            // Only the lower bound is enforced here, so this can push health above the unit's
            // maximum.
            _currentHealth = Mathf.Max(0f, newHealth);
        }

        /// <summary>
        /// Calculates and applies damage to the unit, with full logic verification:
        /// flying immunity, intangibility, dodge, shields, armor pierce, reflect and final death check.
        /// </summary>
        public bool TakeDamage(float amount, GameObject attackerSource, UnitStatsSO stats, bool isCrit = false)
        {
            // A false result means the hit did not land (dead, non-positive amount, immune,
            // intangible or dodged); true means it landed, even when a shield took all of it.
            if (IsDead || amount <= 0f) return false;

            // The attacker is resolved through the parent hierarchy; when none is found, flying
            // immunity, pierce, reflect, execute and damage-dealer registration are all skipped.
            var attacker = attackerSource != null ? attackerSource.GetComponentInParent<UnitEntity>() : null;

            if (attackerSource != null)
            {
                _lastAttacker = attackerSource;
            }

            // 1. Check Flying immunity (melee can't hit flyer)
            if (IsFlyingImmuneToAttacker(attacker))
            {
                ShowFeedback("combat_text_immune".Loc(), Color.gray);
                return false;
            }

            // 2. Check Intangibility
            if (IsIntangible())
            {
                ShowFeedback("combat_text_intangible".Loc(), Color.gray);
                return false;
            }

            // 3. Check Dodge / Chance-to-miss
            float dodgeChance = StatModifierCalculator.GetTotalDodgeChance(_owner);
            
            // Random.value is drawn from zero to one, so a dodge chance of 0.25 dodges roughly a
            // quarter of hits and a chance of zero never dodges.
            if (Random.value < dodgeChance)
            {
                OnDodgeOrBlock?.Invoke(true); // Уклонение
                BattleEventBus.Instance?.TriggerAttackDodged(attackerSource, _owner.gameObject);
                return false;
            }

            // 4. Обработка щита
            float finalDamage = ProcessShieldDamage(amount);
            
            // A full shield block returns without touching health or raising OnDamageTaken or the
            // bus damage event.
            if (finalDamage <= 0f) 
            {
                OnDodgeOrBlock?.Invoke(false); // Полный блок щитом
                return true; // Аттака регистрируется, щит сработал
            }

            // 5. Защита брони
            float defense = StatModifierCalculator.GetTotalDefense(_owner);
            if (defense > 0f)
            {
                // With defense 50, damage is multiplied by 100/150, so a 90-point hit becomes 60.
                finalDamage *= 100f / (100f + defense);
            }

            // 5. Пробой брони атакующего (Armor Pierce)
            // Если у атакующего есть ArmorPierce, часть сырого урона игнорирует защиту
            if (attacker != null && defense > 0f)
            {
                float pierce = StatModifierCalculator.GetArmorPenetration(attacker);
                if (pierce > 0f)
                {
                    // This equals exactly the amount defense removed: 60 * 50 / 100 = 30, which is
                    // 90 - 60. Pierce 0.5 then adds 15 for 75 damage, and pierce 1 restores the
                    // whole raw hit.
                    float unmitigatedDamage = finalDamage * defense / 100f;
                    finalDamage += unmitigatedDamage * pierce;
                }
            }

            // 6. ГОРМОН: IncreaseDamageTaken (усиление входящего урона)
            if ((Team)_owner.Team == Team.Player && GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                // Applies only to player units in honor or ranked mode; a boost of 0.2 multiplies
                // damage by 1.2.
                float damageBoost = HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.IncreaseDamageTaken);
                if (damageBoost > 0f)
                {
                    finalDamage *= (1f + damageBoost);
                }
            }

            // 6.5 ГОРМОН: IncreaseReflectDamage (Reflects damage to attacker)
            if ((Team)_owner.Team == Team.Player && attacker != null && attacker.Team == Team.Enemy && !attacker.IsDead && 
                GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked &&
                HonorEventSystem.Instance != null)
            {
                 float reflectRatio = HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.IncreaseReflectDamage);
                 if (reflectRatio > 0f)
                 {
                     // The ratio is clamped to zero through one and applied to the boosted damage,
                     // before this unit's health drops, so the reflection happens even if this hit
                     // is lethal.
                     float reflectedDamage = finalDamage * Mathf.Clamp01(reflectRatio);
                     attacker.TakeDamage(reflectedDamage, _owner.gameObject);
                     
                     if (FloatingTextManager.Instance != null)
                     {
                         FloatingTextManager.Instance.SpawnText("combat_text_reflect".Loc(new object[] { reflectedDamage.ToString("0") }), attacker.transform.position + Vector3.up * 1.5f, new Color(1f, 0.5f, 0.2f), 1.2f);
                     }
                 }
            }

            // Health never goes negative, so overkill damage is not carried in _currentHealth.
            _currentHealth = Mathf.Max(0f, _currentHealth - finalDamage);
            
            // 7. ГОРМОН: IncreaseExecuteThreshold (Казнь врага при низком хп)
            // Проверяем выполнение только если HP > 0 после получения урона.
            if (_currentHealth > 0f && attacker != null && GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked)
            {
                // The threshold comes from the attacker's bonuses, and the check runs only if this
                // unit survived. For example, MaxHealth 200, health 30 and threshold 0.2 give 0.15
                // ≤ 0.2, so the unit is executed.
                float execThreshold = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.GetTotalStatBonus(attacker, RelicEffectType.IncreaseExecuteThreshold) : 0f;
                // Check if currentHealth <= MaxHealth * execThreshold
                if (execThreshold > 0f && (_currentHealth / _owner.MaxHealth) <= execThreshold)
                {
                    _currentHealth = 0f; // Экзекуция мгновенно убивает
                    // The reported damage becomes MaxHealth even though the health actually
                    // removed was smaller.
                    finalDamage = _owner.MaxHealth; // Для статистики считаем урон равным MaxHealth
                    ShowFeedback("combat_text_executed".Loc(), Color.red);
                }
            }

            // Регистрация нанесения урона в системе завершения раунда
            if (attacker != null)
            {
                BattleManager.Instance?.RegisterDamageDealer(_owner, attacker);
            }

            // Оповещение глобальной шины о нанесении урона (со стихиями для боевого отчета)
            if (BattleEventBus.Instance != null)
            {
                // With no resolved attacker, the default element is reported for the attacking
                // side.
                BattleEventBus.Instance.TriggerDamageDealt(attackerSource, _owner.gameObject, finalDamage, isCrit, attacker != null ? attacker.Element : default(ElementType), _owner.Element);
            }
            
            // Check for strong elemental relation to trigger 'hit' emotion
            bool isStrongHit = false;
            if (attacker != null && ElementalDamageSystem.Instance != null)
            {
                // A base damage of 1 is passed only to read the elemental relation; the computed
                // damage is discarded.
                var result = ElementalDamageSystem.Instance.CalculateDamage(1f, attacker.Element, _owner.Element);
                isStrongHit = result.Relation == ElementalRelation.Strong;
            }

            // Raised before the death check, so listeners see the final hit before OnDeath.
            OnDamageTaken?.Invoke(finalDamage, attackerSource, isStrongHit);

            if (_currentHealth <= 0f)
            {
                // Проверка на воскрешение Советника (Revive)
                if (AdvisorPassivesController.Instance == null || !AdvisorPassivesController.Instance.TryInterceptDeath(_owner))
                {
                    // If the advisor controller intercepts the death, OnDeath is not raised and
                    // health stays at whatever the interceptor leaves it.
                    OnDeath?.Invoke();
                }
            }
            return true;
        }

        /// <summary>
        /// Immunity requires a flying state that is granted and an attacker whose stats exist and
        /// are not ranged; an attacker with no stats can always hit.
        /// </summary>
        private bool IsFlyingImmuneToAttacker(UnitEntity attacker)
        {
            if (attacker == null || StatusEffectSystem.Instance == null) return false;
            
            var effects = StatusEffectSystem.Instance.GetEffects(_owner);
            foreach (var effect in effects)
            {
                if (effect is StateOverrideStatusEffect stateEffect && stateEffect.IsFlying(out bool granted))
                {
                    // If attacker is melee and not ranged, they cannot hit a flying unit
                    if (granted && attacker.Stats != null && !attacker.Stats.IsRanged)
                        return true;
                }
            }
            return false;
        }

        private bool IsIntangible()
        {
            if (StatusEffectSystem.Instance == null) return false;
            
            var effects = StatusEffectSystem.Instance.GetEffects(_owner);
            foreach (var effect in effects)
            {
                if (effect is StateOverrideStatusEffect stateEffect && stateEffect.IsIntangible)
                    return true;
            }

            // Besides state overrides, a status effect with this id also makes the unit
            // intangible.
            return StatusEffectSystem.Instance.HasEffect(_owner, "buff_intangible");
        }

        private float ProcessShieldDamage(float amount)
        {
            if (StatusEffectSystem.Instance != null)
            {
                var shield = StatusEffectSystem.Instance.GetActiveShield(_owner);
                if (shield != null)
                {
                    // The shield returns the part of the damage it did not absorb; zero or less
                    // means a full block.
                    return shield.AbsorbDamage(amount);
                }
            }
            return amount;
        }

        private void ShowFeedback(string text, Color color)
        {
            if (FloatingTextManager.Instance != null)
            {
                // Text spawns one unit above the unit's position.
                FloatingTextManager.Instance.SpawnText(text, _transform.position + Vector3.up, color, 1.2f);
            }
        }

        /// <summary>
        /// Запуск логики лечения: проверка HP, спавн цифр лечения и VFX.
        /// </summary>
        public void Heal(float amount, float maxHealth)
        {
            if (IsDead || amount <= 0f) return;

            float oldHealth = _currentHealth;
            // The cap is the caller's maxHealth, so with health 90, max 100 and a heal of 30,
            // actualHeal is 10.
            _currentHealth = Mathf.Min(_currentHealth + amount, maxHealth);
            float actualHeal = _currentHealth - oldHealth;

            if (actualHeal > 0f)
            {
                OnHealed?.Invoke(actualHeal);

                if (VFXPoolManager.Instance != null)
                {
                    var healVfx = Resources.Load<VFXLibrary>("Config/VFXLibrary")?.GetById("vfx_global_heal");
                    if (healVfx != null)
                    {
                        VFXPoolManager.Instance.Get(healVfx)?.Play(VFXPlayParams.ForImpact(_transform.position + Vector3.up * 0.5f, 1f, new Color(0.2f, 0.95f, 0.3f), 0.5f));
                    }
                }
            }

            // The bus gets the actual amount healed, or the requested amount when nothing was
            // restored, for example at full health.
            BattleEventBus.Instance?.TriggerHealReceived(_owner.gameObject, actualHeal > 0 ? actualHeal : amount);
        }

        public float GetHealthPercentage(float maxHealth)
        {
            // A maxHealth of zero or less returns 0 instead of dividing.
            return maxHealth > 0f ? _currentHealth / maxHealth : 0f;
        }
    }
}
