// Stand-in for Unity's UIVertex (UnityEngine) and VertexHelper (UnityEngine.UI): the vertex lists OnPopulateMesh fills; nothing draws them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = default(Vector4), uv1 = default(Vector4), uv2 = default(Vector4), uv3 = default(Vector4),
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only collects vertices and indices: unlike Unity's VertexHelper, it has no constructor
    /// taking a Mesh, no FillMesh and no quad or stream methods, so what it gathers reaches no
    /// mesh.
    /// </summary>
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount => m_Verts.Count;

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();

        public void AddVert(UIVertex v) => m_Verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
    }
}
