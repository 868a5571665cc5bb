// Stand-in for TextMeshPro's TMP_TextInfo, TMP_CharacterInfo and TMP_MeshInfo (TMPro): the per-character layout that
// TMP_Text.ForceMeshUpdate fills (one quad of 4 vertices per character), so vertex-animation code can run.
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        /// <summary>Index of the character in the source text (tags included).</summary>
        public int index;
        public bool isVisible;
        public int lineNumber;
        public int materialReferenceIndex;
        /// <summary>First of the character's 4 vertices in meshInfo[materialReferenceIndex]: bottom-left, top-left, top-right, bottom-right.</summary>
        public int vertexIndex;
        public float pointSize;
        public Color32 color;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
    }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], colors32 = new Color32[0] } };

        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        /// <summary>Clears the counts, keeping the arrays.</summary>
        public void Clear()
        {
            characterCount = 0; spaceCount = 0; wordCount = 0; lineCount = 0;
        }
    }
}
