// Stand-in for Unity's QualitySettings and SystemInfo (UnityEngine): fixed plain values of a mid-range desktop with Unity's default quality levels;
// the chosen quality level and vSyncCount are plain holders (nothing is rendered).
namespace UnityEngine
{
    public static class QualitySettings
    {
        static readonly string[] Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        /// <summary>The names of the quality levels (a new array each call, as Unity returns).</summary>
        public static string[] names => (string[])Names.Clone();

        static int _level = Names.Length - 1;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _level = Mathf.Clamp(index, 0, Names.Length - 1);
        /// <summary>0: no vertical sync; 1: every vertical blank.</summary>
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        /// <summary>Video memory in megabytes.</summary>
        public static int graphicsMemorySize => 4096;
    }
}
