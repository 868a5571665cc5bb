// Part of the Unity stand-in: Unity's field serialization rules (public or [SerializeField] fields of serializable types),
// shared by JsonUtility, Resources (assets as JSON) and Instantiate (copying an object tree).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine.StandIn
{
    public static class UnitySerialization
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        /// <summary>True for the stand-ins' own types (engine, TMPro, DOTween, ...), whose state is copied whole rather than by Unity's field rules.</summary>
        public static bool IsStandInType(Type t) => t.Assembly == EngineAssembly || t.Assembly.GetCustomAttributes(typeof(StandInAssemblyAttribute), false).Length > 0;

        /// <summary>The fields Unity serializes for this type, base classes first; for stand-in types every plain state field.</summary>
        public static FieldInfo[] SerializedFields(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(Object) && c != typeof(Component) && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject); c = c.BaseType)
                chain.Insert(0, c);
            var result = new List<FieldInfo>();
            var names = new HashSet<string>();
            foreach (var c in chain)
            {
                bool standIn = IsStandInType(c);
                foreach (var f in c.GetFields(Declared))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    if (c == typeof(Behaviour) && f.Name != "_enabled") continue;
                    if (typeof(Transform).IsAssignableFrom(c) && c == typeof(Transform) && f.Name != "_localPosition" && f.Name != "_localRotation" && f.Name != "_localScale") continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!standIn)
                    {
                        if (f.IsInitOnly) continue;
                        bool marked = f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
                        if (!f.IsPublic && !marked) continue;
                    }
                    if (!IsSerializableType(f.FieldType, f.IsDefined(typeof(SerializeReference), false))) continue;
                    if (!names.Add(f.Name)) continue;
                    result.Add(f);
                }
            }
            return result.ToArray();
        });

        public static bool IsSerializableType(Type t, bool byReference = false)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType(), byReference);
            // A List whose element is itself a List or an array passes here, and so does an array
            // of Lists (through the check above), so nested containers serialize in this stub,
            // unlike Unity, which does not serialize nested container types.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], byReference);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (byReference && (t.IsInterface || t.IsAbstract || t == typeof(object))) return true;
            if (t.IsInterface || t.IsAbstract || t == typeof(object) || t.IsPointer) return false;
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Nullable<>) || t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>))) return false;
            return t.IsSerializable || (t.IsValueType && IsStandInType(t));
        }

        // ═══ Deep copy (Instantiate) ═══
        public static object Copy(object value, Type declared, IDictionary<Object, Object> remap)
        {
            if (value == null) return null;
            var t = value.GetType();
            if (value is Object o) return remap != null && remap.TryGetValue(o, out var m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return value;
            if (value is Delegate) return null;
            if (t.IsArray)
            {
                var src = (Array)value;
                var dst = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(Copy(src.GetValue(i), t.GetElementType(), remap), i);
                return dst;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var dst = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)value) dst.Add(Copy(e, t.GetGenericArguments()[0], remap));
                return dst;
            }
            if (!IsSerializableType(t, true)) return value;
            // Each reference-type value is copied anew wherever it occurs, so two
            // [SerializeReference] fields that shared one object end up holding two separate
            // copies, unlike Unity, which keeps such sharing within the copied object.
            object copy = t.IsValueType ? value : CreateInstance(t);
            foreach (var f in SerializedFields(t)) f.SetValue(copy, Copy(f.GetValue(value), f.FieldType, remap));
            return copy;
        }

        public static object CreateInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        /// <summary>As Unity's serializer does for a new or loaded object: null fields of [Serializable] classes get an instance, null lists and arrays an empty one.</summary>
        public static void FillDefaults(object obj, int depth = 0)
        {
            if (obj == null || depth > 7) return;
            foreach (var f in SerializedFields(obj.GetType()))
            {
                var ft = f.FieldType;
                if (ft.IsValueType || ft == typeof(string) || typeof(Object).IsAssignableFrom(ft) || f.IsDefined(typeof(SerializeReference), false)) continue;
                if (IsStandInType(obj.GetType()) && !(obj.GetType().IsSerializable)) continue;
                var v = f.GetValue(obj);
                if (v == null)
                {
                    if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsAbstract || ft.IsInterface) continue;
                    else v = CreateInstance(ft);
                    f.SetValue(obj, v);
                }
                if (!ft.IsArray && !(ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))) FillDefaults(v, depth + 1);
            }
        }

        public static void CopyFields(object from, object to, IDictionary<Object, Object> remap)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), f.FieldType, remap));
        }

        // ═══ JSON ═══
        /// <summary>How UnityEngine.Object references are written: asset paths (Resources) or instance ids (JsonUtility).</summary>
        public enum RefMode { AssetPath, InstanceId }

        public static JsonSerializerSettings Settings(RefMode mode, Func<string, Type, Object> resolveRef = null) => new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(mode, resolveRef),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Double,
        };

        sealed class UnityContractResolver : DefaultContractResolver
        {
            readonly ObjectRefConverter _refs;
            readonly RefMode _mode;
            public UnityContractResolver(RefMode mode, Func<string, Type, Object> resolve) { _mode = mode; _refs = new ObjectRefConverter(mode, resolve); }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => SerializedFields(objectType).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true; p.Writable = true; p.Ignored = false;
                if (member is FieldInfo f && f.IsDefined(typeof(SerializeReference), false)) p.Converter = new PolymorphicConverter(this);
                return p;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var list = base.CreateProperties(type, memberSerialization);
                return list.GroupBy(p => p.PropertyName).Select(g => g.Last()).ToList();
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && c.DefaultCreator == null) c.DefaultCreator = () => CreateInstance(objectType);
                return c;
            }

            protected override JsonConverter ResolveContractConverter(Type objectType)
            {
                if (typeof(Object).IsAssignableFrom(objectType)) return _refs;
                return base.ResolveContractConverter(objectType);
            }
        }

        /// <summary>A [SerializeReference] field's value: {"$type": "Name", ...fields}, or a list/array of such objects.</summary>
        public static object ReadReference(JToken tok, Type type, JsonSerializer serializer)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            bool isList = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            if (type.IsArray || isList)
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = tok is JArray arr ? arr.Select(e => ReadReference(e, elem, serializer)).ToList() : new List<object>();
                if (type.IsArray)
                {
                    var a = Array.CreateInstance(elem, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            var typeName = tok.Type == JTokenType.Object ? (string)tok["$type"] : null;
            var t = typeName != null ? TypeFinder.Find(typeName) : type;
            if (t == null || t.IsAbstract || t.IsInterface || !type.IsAssignableFrom(t)) return null;
            // Every token builds its own object, so values that shared one object before writing
            // read back as separate objects, unlike Unity, whose [SerializeReference] data keeps
            // that sharing through reference ids.
            var obj = CreateInstance(t);
            using (var r = tok.CreateReader()) serializer.Populate(r, obj);
            return obj;
        }

        /// <summary>Reads a [SerializeReference] value written as {"$type": "Name", ...fields}.</summary>
        sealed class PolymorphicConverter : JsonConverter
        {
            readonly IContractResolver _resolver;
            public PolymorphicConverter(IContractResolver r) { _resolver = r; }
            public override bool CanConvert(Type objectType) => true;
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return ReadReference(JToken.Load(reader), objectType, serializer);
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null) { writer.WriteNull(); return; }
                var o = JObject.FromObject(value, JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = _resolver }));
                // The concrete type is written inline as its FullName under "$type", unlike
                // Unity's JsonUtility, which writes [SerializeReference] values as ids that point
                // into a separate references block.
                o.AddFirst(new JProperty("$type", value.GetType().FullName));
                o.WriteTo(writer);
            }
        }

        sealed class ObjectRefConverter : JsonConverter
        {
            readonly RefMode _mode;
            readonly Func<string, Type, Object> _resolve;
            public ObjectRefConverter(RefMode mode, Func<string, Type, Object> resolve) { _mode = mode; _resolve = resolve; }
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var tok = JToken.Load(reader);
                if (tok.Type == JTokenType.String)
                {
                    var s = (string)tok;
                    return string.IsNullOrEmpty(s) || _resolve == null ? null : _resolve(s, objectType);
                }
                return null;
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                if (_mode == RefMode.AssetPath) { writer.WriteValue(o == null ? "" : o.name); return; }
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(o == null ? 0 : o.GetInstanceID());
                writer.WriteEndObject();
            }
        }
    }

    /// <summary>Marks an assembly whose types are stand-ins (their state is copied whole on Instantiate).</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class StandInAssemblyAttribute : Attribute { }

    /// <summary>Finds a type by full or simple name across the loaded assemblies.</summary>
    public static class TypeFinder
    {
        static readonly ConcurrentDictionary<string, Type> Cache = new ConcurrentDictionary<string, Type>();
        public static Type Find(string name)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            var found = Search(name);
            if (found != null) Cache[name] = found;
            return found;
        }

        static Type Search(string n)
        {
            var all = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } });
            var types = all.ToArray();
            return types.FirstOrDefault(t => t.FullName == n) ?? types.FirstOrDefault(t => t.Name == n && typeof(Object).IsAssignableFrom(t)) ?? types.FirstOrDefault(t => t.Name == n);
        }
    }
}
