// Stand-in for TextMeshPro's TMP_FontAsset (TMPro): a plain asset holding the font's material; no glyphs are rendered.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>The font's default material (TMP_Asset.material in Unity).</summary>
        public Material material;
    }
}
