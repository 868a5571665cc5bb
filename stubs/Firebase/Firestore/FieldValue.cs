// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network. FieldValue sentinels are applied when the document is written; SetOptions chooses replace or merge.
namespace Firebase.Firestore
{
    /// <summary>Sentinel values that the store replaces on write.</summary>
    public sealed class FieldValue
    {
        internal enum Kind { ServerTimestamp }

        internal readonly Kind Sentinel;

        FieldValue(Kind kind) { Sentinel = kind; }

        /// <summary>Replaced by the time of the write (UTC) when the document is stored.</summary>
        public static FieldValue ServerTimestamp { get; } = new FieldValue(Kind.ServerTimestamp);
    }

    /// <summary>How SetAsync combines the new data with an existing document.</summary>
    public sealed class SetOptions
    {
        internal readonly bool Merge;

        SetOptions(bool merge) { Merge = merge; }

        /// <summary>Merges every given field into the existing document (maps deeply) instead of replacing it whole.</summary>
        public static SetOptions MergeAll { get; } = new SetOptions(true);
    }
}
