// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network.
// Every call does its work at once and returns a completed Task (a faulted one where the SDK's would fail, e.g. updating a missing document).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    public sealed class FirebaseFirestore
    {
        static FirebaseFirestore _defaultInstance;

        FirebaseFirestore() { }

        public static FirebaseFirestore DefaultInstance => _defaultInstance ?? (_defaultInstance = new FirebaseFirestore());

        /// <summary>The collection at a slash-separated path with an odd number of segments ("rankedData").</summary>
        public CollectionReference Collection(string path)
        {
            if (LocalDocumentStore.Segments(path).Length % 2 != 1)
                throw new ArgumentException($"'{path}' is not a collection path (it must have an odd number of segments).");
            return new CollectionReference(path);
        }
    }

    /// <summary>A query over the documents of one collection: filters, orderings and a limit, evaluated over the stored files.</summary>
    public class Query
    {
        internal enum Operator { Equal, GreaterThan }

        internal sealed class Filter
        {
            public string Field;
            public Operator Op;
            public JToken Value;
        }

        internal sealed class Ordering
        {
            public string Field;
            public bool Descending;
        }

        internal readonly string CollectionPath;
        readonly List<Filter> _filters;
        readonly List<Ordering> _orderings;
        readonly int? _limit;

        internal Query(string collectionPath) : this(collectionPath, new List<Filter>(), new List<Ordering>(), null) { }

        Query(string collectionPath, List<Filter> filters, List<Ordering> orderings, int? limit)
        {
            CollectionPath = collectionPath;
            _filters = filters;
            _orderings = orderings;
            _limit = limit;
        }

        public Query WhereEqualTo(string fieldPath, object value) => With(new Filter { Field = fieldPath, Op = Operator.Equal, Value = FirestoreValueCodec.Encode(value) });

        public Query WhereGreaterThan(string fieldPath, object value) => With(new Filter { Field = fieldPath, Op = Operator.GreaterThan, Value = FirestoreValueCodec.Encode(value) });

        public Query OrderByDescending(string fieldPath)
        {
            if (string.IsNullOrEmpty(fieldPath)) throw new ArgumentException("A field path cannot be empty.");
            var orderings = new List<Ordering>(_orderings) { new Ordering { Field = fieldPath, Descending = true } };
            return new Query(CollectionPath, _filters, orderings, _limit);
        }

        public Query Limit(int limit)
        {
            if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit), "The limit cannot be negative.");
            return new Query(CollectionPath, _filters, _orderings, limit);
        }

        /// <summary>Reads the collection's files and applies the filters, the orderings (then the document id) and the limit.</summary>
        public Task<QuerySnapshot> GetSnapshotAsync()
        {
            try
            {
                return Task.FromResult(new QuerySnapshot(Run()));
            }
            catch (Exception ex)
            {
                return Task.FromException<QuerySnapshot>(ex);
            }
        }

        Query With(Filter filter)
        {
            if (string.IsNullOrEmpty(filter.Field)) throw new ArgumentException("A field path cannot be empty.");
            var filters = new List<Filter>(_filters) { filter };
            return new Query(CollectionPath, filters, _orderings, _limit);
        }

        List<DocumentSnapshot> Run()
        {
            // As in Firestore: an inequality filter orders by its field first when no ordering is given,
            // a document lacking an ordered field is left out, and ties follow the document id in the last ordering's direction.
            var orderings = new List<Ordering>(_orderings);
            if (orderings.Count == 0)
            {
                Filter inequality = _filters.FirstOrDefault(f => f.Op != Operator.Equal);
                if (inequality != null) orderings.Add(new Ordering { Field = inequality.Field, Descending = false });
            }
            bool idDescending = orderings.Count > 0 && orderings[orderings.Count - 1].Descending;

            var matches = new List<KeyValuePair<string, JObject>>();
            foreach (var document in LocalDocumentStore.List(CollectionPath))
            {
                if (_filters.All(f => Matches(document.Value, f)) && orderings.All(o => FirestoreValueCodec.GetField(document.Value, o.Field) != null))
                    matches.Add(document);
            }

            matches.Sort((x, y) =>
            {
                foreach (Ordering ordering in orderings)
                {
                    int c = FirestoreValueCodec.Compare(FirestoreValueCodec.GetField(x.Value, ordering.Field), FirestoreValueCodec.GetField(y.Value, ordering.Field));
                    if (c != 0) return ordering.Descending ? -c : c;
                }
                int byId = string.CompareOrdinal(x.Key, y.Key);
                return idDescending ? -byId : byId;
            });

            IEnumerable<KeyValuePair<string, JObject>> result = matches;
            if (_limit.HasValue) result = result.Take(_limit.Value);
            return result.Select(d => new DocumentSnapshot(d.Value)).ToList();
        }

        static bool Matches(JObject document, Filter filter)
        {
            JToken value = FirestoreValueCodec.GetField(document, filter.Field);
            if (value == null) return false;
            switch (filter.Op)
            {
                case Operator.Equal:
                    return FirestoreValueCodec.Compare(value, filter.Value) == 0;
                case Operator.GreaterThan:
                    // Only values of the same kind compare (numbers with numbers, strings with strings...); NaN and null never match.
                    if (FirestoreValueCodec.TypeOrder(value) != FirestoreValueCodec.TypeOrder(filter.Value) || value.Type == JTokenType.Null) return false;
                    if (IsNaN(value) || IsNaN(filter.Value)) return false;
                    return FirestoreValueCodec.Compare(value, filter.Value) > 0;
                default:
                    return false;
            }
        }

        static bool IsNaN(JToken token) => token.Type == JTokenType.Float && double.IsNaN((double)token);
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(string path) : base(path) { }

        /// <summary>The document with this id (or slash-separated sub-path) in the collection; it need not exist yet.</summary>
        public DocumentReference Document(string path)
        {
            string[] segments = LocalDocumentStore.Segments(path);
            if (segments.Length % 2 != 1)
                throw new ArgumentException($"'{path}' is not a document path inside collection '{CollectionPath}'.");
            string full = CollectionPath + "/" + path;
            int slash = full.LastIndexOf('/');
            return new DocumentReference(full.Substring(0, slash), full.Substring(slash + 1));
        }

        /// <summary>Writes the data as a new document with a generated 20-character id.</summary>
        public Task<DocumentReference> AddAsync(object documentData)
        {
            try
            {
                JObject data = FirestoreValueCodec.EncodeDocument(documentData);
                var reference = new DocumentReference(CollectionPath, LocalFiles.NewId(20));
                LocalDocumentStore.Write(reference.CollectionPath, reference.Id, data);
                return Task.FromResult(reference);
            }
            catch (Exception ex)
            {
                return Task.FromException<DocumentReference>(ex);
            }
        }
    }

    public sealed class DocumentReference
    {
        internal readonly string CollectionPath;

        internal DocumentReference(string collectionPath, string id)
        {
            CollectionPath = collectionPath;
            Id = id;
        }

        public string Id { get; }

        /// <summary>Replaces the document (or creates it); with SetOptions.MergeAll merges the given fields into it instead.</summary>
        public Task SetAsync(object documentData, SetOptions options = null)
        {
            try
            {
                JObject data = FirestoreValueCodec.EncodeDocument(documentData);
                lock (LocalFiles.Gate)
                {
                    if (options != null && options.Merge)
                    {
                        JObject stored = LocalDocumentStore.Read(CollectionPath, Id) ?? new JObject();
                        FirestoreValueCodec.MergeInto(stored, data);
                        data = stored;
                    }
                    LocalDocumentStore.Write(CollectionPath, Id, data);
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>Sets the given fields (keys are dotted field paths) of an existing document; fails when the document does not exist.</summary>
        public Task UpdateAsync(IDictionary<string, object> updates)
        {
            try
            {
                if (updates == null) throw new ArgumentNullException(nameof(updates));
                lock (LocalFiles.Gate)
                {
                    JObject stored = LocalDocumentStore.Read(CollectionPath, Id);
                    if (stored == null) throw new InvalidOperationException($"NOT_FOUND: No document to update: {CollectionPath}/{Id}");
                    foreach (var update in updates)
                        FirestoreValueCodec.SetField(stored, update.Key, FirestoreValueCodec.Encode(update.Value));
                    LocalDocumentStore.Write(CollectionPath, Id, stored);
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>Removes the document; removing a missing one is not an error.</summary>
        public Task DeleteAsync()
        {
            try
            {
                LocalDocumentStore.Delete(CollectionPath, Id);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>Reads the document as stored now (Exists is false when there is none).</summary>
        public Task<DocumentSnapshot> GetSnapshotAsync()
        {
            try
            {
                return Task.FromResult(new DocumentSnapshot(LocalDocumentStore.Read(CollectionPath, Id)));
            }
            catch (Exception ex)
            {
                return Task.FromException<DocumentSnapshot>(ex);
            }
        }
    }
}
