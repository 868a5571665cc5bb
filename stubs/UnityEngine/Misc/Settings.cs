// Stand-in for Unity's QualitySettings and SystemInfo (UnityEngine): fixed plain values of a mid-range desktop with Unity's default quality levels.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static readonly string[] Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        /// <summary>The names of the quality levels (a new array each call, as Unity returns).</summary>
        public static string[] names => (string[])Names.Clone();
    }

    public static class SystemInfo
    {
        /// <summary>Video memory in megabytes.</summary>
        public static int graphicsMemorySize => 4096;
    }
}
