// Stand-in for Unity's TextMesh (UnityEngine): a plain holder of the 3D text and its look.
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public int fontSize { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
    }
}
