using UnityEngine;
using Forge.Core.Abilities.VFX;
using Forge.Core.Audio;
using Forge.Core.Logic;
using Forge.View.CameraSystems;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// Classe base abstrata para todos os efeitos de habilidade
    /// </summary>
    [System.Serializable]
    public abstract class AbilityEffect
    {
        [Header("Base Settings")]
        [Tooltip("Delay antes de aplicar (0 = imediato)")]
        public float Delay = 0f;

        [Tooltip("Escala com evolução do caster")]
        public bool ScaleWithEvolution = true;

        [Header("VFX")]
        [Tooltip("VFX específico deste efeito")]
        public GameObject EffectVFX;

        [Tooltip("Som do efeito")]
        public AudioCueSO EffectSound;

        [Range(0f, 1f)]
        [Tooltip("Intensidade de screen shake")]
        public float ScreenShakeIntensity = 0f;

        /// <summary>
        /// Aplica o efeito durante combate
        /// </summary>
        public abstract void Apply(AbilityContext context, UnitEntity target);

        /// <summary>
        /// Retorna descrição do efeito
        /// </summary>
        public abstract string GetDescription();

        /// <summary>
        /// Verifica se pode aplicar ao target
        /// </summary>
        public virtual bool IsValidTarget(AbilityContext context, UnitEntity target)
        {
            return true;
        }

        // ===================== UTILITIES =====================

        /// <summary>
        /// Aplica escalonamento por evolução
        /// </summary>
        protected float GetScaledValue(float baseValue, AbilityContext context)
        {
            if (!ScaleWithEvolution)
                return baseValue;

            return context.GetScaledValue(baseValue);
        }

        /// <summary>
        /// Obtém o ataque total do caster
        /// </summary>
        protected float GetCasterTotalAttack(AbilityContext context)
        {
            return context.GetCasterAttackDamage();
        }

        /// <summary>
        /// Calcula dano final com scaling de evolução E stats
        /// </summary>
        protected float CalculateDamageWithScaling(float baseDamage, float attackScaling, AbilityContext context)
        {
            float scaledBase = GetScaledValue(baseDamage, context);

            if (attackScaling > 0)
            {
                float attackDamage = GetCasterTotalAttack(context);
                scaledBase += attackDamage * attackScaling;
            }

            return scaledBase;
        }

        /// <summary>
        /// Obtém duração ajustada com buffs de evolução
        /// </summary>
        protected float GetScaledDuration(float baseDuration, AbilityContext context)
        {
            return context.GetScaledDuration(baseDuration);
        }

        /// <summary>
        /// Obtém raio ajustado com buffs de evolução
        /// </summary>
        protected float GetScaledRadius(float baseRadius, AbilityContext context)
        {
            return context.GetScaledRadius(baseRadius);
        }

        /// <summary>
        /// Spawna VFX de efeito no target
        /// </summary>
        protected GameObject PlayEffectVFX(AbilityContext context, UnitEntity target)
        {
            if (target == null)
                return null;

            GameObject vfx = null;
            Vector3 pos = target.transform.position + Vector3.up;

            // Usar VFX do efeito primeiro, depois do AbilitySO
            if (EffectVFX != null)
            {
                vfx = Object.Instantiate(EffectVFX, pos, Quaternion.identity);
                Object.Destroy(vfx, 3f);
            }
            else if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                AbilityVFXSystem.Instance.PlayImpactVFX(context.Ability, target);
            }

            // Tocar som
            if (EffectSound != null && EffectSound != null)
            {
                AudioManager.Instance?.PlaySFX(EffectSound, pos);
            }

            // Screen shake
            if (ScreenShakeIntensity > 0f && CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(ScreenShakeIntensity);
            }

            return vfx;
        }

        /// <summary>
        /// Spawna VFX de AOE
        /// </summary>
        protected void PlayAOEVFX(AbilityContext context, Vector3 center, float radius)
        {
            if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                AbilityVFXSystem.Instance.PlayAOEVFX(context.Ability, center, radius);
            }
        }

        /// <summary>
        /// Spawna VFX de projétil
        /// </summary>
        protected void PlayProjectileVFX(AbilityContext context, Vector3 start, UnitEntity target, float speed, System.Action onHit = null)
        {
            if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                AbilityVFXSystem.Instance.PlayProjectileVFX(context.Ability, start, target, speed, onHit);
            }
        }

        /// <summary>
        /// Spawna VFX de beam
        /// </summary>
        protected void PlayBeamVFX(AbilityContext context, Vector3 start, Vector3 end, float duration = 0.5f)
        {
            if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                AbilityVFXSystem.Instance.PlayBeamVFX(context.Ability, start, end, duration);
            }
        }

        /// <summary>
        /// Spawna VFX de zona
        /// </summary>
        protected GameObject PlayZoneVFX(AbilityContext context, Vector3 center, float radius, float duration)
        {
            if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                return AbilityVFXSystem.Instance.PlayZoneVFX(context.Ability, center, radius, duration);
            }
            return null;
        }
    }
}
