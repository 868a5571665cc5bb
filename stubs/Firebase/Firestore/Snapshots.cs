// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network.
// Snapshots are copies of documents as read; ConvertTo maps [FirestoreData] classes by their [FirestoreProperty] names.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    /// <summary>
    /// This snapshot has no Id or Reference, which the SDK's DocumentSnapshot carries.
    /// </summary>
    public sealed class DocumentSnapshot
    {
        readonly JObject _data;

        internal DocumentSnapshot(JObject data)
        {
            _data = data;
        }

        public bool Exists => _data != null;

        /// <summary>The document as T (a [FirestoreData] class, or a dictionary); default when the document does not exist.
        /// Fields the document lacks keep the class's own defaults; fields the class lacks are ignored.</summary>
        public T ConvertTo<T>()
        {
            if (_data == null) return default;
            return (T)FirestoreValueCodec.Decode(_data, typeof(T));
        }

        /// <summary>The value at a dotted field path as T; false when the document or the field is missing.</summary>
        public bool TryGetValue<T>(string path, out T value)
        {
            value = default;
            if (_data == null) return false;
            JToken field = FirestoreValueCodec.GetField(_data, path);
            if (field == null) return false;
            value = (T)FirestoreValueCodec.Decode(field, typeof(T));
            return true;
        }
    }

    public sealed class QuerySnapshot
    {
        readonly List<DocumentSnapshot> _documents;

        internal QuerySnapshot(List<DocumentSnapshot> documents)
        {
            _documents = documents;
        }

        public IEnumerable<DocumentSnapshot> Documents => _documents;

        public int Count => _documents.Count;
    }
}
