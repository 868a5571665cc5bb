using UnityEngine;

namespace CraftCards
{
    /// <summary>
    /// Perfil visual de raridade de uma carta: tints/overrides de frame e fundo e os parâmetros do efeito holográfico.
    /// Pode ser um asset (StageFrameProfile.RarityOverride, AdvisorVisualProfile.RarityOverride...) ou uma instância
    /// de runtime criada pelos adaptadores (ScriptableObject.CreateInstance) e preenchida a partir do tema.
    /// </summary>
    [CreateAssetMenu(fileName = "RarityProfile", menuName = "CraftCards/Rarity Profile")]
    public class RarityProfile : ScriptableObject
    {
        /// <summary>Como a camada holográfica se mistura com a arte da carta.</summary>
        public enum HoloBlendMode
        {
            Additive = 0,
            Screen = 1,
            Overlay = 2,
            Multiply = 3
        }

        /// <summary>Animação da camada holográfica.</summary>
        public enum HoloAnimationType
        {
            Scroll = 0,
            Shimmer = 1,
            Pulse = 2,
            Radial = 3
        }

        [Header("═══ FRAME & FUNDO ═══")]
        [Tooltip("Tint aplicado ao frame quando a carta usa as cores de raridade (CardData.useRarityTintColor).")]
        public Color frameTint = Color.white;
        [Tooltip("Tint aplicado ao fundo quando a carta usa as cores de raridade.")]
        public Color backgroundTint = Color.white;
        [Tooltip("Opcional. Substitui o frame base da carta.")]
        public Sprite frameOverride;
        [Tooltip("Opcional. Substitui o sprite de fundo da carta.")]
        public Sprite backgroundOverride;

        [Header("═══ HOLOGRÁFICO ═══")]
        public bool isHolographic;
        public Texture2D holoTexture;
        public HoloBlendMode blendMode = HoloBlendMode.Additive;
        public HoloAnimationType animationType = HoloAnimationType.Shimmer;
        [Range(0f, 5f)] public float speed = 1f;
        [Range(0.1f, 10f)] public float tiling = 1f;
        public bool rainbowMode;
        [Range(0f, 1f)] public float minAlpha = 0.1f;
        [Range(0f, 1f)] public float maxAlpha = 0.45f;
        [Range(0f, 3f)] public float brightness = 1f;

        [Header("═══ EXTRAS ═══")]
        public bool enableScanlines;
        [Range(1f, 400f)] public float scanlineDensity = 120f;
        [Range(0f, 10f)] public float scanlineSpeed = 1f;
        public bool enableRimLight;
        [Range(0f, 3f)] public float rimStrength = 1f;
        [Range(0f, 1f)] public float distortionAmount;
    }
}
