// Stand-in for Unity's Light, LightType, RenderSettings and FogMode (UnityEngine): plain holders of the lighting values.
namespace UnityEngine
{
    /// <summary>
    /// Unity's LightType also has area light kinds; this stub has only these three.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }
}
