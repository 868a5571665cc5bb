/*
 * Holds one serializable set of projectile settings for the Unity Inspector, grouped into
 * identity, movement, collision, model, trail, particles, light, impact, audio and compatibility.
 * The class stores values only and contains no movement or rendering logic. The constructor gives
 * the trail gradient a default white fade. Clone returns a copy with a renamed id and name that
 * shares the asset references but gets its own gradient, so editing one template's trail colours
 * leaves the other's unchanged.
 */
using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Audio;
using Forge.Core.Logic;

namespace Forge.Core.Abilities.Projectiles
{
    /// <summary>
    /// Template de projétil permite configurar todos os parâmetros visuais e de comportamento
    /// para habilidades customizadas sem duplicar código
    /// </summary>
    [Serializable]
    public class ProjectileTemplate
    {
        /// <summary>
        /// TemplateId is the only identity value Clone changes besides the name, by appending
        /// "_copy", so cloning a clone stacks suffixes such as id_copy_copy.
        /// </summary>
        [Header("═══ IDENTITY ═══")]
        public string TemplateId;
        public string TemplateName;
        public string Category;
        [TextArea(2, 3)]
        public string Description;
        public ProjectileType Type;
        public ElementType SuggestedElement;
        
        [Header("═══ MOVEMENT ═══")]
        [Tooltip("Velocidade padrão")]
        public float DefaultSpeed = 15f;
        [Tooltip("Projétil segue o alvo")]
        public bool IsHoming = true;
        /// <summary>
        /// The Range attribute only limits the Inspector slider to 1–20; values assigned from code
        /// are not clamped.
        /// </summary>
        [Tooltip("Força do homing")]
        [Range(1f, 20f)]
        public float HomingStrength = 10f;
        [Tooltip("Velocidade de rotação visual")]
        public float RotationSpeed = 15f;
        [Tooltip("Tem gravidade")]
        public bool HasGravity;
        /// <summary>
        /// Has no field default, so it stays 0 even when HasGravity is turned on.
        /// </summary>
        [Tooltip("Força da gravidade")]
        public float GravityStrength;
        
        [Header("═══ COLLISION ═══")]
        [Tooltip("Distância de hit")]
        public float HitDistance = 0.6f;
        [Tooltip("Tempo máximo de vida")]
        public float MaxLifetime = 5f;
        [Tooltip("Atravessa inimigos")]
        public bool CanPierce;
        [Tooltip("Máximo de alvos atravessados")]
        public int MaxPierceTargets = 3;
        
        [Header("═══ VISUAL - MODEL ═══")]
        public ProjectileModelType ModelType;
        [Tooltip("Mesh customizada (se ModelType = Custom)")]
        public Mesh CustomMesh;
        [Tooltip("Sprite (se ModelType = Sprite)")]
        public Sprite CustomSprite;
        /// <summary>
        /// Vector3.one * 0.3f gives a uniform (0.3, 0.3, 0.3).
        /// </summary>
        [Tooltip("Escala do modelo")]
        public Vector3 ModelScale = Vector3.one * 0.3f;
        [Tooltip("Material base")]
        public Material BaseMaterial;
        [Tooltip("Usa cor do elemento")]
        public bool UseElementColor = true;
        [Tooltip("Cor padrão (se não usar elemento)")]
        public Color DefaultColor = Color.white;
        /// <summary>
        /// Inspector slider from 0 to 5; code can still assign any value.
        /// </summary>
        [Tooltip("Intensidade de emissão")]
        [Range(0f, 5f)]
        public float EmissionIntensity = 1f;
        
        [Header("═══ VISUAL - TRAIL ═══")]
        public bool HasTrail = true;
        [Tooltip("Duração do trail")]
        public float TrailTime = 0.3f;
        [Tooltip("Largura inicial")]
        public float TrailStartWidth = 0.15f;
        /// <summary>
        /// Defaults to 0, so with the defaults the trail tapers from 0.15 to nothing.
        /// </summary>
        [Tooltip("Largura final")]
        public float TrailEndWidth;
        [Tooltip("Material do trail")]
        public Material TrailMaterial;
        /// <summary>
        /// Created in the constructor, so a template built in code never starts with a null
        /// gradient.
        /// </summary>
        [Tooltip("Gradiente de cor do trail")]
        public Gradient TrailColorGradient;
        
        [Header("═══ VISUAL - PARTICLES ═══")]
        public bool HasParticles = true;
        [Tooltip("Taxa de emissão")]
        public float ParticleEmissionRate = 20f;
        [Tooltip("Tempo de vida das partículas")]
        public float ParticleLifetime = 0.5f;
        [Tooltip("Tamanho das partículas")]
        public float ParticleSize = 0.1f;
        [Tooltip("Velocidade das partículas")]
        public float ParticleSpeed = 1f;
        [Tooltip("Forma do emissor")]
        public UnityEngine.ParticleSystemShapeType ParticleShape;
        [Tooltip("Raio do emissor")]
        public float ParticleShapeRadius = 0.1f;
        [Tooltip("Material das partículas")]
        public Material ParticleMaterial;
        
        [Header("═══ VISUAL - LIGHT ═══")]
        public bool HasLight = true;
        [Tooltip("Intensidade da luz")]
        public float LightIntensity = 1f;
        [Tooltip("Alcance da luz")]
        public float LightRange = 2f;
        [Tooltip("Luz pisca")]
        public bool LightFlicker;
        [Tooltip("Velocidade do flicker")]
        public float FlickerSpeed = 10f;
        
        [Header("═══ IMPACT ═══")]
        [Tooltip("Prefab de VFX de impacto")]
        public GameObject ImpactVFXPrefab;
        [Tooltip("Som de impacto")]
        public AudioCueSO ImpactCue;
        /// <summary>
        /// Only the Inspector slider is bounded to 0–1, as with SoundVolume below.
        /// </summary>
        [Tooltip("Intensidade de screen shake")]
        [Range(0f, 1f)]
        public float ScreenShakeIntensity = 0.1f;
        [Tooltip("Explode ao impactar")]
        public bool ExplodesOnImpact;
        [Tooltip("Raio da explosão")]
        public float ExplosionRadius = 2f;
        
        [Header("═══ AUDIO ═══")]
        [Tooltip("Som ao disparar")]
        public AudioCueSO LaunchCue;
        [Tooltip("Som durante voo (loop)")]
        public AudioCueSO FlightLoopCue;
        [Tooltip("Volume do som")]
        [Range(0f, 1f)]
        public float SoundVolume = 0.5f;

        [Header("═══ COMPATIBILITY ═══")]
        [Tooltip("Usa sistema de ataque básico (Projectile.cs)")]
        public bool ForBasicAttack = true;
        [Tooltip("Usa sistema de habilidade (AbilityProjectile.cs)")]
        public bool ForAbilitySystem = true;
        
        /// <summary>
        /// The default gradient is white across its length, and its alpha falls from 1 at time 0 to
        /// 0 at time 1, so an unedited trail fades out.
        /// </summary>
        public ProjectileTemplate()
        {
            TrailColorGradient = new Gradient();
            TrailColorGradient.SetKeys(
                new GradientColorKey[] 
                { 
                    new GradientColorKey(Color.white, 0f), 
                    new GradientColorKey(Color.white, 1f) 
                },
                new GradientAlphaKey[] 
                { 
                    new GradientAlphaKey(1f, 0f), 
                    new GradientAlphaKey(0f, 1f) 
                }
            );
        }
        
        /// <summary>
        /// Copies every field declared above one by one, so a field added to the class must also be
        /// added here or the copy gets its default value. Plain values are copied, but meshes,
        /// sprites, materials, the impact prefab and the audio cues are assigned by reference, so
        /// both templates point at the same assets.
        /// </summary>
        public ProjectileTemplate Clone()
        {
            // The initializer runs after the constructor, so the constructor's default gradient is
            // replaced by an empty one, which is filled from this template's keys below; the name
            // gains " (Copy)", turning "Bolt" into "Bolt (Copy)".
            var clone = new ProjectileTemplate
            {
                TemplateId = this.TemplateId + "_copy",
                TemplateName = this.TemplateName + " (Copy)",
                Category = this.Category,
                Description = this.Description,
                Type = this.Type,
                SuggestedElement = this.SuggestedElement,
                DefaultSpeed = this.DefaultSpeed,
                IsHoming = this.IsHoming,
                HomingStrength = this.HomingStrength,
                RotationSpeed = this.RotationSpeed,
                HasGravity = this.HasGravity,
                GravityStrength = this.GravityStrength,
                HitDistance = this.HitDistance,
                MaxLifetime = this.MaxLifetime,
                CanPierce = this.CanPierce,
                MaxPierceTargets = this.MaxPierceTargets,
                ModelType = this.ModelType,
                CustomMesh = this.CustomMesh,
                CustomSprite = this.CustomSprite,
                ModelScale = this.ModelScale,
                BaseMaterial = this.BaseMaterial,
                UseElementColor = this.UseElementColor,
                DefaultColor = this.DefaultColor,
                EmissionIntensity = this.EmissionIntensity,
                HasTrail = this.HasTrail,
                TrailTime = this.TrailTime,
                TrailStartWidth = this.TrailStartWidth,
                TrailEndWidth = this.TrailEndWidth,
                TrailMaterial = this.TrailMaterial,
                TrailColorGradient = new Gradient(),
                HasParticles = this.HasParticles,
                ParticleEmissionRate = this.ParticleEmissionRate,
                ParticleLifetime = this.ParticleLifetime,
                ParticleSize = this.ParticleSize,
                ParticleSpeed = this.ParticleSpeed,
                ParticleShape = this.ParticleShape,
                ParticleShapeRadius = this.ParticleShapeRadius,
                ParticleMaterial = this.ParticleMaterial,
                HasLight = this.HasLight,
                LightIntensity = this.LightIntensity,
                LightRange = this.LightRange,
                LightFlicker = this.LightFlicker,
                FlickerSpeed = this.FlickerSpeed,
                ImpactVFXPrefab = this.ImpactVFXPrefab,
                ImpactCue = this.ImpactCue,
                ScreenShakeIntensity = this.ScreenShakeIntensity,
                ExplodesOnImpact = this.ExplodesOnImpact,
                ExplosionRadius = this.ExplosionRadius,
                LaunchCue = this.LaunchCue,
                FlightLoopCue = this.FlightLoopCue,
                SoundVolume = this.SoundVolume,
                ForBasicAttack = this.ForBasicAttack,
                ForAbilitySystem = this.ForAbilitySystem
            };
            
            // Deep copy gradient
            clone.TrailColorGradient.SetKeys(
                this.TrailColorGradient.colorKeys,
                this.TrailColorGradient.alphaKeys
            );
            
            // By now the clone's gradient holds its own key arrays, because Gradient's colorKeys
            // and alphaKeys getters return copies.
            return clone;
        }
    }
}
