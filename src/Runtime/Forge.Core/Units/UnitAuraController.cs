/*
 * Drives a unit's aura visuals: one sprite renderer drawing a per-unit copy of a shader material,
 * plus an optional particle prefab chosen by the unit's dominant element. Awake builds the anchor,
 * renderer and material, and OnEnable subscribes to the unit's absorption, absorption-count and
 * evolution events, each of which ends in UpdateAuraState. UpdateAuraState reads the unit's
 * evolution data, rebuilds the particles when the dominant element changes, and looks up target
 * intensity and colors from the config. It then either applies them at once or tweens toward them,
 * and every applied value goes through ApplyShaderProperties, which also pushes particle settings.
 * Start runs the first update immediately, absorption and evolution add short DOTween flash and
 * pulse sequences on top, and OnDestroy frees the material copy and the particles.
 */
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Logic;
using DG.Tweening;
using System.Collections.Generic;

namespace Forge.Core.Units
{
    /// <summary>
    /// Controla el aura visual de las unidades usando shaders procedurales y partículas.
    /// Sin sistema de rings - usa UN SpriteRenderer con material procedural y partículas dinámicas que siguen los shaders.
    /// </summary>
    [RequireComponent(typeof(UnitEntity))]
    public class UnitAuraController : MonoBehaviour
    {
        #region Serialized Fields
        
        /// <summary>
        /// The config supplies intensity per absorption count, per-element colors and particle
        /// prefabs, the transition duration and the particle emission and scale factors. When it is
        /// unassigned, UpdateAuraState returns at once and the aura never appears.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private ElementalAuraConfigSO _auraConfig;
        
        [Header("Visual Settings")]
        [SerializeField] private float _baseScale = 1.5f;
        [SerializeField] private float _scalePerStage = 0.2f;
        
        [Header("Shader-Based Aura")]
        [Tooltip("Transform where the aura will be rendered")]
        [SerializeField] private Transform _auraAnchor;
        
        [Tooltip("Single SpriteRenderer with procedural shader")]
        [SerializeField] private SpriteRenderer _auraRenderer;
        
        [Tooltip("Simple circular sprite mask")]
        [SerializeField] private Sprite _auraCircleSprite;
        
        [Tooltip("Material with ElementalAura shader")]
        [SerializeField] private Material _auraMaterialTemplate;
        
        [Header("Shader Parameters")]
        [Tooltip("Base glow intensity")]
        [SerializeField, Range(0f, 2f)] private float _glowIntensity = 1f;
        
        [Tooltip("Glow size")]
        [SerializeField, Range(0f, 2f)] private float _glowSize = 1.2f;
        
        [Tooltip("Border thickness")]
        [SerializeField, Range(0f, 0.5f)] private float _borderThickness = 0.15f;
        
        [Tooltip("Border intensity")]
        [SerializeField, Range(0f, 2f)] private float _borderIntensity = 1.5f;
        
        [Tooltip("Pulse speed")]
        [SerializeField] private float _pulseSpeed = 2f;
        
        [Tooltip("Pulse amount")]
        [SerializeField, Range(0f, 0.5f)] private float _pulseAmount = 0.1f;
        
        [Header("Debug")]
        [SerializeField] private bool _forceShowAura;
        
        #endregion

        #region Cached Shader Properties
        
        /// <summary>
        /// Property IDs are resolved once per type, so the per-tween-step SetColor and SetFloat
        /// calls avoid string lookups.
        /// </summary>
        private static readonly int PrimaryColorID = Shader.PropertyToID("_PrimaryColor");
        private static readonly int SecondaryColorID = Shader.PropertyToID("_SecondaryColor");
        private static readonly int GlowIntensityID = Shader.PropertyToID("_GlowIntensity");
        private static readonly int GlowSizeID = Shader.PropertyToID("_GlowSize");
        private static readonly int BorderThicknessID = Shader.PropertyToID("_BorderThickness");
        private static readonly int BorderIntensityID = Shader.PropertyToID("_BorderIntensity");
        private static readonly int PulseSpeedID = Shader.PropertyToID("_PulseSpeed");
        private static readonly int PulseAmountID = Shader.PropertyToID("_PulseAmount");
        
        #endregion

        #region Private Fields
        
        private UnitEntity _unitEntity;
        /// <summary>
        /// This copy is owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Material _auraMatInstance;
        
        // State tracking
        private ElementType _currentElement = ElementType.None;
        /// <summary>
        /// The last absorption count seen. UpdateAuraState compares it with the unit's data, and it
        /// also raises the base particle emission rate.
        /// </summary>
        private int _currentAbsorptions;
        /// <summary>
        /// The intensity actually applied, used as renderer alpha and as a scale factor; it is
        /// tweened toward _targetIntensity.
        /// </summary>
        private float _currentIntensity;
        private float _targetIntensity;
        
        // Current visual properties (for tweening)
        private Color _currentPrimaryColor = Color.clear;
        /// <summary>
        /// The current colors are what the material shows, and the target colors are what
        /// TransitionAura tweens toward.
        /// </summary>
        private Color _currentSecondaryColor = Color.clear;
        private Color _targetPrimaryColor = Color.clear;
        private Color _targetSecondaryColor = Color.clear;
        
        // Particle effects
        private GameObject _currentParticleInstance;
        /// <summary>
        /// The first collected system. Only this one gets emission rate, size, lifetime and burst
        /// settings and the Emit calls; the others get colors, a scaled size and a reduced rate.
        /// </summary>
        private ParticleSystem _activeParticleSystem;
        private List<ParticleSystem> _allParticleSystems = new List<ParticleSystem>();
        private List<ParticleSystemRenderer> _allParticleRenderers = new List<ParticleSystemRenderer>();
        
        // Tweens
        private Tween _intensityTween;
        /// <summary>
        /// Both tweens are kept so they can be killed before a new transition starts and when the
        /// component is disabled.
        /// </summary>
        private Tween _colorTween;
        
        // Currently applied settings
        private ElementAuraSettings _currentSettings;
        private bool _isInitialized;
        
        #endregion

        #region Unity Lifecycle
        
        private void Awake()
        {
            // The renderer and material are set up here so they exist before Start's first update
            // and before any subscribed event can fire.
            _unitEntity = GetComponent<UnitEntity>();
            SetupAuraRenderer();
        }

        private void OnEnable()
        {
            // Awake has already run for this component, so _unitEntity is set by the time of
            // subscription.
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            // Killing the tweens leaves the current intensity and colors wherever they stopped;
            // the next transition starts from there.
            KillTweens();
        }

        private void Start()
        {
            // immediate is required here because a fresh unit with no element and zero absorptions
            // matches the initial field values, so the change check would otherwise return before
            // anything is written.
            UpdateAuraState(true);
            _isInitialized = true;
        }

        private void OnDestroy()
        {
            if (_auraMatInstance != null)
            {
                // A material created with new Material is not freed with the renderer, so it is
                // destroyed explicitly.
                Destroy(_auraMatInstance);
            }
            
            // Any element particles still attached are stopped and destroyed too.
            DestroyCurrentParticles();
        }
        
        #endregion

        #region Setup
        
        private void SetupAuraRenderer()
        {
            // Create anchor if needed
            if (_auraAnchor == null)
            {
                var anchorGo = new GameObject("AuraAnchor");
                anchorGo.transform.SetParent(transform);
                anchorGo.transform.localPosition = Vector3.zero;
                _auraAnchor = anchorGo.transform;
            }
            
            // Create renderer if needed
            if (_auraRenderer == null)
            {
                var rendererGo = new GameObject("AuraRenderer");
                // The created renderer sits under the anchor, so scale tweens on the renderer do
                // not scale particles parented to the anchor.
                rendererGo.transform.SetParent(_auraAnchor);
                rendererGo.transform.localPosition = Vector3.zero;
                _auraRenderer = rendererGo.AddComponent<SpriteRenderer>();
            }
            
            // Assign circle sprite
            if (_auraCircleSprite != null)
            {
                // Without an assigned sprite, the renderer keeps whatever sprite it already has.
                _auraRenderer.sprite = _auraCircleSprite;
            }
            
            // Setup material
            if (_auraMaterialTemplate != null)
            {
                // Each unit gets its own copy, so its colors and floats never change the shared
                // template.
                _auraMatInstance = new Material(_auraMaterialTemplate);
                _auraRenderer.material = _auraMatInstance;
                
                // Configure initial shader properties
                _auraMatInstance.SetFloat(GlowIntensityID, _glowIntensity);
                _auraMatInstance.SetFloat(GlowSizeID, _glowSize);
                _auraMatInstance.SetFloat(BorderThicknessID, _borderThickness);
                _auraMatInstance.SetFloat(BorderIntensityID, _borderIntensity);
                _auraMatInstance.SetFloat(PulseSpeedID, _pulseSpeed);
                _auraMatInstance.SetFloat(PulseAmountID, _pulseAmount);
            }
            
            // Sorting
            _auraRenderer.sortingOrder = -1;
            // The aura starts fully transparent until the first ApplyShaderProperties call sets
            // its alpha.
            _auraRenderer.color = Color.clear;
        }
        
        #endregion

        #region Event Handling
        
        private void SubscribeToEvents()
        {
            // Without the UnitEntity nothing is subscribed, and the matching guard in
            // UnsubscribeFromEvents keeps the two calls symmetric.
            if (_unitEntity == null) return;
            
            _unitEntity.OnAbsorption += OnAbsorption;
            _unitEntity.OnAbsorptionCountChanged += OnAbsorptionCountChanged;
            _unitEntity.OnEvolution += OnEvolution;
        }

        private void UnsubscribeFromEvents()
        {
            if (_unitEntity == null) return;
            
            _unitEntity.OnAbsorption -= OnAbsorption;
            _unitEntity.OnAbsorptionCountChanged -= OnAbsorptionCountChanged;
            _unitEntity.OnEvolution -= OnEvolution;
        }

        /// <summary>
        /// The flash uses the absorbed unit's own element, not the dominant one. A null absorbed
        /// unit skips the flash and only re-evaluates the aura.
        /// </summary>
        private void OnAbsorption(UnitEntity absorbed)
        {
            if (absorbed != null)
            {
                PlayAbsorptionBurst(absorbed.Element);
            }
            UpdateAuraState();
        }

        private void OnAbsorptionCountChanged(int totalAbsorptions)
        {
            // If this and OnAbsorption report the same absorption, the second call finds the
            // stored count already matching and returns early.
            UpdateAuraState();
        }

        private void OnEvolution(EvolutionStage newStage)
        {
            // The pulse starts before the state update, so its rest scale uses the intensity from
            // before this evolution.
            PlayEvolutionPulse(newStage);
            UpdateAuraState();
        }
        
        #endregion

        #region Aura Updates
        
        /// <summary>
        /// Pass immediate = true to write the targets straight to the material, with no tween and
        /// even when nothing changed.
        /// </summary>
        public void UpdateAuraState(bool immediate = false)
        {
            // All three are required: the entity for data, the config for targets and the material
            // copy for output.
            if (_unitEntity == null || _auraConfig == null || _auraMatInstance == null)
            {
                return;
            }
            
            var data = _unitEntity.EvolutionData;
            var dominantElement = data.GetDominantElement();
            var totalAbsorptions = data.TotalAbsorptions;
            
            // Check for changes
            bool elementChanged = dominantElement != _currentElement;
            bool absorptionChanged = totalAbsorptions != _currentAbsorptions;
            
            // Without an element change, an absorption change or a forced update, the aura is
            // already current.
            if (!elementChanged && !absorptionChanged && !immediate)
            {
                return;
            }
            
            // Element change - recreate particles
            if (elementChanged)
            {
                _currentElement = dominantElement;
                // Particles are rebuilt only when the dominant element changes, not on every
                // absorption.
                RecreateParticleSystem(dominantElement);
            }
            
            // The count is stored before the config lookup, so later particle emission uses the
            // new count.
            _currentAbsorptions = totalAbsorptions;
            
            // Calculate target intensity
            _targetIntensity = _auraConfig.GetIntensityForAbsorptions(totalAbsorptions);
            
            // Force visible if debug
            if (_forceShowAura && _targetIntensity == 0f)
            {
                // This branch only runs when the debug flag is on and the config gave exactly
                // zero.
                _targetIntensity = 0.5f;
            }
            
            // Get element settings
            if (dominantElement != ElementType.None)
            {
                // _currentSettings is replaced only for a real element. With None it keeps the
                // previous settings, but ApplyParticleSettings returns early for None, so those
                // settings are not applied to particles.
                _currentSettings = _auraConfig.GetSettingsForElement(dominantElement);
                _targetPrimaryColor = _currentSettings.PrimaryColor;
                _targetSecondaryColor = _currentSettings.SecondaryColor;
            }
            else
            {
                // Clear colors make a unit that lost its element fade its hue out.
                _targetPrimaryColor = Color.clear;
                _targetSecondaryColor = Color.clear;
            }
            
            if (immediate)
            {
                // The current values jump to the targets, so a later tween starts from here.
                _currentIntensity = _targetIntensity;
                _currentPrimaryColor = _targetPrimaryColor;
                _currentSecondaryColor = _targetSecondaryColor;
                ApplyShaderProperties();
            }
            else
            {
                // TransitionAura animates from the current values and kills any tween still
                // running.
                TransitionAura();
            }
        }
        
        private void ApplyShaderProperties()
        {
            // The material and renderer are checked here because this also runs from tween setters
            // every frame.
            if (_auraMatInstance == null || _auraRenderer == null) return;
            
            // Update shader colors
            _auraMatInstance.SetColor(PrimaryColorID, _currentPrimaryColor);
            _auraMatInstance.SetColor(SecondaryColorID, _currentSecondaryColor);
            
            // Update alpha based on intensity
            Color rendererColor = Color.white;
            // The renderer color stays white and only its alpha carries intensity; hue is passed
            // separately through the material's color properties.
            rendererColor.a = _currentIntensity;
            _auraRenderer.color = rendererColor;
            
            // Scale based on stage
            float stageMultiplier = _unitEntity.CurrentStage.GetStatMultiplier();
            // A stage multiplier of 1 gives exactly _baseScale, and each extra 1.0 of multiplier
            // adds _scalePerStage.
            float targetScale = _baseScale + (stageMultiplier - 1f) * _scalePerStage;
            // The 0.1 floor keeps a zero-intensity aura at a tenth of its size instead of zero
            // scale. For example, scale 1.7 at intensity 0 gives 0.17.
            _auraRenderer.transform.localScale = Vector3.one * targetScale * Mathf.Max(_currentIntensity, 0.1f);
            
            // Apply particle effects
            ApplyParticleSettings();
        }
        
        private void TransitionAura()
        {
            // The duration comes from the config, with 0.5 seconds if it is null.
            float duration = _auraConfig?.TransitionSpeed ?? 0.5f;
            
            // Old tweens are killed first so two tweens never write the same fields at once.
            KillTweens();
            
            // Intensity tween
            _intensityTween = DOTween.To(
                () => _currentIntensity,
                x =>
                {
                    _currentIntensity = x;
                    // Every step re-applies all properties. While both tweens run,
                    // ApplyShaderProperties and the particle settings run twice per frame.
                    ApplyShaderProperties();
                },
                _targetIntensity,
                duration
            )
            .SetEase(Ease.OutQuad)
            .SetLink(gameObject);
            
            // Color tween
            _colorTween = DOTween.To(
                () => _currentPrimaryColor,
                x =>
                {
                    // Subtracting Color.clear leaves a color unchanged, so the ratio compares the
                    // brightest RGB channel of the current primary with that of the target. For
                    // example, 0.4 / 0.8 moves the secondary halfway from where it is now. The
                    // Lerp starts from the already-moved secondary each step, so its progress
                    // compounds, and Color.Lerp clamps ratios above 1. A black or clear target
                    // primary gives a ratio of 1, so the secondary jumps straight to its target.
                    _currentPrimaryColor = x;
                    // Interpolate secondary based on primary progress
                    _currentSecondaryColor = Color.Lerp(
                        _currentSecondaryColor,
                        _targetSecondaryColor,
                        (_targetPrimaryColor - Color.clear).maxColorComponent > 0f
                            ? (_currentPrimaryColor - Color.clear).maxColorComponent / 
                              (_targetPrimaryColor - Color.clear).maxColorComponent
                            : 1f
                    );
                    // The primary was just updated, so the material receives both colors in the
                    // same step.
                    ApplyShaderProperties();
                },
                _targetPrimaryColor,
                duration
            )
            .SetEase(Ease.OutQuad)
            .SetLink(gameObject);
        }
        
        #endregion

        #region Particle System Management
        
        /// <summary>
        /// Existing particles are always torn down first, so an element change never leaves two
        /// prefabs under the anchor.
        /// </summary>
        private void RecreateParticleSystem(ElementType element)
        {
            // Destroy existing particles
            DestroyCurrentParticles();
            
            // Element None ends with no particles at all.
            if (element == ElementType.None) return;
            
            var settings = _auraConfig.GetSettingsForElement(element);
            
            // An element whose settings report no particles also ends with none.
            if (!settings.HasParticles) return;
            
            // Instantiate new particle system
            _currentParticleInstance = Instantiate(
                settings.ParticlePrefab,
                _auraAnchor.position,
                Quaternion.identity,
                _auraAnchor
            );
            _currentParticleInstance.name = $"Particles_{element}";
            // The local offset is reset so the particles sit exactly on the anchor.
            _currentParticleInstance.transform.localPosition = Vector3.zero;
            
            // Collect all particle systems (for complex setups with multiple child systems)
            CollectAllParticleSystems();
            
            // A prefab with no ParticleSystem anywhere in it is destroyed right away. Otherwise
            // the first collected system becomes the active one.
            if (_allParticleSystems.Count == 0)
            {
                DestroyCurrentParticles();
                return;
            }
            
            // Use first particle system as the "active" one for management
            _activeParticleSystem = _allParticleSystems[0];
            
            // Apply settings
            ApplyParticleSettings();
        }

        /// <summary>
        /// Both lists are rebuilt from the current instance, so they always match the prefab
        /// currently attached.
        /// </summary>
        private void CollectAllParticleSystems()
        {
            // The lists are cleared first so systems from a previous prefab never remain.
            _allParticleSystems.Clear();
            _allParticleRenderers.Clear();
            
            if (_currentParticleInstance == null) return;
            
            // Get root and all child particle systems
            var childPS = _currentParticleInstance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in childPS)
            {
                _allParticleSystems.Add(ps);
                // Renderers are collected alongside their systems when present.
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) _allParticleRenderers.Add(renderer);
            }
        }
        
        private void ApplyParticleSettings()
        {
            // This returns for element None, so stale _currentSettings never colors particles.
            if (_allParticleSystems.Count == 0 || _currentElement == ElementType.None)
            {
                return;
            }
            
            // Apply to all particle systems
            for (int i = 0; i < _allParticleSystems.Count; i++)
            {
                // The index drives the color variation, so only system 0 keeps the element's exact
                // colors.
                ApplyParticleSystemColors(_allParticleSystems[i], i);
            }
            
            // Apply settings to the primary system and scale others
            ApplyGlobalParticleSettings();
        }

        private void ApplyParticleSystemColors(ParticleSystem ps, int index)
        {
            // A collected system may have been destroyed with its GameObject in the meantime.
            if (ps == null) return;
            
            // Vary colors slightly for each sub-system for richness
            Color primaryColor = _currentSettings.PrimaryColor;
            // The colors come from element settings, not the tweened current colors, so particles
            // switch hue immediately rather than fading.
            Color secondaryColor = _currentSettings.SecondaryColor;
            
            // Create variations for different particle layers
            if (index > 0)
            {
                // Sub-systems get slightly different color variations
                float variation = (float)index / _allParticleSystems.Count;
                primaryColor = Color.Lerp(primaryColor, secondaryColor, variation * 0.2f);
                primaryColor.a *= 0.7f; // Slightly more transparent
                secondaryColor.a *= 0.7f;
            }
            
            // Main module
            var main = ps.main;
            // Each particle starts with a random color between the two colors.
            main.startColor = new ParticleSystem.MinMaxGradient(primaryColor, secondaryColor);
            
            // Color over lifetime
            var colorLifetime = ps.colorOverLifetime;
            // Only modules already enabled in the prefab are recolored. This gradient fades alpha
            // in to 0.6 by 30% of the particle's life and out again after 70%.
            if (colorLifetime.enabled)
            {
                var gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(primaryColor, 0f),
                        new GradientColorKey(secondaryColor, 0.5f),
                        new GradientColorKey(primaryColor, 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(0.6f, 0.3f),
                        new GradientAlphaKey(0.6f, 0.7f),
                        new GradientAlphaKey(0f, 1f)
                    }
                );
                // The module struct writes through to the particle system, so no reassignment is
                // needed.
                colorLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
            }
            
            // Color by speed
            var colorSpeed = ps.colorBySpeed;
            // Slower particles lean toward the secondary color and are fainter (alpha 0.3); faster
            // ones lean toward the primary (alpha 0.6).
            if (colorSpeed.enabled)
            {
                var gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(secondaryColor, 0f),
                        new GradientColorKey(primaryColor, 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.3f, 0f),
                        new GradientAlphaKey(0.6f, 1f)
                    }
                );
                colorSpeed.color = new ParticleSystem.MinMaxGradient(gradient);
            }
            
            // Trails
            var trails = ps.trails;
            // Trails fade from alpha 0.4 to 0 along their length.
            if (trails.enabled)
            {
                var gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(primaryColor, 0f),
                        new GradientColorKey(secondaryColor, 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.4f, 0f),
                        new GradientAlphaKey(0f, 1f)
                    }
                );
                trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(gradient);
                // The trail ratio can only be lowered to 0.3 here, never raised.
                trails.ratio = Mathf.Min(trails.ratio, 0.3f);
            }
            
            // Renderer - tint via property block
            var ren = ps.GetComponent<ParticleSystemRenderer>();
            if (ren != null)
            {
                // The existing block is read first so overrides already on the renderer survive;
                // only the three named properties are replaced.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                ren.GetPropertyBlock(mpb);
                
                // The shared material is only queried, never modified, so no material instance is
                // created.
                if (ren.sharedMaterial != null)
                {
                    // Set tint if supported
                    Color emissionColor = primaryColor;
                    // Tint and base color get half alpha, while emission gets the full primary
                    // color.
                    emissionColor.a *= 0.5f;
                    
                    if (ren.sharedMaterial.HasProperty("_TintColor"))
                    {
                        mpb.SetColor("_TintColor", emissionColor);
                    }
                    if (ren.sharedMaterial.HasProperty("_Color"))
                    {
                        mpb.SetColor("_Color", emissionColor);
                    }
                    if (ren.sharedMaterial.HasProperty("_EmissionColor"))
                    {
                        mpb.SetColor("_EmissionColor", primaryColor);
                    }
                }
                
                // Writing the block back applies the overrides without touching the shared
                // material.
                ren.SetPropertyBlock(mpb);
            }
        }

        private void ApplyGlobalParticleSettings()
        {
            // This also runs from tween steps, so it bails out quietly before particles or config
            // exist.
            if (_activeParticleSystem == null || _auraConfig == null)
            {
                return;
            }

            var main = _activeParticleSystem.main;
            // Emission is switched off while intensity is 0.05 or lower and switched on again
            // above that.
            var emission = _activeParticleSystem.emission;

            // Intensity based emission rate
            emission.enabled = _currentIntensity > 0.05f;

            if (emission.enabled)
            {
                // Base rate increases with absorptions
                float baseRate = 1.5f + (_currentAbsorptions * 1.0f);
                // For example, 3 absorptions give a base of 4.5; at intensity 0.8 with a
                // multiplier of 2, that is 7.2 particles per second.
                float emissionRate = baseRate * _currentIntensity * _auraConfig.ParticleEmissionMultiplier;
                emission.rateOverTime = emissionRate;
            }

            // Scale with stage for bigger presence in later stages
            float stageMultiplier = _unitEntity.CurrentStage.GetStatMultiplier();
            // For example, a stage multiplier of 1.5 and a particle scale of 1 give a start size
            // of 0.12.
            float targetSize = 0.08f * stageMultiplier * _auraConfig.ParticleScale;
            main.startSize = targetSize;

            // Cap constant lifetime at 2 seconds
            if (main.startLifetime.mode == ParticleSystemCurveMode.Constant)
            {
                // Only a constant lifetime is capped, at 2 seconds. Repeating the cap on later
                // calls changes nothing.
                float baseLifetime = main.startLifetime.constant;
                main.startLifetime = Mathf.Min(baseLifetime, 2.0f);
            }

            // Apply size scaling to sub-systems for depth
            for (int i = 1; i < _allParticleSystems.Count; i++)
            {
                // Index 0 is the active system and is skipped here.
                var subMain = _allParticleSystems[i].main;
                var subEmission = _allParticleSystems[i].emission;
                
                // Sub-systems are slightly smaller for depth effect
                float subSize = targetSize * (1f - i * 0.15f);
                // Each step down the list shrinks 15%, with a floor of 40%. For example, i = 1
                // gives 0.85, i = 4 gives 0.4, and i = 5 would give 0.25 but is held at 0.4.
                subMain.startSize = Mathf.Max(subSize, targetSize * 0.4f);
                
                // Reduce emission slightly for secondary systems
                if (subEmission.enabled)
                {
                    // Sub-systems that have emission enabled emit 60% of the active system's
                    // constant rate.
                    subEmission.rateOverTime = emission.rateOverTime.constant * 0.6f;
                }
            }

            // Element-specific particle behavior
            ApplyElementSpecificBehavior();
        }

        /// <summary>
        /// This runs on every ApplyShaderProperties call, so per-element settings are re-applied
        /// each tween step.
        /// </summary>
        private void ApplyElementSpecificBehavior()
        {
            if (_activeParticleSystem == null) return;

            // Elements without a case, including None, get no extra behavior.
            switch (_currentElement)
            {
                case ElementType.Wood:
                    // Wood: Gentle spiraling with noise waviness
                    ApplyWoodBehavior();
                    break;

                case ElementType.Fire:
                    // Fire: Turbulent flames with noise
                    ApplyFireBehavior();
                    break;

                case ElementType.Earth:
                    // Earth: Slow heavy drifting with gentle rise
                    ApplyEarthBehavior();
                    break;

                case ElementType.Metal:
                    // Metal: Sharp bursts
                    ApplyMetalBehavior();
                    break;

                case ElementType.Water:
                    // Water: Fluid floating with gentle waves
                    ApplyWaterBehavior();
                    break;
            }
        }

        private void ApplyWoodBehavior()
        {
            // CustomParam1 is read differently per element: orbital speed here, noise strength for
            // fire, upward speed for earth, burst cycles for metal and simulation speed for water.
            float riseForce = _currentSettings.CustomParam1;

            foreach (var ps in _allParticleSystems)
            {
                var velocity = ps.velocityOverLifetime;
                // Only systems whose prefab enables velocity over lifetime are changed. For those,
                // noise is switched on even if the prefab had it off.
                if (velocity.enabled)
                {
                    velocity.space = ParticleSystemSimulationSpace.World;
                    
                    // Orbital for spiraling effect
                    velocity.orbitalX = new ParticleSystem.MinMaxCurve(0f);
                    // Orbital velocity around the Y axis only makes particles circle that axis.
                    velocity.orbitalY = new ParticleSystem.MinMaxCurve(riseForce);
                    velocity.orbitalZ = new ParticleSystem.MinMaxCurve(0f);

                    // Add wave noise for organic movement
                    var noise = ps.noise;
                    noise.enabled = true;
                    noise.strength = new ParticleSystem.MinMaxCurve(0.1f);
                    noise.frequency = 0.5f;
                    noise.scrollSpeed = new ParticleSystem.MinMaxCurve(1f);
                }
            }
        }

        private void ApplyFireBehavior()
        {
            float riseForce = _currentSettings.CustomParam1;

            foreach (var ps in _allParticleSystems)
            {
                // Strong turbulent noise for flickering flames
                var noise = ps.noise;
                // Unlike wood, fire does not force noise on; only systems whose noise is already
                // enabled get stronger noise.
                if (noise.enabled)
                {
                    noise.strength = new ParticleSystem.MinMaxCurve(riseForce);
                    noise.frequency = 1f;
                    noise.scrollSpeed = new ParticleSystem.MinMaxCurve(2f);
                }

                // Speed boost
                var velocity = ps.velocityOverLifetime;
                if (velocity.enabled)
                {
                    // Each particle's speed is scaled by a random factor between 1 and 1 +
                    // CustomParam1.
                    velocity.speedModifier = new ParticleSystem.MinMaxCurve(1f, 1f + riseForce);
                }
            }
        }

        private void ApplyEarthBehavior()
        {
            float riseForce = _currentSettings.CustomParam1;

            foreach (var ps in _allParticleSystems)
            {
                var velocity = ps.velocityOverLifetime;
                if (velocity.enabled)
                {
                    // Local space makes the drift follow the unit's rotation.
                    velocity.space = ParticleSystemSimulationSpace.Local;
                    
                    // Gentle constant upward drift
                    velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                    // The upward speed ranges between half and all of CustomParam1; for example, 2
                    // gives 1 to 2.
                    velocity.y = new ParticleSystem.MinMaxCurve(riseForce * 0.5f, riseForce);
                    velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

                    // Gentle drift noise
                    var noise = ps.noise;
                    noise.enabled = true;
                    noise.strength = new ParticleSystem.MinMaxCurve(riseForce * 0.3f);
                    noise.frequency = 0.3f;
                    noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);
                    noise.damping = true;
                }
            }
        }

        private void ApplyMetalBehavior()
        {
            // Only the active system gets bursts; sub-systems are left unchanged.
            float riseForce = _currentSettings.CustomParam1;

            // Add occasional bursts
            var emission = _activeParticleSystem.emission;
            // Setting the count to 1 replaces any prefab bursts with this single slot.
            emission.burstCount = 1;
            
            // Add instantaneous bursts for crystalline appearance
            var burst = new ParticleSystem.Burst(
                0f,
                new ParticleSystem.MinMaxCurve(3f, 8f),
                Mathf.Max(1, Mathf.RoundToInt(riseForce)),
                1f / riseForce
            );
            // The burst fires 3 to 8 particles at time 0, repeats max(1, rounded CustomParam1)
            // times, and is spaced 1 / CustomParam1 seconds apart. For example, 2 gives two bursts
            // 0.5 seconds apart.
            emission.SetBurst(0, burst);
        }

        private void ApplyWaterBehavior()
        {
            float waveSpeed = _currentSettings.CustomParam1;

            foreach (var ps in _allParticleSystems)
            {
                // Fluid simulation - simulation speed follows wave speed
                var main = ps.main;
                // The simulation speed is set on every system, whether or not its velocity module
                // is on.
                main.simulationSpeed = waveSpeed;

                // Lateral wave motion
                var velocity = ps.velocityOverLifetime;
                if (velocity.enabled)
                {
                    velocity.space = ParticleSystemSimulationSpace.Local;
                    // For example, a wave speed of 2 gives a lateral speed between -0.4 and 0.4,
                    // an upward speed of 0.2, noise strength 0.4, frequency 1 and scroll speed 2.
                    float waveForce = waveSpeed * 0.2f;
                    velocity.x = new ParticleSystem.MinMaxCurve(-waveForce, waveForce);
                    velocity.y = new ParticleSystem.MinMaxCurve(waveForce * 0.5f, waveForce * 0.5f);
                    velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

                    // Turbulent fluid noise
                    var noise = ps.noise;
                    noise.enabled = true;
                    noise.strength = new ParticleSystem.MinMaxCurve(waveForce);
                    noise.frequency = waveSpeed * 0.5f;
                    noise.scrollSpeed = new ParticleSystem.MinMaxCurve(waveSpeed);
                    noise.damping = true;
                    noise.octaveCount = 2;
                    noise.quality = ParticleSystemNoiseQuality.Medium;
                }
            }
        }
        
        /// <summary>
        /// This does nothing when no instance exists, so it is safe to call repeatedly, including
        /// from OnDestroy.
        /// </summary>
        private void DestroyCurrentParticles()
        {
            if (_currentParticleInstance != null)
            {
                // Stop all particle systems
                foreach (var ps in _allParticleSystems)
                {
                    if (ps != null)
                    {
                        // Destroy is deferred until the end of the frame, so the systems are
                        // stopped and cleared first to keep old particles from drawing meanwhile.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                
                Destroy(_currentParticleInstance);
                // The references are reset so ApplyParticleSettings and the effect methods see no
                // particles.
                _currentParticleInstance = null;
                _activeParticleSystem = null;
                _allParticleSystems.Clear();
                _allParticleRenderers.Clear();
            }
        }
        
        #endregion

        #region Visual Effects
        
        private void PlayAbsorptionBurst(ElementType absorbedElement)
        {
            // Without a material copy there is nothing to flash.
            if (_auraMatInstance == null) return;
            
            // The flash color comes from the absorbed element's settings.
            var flashSettings = _auraConfig.GetSettingsForElement(absorbedElement);
            
            // Flash effect using shader color modification
            var seq = DOTween.Sequence();
            
            // Save current colors
            Color originalPrimary = _auraMatInstance.GetColor(PrimaryColorID);
            
            // Flash to absorbed color
            seq.Append(DOTween.To(
                () => _auraMatInstance.GetColor(PrimaryColorID),
                x => _auraMatInstance.SetColor(PrimaryColorID, x),
                flashSettings.PrimaryColor,
                0.1f
            ).SetEase(Ease.OutQuad));
            
            // The color fades back to the one read when the burst started. A running color tween
            // also writes the primary color each step, so the two can overwrite each other.
            seq.Append(DOTween.To(
                () => _auraMatInstance.GetColor(PrimaryColorID),
                x => _auraMatInstance.SetColor(PrimaryColorID, x),
                originalPrimary,
                0.3f
            ).SetEase(Ease.OutQuad));
            
            // Scale pop effect
            seq.Join(_auraRenderer.transform.DOPunchScale(Vector3.one * 0.3f, 0.3f, 5, 0.5f));
            
            // The punch scale is joined to the fade-back step, so it runs from 0.1 to 0.4 seconds.
            // Linking the sequence to the GameObject kills it when the object is destroyed.
            seq.SetLink(gameObject);
            
            // Burst of particles
            if (_activeParticleSystem != null)
            {
                // Fifteen extra particles are emitted at once, whether or not rate emission is
                // enabled.
                _activeParticleSystem.Emit(15);
            }
        }
        
        private void PlayEvolutionPulse(EvolutionStage newStage)
        {
            // Both the renderer and the material are needed, since the pulse animates scale and
            // glow.
            if (_auraRenderer == null || _auraMatInstance == null) return;
            
            // Pulse effect via shader parameters
            float originalGlow = _auraMatInstance.GetFloat(GlowIntensityID);
            
            // The sequence grows the aura to twice the base scale and doubles the glow over 0.2
            // seconds, then settles back over 0.4 seconds.
            var seq = DOTween.Sequence();
            
            // Scale pulse + glow pulse
            seq.Append(_auraRenderer.transform.DOScale(Vector3.one * _baseScale * 2f, 0.2f).SetEase(Ease.OutQuad));
            seq.Join(DOTween.To(
                () => _auraMatInstance.GetFloat(GlowIntensityID),
                x => _auraMatInstance.SetFloat(GlowIntensityID, x),
                originalGlow * 2f,
                0.2f
            ));
            
            float stageMultiplier = _unitEntity.CurrentStage.GetStatMultiplier();
            // The formula matches ApplyShaderProperties, but it uses the intensity at call time;
            // later tween steps then set the scale again.
            float restScale = (_baseScale + (stageMultiplier - 1f) * _scalePerStage) * Mathf.Max(_currentIntensity, 0.1f);
            seq.Append(_auraRenderer.transform.DOScale(Vector3.one * restScale, 0.4f).SetEase(Ease.OutElastic));
            seq.Join(DOTween.To(
                () => _auraMatInstance.GetFloat(GlowIntensityID),
                x => _auraMatInstance.SetFloat(GlowIntensityID, x),
                originalGlow,
                0.4f
            ));
            
            // Linking ties the sequence's lifetime to the GameObject. KillTweens does not stop
            // this sequence or the absorption one.
            seq.SetLink(gameObject);
            
            // Big particle burst on evolution
            if (_activeParticleSystem != null)
            {
                // The enum's integer value sets the size of the burst. For example, a stage value
                // of 2 emits 40 particles.
                int burstCount = 20 + ((int)newStage * 10);
                _activeParticleSystem.Emit(burstCount);
            }
        }
        #endregion

        #region Tweens
        
        private void KillTweens()
        {
            // Only the two transition tweens are killed; effect sequences keep running.
            _intensityTween?.Kill();
            _colorTween?.Kill();
            _intensityTween = null;
            _colorTween = null;
        }
        
        #endregion

        #region Public API
        
        /// <summary>
        /// Updates border thickness dynamically.
        /// </summary>
        public void SetBorderThickness(float thickness)
        {
            // The value is clamped to the same 0–0.5 range as the inspector slider.
            _borderThickness = Mathf.Clamp(thickness, 0f, 0.5f);
            if (_auraMatInstance != null)
            {
                _auraMatInstance.SetFloat(BorderThicknessID, _borderThickness);
            }
        }
        
        /// <summary>
        /// Updates glow intensity dynamically.
        /// </summary>
        public void SetGlowIntensity(float intensity)
        {
            // The value is clamped to 0–2. A running evolution pulse still returns glow to the
            // value it read when it started.
            _glowIntensity = Mathf.Clamp(intensity, 0f, 2f);
            if (_auraMatInstance != null)
            {
                _auraMatInstance.SetFloat(GlowIntensityID, _glowIntensity);
            }
        }
        
        /// <summary>
        /// Updates pulse speed dynamically.
        /// </summary>
        public void SetPulseSpeed(float speed)
        {
            // Pulse speed is not clamped, so any value, including a negative one, goes to the
            // shader.
            _pulseSpeed = speed;
            if (_auraMatInstance != null)
            {
                _auraMatInstance.SetFloat(PulseSpeedID, _pulseSpeed);
            }
        }
        
        #endregion
    }
}
