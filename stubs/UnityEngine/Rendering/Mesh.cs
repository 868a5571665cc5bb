// Stand-in for Unity's Mesh and MeshFilter (UnityEngine): plain holders of vertex data; bounds follow the vertices as Unity's do.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Bounds _bounds;

        public Mesh() { name = ""; }

        /// <summary>Meshes made or loaded here are always readable.</summary>
        public bool isReadable => true;

        /// <summary>Setting the vertices recomputes the bounds, as Unity does.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (_vertices.Length == 0) { _bounds = default; return; }
                var b = new Bounds(_vertices[0], Vector3.zero);
                for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
                _bounds = b;
            }
        }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        /// <summary>Nothing draws the mesh, so no normals are kept.</summary>
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        [NonSerialized] bool _ownsMesh;

        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _ownsMesh = false; } }
        /// <summary>This filter's own copy of the mesh, made on first use as Unity's is.</summary>
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_ownsMesh)
                {
                    var name = _mesh.name;
                    _mesh = (Mesh)Object.Instantiate((Object)_mesh);
                    _mesh.name = name + " Instance";
                    _ownsMesh = true;
                }
                return _mesh;
            }
            set { _mesh = value; _ownsMesh = value != null; }
        }
    }
}
