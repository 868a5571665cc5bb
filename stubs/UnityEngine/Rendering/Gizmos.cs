// Stand-in for Unity's Gizmos (UnityEngine): editor-only drawing, so every call does nothing; the colour is kept.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
