/*
 * Holds designer-tuned aura visuals in a Unity asset and turns them into ready-to-use values.
 * There are global knobs, four intensity steps keyed by absorption count, and one block per
 * element with two colors, a particle prefab and one element-specific float.
 * GetIntensityForAbsorptions picks an intensity step and scales it by the global alpha multiplier.
 * GetSettingsForElement packs one element's block into an ElementAuraSettings value, with both
 * colors' alpha scaled by that same multiplier.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// ElementalAuraConfigSO - Configuração Robusta de Auras Elementais
    /// 
    /// Centraliza TODOS os parâmetros visuais das auras, permitindo ajuste sem código.
    /// Princípios: Design system driven, sutileza calibrada, flexibilidade expandível.
    /// 
    /// Contrato de Entrada: dados persistidos (absorções do card)
    /// Contrato de Saída: Configurações visuais completas para renderização
    /// </summary>
    [CreateAssetMenu(fileName = "ElementalAuraConfig", menuName = "Forge/Visual/Elemental Aura Config")]
    public class ElementalAuraConfigSO : ScriptableObject
    {
        /// <summary>
        /// The Range attributes only clamp values edited in the Inspector; the getters below return
        /// whatever is stored.
        /// </summary>
        [Header("═══ GENERAL SETTINGS ═══")]
        [Tooltip("Intensidade base da aura (0 = invisível, 1 = máximo)")]
        [SerializeField] [Range(0f, 1f)] private float _baseIntensity = 0.3f;

        [Tooltip("Velocidade de transição entre estados de aura")]
        [SerializeField] [Range(0.1f, 2f)] private float _transitionSpeed = 0.8f;

        [Tooltip("Escala base das partículas de aura")]
        [SerializeField] [Range(0.1f, 3f)] private float _particleScale = 0.7f;

        /// <summary>
        /// The global alpha multiplier is the only subtlety control this class applies itself. It
        /// scales both absorption intensities and element color alphas. The emission and glow
        /// multipliers are only exposed through getters.
        /// </summary>
        [Header("═══ SUBTLETY CONTROLS ═══")]
        [Tooltip("Multiplica a opacidade final de todas as auras")]
        [SerializeField] [Range(0f, 1f)] private float _globalAlphaMultiplier = 0.6f;

        [Tooltip("Reduz a taxa de emissão de partículas")]
        [SerializeField] [Range(0.1f, 2f)] private float _particleEmissionMultiplier = 0.5f;

        [Tooltip("Reduz a intensidade do brilho do shader")]
        [SerializeField] [Range(0f, 1f)] private float _glowSoftnessMultiplier = 0.7f;

        /// <summary>
        /// GetIntensityForAbsorptions chooses among these four steps. Nothing forces them to rise
        /// with the count, so a designer can set them in any order.
        /// </summary>
        [Header("═══ INTENSITY BY ABSORPTION ═══")]
        [Tooltip("Intensidade com 0 absorções")]
        [SerializeField] [Range(0f, 1f)] private float _intensity0Absorptions = 0f;

        [Tooltip("Intensidade com 1 absorção (muito sutil)")]
        [SerializeField] [Range(0f, 1f)] private float _intensity1Absorption = 0.2f;

        [Tooltip("Intensidade com 2 absorções (moderada)")]
        [SerializeField] [Range(0f, 1f)] private float _intensity2Absorptions = 0.4f;

        /// <summary>
        /// This step is also returned for any count that does not match 0, 1 or 2, including
        /// negative values.
        /// </summary>
        [Tooltip("Intensidade com 3+ absorções (visível)")]
        [SerializeField] [Range(0f, 1f)] private float _intensity3PlusAbsorptions = 0.7f;

        /// <summary>
        /// Each element block has the same layout. Its last float fills CustomParam1, so that slot
        /// means something different per element.
        /// </summary>
        [Header("═══ WOOD (木) CONFIGURATION ═══")]
        [Tooltip("Cor primária do elemento Wood (menos saturada)")]
        [SerializeField] private Color _woodPrimaryColor = new Color(0.3f, 0.7f, 0.4f, 0.8f);

        [Tooltip("Cor secundária para variação")]
        [SerializeField] private Color _woodSecondaryColor = new Color(0.5f, 0.85f, 0.3f, 0.6f);

        /// <summary>
        /// Prefab slots may be left empty; ElementAuraSettings.HasParticles then reports false for
        /// that element.
        /// </summary>
        [Tooltip("Prefab de partículas para Wood")]
        [SerializeField] private GameObject _woodParticlePrefab;

        /// <summary>
        /// Sent as CustomParam1 for Wood.
        /// </summary>
        [Tooltip("Velocidade de rotação das partículas")]
        [SerializeField] [Range(0f, 100f)] private float _woodOrbitSpeed = 15f;

        [Header("═══ FIRE (火) CONFIGURATION ═══")]
        [Tooltip("Cor primária do elemento Fire")]
        [SerializeField] private Color _firePrimaryColor = new Color(1f, 0.5f, 0.2f, 0.7f);

        [Tooltip("Cor secundária para variação")]
        [SerializeField] private Color _fireSecondaryColor = new Color(1f, 0.7f, 0.3f, 0.5f);

        [Tooltip("Prefab de partículas para Fire")]
        [SerializeField] private GameObject _fireParticlePrefab;

        /// <summary>
        /// Sent as CustomParam1 for Fire.
        /// </summary>
        [Tooltip("Intensidade do flicker das chamas")]
        [SerializeField] [Range(0f, 1f)] private float _fireFlickerIntensity = 0.15f;

        [Header("═══ EARTH (土) CONFIGURATION ═══")]
        [Tooltip("Cor primária do elemento Earth")]
        [SerializeField] private Color _earthPrimaryColor = new Color(0.8f, 0.6f, 0.3f, 0.7f);

        [Tooltip("Cor secundária para variação")]
        [SerializeField] private Color _earthSecondaryColor = new Color(0.6f, 0.4f, 0.2f, 0.5f);

        [Tooltip("Prefab de partículas para Earth")]
        [SerializeField] private GameObject _earthParticlePrefab;

        /// <summary>
        /// Sent as CustomParam1 for Earth.
        /// </summary>
        [Tooltip("Amplitude de flutuação das partículas")]
        [SerializeField] [Range(0f, 0.5f)] private float _earthFloatAmplitude = 0.05f;

        [Header("═══ METAL (金) CONFIGURATION ═══")]
        [Tooltip("Cor primária do elemento Metal")]
        [SerializeField] private Color _metalPrimaryColor = new Color(0.75f, 0.75f, 0.85f, 0.6f);

        [Tooltip("Cor secundária para variação")]
        [SerializeField] private Color _metalSecondaryColor = new Color(0.85f, 0.85f, 0.95f, 0.4f);

        [Tooltip("Prefab de partículas para Metal")]
        [SerializeField] private GameObject _metalParticlePrefab;

        /// <summary>
        /// Sent as CustomParam1 for Metal.
        /// </summary>
        [Tooltip("Frequência de brilhos/faíscas")]
        [SerializeField] [Range(0f, 10f)] private float _metalSparkFrequency = 1f;

        [Header("═══ WATER (水) CONFIGURATION ═══")]
        [Tooltip("Cor primária do elemento Water")]
        [SerializeField] private Color _waterPrimaryColor = new Color(0.3f, 0.6f, 0.9f, 0.6f);

        [Tooltip("Cor secundária para variação")]
        [SerializeField] private Color _waterSecondaryColor = new Color(0.5f, 0.75f, 1f, 0.4f);

        [Tooltip("Prefab de partículas para Water")]
        [SerializeField] private GameObject _waterParticlePrefab;

        /// <summary>
        /// Sent as CustomParam1 for Water.
        /// </summary>
        [Tooltip("Velocidade das ondas")]
        [SerializeField] [Range(0f, 5f)] private float _waterWaveSpeed = 0.8f;

        // ═══ PÚBLICO API: Getters Seguros ═══

        /// <summary>
        /// Intensidade base da aura.
        /// </summary>
        public float BaseIntensity => _baseIntensity;

        /// <summary>
        /// Velocidade de transição para lerp suave entre estados.
        /// </summary>
        public float TransitionSpeed => _transitionSpeed;

        /// <summary>
        /// Escala base das partículas.
        /// </summary>
        public float ParticleScale => _particleScale;

        /// <summary>
        /// Multiplicador global de alpha para sutileza.
        /// </summary>
        public float GlobalAlphaMultiplier => _globalAlphaMultiplier;

        /// <summary>
        /// Multiplicador de emissão de partículas.
        /// </summary>
        public float ParticleEmissionMultiplier => _particleEmissionMultiplier;

        /// <summary>
        /// Multiplicador de suavidade do brilho.
        /// </summary>
        public float GlowSoftnessMultiplier => _glowSoftnessMultiplier;

        /// <summary>
        /// Calcula a intensidade final baseada no número de absorções.
        /// </summary>
        public float GetIntensityForAbsorptions(int absorptionCount)
        {
            // The default arm catches every count other than 0, 1 and 2. With the defaults, 2
            // gives 0.4 × 0.6 = 0.24, while 5 and -1 both give 0.7 × 0.6 = 0.42. _baseIntensity is
            // not part of this result.
            float baseIntensity = absorptionCount switch
            {
                0 => _intensity0Absorptions,
                1 => _intensity1Absorption,
                2 => _intensity2Absorptions,
                _ => _intensity3PlusAbsorptions
            };

            // Aplica multiplicador global para sutileza
            return baseIntensity * _globalAlphaMultiplier;
        }

        /// <summary>
        /// Retorna as configurações de um elemento específico.
        /// Todas as cores são pré-multiplicadas pelo multiplicador global de alpha.
        /// 
        /// Contrato de Saída: ElementAuraSettings com cores ajustadas, prefab e parâmetros customizados.
        /// </summary>
        public ElementAuraSettings GetSettingsForElement(ElementType element)
        {
            // A new struct is built on each call, so callers may change the returned value without
            // touching the asset. Every known element gets its CustomParam2 set to 0. With the
            // defaults, Wood primary alpha becomes 0.8 × 0.6 = 0.48.
            return element switch
            {
                ElementType.Wood => new ElementAuraSettings
                {
                    PrimaryColor = AdjustColorAlpha(_woodPrimaryColor),
                    SecondaryColor = AdjustColorAlpha(_woodSecondaryColor),
                    ParticlePrefab = _woodParticlePrefab,
                    CustomParam1 = _woodOrbitSpeed,
                    CustomParam2 = 0f
                },
                ElementType.Fire => new ElementAuraSettings
                {
                    PrimaryColor = AdjustColorAlpha(_firePrimaryColor),
                    SecondaryColor = AdjustColorAlpha(_fireSecondaryColor),
                    ParticlePrefab = _fireParticlePrefab,
                    CustomParam1 = _fireFlickerIntensity,
                    CustomParam2 = 0f
                },
                ElementType.Earth => new ElementAuraSettings
                {
                    PrimaryColor = AdjustColorAlpha(_earthPrimaryColor),
                    SecondaryColor = AdjustColorAlpha(_earthSecondaryColor),
                    ParticlePrefab = _earthParticlePrefab,
                    CustomParam1 = _earthFloatAmplitude,
                    CustomParam2 = 0f
                },
                ElementType.Metal => new ElementAuraSettings
                {
                    PrimaryColor = AdjustColorAlpha(_metalPrimaryColor),
                    SecondaryColor = AdjustColorAlpha(_metalSecondaryColor),
                    ParticlePrefab = _metalParticlePrefab,
                    CustomParam1 = _metalSparkFrequency,
                    CustomParam2 = 0f
                },
                ElementType.Water => new ElementAuraSettings
                {
                    PrimaryColor = AdjustColorAlpha(_waterPrimaryColor),
                    SecondaryColor = AdjustColorAlpha(_waterSecondaryColor),
                    ParticlePrefab = _waterParticlePrefab,
                    CustomParam1 = _waterWaveSpeed,
                    CustomParam2 = 0f
                },
                _ => new ElementAuraSettings
                {
                    PrimaryColor = Color.clear,
                    SecondaryColor = Color.clear,
                    ParticlePrefab = null,
                    CustomParam1 = 0f,
                    CustomParam2 = 0f
                }
            };
        }

        /// <summary>
        /// Ajusta alpha de uma cor pelo multiplicador global.
        /// </summary>
        private Color AdjustColorAlpha(Color color)
        {
            // Color is a struct passed by value, so this only scales a copy; the serialized field
            // keeps its Inspector alpha. Only alpha changes, RGB stays as authored. Repeated calls
            // therefore never compound the scaling.
            color.a *= _globalAlphaMultiplier;
            // The copy is returned, leaving each stored color unchanged for the next lookup.
            return color;
        }
    }

    /// <summary>
    /// ElementAuraSettings - Estrutura para configurações de um elemento específico
    /// </summary>
    [System.Serializable]
    public struct ElementAuraSettings
    {
        /// <summary>
        /// Primary color, with alpha already multiplied by the global alpha multiplier when it
        /// comes from GetSettingsForElement. Color.clear for an element not handled there.
        /// </summary>
        public Color PrimaryColor;
        /// <summary>
        /// Secondary color, scaled the same way as PrimaryColor.
        /// </summary>
        public Color SecondaryColor;
        /// <summary>
        /// The element's particle prefab, taken straight from the config asset. It is null when the
        /// slot is empty or the element is not handled.
        /// </summary>
        public GameObject ParticlePrefab;
        /// <summary>
        /// Element-specific tuning value: orbit speed for Wood, flicker intensity for Fire, float
        /// amplitude for Earth, spark frequency for Metal, wave speed for Water. It is 0 for any
        /// other element.
        /// </summary>
        public float CustomParam1;
        /// <summary>
        /// GetSettingsForElement always sets this to 0.
        /// </summary>
        public float CustomParam2;

        /// <summary>
        /// Verifica se há prefab válida para partículas.
        /// </summary>
        public bool HasParticles => ParticlePrefab != null;
    }
}
