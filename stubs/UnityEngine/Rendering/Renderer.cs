// Stand-in for Unity's Renderer family (UnityEngine: Renderer, SpriteRenderer, MeshRenderer, LineRenderer, TrailRenderer;
// UnityEngine.Rendering: ShadowCastingMode): plain holders of what they would draw, with world bounds from their sprite or mesh.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    /// <summary>
    /// Nothing is drawn here: materials, property blocks, sorting and shadow settings are only
    /// stored and read back.
    /// </summary>
    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials;
        PropertyStore _block = new PropertyStore();

        public bool enabled { get => _enabled; set => _enabled = value; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>The material a renderer of this kind gets when none is assigned (Unity's built-in default).</summary>
        internal virtual Material CreateDefaultMaterial() => Material.Default("Default-Material", "Standard");

        Material[] Shared()
        {
            if (_materials == null) _materials = new[] { CreateDefaultMaterial() };
            return _materials;
        }

        /// <summary>This renderer's own copy of the material, made on first use as Unity's is.</summary>
        Material Instanced(int index)
        {
            var mats = Shared();
            var m = mats[index];
            if (m == null || m._instanceOwner == this) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy._instanceOwner = this;
            mats[index] = copy;
            return copy;
        }

        public Material sharedMaterial
        {
            get { var mats = Shared(); return mats.Length > 0 ? mats[0] : null; }
            set { if (_materials == null || _materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material material
        {
            get => Shared().Length > 0 ? Instanced(0) : null;
            set
            {
                sharedMaterial = value;
                if (value != null && value._instanceOwner == null) value._instanceOwner = this;
            }
        }
        public Material[] materials
        {
            get
            {
                var mats = Shared();
                for (int i = 0; i < mats.Length; i++) Instanced(i);
                return (Material[])mats.Clone();
            }
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                foreach (var m in _materials) if (m != null && m._instanceOwner == null) m._instanceOwner = this;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) _block.Clear();
            else _block.CopyFrom(properties._props);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest._props.CopyFrom(_block);
        }

        /// <summary>Bounds in this renderer's local space (what it would draw), or null when it draws at a point.</summary>
        internal virtual Bounds? LocalBounds() => null;

        /// <summary>World-space axis-aligned bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                if (t == null) return default;
                var local = LocalBounds();
                if (local == null) return new Bounds(t.position, Vector3.zero);
                return TransformBounds(t, local.Value);
            }
        }

        internal static Bounds TransformBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        internal override Material CreateDefaultMaterial() => Material.Default("Sprites-Default", "Sprites/Default");
        internal override Bounds? LocalBounds() => sprite != null ? sprite.bounds : (Bounds?)null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }
    }

    public class LineRenderer : Renderer
    {
        List<Vector3> _positions = new List<Vector3>();

        public int positionCount
        {
            get => _positions.Count;
            set
            {
                value = Math.Max(0, value);
                while (_positions.Count > value) _positions.RemoveAt(_positions.Count - 1);
                while (_positions.Count < value) _positions.Add(Vector3.zero);
            }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Count) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }

        /// <summary>
        /// These bounds cover only the points, not the line's width, which Unity's renderer bounds
        /// include.
        /// </summary>
        internal override Bounds? LocalBounds()
        {
            if (_positions.Count == 0) return null;
            // World-space points are brought into local space so the base class can transform them back.
            var t = transform;
            Vector3 P(int i) => useWorldSpace ? t.InverseTransformPoint(_positions[i]) : _positions[i];
            var b = new Bounds(P(0), Vector3.zero);
            for (int i = 1; i < _positions.Count; i++) b.Encapsulate(P(i));
            return b;
        }
    }

    /// <summary>
    /// This stub keeps no trail points, so its bounds are a zero-size box at its position, while
    /// Unity's cover the trail.
    /// </summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool autodestruct { get; set; }
        /// <summary>Removes the points of the trail (the stand-in keeps none).</summary>
        public void Clear() { }
    }
}
