// Stand-in for Unity's ScreenCapture (UnityEngine): there is no screen, so a capture writes nothing and is only logged.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => Debug.Log($"[StandIn] ScreenCapture.CaptureScreenshot(\"{filename}\"): no screen, nothing written");
    }
}
