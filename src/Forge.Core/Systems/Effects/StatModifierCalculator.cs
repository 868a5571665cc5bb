/*
 * Computes each combat stat of a unit on demand, reading the shared singletons anew on every call
 * and keeping no state of its own. Each stat starts from a base value scaled by the unit's stage.
 * Absorption, permanent-tracker and status-effect bonuses are then layered on. Team synergy,
 * pre-wave event and mastery bonuses are added only for player units in the intro or combat
 * phases, and relic bonuses apply when the game loop reports honor or ranked mode. Bonuses from
 * one layer are summed, and the layers are multiplied together with floors. The modifier getters
 * divide each total by its base value to give the relative change shown on the HUD.
 */
using Forge.Core.Abilities;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Data.Events;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Synergy;
using UnityEngine;

namespace Forge.Core.Systems.Effects
{
    /// <summary>
    /// Calculador centralizado de modificadores de stats para unidades
    /// Combina bonus de evolução, permanentes e temporários
    /// </summary>
    public static class StatModifierCalculator
    {
        /// <summary>
        /// HP and attack values are fractions added to a multiplier, while defense is flat points.
        /// With the cap of 10 absorptions, the most a unit gains is +80% HP, +50% attack and +30
        /// defense.
        /// </summary>
        private const float HP_PER_ABSORPTION = 0.08f;   // +8% HP por absorção
        private const float ATK_PER_ABSORPTION = 0.05f;  // +5% ATK por absorção
        private const float DEF_PER_ABSORPTION = 3f;     // +3 DEF plano por absorção
        private const int MAX_ABSORPTION_BONUS = 10;      // Cap de bônus de absorção

        /// <summary>
        /// Returns false for a null unit or any unit not on the player team. When a game loop
        /// exists, it returns true only in the BattleIntro or Combat phases.
        /// </summary>
        private static bool ShouldApplyDynamicBonuses(UnitEntity unit)
        {
            if (unit == null || unit.Team != Team.Player) return false;
            if (GameLoopManager.Instance != null)
            {
                var phase = GameLoopManager.Instance.CurrentPhase;
                return phase == GamePhase.BattleIntro || phase == GamePhase.Combat;
            }
            // With no game loop manager there is no phase to check, so player units get the
            // dynamic bonuses.
            return true;
        }

        /// <summary>
        /// Retorna o dano de ataque total com todos os modificadores.
        /// </summary>
        public static float GetTotalAttackDamage(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;

            // The base stat is scaled by the stage multiplier. The HUD getter recomputes it the
            // same way to serve as the divisor.
            float basePlayer = unit.Stats.AttackDamage * unit.CurrentStage.GetStatMultiplier();
            // Absorções usam multiplicador aditivo para não compor exponencialmente
            float absorptionMultiplier = 1f + GetAbsorptionBonus(unit, StatType.Attack);
            // The floor of 0.1 keeps a large negative permanent bonus from zeroing the stat or
            // turning it negative.
            float permanentMultiplier = Mathf.Max(0.1f,1f + GetPermanentBonus(unit, PermanentStatType.Attack));
            // Status, synergy, pre-wave and relic bonuses are all added into this one multiplier,
            // so they add to each other instead of compounding.
            float tempMultiplier = 1f + GetStatusEffectBonus(unit, StatType.Attack);

            // Totalmente dinâmico no Combate/Intro: pre-wave + sinergias + flags.
            if (ShouldApplyDynamicBonuses(unit))
            {
                tempMultiplier += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.Attack, unit)
                    : 0f;

                tempMultiplier += PreWaveEventSystem.Instance != null
                    ? PreWaveEventSystem.Instance.GetTotalAttackModifier(unit.Element)
                    : 0f;
            }

            // Apply Honor/Ranked modifications
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                tempMultiplier += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusAttack);
                // The reduction comes from a mode-wide effect value that takes no unit, so it
                // lowers every unit by the same fraction.
                tempMultiplier -= HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.ReduceAttack);
            }

            // Example: base 10, 4 absorptions (1.2), permanent +0.1 (1.1), synergy +0.15 (1.15)
            // and custom multiplier 1 give 10 × 1.2 × 1.1 × 1.15 = 15.18. Only the temporary layer
            // is floored here; the custom multiplier is used as it is.
            float total = basePlayer * absorptionMultiplier * permanentMultiplier * 
                         Mathf.Max(0.1f, tempMultiplier) * unit.CustomStatMultiplier;
            return Mathf.Max(0.1f, total);
        }
        
        /// <summary>
        /// Modificador relativo total de ataque (para exibição no HUD, ex: +15%)
        /// </summary>
        public static float GetAttackModifier(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;
            float basePlayer = unit.Stats.AttackDamage * unit.CurrentStage.GetStatMultiplier();
            if (basePlayer <= 0) return 0f;
            // Using the example above, 15.18 / 10 − 1 = 0.518, shown as +51.8%. A base of zero or
            // less returns 0 so the division cannot fail.
            return (GetTotalAttackDamage(unit) / basePlayer) - 1f;
        }
        
        /// <summary>
        /// Retorna a velocidade de ataque total com todos os modificadores.
        /// Velocidade mais alta = ataques mais rápidos (intervalo menor)
        /// </summary>
        public static float GetTotalAttackSpeed(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 1f;
            
            float basePlayer = unit.Stats.AttackSpeed * unit.CurrentStage.GetStatMultiplier();
            // The absorption switch has no case for attack speed, so this multiplier stays at 1.
            // Attack speed also skips the synergy, pre-wave, relic and custom-multiplier layers
            // that attack damage uses.
            float absorptionMultiplier = 1f + GetAbsorptionBonus(unit, StatType.AttackSpeed);
            float permanentMultiplier = Mathf.Max(0.1f,1f + GetPermanentBonus(unit, PermanentStatType.AttackSpeed));
            float tempMultiplier = 1f + GetStatusEffectBonus(unit, StatType.AttackSpeed);
            
            float total = basePlayer * absorptionMultiplier * permanentMultiplier * Mathf.Max(0.1f, tempMultiplier);
            return Mathf.Max(0.1f, total);
        }

        /// <summary>
        /// Modificador relativo total de velocidade de ataque (para exibição no HUD)
        /// </summary>
        public static float GetAttackSpeedModifier(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;
            float basePlayer = unit.Stats.AttackSpeed * unit.CurrentStage.GetStatMultiplier();
            if (basePlayer <= 0) return 0f;
            return (GetTotalAttackSpeed(unit) / basePlayer) - 1f;
        }

        /// <summary>
        /// Retorna a velocidade de movimento total com todos os modificadores.
        /// </summary>
        public static float GetTotalMoveSpeed(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 3f;
            
            float basePlayer = unit.Stats.MoveSpeed * unit.CurrentStage.GetStatMultiplier();
            // Speed has no absorption case either, so this multiplier is always 1.
            float absorptionMultiplier = 1f + GetAbsorptionBonus(unit, StatType.Speed);
            float permanentMultiplier = Mathf.Max(0.1f,1f + GetPermanentBonus(unit, PermanentStatType.Speed));
            float tempMultiplier = 1f + GetStatusEffectBonus(unit, StatType.Speed);
            
            if (ShouldApplyDynamicBonuses(unit))
            {
                tempMultiplier += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.Speed, unit)
                    : 0f;
                tempMultiplier += PreWaveEventSystem.Instance != null
                    ? PreWaveEventSystem.Instance.GetTotalSpeedModifier(unit.Element)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                tempMultiplier += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusSpeed);
            }

            // The custom multiplier can slow a unit but never speed it up: 1.5 becomes 1, while
            // 0.5 stays 0.5.
            float customSpeed = unit.CustomStatMultiplier > 1f ? 1f : unit.CustomStatMultiplier;
            float total = basePlayer * absorptionMultiplier * permanentMultiplier * Mathf.Max(0.1f, tempMultiplier) * customSpeed;
            return Mathf.Max(0.1f, total);
        }

        public static float GetSpeedModifier(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;
            float basePlayer = unit.Stats.MoveSpeed * unit.CurrentStage.GetStatMultiplier();
            if (basePlayer <= 0) return 0f;
            return (GetTotalMoveSpeed(unit) / basePlayer) - 1f;
        }

        /// <summary>
        /// Retorna a HP máxima total com todos os modificadores.
        /// </summary>
        public static float GetTotalMaxHealth(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 100f;

            // Health scales with the stage's health multiplier instead of the general stat
            // multiplier that the other stats use.
            float basePlayer = unit.Stats.MaxHealth * unit.CurrentStage.GetHealthMultiplier();
            float absorptionMultiplier = 1f + GetAbsorptionBonus(unit, StatType.Health);
            float permanentMultiplier = Mathf.Max(0.1f,1f + GetPermanentBonus(unit, PermanentStatType.MaxHP));
            float tempMultiplier = 1f + GetStatusEffectBonus(unit, StatType.Health);
            
            if (ShouldApplyDynamicBonuses(unit))
            {
                tempMultiplier += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.MaxHP, unit)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                tempMultiplier += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusHealth);
                tempMultiplier -= HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.ReduceMaxHP);
            }

            float total = basePlayer * absorptionMultiplier * permanentMultiplier * Mathf.Max(0.1f, tempMultiplier) * unit.CustomStatMultiplier;
            // The floor is 1 rather than 0.1, so maximum HP never drops below one whole point.
            return Mathf.Max(1f, total);
        }

        /// <summary>
        /// Retorna a defesa total com todos os modificadores.
        /// Defesa tem impacto puramente absoluto dependendo da fórmula
        /// </summary>
        public static float GetTotalDefense(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;
            
            // The stage adds flat defense instead of scaling it.
            float basePlayer = unit.Stats.Defense + unit.CurrentStage.GetBaseDefenseBonus();
            // Absorption defense is added to the base before the multipliers. Example: defense 10,
            // stage bonus 2 and 5 absorptions give 27, and a temporary multiplier of 1.2 then
            // gives 32.4.
            float absorptionBonus = GetAbsorptionBonus(unit, StatType.Defense);
            // Defense floors at 0 rather than 0.1, so its multiplier layers can bring defense all
            // the way to zero.
            float permanentMultiplier = Mathf.Max(0f,1f + GetPermanentBonus(unit, PermanentStatType.Defense));
            float tempMultiplier = 1f + GetStatusEffectBonus(unit, StatType.Defense);
            
            if (ShouldApplyDynamicBonuses(unit))
            {
                tempMultiplier += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.Defense, unit)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                tempMultiplier += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusDefense);
            }

            float total = (basePlayer + absorptionBonus) * permanentMultiplier * Mathf.Max(0f, tempMultiplier) * unit.CustomStatMultiplier;
            return Mathf.Max(0f, total);
        }

        /// <summary>
        /// Retorna a chance total de crítico com modificadores.
        /// </summary>
        public static float GetTotalCritChance(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0.1f;

            // Crit chance is purely additive: 0.1 base, +0.05 permanent and +0.2 synergy give
            // 0.35. The sum is clamped to the 0 to 1 range.
            float total = unit.Stats.CriticalChance;
            total += GetPermanentBonus(unit, PermanentStatType.CritChance);
            total += GetStatusEffectBonus(unit, StatType.CritChance);

            if (ShouldApplyDynamicBonuses(unit))
            {
                total += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.CritChance, unit)
                    : 0f;
                total += PreWaveEventSystem.Instance != null
                    ? PreWaveEventSystem.Instance.GetTotalCritModifier(unit.Element)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                total += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusCritChance);
            }

            return Mathf.Clamp01(total);
        }

        /// <summary>
        /// Retorna o multiplicador de dano crítico com modificadores.
        /// </summary>
        public static float GetTotalCritMultiplier(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 1.5f;

            // The crit multiplier uses only its base value plus synergy and relic bonuses.
            // Permanent and status-effect bonuses do not apply.
            float total = unit.Stats.CriticalMultiplier;
            
            if (ShouldApplyDynamicBonuses(unit))
            {
                total += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.CritMultiplier, unit)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                total += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusCritDamage);
            }

            // The floor of 1 means a critical hit never deals less than a normal hit.
            return Mathf.Max(1f, total);
        }

        /// <summary>
        /// Retorna a chance total de esquiva com modificadores.
        /// </summary>
        public static float GetTotalDodgeChance(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return 0f;

            float total = unit.Stats.DodgeChance;
            // Dodge has no permanent-bonus layer. Mastery dodge joins the sum only in the dynamic
            // phases.
            total += GetStatusEffectBonus(unit, StatType.DodgeChance);
            
            if (ShouldApplyDynamicBonuses(unit))
            {
                total += TeamSynergySystem.Instance != null
                    ? TeamSynergySystem.Instance.GetAggregatedStatBonus(SynergyStatType.DodgeChance, unit)
                    : 0f;

                // Maestria Guardião: dodge bonus
                total += MasteryEffectHandler.Instance != null
                    ? MasteryEffectHandler.Instance.GetDodgeBonus(unit)
                    : 0f;
            }
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked && HonorEventSystem.Instance != null)
            {
                total += HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.BonusDodgeChance);
            }
            
            return Mathf.Clamp01(total);
        }
        
        /// <summary>
        /// Maestria Sargento: penetração de armadura (0-1)
        /// </summary>
        public static float GetArmorPenetration(UnitEntity unit)
        {
            // Outside the dynamic context, and for non-player units, armor penetration is always
            // 0.
            if (!ShouldApplyDynamicBonuses(unit)) return 0f;
            return Mathf.Clamp01(MasteryEffectHandler.Instance != null
                ? MasteryEffectHandler.Instance.GetArmorPenetration(unit)
                : 0f);
        }

        /// <summary>
        /// Reads the bonus from a PermanentStatTracker component on the unit, looked up on every
        /// call. It returns 0 if the unit has no such component.
        /// </summary>
        private static float GetPermanentBonus(UnitEntity unit, PermanentStatType statType)
        {
            if (unit == null) return 0f;
            
            var tracker = unit.GetComponent<PermanentStatTracker>();
            if (tracker != null)
                return tracker.GetTotalBonus(statType);
            
            return 0f;
        }

        /// <summary>
        /// Sums each effect's modifier for the requested stat, skipping null entries. It returns 0
        /// when no status effect system exists.
        /// </summary>
        private static float GetStatusEffectBonus(UnitEntity unit, StatType statType)
        {
            if (unit == null || StatusEffectSystem.Instance == null) return 0f;

            var effects = StatusEffectSystem.Instance.GetEffects(unit);
            float totalBonus = 0f;

            foreach (IStatusEffect effect in effects)
            {
                if (effect != null)
                {
                    totalBonus += effect.GetStatModifier(statType);
                }
            }

            return totalBonus;
        }

        /// <summary>
        /// Bônus linear de absorções: +X% por absorção acumulada, capped em MAX_ABSORPTION_BONUS.
        /// Substitui o multiplicador exponencial para não desbalancear em co-op.
        /// </summary>
        private static float GetAbsorptionBonus(UnitEntity unit, StatType stat)
        {
            if (unit == null || unit.EvolutionData == null) return 0f;

            // Absorptions above the cap are ignored: 15 absorptions count as 10, giving +0.5
            // attack.
            int cappedAbsorptions = Mathf.Min(unit.EvolutionData.TotalAbsorptions, MAX_ABSORPTION_BONUS);
            if (cappedAbsorptions <= 0) return 0f;

            switch (stat)
            {
                case StatType.Attack:
                    return cappedAbsorptions * ATK_PER_ABSORPTION;
                case StatType.Defense:
                    return cappedAbsorptions * DEF_PER_ABSORPTION;
                case StatType.Health:
                    return cappedAbsorptions * HP_PER_ABSORPTION;
                // Stats other than attack, defense and health receive no absorption bonus.
                default:
                    return 0f;
            }
        }
    }
}
