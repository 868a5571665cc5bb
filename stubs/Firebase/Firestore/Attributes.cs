// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network. These attributes mark the classes and properties that ConvertTo and SetAsync map.
using System;

namespace Firebase.Firestore
{
    /// <summary>Marks a class whose [FirestoreProperty] members are written to and read from documents.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    public sealed class FirestoreDataAttribute : Attribute
    {
    }

    /// <summary>Marks a property of a [FirestoreData] class as a document field, under the property's own name.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class FirestorePropertyAttribute : Attribute
    {
    }
}
