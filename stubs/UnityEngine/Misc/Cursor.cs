// Stand-in for Unity's Cursor and CursorMode (UnityEngine): a plain holder of the cursor's visibility and image; there is no display.
namespace UnityEngine
{
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        internal static Texture2D Texture;
        internal static Vector2 Hotspot;
        internal static CursorMode Mode;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Texture = texture; Hotspot = hotspot; Mode = cursorMode;
        }

        internal static void Reset() { visible = true; Texture = null; Hotspot = Vector2.zero; Mode = CursorMode.Auto; }
    }
}
