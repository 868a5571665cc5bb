// Stand-in for Unity's Resources, ScriptableObject, TextAsset and JsonUtility (UnityEngine).
// Assets are JSON files under src/Assets/Resources (Engine.ResourcesPath): a ScriptableObject is {"$type": "ClassName", field: value...};
// a prefab is {"name": ..., "components": [{"$type": ..., field/property: value...}], "children": [...]}. A reference to another
// asset is its Resources path; a reference inside the same prefab is "./Child/Path" ("./" is the prefab's root). A reference to
// art (sprite, texture, clip, material...) that has no file gives a blank placeholder of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className) => CreateInstance(TypeFinder.Find(className));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)UnitySerialization.CreateInstance(type);
            UnitySerialization.FillDefaults(so);
            Init(so);
            return so;
        }
        internal static void Init(ScriptableObject so)
        {
            Engine.RegisterAsset(so);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
        }
        /// <summary>
        /// Does nothing in this stub; in Unity it marks the object dirty so the Editor saves its
        /// changes.
        /// </summary>
        public void SetDirty() { }
    }

    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
        /// <summary>
        /// The text is re-encoded as UTF-8 here, so a binary .bytes file, read as text in Load,
        /// does not give back its raw bytes as it does in Unity.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(_text);
        public long dataSize => bytes.Length;
        public override string ToString() => _text;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        internal static void ClearCache() => Cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            if (typeof(TextAsset).IsAssignableFrom(systemTypeInstance))
            {
                var raw = FindFile(path, ".txt", ".json", ".csv", ".bytes", ".xml");
                // A new TextAsset is made on every call, unlike Unity, which returns the same
                // loaded object for repeated loads of one path.
                return raw == null ? null : new TextAsset(File.ReadAllText(raw)) { name = Path.GetFileName(path) };
            }
            var asset = LoadAsset(path);
            return AsType(asset, systemTypeInstance);
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            var dir = Path.Combine(Engine.ResourcesPath, path);
            var result = new List<Object>();
            if (typeof(TextAsset).IsAssignableFrom(systemTypeInstance) && Directory.Exists(dir))
            {
                foreach (var f in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    if (new[] { ".txt", ".json", ".csv", ".bytes", ".xml" }.Contains(Path.GetExtension(f)))
                        result.Add(new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) });
                return result.ToArray();
            }
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(Engine.ResourcesPath, f).Replace('\\', '/');
                    var a = AsType(LoadAsset(rel.Substring(0, rel.Length - 5)), systemTypeInstance);
                    if (a != null) result.Add(a);
                }
            else if (Load(path, systemTypeInstance) is Object single) result.Add(single);
            return result.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // Loads at once and completes the request before returning it, whereas in Unity the
            // request finishes on a later frame.
            var r = new ResourceRequest { asset = Load(path, type) };
            r.Complete();
            return r;
        }
        /// <summary>
        /// Does nothing in this stub, so cached assets stay in Cache; Unity frees the asset's
        /// memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        static Object AsType(Object asset, Type t)
        {
            if (asset == null) return null;
            if (t.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(t)) return go.GetComponent(t);
            return null;
        }

        static string FindFile(string path, params string[] extensions)
        {
            foreach (var ext in extensions)
            {
                var f = Path.Combine(Engine.ResourcesPath, path + ext);
                if (File.Exists(f)) return f;
            }
            // Unity's paths are case-insensitive
            var dir = Path.GetDirectoryName(Path.Combine(Engine.ResourcesPath, path));
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(path);
            return Directory.GetFiles(dir).FirstOrDefault(f => extensions.Any(e => string.Equals(Path.GetFileName(f), name + e, StringComparison.OrdinalIgnoreCase)));
        }

        // ═══ Assets from JSON ═══
        static Object LoadAsset(string path)
        {
            if (Cache.TryGetValue(path, out var cached) && cached != null) return cached;
            var file = FindFile(path, ".json");
            if (file == null) return null;
            var json = JObject.Parse(File.ReadAllText(file));
            Object asset;
            var typeName = (string)json["$type"];
            if (typeName == null || typeName == "GameObject")
            {
                var was = Engine.CreatingAssets;
                Engine.CreatingAssets = true;
                try
                {
                    var nodes = new List<(JObject node, GameObject go)>();
                    var root = BuildNode(json, null, nodes);
                    if (json["name"] == null) root.name = Path.GetFileName(path);
                    Cache[path] = root;
                    foreach (var (node, go) in nodes) PopulateComponents(node, go, root);
                    foreach (var (node, go) in nodes) foreach (var c in go._components) UnitySerialization.FillDefaults(c);
                    asset = root;
                }
                finally { Engine.CreatingAssets = was; }
            }
            else
            {
                var type = TypeFinder.Find(typeName);
                if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    Debug.LogError($"[Resources] {path}: unknown ScriptableObject type '{typeName}'");
                    return null;
                }
                var so = (ScriptableObject)UnitySerialization.CreateInstance(type);
                so.name = Path.GetFileName(path);
                Cache[path] = so;
                Populate(so, json, null);
                UnitySerialization.FillDefaults(so);
                if (so is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
                ScriptableObject.Init(so);
                asset = so;
            }
            return asset;
        }

        static GameObject BuildNode(JObject node, Transform parent, List<(JObject, GameObject)> nodes)
        {
            var comps = node["components"] as JArray ?? new JArray();
            bool rect = comps.Any(c => (string)c["$type"] == "RectTransform" || (string)c["$type"] == "UnityEngine.RectTransform") || (parent is RectTransform && node["rect"]?.Value<bool>() != false);
            var go = new GameObject((string)node["name"] ?? "GameObject", rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            if (node["active"] != null) go._activeSelf = node["active"].Value<bool>();
            if (node["layer"] != null) go.layer = node["layer"].Value<int>();
            if (node["tag"] != null) go.tag = (string)node["tag"];
            if (parent != null) { go.transform._parent = parent; parent._children.Add(go.transform); }
            foreach (JObject c in comps)
            {
                var tn = (string)c["$type"];
                var t = TypeFinder.Find(tn);
                if (t == null) { Debug.LogError($"[Resources] unknown component type '{tn}' on '{go.name}'"); continue; }
                if (!typeof(Transform).IsAssignableFrom(t)) go.AddComponent(t);
            }
            nodes.Add((node, go));
            if (node["children"] is JArray children)
                foreach (JObject ch in children) BuildNode(ch, go.transform, nodes);
            return go;
        }

        static void PopulateComponents(JObject node, GameObject go, GameObject root)
        {
            if (!(node["components"] is JArray comps)) return;
            var used = new Dictionary<Type, int>();
            foreach (JObject c in comps)
            {
                var t = TypeFinder.Find((string)c["$type"]);
                if (t == null) continue;
                used.TryGetValue(t, out int n);
                used[t] = n + 1;
                var target = go.GetComponents(t).ElementAtOrDefault(n);
                if (target != null) Populate(target, c, root);
            }
        }

        /// <summary>Sets each key of the JSON object on the target: a serialized field by Unity's rules, else a public settable property.</summary>
        internal static void Populate(object target, JObject json, GameObject prefabRoot)
        {
            var serializer = JsonSerializer.Create(UnitySerialization.Settings(UnitySerialization.RefMode.AssetPath, (s, t) => ResolveRef(s, t, prefabRoot)));
            var type = target.GetType();
            var fields = UnitySerialization.SerializedFields(type);
            foreach (var prop in json.Properties())
            {
                if (prop.Name.StartsWith("$")) continue;
                var f = fields.FirstOrDefault(x => x.Name == prop.Name || x.Name == "<" + prop.Name + ">k__BackingField"
                    || x.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>().Any(a => a.oldName == prop.Name));
                try
                {
                    if (f != null) { f.SetValue(target, f.IsDefined(typeof(SerializeReference), false) ? UnitySerialization.ReadReference(prop.Value, f.FieldType, serializer) : prop.Value.ToObject(f.FieldType, serializer)); continue; }
                    var p = type.GetProperty(prop.Name, BindingFlags.Instance | BindingFlags.Public);
                    if (p != null && p.CanWrite) { p.SetValue(target, prop.Value.ToObject(p.PropertyType, serializer)); continue; }
                    Debug.LogWarning($"[Resources] {type.Name} has no field '{prop.Name}'");
                }
                catch (Exception e) { Debug.LogError($"[Resources] {type.Name}.{prop.Name}: {e.Message}"); }
            }
        }

        internal static Object ResolveRef(string reference, Type type, GameObject prefabRoot)
        {
            if (reference.StartsWith("./") || reference == ".")
            {
                if (prefabRoot == null) return null;
                var rel = reference.Length <= 2 ? "" : reference.Substring(2);
                var t = rel.Length == 0 ? prefabRoot.transform : prefabRoot.transform.Find(rel);
                if (t == null) { Debug.LogError($"[Resources] '{prefabRoot.name}' has no child '{rel}'"); return null; }
                if (type == typeof(GameObject) || type == typeof(Object)) return t.gameObject;
                return typeof(Component).IsAssignableFrom(type) ? t.gameObject.GetComponent(type) : null;
            }
            var asset = Load(reference, type);
            if (asset != null) return asset;
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var key = reference + "|" + type.FullName;
                if (Cache.TryGetValue(key, out var blank)) return blank;
                var art = (Object)UnitySerialization.CreateInstance(type);
                art.name = Path.GetFileName(reference);
                return Cache[key] = art;
            }
            Debug.LogWarning($"[Resources] asset '{reference}' ({type.Name}) not found");
            return null;
        }
    }

    public static class JsonUtility
    {
        static JsonSerializerSettings Settings(bool pretty)
        {
            var s = UnitySerialization.Settings(UnitySerialization.RefMode.InstanceId);
            s.Formatting = pretty ? Formatting.Indented : Formatting.None;
            return s;
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            return JsonConvert.SerializeObject(obj, obj.GetType(), Settings(prettyPrint));
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = JsonConvert.DeserializeObject(json, type, Settings(false));
            UnitySerialization.FillDefaults(obj);
            (obj as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings(false));
            (objectToOverwrite as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }
    }
}
