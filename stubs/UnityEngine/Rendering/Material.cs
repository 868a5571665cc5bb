// Stand-in for Unity's Material, MaterialPropertyBlock and Shader (UnityEngine): plain holders whose Get* return what Set* stored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named shader properties (colours, floats, vectors, textures) stored by name; ids from Shader.PropertyToID map back to names.</summary>
    [Serializable]
    internal sealed class PropertyStore
    {
        [Serializable]
        internal sealed class Entry
        {
            public string name;
            public Color color;
            public float number;
            public Vector4 vector;
            public Texture texture;
            public bool hasColor, hasNumber, hasVector, hasTexture;
        }

        public List<Entry> entries = new List<Entry>();

        Entry Find(string name)
        {
            foreach (var e in entries) if (e.name == name) return e;
            return null;
        }
        Entry Get(string name)
        {
            var e = Find(name);
            if (e == null) { e = new Entry { name = name }; entries.Add(e); }
            return e;
        }

        public bool Has(string name) => Find(name) != null;
        public void Clear() => entries.Clear();

        public void SetColor(string n, Color c) { var e = Get(n); e.color = c; e.vector = c; e.hasColor = e.hasVector = true; }
        public void SetFloat(string n, float f) { var e = Get(n); e.number = f; e.hasNumber = true; }
        public void SetVector(string n, Vector4 v) { var e = Get(n); e.vector = v; e.color = v; e.hasColor = e.hasVector = true; }
        public void SetTexture(string n, Texture t) { var e = Get(n); e.texture = t; e.hasTexture = true; }

        public bool TryColor(string n, out Color c) { var e = Find(n); c = e != null && e.hasColor ? e.color : default; return e != null && e.hasColor; }
        public bool TryFloat(string n, out float f) { var e = Find(n); f = e != null && e.hasNumber ? e.number : 0f; return e != null && e.hasNumber; }
        public bool TryTexture(string n, out Texture t) { var e = Find(n); t = e?.texture; return e != null && e.hasTexture; }

        public void CopyFrom(PropertyStore other)
        {
            entries.Clear();
            foreach (var e in other.entries)
                entries.Add(new Entry { name = e.name, color = e.color, number = e.number, vector = e.vector, texture = e.texture, hasColor = e.hasColor, hasNumber = e.hasNumber, hasVector = e.hasVector, hasTexture = e.hasTexture });
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> IdNames = new List<string>();
        static readonly PropertyStore Globals = new PropertyStore();

        // Properties that Unity's built-in shaders declare; a shader not listed here is the game's own and is taken to declare whatever it is asked for.
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap" },
        };

        internal string[] _declared;

        Shader() { }

        /// <summary>The shader of that name (one object per name, as Unity's are assets).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Shaders.TryGetValue(name, out var s) || s == null)
            {
                // Any non-null name gets a shader here, made on first request. Unity's Shader.Find
                // returns null for a name it cannot find, so a check for a missing shader never
                // fires in this stub.
                s = new Shader { name = name };
                BuiltIn.TryGetValue(name, out s._declared);
                Shaders[name] = s;
            }
            return s;
        }

        internal bool Declares(string property)
        {
            if (_declared == null) return true;
            return Array.IndexOf(_declared, property) >= 0;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            if (!Ids.TryGetValue(name, out int id))
            {
                // Ids count up from 1 in the order names are first asked for: the first name gets
                // 1 and the next new name gets 2. Unity's ids are opaque numbers that differ
                // between runs, so a stored id is only good for the run that made it.
                id = IdNames.Count + 1;
                IdNames.Add(name);
                Ids[name] = id;
            }
            return id;
        }

        internal static string NameOf(int id) => id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : "#" + id;

        // Global shader values, kept as every material would see them.
        public static void SetGlobalColor(string name, Color value) => Globals.SetColor(name, value);
        public static void SetGlobalFloat(string name, float value) => Globals.SetFloat(name, value);
        public static void SetGlobalInt(string name, int value) => Globals.SetFloat(name, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.SetVector(name, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.SetVector(NameOf(nameID), value);
    }

    public class Material : Object
    {
        Shader _shader;
        internal PropertyStore _props = new PropertyStore();
        List<string> _keywords = new List<string>();
        /// <summary>The renderer that made this material as its own instance (Renderer.material), so it is not copied again.</summary>
        [NonSerialized] internal Renderer _instanceOwner;

        Material() : this(Shader.Find("Standard")) { }
        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
            name = "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            _props.CopyFrom(source._props);
            _keywords.AddRange(source._keywords);
            name = source.name;
        }

        internal static Material Default(string name, string shader) => new Material(Shader.Find(shader)) { name = name };

        public Shader shader { get => _shader; set { if (value != null) _shader = value; } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        static string N(int id) => Shader.NameOf(id);

        /// <summary>True for what the shader declares (any name for the game's own shaders) or what was set.</summary>
        public bool HasProperty(string name) => _props.Has(name) || (_shader != null && _shader.Declares(name));

        public void SetColor(string name, Color value) => _props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => _props.SetColor(N(nameID), value);
        public Color GetColor(string name) => _props.TryColor(name, out var c) ? c : (name == "_Color" || name == "_BaseColor" ? Color.white : default);
        public Color GetColor(int nameID) => GetColor(N(nameID));

        public void SetFloat(string name, float value) => _props.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => _props.SetFloat(N(nameID), value);
        public float GetFloat(string name) { _props.TryFloat(name, out var f); return f; }
        public float GetFloat(int nameID) => GetFloat(N(nameID));

        public void SetTexture(string name, Texture value) => _props.SetTexture(name, value);
        public Texture GetTexture(string name) { _props.TryTexture(name, out var t); return t; }

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore _props = new PropertyStore();

        public void SetColor(string name, Color value) => _props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => _props.SetColor(Shader.NameOf(nameID), value);
    }
}
