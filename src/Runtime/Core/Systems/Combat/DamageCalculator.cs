/*
 * Builds a DamagePacket for one hit by reading the UnitEntity on each GameObject. Raw damage is
 * scaled by the attacker's evolution stage and synergy bonus, which ability damage skips, and then
 * by the elemental ratio from ElementalDamageSystem. A critical hit adds its bonus to that ratio
 * instead of multiplying it. Crit chance, crit multiplier and armor penetration come from
 * StatModifierCalculator, and the packet returns every stage of the breakdown beside the final
 * value.
 */
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Effects;
using Forge.Core.Systems.Events;

namespace Forge.Core.Systems.Combat
{
    /// <summary>
    /// Calculadora de dano centralizada do Forge TD.
    /// Ponto único para TODOS os cálculos de dano no jogo.
    /// </summary>
    public static class DamageCalculator
    {
        public static DamagePacket Calculate(GameObject attackerObj, GameObject defenderObj, float? overrideBaseDamage = null, bool isAbilityDamage = false, bool canCrit = true, bool forceCritical = false, float customCritMultiplier = 0f)
        {
            // With either object missing, the packet keeps every field at its default: FinalDamage
            // is 0 and no crit is reported.
            if (attackerObj == null || defenderObj == null) 
                return DamagePacket.Zero;

            UnitEntity attacker = attackerObj.GetComponent<UnitEntity>();
            UnitEntity defender = defenderObj.GetComponent<UnitEntity>();

            // 1. Obter Dano Base
            float rawBaseDamage = overrideBaseDamage ?? (attacker != null ? attacker.Stats?.AttackDamage ?? 0f : 0f);
            // With no UnitEntity on the attacker, no stage, element or crit can be read, so the
            // raw damage (the override, or 0) is returned unchanged.
            if (attacker == null) 
                return new DamagePacket { FinalDamage = rawBaseDamage, BaseDamage = rawBaseDamage };

            // 2. Multiplicador de Evolução
            float evolutionMult = 1f;
            float synergyBonus = 0.0f;
            float effectiveBaseDamage = rawBaseDamage;
            float scaledBaseDamage = rawBaseDamage;

            // Ability damage keeps evolutionMult at 1 and synergyBonus at 0. Otherwise raw 40 with
            // a stage multiplier of 1.5 gives 60, and a synergy bonus of 0.2 raises that to 72.
            if (!isAbilityDamage && attacker != null)
            {
                evolutionMult = attacker.CurrentStage.GetStatMultiplier();
                effectiveBaseDamage = rawBaseDamage * evolutionMult;

                // 3. Modificador de Sinergia
                synergyBonus = StatModifierCalculator.GetAttackModifier(attacker);
                scaledBaseDamage = effectiveBaseDamage * (1.0f + synergyBonus);
            }

            // 4. Modificador Elemental
            ElementType defElement = defender != null ? defender.Element : ElementType.None;
            
            float calculatedElementalDamage = scaledBaseDamage;
            ElementalRelation relation = ElementalRelation.Neutral;

            // Elements act on the value after evolution and synergy; with no ElementalDamageSystem
            // the damage stays as it is and the relation stays Neutral.
            if (ElementalDamageSystem.Instance != null)
            {
                var result = ElementalDamageSystem.Instance.CalculateDamage(scaledBaseDamage, attacker.Element, defElement);
                calculatedElementalDamage = result.FinalDamage;
                relation = result.Relation;
            }

            // 5. Modificadores de EVENTO (2.4)
            float eventMult = 1.0f;
            if (PreWaveEventSystem.Instance != null && PreWaveEventSystem.Instance.HasActiveEvent)
            {
                eventMult = 1.0f + PreWaveEventSystem.Instance.GetTotalAttackModifier(attacker.Element); 
            }

            // 6. Cálculo de Crítico Combinado (Faixa 4)
            float critChance = StatModifierCalculator.GetTotalCritChance(attacker);
            // forceCritical skips both canCrit and the roll. Random.value lies in [0,1], so a
            // chance of 0.25 crits about one hit in four.
            bool isCritical = forceCritical || (canCrit && Random.value < critChance);
            
            // Fallback para 1.5x quando o multiplicador não passa de 1.0
            float attackerCritMult = StatModifierCalculator.GetTotalCritMultiplier(attacker);
            if (attackerCritMult <= 1.0f) attackerCritMult = 1.5f; // Fallback mínimo
            
            // A positive customCritMultiplier replaces the attacker's multiplier, but only on a
            // crit.
            float critMultValue = isCritical ? (customCritMultiplier > 0 ? customCritMultiplier : attackerCritMult) : 1f;

            // 7. Multiplicador elemental com crítico
            // Separamos o multiplicador elemental do base para reaplicar o crítico corretamente
            float statAndEventMult = 1.0f;
            // The elemental modifier is recovered as output divided by input. With no elemental
            // system, or scaled damage of 0, it stays 1, which also avoids dividing by zero.
            if (ElementalDamageSystem.Instance != null && scaledBaseDamage > 0)
            {
                statAndEventMult = calculatedElementalDamage / scaledBaseDamage;
            }

            // Fórmula solicitada: DanoElemental = DanoElemental * (Multiplicador Base + Bônus Crítico)
            float elementalMultWithCrit = isCritical ? (statAndEventMult + critMultValue - 1f) : statAndEventMult;

            // Scaled 100 with a Strong ratio of 1.25 and a 1.5 crit gives 100 × (1.25 + 0.5) =
            // 175, not 187.5.
            float finalDamage = scaledBaseDamage * elementalMultWithCrit;

            // 8. Armor Penetration
            float armorPen = StatModifierCalculator.GetArmorPenetration(attacker);

            // ScaledDamage holds the value after evolution but before synergy, and IsDodged is
            // always false here.
            return new DamagePacket
            {
                BaseDamage = rawBaseDamage,
                ScaledDamage = effectiveBaseDamage,
                ElementalDamage = calculatedElementalDamage,
                FinalDamage = finalDamage,
                IsCritical = isCritical,
                IsDodged = false,
                ElementRelation = relation,
                AttackerElement = attacker.Element,
                DefenderElement = defElement,
                EvolutionMultiplier = evolutionMult,
                EventMultiplier = eventMult,
                CritMultiplier = critMultValue,
                SynergyMultiplier = 1f + synergyBonus,
                ArmorPenetration = armorPen,
                CalculatedCritChance = critChance
            };
        }
    }

    /// <summary>
    /// Struct de retorno do cálculo de dano.
    /// </summary>
    public struct DamagePacket
    {
        public float BaseDamage;
        public float ScaledDamage;
        public float ElementalDamage;
        public float FinalDamage;
        public bool IsCritical;
        public bool IsDodged;
        public ElementalRelation ElementRelation;
        public ElementType AttackerElement;
        public ElementType DefenderElement;
        public float EvolutionMultiplier;
        public float EventMultiplier;
        public float CritMultiplier;
        public float SynergyMultiplier;
        public float ArmorPenetration;
        public float CalculatedCritChance;
        /// <summary>
        /// True only for Strong; same-element hits report Neutral even though their damage is
        /// reduced.
        /// </summary>
        public bool IsElementalAdvantage => ElementRelation == ElementalRelation.Strong;

        public static DamagePacket Zero => new DamagePacket { FinalDamage = 0f };
    }
}
