// Stand-in for Unity's Application and Screen (UnityEngine): paths point at the folders the player or the tests set; no host is ever reached.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian = 18, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        internal static void RaiseLog(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);

        public static string persistentDataPath { get { Directory.CreateDirectory(Engine.DataPath); return Engine.DataPath; } }
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0.0";
        /// <summary>
        /// Always English in this stub, whereas Unity reports the language of the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>What Unity reports on a desktop with a network: the local area network. The online services the game reaches
        /// here are on this machine (the Firebase stand-in's documents); requests to other hosts still fail (UnityWebRequest).</summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored here, whereas Unity uses it as the process exit code on
        /// platforms that support one.
        /// </summary>
        public static void Quit(int exitCode)
        {
            Debug.Log("[StandIn] Application.Quit()");
            quitting?.Invoke();
            Engine.QuitRequested = true;
        }
        /// <summary>
        /// This stub only logs the URL, while Unity passes it to the system to be opened.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[StandIn] OpenURL " + url);
    }

    public struct Resolution
    {
        public int width; public int height;
        public RefreshRate refreshRateRatio;
        public int refreshRate => (int)refreshRateRatio.value;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }
    public struct RefreshRate
    {
        public uint numerator; public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
        /// <summary>
        /// The refresh rate is dropped here, unlike Unity, which applies it along with the size and
        /// mode.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode, RefreshRate rate) => SetResolution(w, h, mode);
    }
}
