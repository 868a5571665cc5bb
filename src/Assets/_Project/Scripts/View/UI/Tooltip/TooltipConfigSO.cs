/*
 * Holds every layout, colour, font, animation and effect setting for the tooltip in one asset.
 * TooltipAnimator and TooltipPositioner read these fields directly, the animator for durations,
 * eases, start scale and offset, glow and count-up, and the positioner for vertical offset and
 * screen margin. The two helper methods map an EvolutionStage to a colour or a five-star string.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Enums;

namespace Forge.View.UI.Tooltip
{
    /// <summary>
    /// Adds a menu entry in the Unity editor for creating assets of this type.
    /// </summary>
    [CreateAssetMenu(fileName = "TooltipConfig", menuName = "Forge/UI/Tooltip Config")]
    public class TooltipConfigSO : ScriptableObject
    {
        /// <summary>
        /// Range attributes only limit Inspector sliders; values set from code are not clamped.
        /// </summary>
        [Header("═══ LAYOUT ═══")]
        [Tooltip("Largura do tooltip em pixels")]
        [Range(200f, 400f)]
        public float Width = 280f;

        /// <summary>
        /// The positioner adds this to the anchor's canvas Y; when the tooltip flips below, it uses
        /// min(40% of this, 15) instead, so the default 50 gives a 15-unit gap.
        /// </summary>
        [Tooltip("Offset vertical acima da unidade")]
        [Range(0f, 100f)]
        public float VerticalOffset = 50f;

        /// <summary>
        /// The positioner keeps the tooltip at least this far inside every canvas edge.
        /// </summary>
        [Tooltip("Margem da borda da tela")]
        [Range(5f, 50f)]
        public float ScreenMargin = 20f;

        [Header("── Padding ──")]
        [Range(0f, 30f)] public int PaddingLeft = 12;
        [Range(0f, 30f)] public int PaddingRight = 12;
        [Range(0f, 30f)] public int PaddingTop = 8;
        [Range(0f, 30f)] public int PaddingBottom = 12;
        
        [Tooltip("Espaçamento entre seções")]
        [Range(2f, 20f)] public float SectionSpacing = 8f;

        [Header("═══ VISUAL ═══")]
        [Tooltip("Cor de fundo principal")]
        public Color BackgroundColor = new Color(0.06f, 0.06f, 0.09f, 0.96f);

        [Tooltip("Cor da borda")]
        public Color BorderColor = new Color(0.25f, 0.25f, 0.30f, 1f);

        [Tooltip("Espessura da borda")]
        [Range(0f, 5f)] public float BorderWidth = 2f;

        [Tooltip("Altura da barra de elemento no topo")]
        [Range(2f, 10f)] public float ElementBarHeight = 4f;

        [Tooltip("Arredondamento dos cantos")]
        [Range(0f, 20f)] public float CornerRadius = 8f;

        [Header("── Header ──")]
        public Color UnitNameColor = new Color(1f, 1f, 1f, 1f);
        public Color StageTextColor = new Color(0.65f, 0.65f, 0.70f, 1f);
        [Range(14f, 24f)] public int NameFontSize = 18;
        [Range(10f, 16f)] public int StageFontSize = 12;

        [Header("── Stats ──")]
        public Color StatsLabelColor = new Color(0.55f, 0.55f, 0.60f, 1f);
        public Color StatsValueColor = new Color(1f, 1f, 1f, 1f);
        [Range(10f, 16f)] public int StatsFontSize = 13;

        [Header("── Stats Individual Colors ──")]
        [Tooltip("Cor do HP")]
        public Color HPColor = new Color(0.4f, 1f, 0.4f, 1f);
        
        [Tooltip("Cor do ATK")]
        public Color ATKColor = new Color(1f, 0.5f, 0.3f, 1f);
        
        [Tooltip("Cor do SPD")]
        public Color DEFColor = new Color(1f, 0.5f, 0.3f, 1f);

        [Tooltip("Cor do SPD")]
        public Color SPDColor = new Color(0.3f, 0.7f, 1f, 1f);

        [Header("── Evolution ──")]
        public Color ProgressEmptyColor = new Color(0.20f, 0.20f, 0.25f, 1f);
        public Color ProgressFilledColor = new Color(0.30f, 0.85f, 0.45f, 1f);
        [Range(6f, 14f)] public float ProgressDotSize = 8f;
        [Range(2f, 8f)] public float ProgressDotSpacing = 4f;

        [Header("── Ability ──")]
        public Color AbilityNameColor = new Color(1f, 0.85f, 0.35f, 1f);
        public Color AbilityDescColor = new Color(0.72f, 0.72f, 0.78f, 1f);
        [Range(12f, 18f)] public int AbilityNameFontSize = 13;
        [Range(10f, 14f)] public int AbilityDescFontSize = 11;

        [Header("── Separator ──")]
        public Color SeparatorColor = new Color(0.30f, 0.30f, 0.35f, 0.5f);

        [Header("── Sell ──")]
        public Color SellValueColor = new Color(1f, 0.85f, 0.2f, 1f);
        [Range(10f, 14f)] public int SellFontSize = 12;

        /// <summary>
        /// These values are read by the animator at call time, so asset edits take effect on the
        /// next show or hide.
        /// </summary>
        [Header("═══ ANIMATION ═══")]
        [Tooltip("Delay antes de mostrar o tooltip")]
        [Range(0f, 1f)]
        public float ShowDelay = 0.2f;

        [Tooltip("Duração da animação de entrada")]
        [Range(0.05f, 0.5f)]
        public float ShowDuration = 0.18f;

        [Tooltip("Duração da animação de saída")]
        [Range(0.05f, 0.3f)]
        public float HideDuration = 0.1f;

        /// <summary>
        /// OutBack overshoots, so the show scale briefly exceeds 1 before settling.
        /// </summary>
        [Tooltip("Ease da entrada")]
        public Ease ShowEase = Ease.OutBack;

        [Tooltip("Ease da saída")]
        public Ease HideEase = Ease.InQuad;

        /// <summary>
        /// Start scale of the show and end scale of the hide, so both transitions meet at the same
        /// shrunken size.
        /// </summary>
        [Tooltip("Escala inicial (entrada)")]
        [Range(0.5f, 1f)]
        public float StartScale = 0.9f;

        /// <summary>
        /// Negative values start the tooltip below its resting position, so it rises into place.
        /// </summary>
        [Tooltip("Offset Y inicial (entrada)")]
        [Range(-30f, 30f)]
        public float StartOffsetY = -12f;

        [Header("── Juice Effects ──")]
        [Tooltip("Ativar glow pulsante no elemento")]
        public bool EnableElementGlow = true;

        /// <summary>
        /// StartGlowPulse divides 1 by this value; the slider's lower bound of 0.5 keeps
        /// Inspector-set values above zero.
        /// </summary>
        [Tooltip("Velocidade do pulse do glow")]
        [Range(0.5f, 3f)]
        public float GlowPulseSpeed = 1.2f;

        /// <summary>
        /// Peak glow alpha; the pulse's low end is 30% of it.
        /// </summary>
        [Tooltip("Intensidade do glow")]
        [Range(0f, 1f)]
        public float GlowIntensity = 0.35f;

        [Tooltip("Ativar animação de números")]
        public bool EnableNumberAnimation = true;

        /// <summary>
        /// Length of each count-up from 0 to the target number.
        /// </summary>
        [Tooltip("Duração do count-up de números")]
        [Range(0.1f, 0.5f)]
        public float NumberAnimDuration = 0.2f;

        [Header("═══ STAGE COLORS ═══")]
        public Color BabyColor = new Color(0.65f, 0.65f, 0.70f, 1f);
        public Color ChildColor = new Color(0.40f, 0.90f, 0.45f, 1f);
        public Color AdultColor = new Color(0.35f, 0.70f, 1.00f, 1f);
        public Color UltimateColor = new Color(0.90f, 0.45f, 0.90f, 1f);
        public Color MegaColor = new Color(1.00f, 0.85f, 0.25f, 1f);

        /// <summary>
        /// Gets the padding RectOffset.
        /// </summary>
        public RectOffset Padding => new RectOffset(PaddingLeft, PaddingRight, PaddingTop, PaddingBottom);

        /// <summary>
        /// Returns the color for an evolution stage.
        /// </summary>
        public Color GetStageColor(EvolutionStage stage)
        {
            // Enum values not listed here fall back to white.
            return stage switch
            {
                EvolutionStage.Baby => BabyColor,
                EvolutionStage.Child => ChildColor,
                EvolutionStage.Adult => AdultColor,
                EvolutionStage.Ultimate => UltimateColor,
                EvolutionStage.Mega => MegaColor,
                _ => Color.white
            };
        }

        /// <summary>
        /// Returns star string for an evolution stage.
        /// </summary>
        public string GetStageStars(EvolutionStage stage)
        {
            // The filled-star count follows stage order, one for Baby up to five for Mega;
            // unlisted values show all empty stars.
            return stage switch
            {
                EvolutionStage.Baby => "★☆☆☆☆",
                EvolutionStage.Child => "★★☆☆☆",
                EvolutionStage.Adult => "★★★☆☆",
                EvolutionStage.Ultimate => "★★★★☆",
                EvolutionStage.Mega => "★★★★★",
                _ => "☆☆☆☆☆"
            };
        }
    }
}
