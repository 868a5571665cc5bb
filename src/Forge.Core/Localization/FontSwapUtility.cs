using UnityEngine;
using TMPro;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Utility to handle font substitutions for specific languages.
    /// Useful for replacing fonts that lack glyphs (CJK, RTL) with appropriate fonts.
    /// </summary>
    public static class FontSwapUtility
    {
        /// <summary>
        /// Applies a font override to a TMP_Text component based on the current language.
        /// </summary>
        /// <param name="textComponent">The UI text to change.</param>
        /// <param name="originalFont">The original font of the text component (the one configured in the prefab/scene).</param>
        public static void ApplyFontOverride(TMP_Text textComponent, TMP_FontAsset originalFont)
        {
            // Without a text or a baseline font there is nothing to look up or restore, so the
            // call does nothing.
            if (textComponent == null || originalFont == null) return;

            // Check for overrides from the LocalizationManager
            TMP_FontAsset overrideFont = null;
            if (LocalizationManager.Instance != null)
            {
                overrideFont = LocalizationManager.Instance.GetFontOverride(originalFont);
            }

            // Falling back to the prefab font means a language with no override restores the
            // original after switching away from one that had one.
            TMP_FontAsset finalFont = overrideFont != null ? overrideFont : originalFont;

            if (textComponent.font != finalFont)
            {
                textComponent.font = finalFont;
                if (finalFont != null)
                {
                    // The shared material must follow the font, because a material left over from
                    // the previous font would sample the wrong atlas.
                    textComponent.fontSharedMaterial = finalFont.material;
                }
            }
        }
    }
}
