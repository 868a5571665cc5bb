// Stand-in for TextMeshPro's text components (TMPro): TextMeshProUGUI (canvas text) and TextMeshPro (text in the world), both plain TMP_Text holders.
using UnityEngine;

namespace TMPro
{
    /// <summary>Text drawn by a Canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Text drawn in the world by a MeshRenderer; its sorting order is kept as set.</summary>
    public class TextMeshPro : TMP_Text
    {
        [SerializeField] int m_sortingOrder;

        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
    }
}
