using System;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Logic;
using Forge.Core.VFX;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Ação de Cura: Restaura vida do alvo ou do usuário.
    /// Escala com ataque total do usuário + Max HP do alvo.
    /// </summary>
    [Serializable]
    public class HealActionEffect : AbilityEffect
    {
        [Header("Heal Settings")]
        public float BaseHeal = 30f; // 30 HP
        [Range(0f, 1f)] public float TargetMaxHPScaling = 0f; // Scaling do Max HP do alvo
        [Range(0f, 1f)] public float CasterMaxHPScaling = 0f; // Scaling do Max HP do caster
        [Range(0f, 3f)] public float AttackScaling = 0f;      // Scaling do ataque do caster
        public float Radius = 4f;
        public bool HealSelf = true; // Se true, cura o caster; se false, cura o alvo

        [Header("AOE Settings")]
        public bool IsAOE = false; // Se true, cura todos os aliados dentro do raio

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (IsAOE)
            {
                ApplyAOEHeal(context);
            }
            else
            {
                if (HealSelf)
                {
                    // Cura o próprio caster
                    if (context.Caster != null && !context.Caster.IsDead)
                    {
                        ApplySingleHeal(context, context.Caster);
                    }
                }
                else
                {
                    // Cura o alvo - validar se alvo é aliado, caso contrário buscar aliado mais próximo
                    if (target != null && !target.IsDead && target.Team == context.Caster.Team)
                    {
                        ApplySingleHeal(context, target);
                    }
                    else
                    {
                        // Alvo inválido ou inimigo - buscar o aliado com menos HP
                        var allyTarget = FindLowestHealthAlly(context.Caster);
                        if (allyTarget != null)
                        {
                            ApplySingleHeal(context, allyTarget);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Busca o aliado vivo com menos HP.
        /// </summary>
        private UnitEntity FindLowestHealthAlly(UnitEntity caster)
        {
            if (caster == null || BattleManager.Instance == null) return null;

            UnitEntity lowestHealthAlly = null;
            float lowestPercent = float.MaxValue;
            var allUnits = BattleManager.Instance.GetAllUnits();

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead || unit.Team != caster.Team)
                    continue;

                float percent = unit.CurrentHealth / unit.MaxHealth;
                if (percent < lowestPercent)
                {
                    lowestPercent = percent;
                    lowestHealthAlly = unit;
                }
            }

            return lowestHealthAlly;
        }

        private void ApplySingleHeal(AbilityContext context, UnitEntity target)
        {
            // Calcular total de cura com scalings
            float totalHeal = GetScaledValue(BaseHeal, context);

            // Adicionar Max HP do alvo
            if (TargetMaxHPScaling > 0f)
                totalHeal += target.MaxHealth * TargetMaxHPScaling;

            // Adicionar Max HP do caster
            if (CasterMaxHPScaling > 0f && context.Caster != null)
                totalHeal += context.Caster.MaxHealth * CasterMaxHPScaling;

            // Adicionar ataque total do caster
            if (AttackScaling > 0f)
            {
                float casterTotalAttack = GetCasterTotalAttack(context);
                totalHeal += casterTotalAttack * AttackScaling;
            }

            target.Heal(totalHeal);
            PlayEffectVFX(context, target);
        }

        private void ApplyAOEHeal(AbilityContext context)
        {
            Vector3 center = context.Caster.transform.position;
            float scaledRadius = context.GetScaledRadius(Radius);
            PlayAOEVFX(context, center, scaledRadius);

            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead || unit.Team != context.Caster.Team)
                    continue;

                if (!HealSelf && unit == context.Caster)
                    continue;

                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist <= scaledRadius)
                {
                    ApplySingleHeal(context, unit);
                }
            }
        }

        public override string GetDescription()
        {
            return $"Heals {(IsAOE ? $"allies in {Radius}m" : "target")} for {BaseHeal} (+scalings)";
        }
    }
}
