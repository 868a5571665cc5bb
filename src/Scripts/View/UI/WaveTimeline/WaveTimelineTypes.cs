/*
 * Holds the background, border and accent colors for a wave timeline element; Default yields a
 * dark, nearly opaque background, a grey border and a blue accent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.WaveTimeline
{
    [System.Serializable]
    public struct WaveColorScheme
    {
        public Color Background;
        public Color Border;
        public Color Accent;

        public static WaveColorScheme Default => new WaveColorScheme
        {
            Background = new Color(0.15f, 0.18f, 0.22f, 0.95f),
            Border = new Color(0.3f, 0.35f, 0.4f, 1f),
            Accent = new Color(0.4f, 0.6f, 0.9f, 1f)
        };
    }
}
