/*
 * Stores one named set of UI animation parameters as an asset: timing tiers, scale targets,
 * disabled opacity, easing curves, tint colors, and punch and shake strengths. Each field carries
 * its default in its initializer. CreateDefault builds an unsaved instance holding exactly those
 * values. Range attributes bound values only when they are edited in the Inspector.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// ScriptableObject que define os parâmetros de animação do UI Juice.
    /// Crie assets deste tipo para diferentes estilos visuais do jogo.
    /// </summary>
    [CreateAssetMenu(fileName = "UIJuicePreset", menuName = "Forge/UI Juice/Preset", order = 0)]
    public class UIJuicePreset : ScriptableObject
    {
        #region Static Methods

        /// <summary>
        /// Cria uma nova instância com valores padrão.
        /// </summary>
        public static UIJuicePreset CreateDefault()
        {
            // CreateInstance runs the field initializers, so the returned preset carries every
            // default declared below; it is named Default but is not saved as an asset.
            var preset = CreateInstance<UIJuicePreset>();
            preset.name = "Default";
            return preset;
        }

        #endregion
        #region Timing

        [Header("═══════════════════════════════════════")]
        [Header("            TIMING")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Duração para animações rápidas (hover, press)")]
        [Range(0.01f, 0.5f)]
        public float quickDuration = 0.12f;

        /// <summary>
        /// The three duration tiers have overlapping ranges, and nothing here enforces quick &lt;
        /// normal &lt; slow.
        /// </summary>
        [Tooltip("Duração para animações normais (transições)")]
        [Range(0.1f, 1f)]
        public float normalDuration = 0.3f;

        [Tooltip("Duração para animações lentas (painéis, modais)")]
        [Range(0.2f, 1.5f)]
        public float slowDuration = 0.5f;

        #endregion

        #region Scale

        [Header("═══════════════════════════════════════")]
        [Header("            SCALE")]
        [Header("═══════════════════════════════════════")]

        [Range(1.01f, 1.3f)]
        public float hoverScale = 1.08f;

        /// <summary>
        /// The ranges keep hoverScale above 1 and pressedScale below 1, so from the Inspector hover
        /// can only be set to enlarge and press only to shrink relative to a scale of 1.
        /// </summary>
        [Range(0.8f, 0.99f)]
        public float pressedScale = 0.92f;

        [Range(0.9f, 1f)]
        public float disabledScale = 0.95f;

        #endregion

        #region Colors and Opacity

        [Header("═══════════════════════════════════════")]
        [Header("            OPACITY")]
        [Header("═══════════════════════════════════════")]

        [Range(0.2f, 0.8f)]
        public float disabledAlpha = 0.5f;

        #endregion

        #region Easing

        [Header("═══════════════════════════════════════")]
        [Header("            EASING")]
        [Header("═══════════════════════════════════════")]

        public Ease enterEase = Ease.OutBack;
        public Ease exitEase = Ease.InQuad;
        public Ease bounceEase = Ease.OutElastic;
        public Ease smoothEase = Ease.InOutSine;

        #endregion
        #region Colors

        [Header("════��══════════════════════════════════")]
        [Header("            COLORS")]
        [Header("═══════════════════════════════════════")]

        public Color normalTint = Color.white;
        /// <summary>
        /// Color does not clamp its components, so the 1.1 values in hoverTint are kept as given
        /// rather than capped at 1.
        /// </summary>
        public Color hoverTint = new Color(1.1f, 1.1f, 1.1f, 1f);
        public Color pressedTint = new Color(0.85f, 0.85f, 0.85f, 1f);
        public Color disabledTint = new Color(0.6f, 0.6f, 0.6f, 1f);

        #endregion

        #region Effects

        [Header("═══════════════════════════════════════")]
        [Header("            EFFECTS")]
        [Header("═══════════════════════════════════════")]

        [Range(0.05f, 0.3f)]
        public float punchIntensity = 0.15f;

        [Range(3f, 20f)]
        public float shakeIntensity = 8f;

        /// <summary>
        /// The Range attribute takes float bounds but sits on an int field, so the Inspector shows
        /// an integer slider from 5 to 20.
        /// </summary>
        [Range(5f, 20f)]
        public int shakeVibrato = 10;

        #endregion
    }
}
