/*
 * Holds the look of a pause menu as an editable asset. It groups colours for the overlay, panel,
 * text, three kinds of buttons and dividers, then font sizes, layout measurements, fade durations
 * and a slide offset. It carries only data and has no methods, so code that uses it reads the
 * public fields directly. The initial values are defaults for a newly created asset, and values
 * saved on the asset in the Inspector take precedence over them.
 */
using UnityEngine;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Adds an entry under Create &gt; Forge &gt; UI in the asset menu, and the new asset is named
    /// PauseMenuTheme by default.
    /// </summary>
    [CreateAssetMenu(fileName = "PauseMenuTheme", menuName = "Forge/UI/Pause Menu Theme")]
    public class PauseMenuTheme : ScriptableObject
    {
        [Header("═══ CORES PRIMÁRIAS ═══")]
        public Color BackgroundOverlay  = new Color(0.04f, 0.06f, 0.12f, 0.92f);
        public Color PanelBackground    = new Color(0.07f, 0.10f, 0.18f, 0.98f);
        public Color PanelBorder        = new Color(0.60f, 0.75f, 1.00f, 0.25f);
        public Color AccentGold         = new Color(0.95f, 0.80f, 0.30f, 1.00f);
        public Color AccentBlue         = new Color(0.30f, 0.65f, 1.00f, 1.00f);

        [Header("═══ TEXTO ═══")]
        public Color TextPrimary        = new Color(0.95f, 0.95f, 1.00f, 1.00f);
        public Color TextSecondary      = new Color(0.60f, 0.70f, 0.85f, 1.00f);
        public Color TextDisabled       = new Color(0.40f, 0.45f, 0.55f, 1.00f);

        [Header("═══ BOTÕES ═══")]
        public Color ButtonNormal       = new Color(0.10f, 0.15f, 0.26f, 1.00f);
        public Color ButtonHover        = new Color(0.16f, 0.24f, 0.42f, 1.00f);
        public Color ButtonPressed      = new Color(0.08f, 0.12f, 0.20f, 1.00f);
        public Color ButtonBorder       = new Color(0.30f, 0.50f, 0.80f, 0.60f);

        [Header("═══ BOTÃO DESTAQUE (Resume) ═══")]
        public Color ButtonPrimaryNormal  = new Color(0.20f, 0.50f, 0.90f, 1.00f);
        public Color ButtonPrimaryHover   = new Color(0.30f, 0.62f, 1.00f, 1.00f);
        public Color ButtonPrimaryPressed = new Color(0.14f, 0.38f, 0.72f, 1.00f);

        [Header("═══ BOTÃO PERIGO (Quit) ═══")]
        public Color ButtonDangerNormal   = new Color(0.55f, 0.12f, 0.12f, 1.00f);
        public Color ButtonDangerHover    = new Color(0.75f, 0.18f, 0.18f, 1.00f);
        public Color ButtonDangerPressed  = new Color(0.40f, 0.08f, 0.08f, 1.00f);

        [Header("═══ SEPARADORES ═══")]
        public Color DividerColor       = new Color(0.30f, 0.50f, 0.80f, 0.30f);

        [Header("═══ TIPOGRAFIA ═══")]
        public int TitleFontSize        = 28;
        public int SubtitleFontSize     = 13;
        public int ButtonFontSize       = 15;
        public int SectionHeaderFontSize = 11;
        public FontStyle TitleFontStyle = FontStyle.Bold;

        [Header("═══ LAYOUT ═══")]
        public float PanelWidth         = 340f;
        public float PanelMinHeight     = 480f;
        public float ButtonHeight       = 52f;
        public float ButtonSpacing      = 8f;
        public float SectionSpacing     = 20f;
        public float PanelPadding       = 28f;
        public float CornerRadius       = 12f;
        public Vector2 MenuContainerOffset = new Vector2(0f, 30f);

        [Header("═══ ANIMAÇÃO ═══")]
        public float FadeInDuration     = 0.22f;
        public float FadeOutDuration    = 0.16f;
        public Vector2 SlideFromOffset  = new Vector2(0f, 40f);
    }
}
