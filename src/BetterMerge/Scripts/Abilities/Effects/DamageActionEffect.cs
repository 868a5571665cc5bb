/*
 * Deals ability damage to one target, or to every living enemy of the caster inside a radius,
 * optionally repeated as timed hits on a coroutine hosted by the caster. ExecuteAction picks area
 * or single target for each hit, and ApplySingleDamage does the per-unit work. That work is either
 * an outright kill below the execute threshold, or scaled damage plus a missing-health bonus times
 * falloff, passed to DamageCalculator for crits before TakeDamage, visuals and lifesteal.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.VFX;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Ação de dano consolidada: Suporta dano simples, AOE, execuções e lifesteal.
    /// </summary>
    [System.Serializable]
    public class DamageActionEffect : AbilityEffect
    {
        [Header("Damage Settings")]
        public float BaseDamage = 50f;
        [Range(0f, 5f)] public float AttackScaling = 1f;
        
        [Header("Critical Options")]
        public bool CanCrit = true;
        public bool ForceCritical = false;
        public float CustomCritMultiplier = 0f;
        
        [Header("AOE Options")]
        public bool IsAOE = false;
        public float Radius = 3f;
        public bool DamageFalloff = false;

        [Header("Multi-Hit Options")]
        public int HitCount = 1;
        public float HitInterval = 0.2f;

        [Header("Lifesteal Options")]
        [Range(0f, 1f)] public float LifestealPercent = 0f;
        public float FlatLifesteal = 0f;

        [Header("Execute Options")]
        public bool IsExecute = false;
        /// <summary>
        /// Targets at or below this health fraction are killed outright instead of taking
        /// calculated damage.
        /// </summary>
        [Range(0.01f, 0.5f)] public float ExecuteThreshold = 0.15f;
        /// <summary>
        /// Read only when IsExecute is on: each missing health point adds this much damage before
        /// falloff and crits.
        /// </summary>
        [Range(0f, 2f)] public float MissingHPScaling = 0f;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            // Later steps read the caster's team, position and GameObject, so a missing or dead
            // caster deals nothing.
            if (context.Caster == null || context.Caster.IsDead) return;

            // Multihit Setup
            if (HitCount > 1)
            {
                var monoBehaviour = context.Caster.GetComponent<MonoBehaviour>();
                if (monoBehaviour != null && monoBehaviour.isActiveAndEnabled)
                {
                    monoBehaviour.StartCoroutine(PerformMultiHit(context, target));
                    return;
                }
            }
            else
            {
                ExecuteAction(context, target);
            }
        }

        /// <summary>
        /// Waits HitInterval seconds after each hit and stops early if the caster dies, and every
        /// hit re-reads the target's current position as the area center.
        /// </summary>
        private IEnumerator PerformMultiHit(AbilityContext context, UnitEntity target)
        {
            for (int i = 0; i < HitCount; i++)
            {
                if (context.Caster == null || context.Caster.IsDead) yield break;
                
                ExecuteAction(context, target);
                yield return new WaitForSeconds(HitInterval);
            }
        }

        private void ExecuteAction(AbilityContext context, UnitEntity target)
        {
            if (IsAOE)
            {
                ApplyAOEDamage(context, target);
            }
            else
            {
                ApplySingleDamage(context, target, 1f);
            }
        }
        
        // === AOE LOGIC ===

        private void ApplyAOEDamage(AbilityContext context, UnitEntity target)
        {
            // With no target the area centers on the caster; a dead but still existing target
            // still anchors it.
            Vector3 center = target != null ? target.transform.position : context.Caster.transform.position;
            float radius = context.GetScaledRadius(Radius);

            PlayAOEVFX(context, center, radius);

            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var unit in allUnits)
            {
                // Skips the caster's own team, so allies and the caster take no area damage.
                if (unit == null || unit.IsDead || unit.Team == context.Caster.Team) continue;

                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist <= radius)
                {
                    float damageMultiplier = 1f;
                    if (DamageFalloff)
                    {
                        // Example with scaled radius 4: distance 0 gives 1.0x, distance 2 gives
                        // Lerp(0.5, 1, 0.5) = 0.75x, and distance 4 gives 0.5x.
                        damageMultiplier = Mathf.Lerp(0.5f, 1f, 1f - (dist / radius));
                    }
                    
                    ApplySingleDamage(context, unit, damageMultiplier);
                }
            }
        }

        // === SINGLE TARGET LOGIC ===

        private void ApplySingleDamage(AbilityContext context, UnitEntity target, float falloffMultiplier)
        {
            if (target == null || target.IsDead) return;

            // Execute Check
            if (IsExecute && target.GetHealthPercentage() <= ExecuteThreshold)
            {
                // 99 times max health exceeds any current health up to the maximum; this path
                // skips DamageCalculator, crits and lifesteal.
                target.TakeDamage(target.MaxHealth * 99f, context.Caster.gameObject, false);
                
                // VFX
                AbilityVFXSystem.Instance?.PlayImpactVFX(context.Ability, target);
                PlayEffectVFX(context, target);
                return;
            }

            // Calculate Damage
            float calculatedDamage = CalculateDamageWithScaling(BaseDamage, AttackScaling, context);
            
            // Execute Scaling
            if (IsExecute && MissingHPScaling > 0)
            {
                // Example: MaxHealth 1000, CurrentHealth 400 and scaling 0.5 add 300.
                calculatedDamage += (target.MaxHealth - target.CurrentHealth) * MissingHPScaling;
            }

            // Falloff
            calculatedDamage *= falloffMultiplier;

            // Final Calculation (Crit applied here)
            var result = Systems.Combat.DamageCalculator.Calculate(
                context.Caster.gameObject, 
                target.gameObject, 
                calculatedDamage, 
                true, 
                CanCrit,
                ForceCritical,
                CustomCritMultiplier
            );

            float damageToApply = result.FinalDamage;

            // Apply
            float actualDamageDealt = Mathf.Min(damageToApply, target.CurrentHealth);
            target.TakeDamage(damageToApply, context.Caster.gameObject, false);
            
            // VFX
            AbilityVFXSystem.Instance?.PlayImpactVFX(context.Ability, target);
            PlayEffectVFX(context, target);

            // Lifesteal
            float lifestealAmount = FlatLifesteal + (actualDamageDealt * LifestealPercent);
            // The heal uses damage capped at health read before TakeDamage, so overkill does not
            // heal: 120 damage on 80 health with 25% and 5 flat heals 5 + 20 = 25.
            if (lifestealAmount > 0 && !context.Caster.IsDead)
            {
                context.Caster.Heal(lifestealAmount);
            }
        }

        public override string GetDescription()
        {
            return $"Deals {BaseDamage} damage (+scalings). AOE: {IsAOE}. Lifesteal: {LifestealPercent*100}%";
        }
    }
}
