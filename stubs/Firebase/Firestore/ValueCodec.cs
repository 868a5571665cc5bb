// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network.
// This codec turns written values into document JSON and back ([FirestoreData] classes by their [FirestoreProperty] names), and orders values as Firestore does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    internal static class FirestoreValueCodec
    {
        /// <summary>A timestamp is kept as {"$timestamp": "ISO-8601 UTC"} so that no string is ever mistaken for one.</summary>
        const string TimestampKey = "$timestamp";

        const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // ---------- writing ----------

        internal static JObject EncodeDocument(object data)
        {
            if (data == null) throw new ArgumentNullException("documentData");
            if (Encode(data) is JObject map && !IsTimestamp(map)) return map;
            throw new ArgumentException($"Unable to write a {data.GetType().FullName} as a document: a document must be a map or a [FirestoreData] object.");
        }

        internal static JToken Encode(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case FieldValue fieldValue: return EncodeSentinel(fieldValue);
                case string s: return new JValue(s);
                case bool b: return new JValue(b);
                case Enum e: return new JValue(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _:
                    return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case ulong u:
                    if (u > long.MaxValue) throw new ArgumentException($"The value {u} does not fit in a 64-bit integer field.");
                    return new JValue((long)u);
                case float f: return new JValue((double)f);
                case double d: return new JValue(d);
                case decimal m: return new JValue((double)m);
                case DateTime dt: return TimestampToken(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime());
                case DateTimeOffset dto: return TimestampToken(dto.UtcDateTime);
            }

            Type type = value.GetType();
            if (IsFirestoreData(type))
            {
                var map = new JObject();
                foreach (PropertyInfo property in MappedProperties(type))
                {
                    if (property.GetMethod == null || property.GetIndexParameters().Length > 0) continue;
                    map[property.Name] = Encode(property.GetValue(value));
                }
                return map;
            }
            if (value is IDictionary dictionary)
            {
                var map = new JObject();
                foreach (DictionaryEntry entry in dictionary)
                    map[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = Encode(entry.Value);
                return map;
            }
            if (value is IEnumerable sequence)
            {
                var array = new JArray();
                foreach (object item in sequence) array.Add(Encode(item));
                return array;
            }
            throw new ArgumentException($"Unable to create converter for type {type.FullName}: mark it [FirestoreData] or use a dictionary.");
        }

        static JToken EncodeSentinel(FieldValue fieldValue)
        {
            switch (fieldValue.Sentinel)
            {
                // The stamp is this machine's UTC clock at the moment of encoding, whereas
                // Firestore fills a server timestamp with the server's own time when it applies
                // the write.
                case FieldValue.Kind.ServerTimestamp: return TimestampToken(DateTime.UtcNow);
                default: throw new ArgumentException("Unknown FieldValue.");
            }
        }

        static JObject TimestampToken(DateTime utc)
        {
            return new JObject { [TimestampKey] = utc.ToString("o", CultureInfo.InvariantCulture) };
        }

        // ---------- reading ----------

        internal static object Decode(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null) return null;
                throw new ArgumentException($"Unable to convert a null value to {type.FullName}.");
            }

            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) type = underlying;

            if (type == typeof(object)) return Natural(token);

            if (IsTimestamp(token))
            {
                DateTime utc = TimestampValue(token);
                if (type == typeof(DateTime)) return utc;
                if (type == typeof(DateTimeOffset)) return new DateTimeOffset(utc);
                throw Mismatch("timestamp", type);
            }

            if (type == typeof(string))
            {
                if (token.Type == JTokenType.String) return (string)token;
                throw Mismatch(token.Type.ToString(), type);
            }
            if (type == typeof(bool))
            {
                if (token.Type == JTokenType.Boolean) return (bool)token;
                throw Mismatch(token.Type.ToString(), type);
            }
            if (type.IsEnum)
            {
                if (token.Type == JTokenType.Integer) return Enum.ToObject(type, (long)token);
                if (token.Type == JTokenType.String) return Enum.Parse(type, (string)token);
                throw Mismatch(token.Type.ToString(), type);
            }
            if (IsIntegral(type))
            {
                if (token.Type == JTokenType.Integer) return Convert.ChangeType((long)token, type, CultureInfo.InvariantCulture);
                if (token.Type == JTokenType.Float) return Convert.ChangeType(checked((long)(double)token), type, CultureInfo.InvariantCulture);
                throw Mismatch(token.Type.ToString(), type);
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                    return Convert.ChangeType((double)token, type, CultureInfo.InvariantCulture);
                throw Mismatch(token.Type.ToString(), type);
            }

            if (IsFirestoreData(type))
            {
                if (!(token is JObject map)) throw Mismatch(token.Type.ToString(), type);
                object instance = Activator.CreateInstance(type, true);
                foreach (PropertyInfo property in MappedProperties(type))
                {
                    if (property.SetMethod == null || property.GetIndexParameters().Length > 0) continue;
                    if (map.TryGetValue(property.Name, out JToken field))
                        property.SetValue(instance, Decode(field, property.PropertyType));
                }
                return instance;
            }

            Type valueType = DictionaryValueType(type);
            if (valueType != null)
            {
                if (!(token is JObject map)) throw Mismatch(token.Type.ToString(), type);
                Type concrete = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType) : type;
                var dictionary = (IDictionary)Activator.CreateInstance(concrete);
                foreach (var pair in map) dictionary[pair.Key] = Decode(pair.Value, valueType);
                return dictionary;
            }

            if (type.IsArray)
            {
                if (!(token is JArray items)) throw Mismatch(token.Type.ToString(), type);
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Decode(items[i], elementType), i);
                return array;
            }

            Type itemType = SequenceItemType(type);
            if (itemType != null)
            {
                if (!(token is JArray items)) throw Mismatch(token.Type.ToString(), type);
                Type concrete = type.IsInterface ? typeof(List<>).MakeGenericType(itemType) : type;
                var list = (IList)Activator.CreateInstance(concrete);
                foreach (JToken item in items) list.Add(Decode(item, itemType));
                return list;
            }

            throw new ArgumentException($"Unable to create converter for type {type.FullName}: mark it [FirestoreData] or use a dictionary.");
        }

        /// <summary>A value read as object: long, double, bool, string, DateTime (UTC), List&lt;object&gt; or Dictionary&lt;string, object&gt;.</summary>
        internal static object Natural(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.Integer: return (long)token;
                case JTokenType.Float: return (double)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.String: return (string)token;
                case JTokenType.Array: return ((JArray)token).Select(Natural).ToList();
                case JTokenType.Object:
                    // A one-key {"$timestamp": string} object comes back as a UTC DateTime in this
                    // stub, whereas Firestore gives its own Timestamp type for a timestamp read as
                    // object.
                    if (IsTimestamp(token)) return TimestampValue(token);
                    var map = new Dictionary<string, object>();
                    foreach (var pair in (JObject)token) map[pair.Key] = Natural(pair.Value);
                    return map;
                default: return ((JValue)token).Value;
            }
        }

        static ArgumentException Mismatch(string stored, Type type)
        {
            return new ArgumentException($"Unable to convert a stored {stored} value to {type.FullName}.");
        }

        static bool IsFirestoreData(Type type) => type.IsDefined(typeof(FirestoreDataAttribute), false);

        static IEnumerable<PropertyInfo> MappedProperties(Type type)
        {
            var seen = new HashSet<string>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (PropertyInfo property in t.GetProperties(MemberFlags | BindingFlags.DeclaredOnly))
                    if (property.IsDefined(typeof(FirestorePropertyAttribute), true) && seen.Add(property.Name))
                        yield return property;
        }

        static bool IsIntegral(Type type) =>
            type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
            type == typeof(sbyte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong);

        static Type DictionaryValueType(Type type)
        {
            IEnumerable<Type> candidates = type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : type.GetInterfaces();
            foreach (Type candidate in candidates)
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>) && candidate.GetGenericArguments()[0] == typeof(string))
                    return candidate.GetGenericArguments()[1];
            return null;
        }

        static Type SequenceItemType(Type type)
        {
            if (type.IsInterface && type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (definition == typeof(IEnumerable<>) || definition == typeof(ICollection<>) || definition == typeof(IList<>) ||
                    definition == typeof(IReadOnlyList<>) || definition == typeof(IReadOnlyCollection<>))
                    return type.GetGenericArguments()[0];
                return null;
            }
            if (type.IsInterface || type.IsAbstract || !typeof(IList).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) return null;
            foreach (Type candidate in type.GetInterfaces())
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IList<>))
                    return candidate.GetGenericArguments()[0];
            return null;
        }

        // ---------- timestamps ----------

        static bool IsTimestamp(JToken token) =>
            token is JObject map && map.Count == 1 && map.TryGetValue(TimestampKey, out JToken value) && value.Type == JTokenType.String;

        static DateTime TimestampValue(JToken token) =>
            DateTime.Parse((string)token[TimestampKey], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        // ---------- field paths ----------

        /// <summary>The value at a dotted field path ("a.b"), or null when the document lacks it.</summary>
        internal static JToken GetField(JObject document, string path)
        {
            JToken current = document;
            foreach (string segment in SplitPath(path))
            {
                if (!(current is JObject map) || IsTimestamp(map) || !map.TryGetValue(segment, out current)) return null;
            }
            return current;
        }

        internal static void SetField(JObject document, string path, JToken value)
        {
            string[] segments = SplitPath(path);
            JObject current = document;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (!(current[segments[i]] is JObject next) || IsTimestamp(next))
                {
                    next = new JObject();
                    current[segments[i]] = next;
                }
                current = next;
            }
            current[segments[segments.Length - 1]] = value;
        }

        static string[] SplitPath(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A field path cannot be empty.");
            string[] segments = path.Split('.');
            if (segments.Any(string.IsNullOrEmpty)) throw new ArgumentException($"Invalid field path '{path}'.");
            return segments;
        }

        /// <summary>SetOptions.MergeAll: every given field replaces the stored one, except maps, which merge field by field.</summary>
        internal static void MergeInto(JObject target, JObject source)
        {
            foreach (var pair in source)
            {
                if (pair.Value is JObject sourceMap && !IsTimestamp(sourceMap) && target[pair.Key] is JObject targetMap && !IsTimestamp(targetMap))
                    MergeInto(targetMap, sourceMap);
                else
                    target[pair.Key] = pair.Value.DeepClone();
            }
        }

        // ---------- ordering (Firestore's: null < bool < number < timestamp < string < array < map) ----------

        internal static int TypeOrder(JToken token)
        {
            // Firestore ranks bytes, references and geo points between strings and arrays; no
            // token ever gets ranks 5 to 7 here, so this stub orders only the kinds that plain
            // JSON and the timestamp wrapper can hold.
            switch (token.Type)
            {
                case JTokenType.Null: return 0;
                case JTokenType.Boolean: return 1;
                case JTokenType.Integer: case JTokenType.Float: return 2;
                case JTokenType.String: return 4;
                case JTokenType.Array: return 8;
                case JTokenType.Object: return IsTimestamp(token) ? 3 : 9;
                default: return 10;
            }
        }

        internal static int Compare(JToken a, JToken b)
        {
            int order = TypeOrder(a).CompareTo(TypeOrder(b));
            if (order != 0) return order;
            switch (TypeOrder(a))
            {
                case 0: return 0;
                case 1: return ((bool)a).CompareTo((bool)b);
                case 2:
                    if (a.Type == JTokenType.Integer && b.Type == JTokenType.Integer) return ((long)a).CompareTo((long)b);
                    return ((double)a).CompareTo((double)b);
                case 3: return TimestampValue(a).CompareTo(TimestampValue(b));
                // This compares UTF-16 code units, while Firestore orders strings by their UTF-8
                // bytes, so a character above U+FFFF sorts before one in U+E000 to U+FFFF here but
                // after it in Firestore.
                case 4: return string.CompareOrdinal((string)a, (string)b);
                case 8:
                {
                    var x = (JArray)a; var y = (JArray)b;
                    for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                    {
                        int c = Compare(x[i], y[i]);
                        if (c != 0) return c;
                    }
                    return x.Count.CompareTo(y.Count);
                }
                case 9:
                {
                    var x = ((JObject)a).Properties().OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                    var y = ((JObject)b).Properties().OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                    for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                    {
                        int c = string.CompareOrdinal(x[i].Name, y[i].Name);
                        if (c != 0) return c;
                        c = Compare(x[i].Value, y[i].Value);
                        if (c != 0) return c;
                    }
                    return x.Count.CompareTo(y.Count);
                }
                default: return string.CompareOrdinal(a.ToString(), b.ToString());
            }
        }
    }
}
