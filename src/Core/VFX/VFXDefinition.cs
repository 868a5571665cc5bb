/*
 * Holds one ability's VFX configuration as an editable asset: prefabs, conditional variants,
 * timing, scaling, color and sound cues. The three methods only read these fields and return
 * derived values. GetScaleForRange turns an ability range into a scale vector.
 * GetEffectiveDuration chooses between the override and the caller's duration. GetBestPrefab walks
 * the variants in order and falls back to MainPrefab.
 */
using Forge.Core.Enums;
using UnityEngine;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Configuração editável de VFX vinculada a uma habilidade.
    /// Criável pelo FORGE Dungeon Builder / Ability Editor → aba VFX.
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/VFX/VFX Definition")]
    public class VFXDefinition : ScriptableObject
    {
        [Header("--- IDENTIDADE ---")]
        public string DefinitionId;
        public VFXCategory Category;
        public ElementType Element;
        
        [Header("--- PREFABS ---")]
        [Tooltip("Prefab principal do efeito")]
        public GameObject MainPrefab;
        
        [Tooltip("Prefab de impacto (quando atinge o alvo)")]
        public GameObject ImpactPrefab;
        
        [Tooltip("Prefab de loop/persistente (para zonas e auras)")]
        public GameObject LoopPrefab;
        
        [Tooltip("Prefab de cast (no caster)")]
        public GameObject CastPrefab;

        [Header("--- VARIANTES ---")]
        [Tooltip("Variantes condicionais (verificadas em ordem, a primeira que passar retorna seu prefab)")]
        public VFXVariant[] Variants;
        
        [Tooltip("Rotacionar o efeito na direção do alvo?")]
        public bool AlignToDirection = false;
        
        [Header("--- TIMING ---")]
        [Tooltip("Duração fixa (0 = usa a duração da habilidade)")]
        public float OverrideDuration = 0f;
        
        [Tooltip("Delay antes de spawnar (para sincronizar com animação)")]
        public float SpawnDelay = 0f;
        
        [Tooltip("Para beams e cones: onde começa (0=caster, 1=alvo)")]
        [Range(0f, 1f)]
        public float StartPoint = 0f;
        
        [Header("--- ESCALONAMENTO ---")]
        [Tooltip("Como o tamanho do prefab se relaciona com o range da habilidade")]
        public VFXScaleMode ScaleMode = VFXScaleMode.ByRange;
        
        [Tooltip("O prefab foi criado para qual range base?")]
        public float BaseRange = 3f;
        
        [Tooltip("Multiplicador fino de ajuste")]
        public float ScaleMultiplier = 1f;
        
        [Tooltip("Offset de posição relativo ao alvo")]
        public Vector3 PositionOffset = Vector3.zero;

        [Header("--- COMPORTAMENTO ---")]
        public bool AttachToTarget = false;
        public bool AttachToCaster = false;
        public bool FaceCamera = false;
        
        [Header("--- COR ---")]
        [Tooltip("Aplicar a cor do elemento automaticamente?")]
        public bool ApplyElementColor = true;
        
        [Tooltip("Qual propriedade do material recebe a cor")]
        public string ColorProperty = "_TintColor";
        
        [Tooltip("Intensidade da cor aplicada (1 = cor pura, 0.5 = metade)")]
        [Range(0f, 2f)]
        public float ColorIntensity = 1f;
        
        [Tooltip("Destruir após a duração?")]
        public bool AutoDestroy = true;
        
        // ─── SOM ───
        [Header("--- SOM ---")]
        public Forge.Core.Audio.AudioCueSO CastSound;
        
        public Forge.Core.Audio.AudioCueSO ImpactSound;
        
        public Forge.Core.Audio.AudioCueSO LoopSound;
        
        /// <summary>
        /// Escala sugerida para este VFX dado o range da habilidade.
        /// </summary>
        public Vector3 GetScaleForRange(float abilityRange)
        {
            // A non-positive BaseRange also takes this path, which avoids dividing by zero. For
            // example, BaseRange 0 with ScaleMultiplier 1.5 gives (1.5, 1.5, 1.5).
            if (ScaleMode == VFXScaleMode.Fixed || BaseRange <= 0) return Vector3.one * ScaleMultiplier;
            
            // For example, abilityRange 6, BaseRange 3 and ScaleMultiplier 1 give a ratio of 2.
            float ratio = (abilityRange / BaseRange) * ScaleMultiplier;
            
            switch (ScaleMode)
            {
                case VFXScaleMode.ByRange:
                    return Vector3.one * ratio;
                case VFXScaleMode.ByRangeXZOnly:
                    // The Y axis stays at 1, so the ratio of 2 from the example above gives (2, 1,
                    // 2).
                    return new Vector3(ratio, 1f, ratio);
                case VFXScaleMode.ByRangeXOnly:
                    return new Vector3(ratio, 1f, 1f);
                case VFXScaleMode.ByRangeUniform:
                    // This yields the same uniform vector as ByRange.
                    return Vector3.one * ratio;
                default:
                    // Any other mode returns an unscaled (1, 1, 1) and ignores ScaleMultiplier.
                    return Vector3.one;
            }
        }
        
        /// <summary>
        /// Duração efetiva — usa OverrideDuration se > 0, senão espera que seja definida pelo caller.
        /// </summary>
        public float GetEffectiveDuration(float abilityDuration)
        {
            // A zero or negative override falls back to the ability's value. For example, override
            // 0 with abilityDuration 4 returns 4.
            return OverrideDuration > 0 ? OverrideDuration : abilityDuration;
        }
        
        /// <summary>
        /// Retorna o melhor prefab disponível verificando Variantes.
        /// </summary>
        public GameObject GetBestPrefab(float damage = 0f, bool isBoss = false, bool isShiny = false, EvolutionStage stage = EvolutionStage.Baby)
        {
            if (Variants != null && Variants.Length > 0)
            {
                foreach (var variant in Variants)
                {
                    if (variant.RequiresBoss && !isBoss) continue;
                    if (variant.RequiresShiny && !isShiny) continue;
                    // This compares the enum values by their order, so a variant passes only when
                    // the given stage is at or after its MinStage.
                    if (variant.MinStage > stage) continue;
                    // With the default damage of 0, the damage bounds are skipped entirely, so
                    // only the boss, shiny and stage checks apply.
                    if (damage > 0)
                    {
                        // Both bounds are inclusive, and a bound of 0 means no limit on that side.
                        // For example, MinDamage 10 and MaxDamage 50 accept a damage of 50 but
                        // reject 51.
                        if (variant.MinDamage > 0 && damage < variant.MinDamage) continue;
                        if (variant.MaxDamage > 0 && damage > variant.MaxDamage) continue;
                    }
                    
                    // A variant that passes every check but has no prefab does not end the search,
                    // and the loop moves on to the next variant.
                    if (variant.Prefab != null) return variant.Prefab;
                }
            }
            
            // This is reached when Variants is null or empty or no variant matched, and it can
            // itself be null.
            return MainPrefab;
        }
    }
}
