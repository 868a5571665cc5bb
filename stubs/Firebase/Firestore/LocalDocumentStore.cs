// Stand-in for Firebase Firestore (Firebase.Firestore): a plain local replacement keeping documents as JSON files under the data folder; no network.
// Each document is <root>/<collection>/<document id>.json. The root is the folder in the FORGE_FIRESTORE environment variable, else
// <data folder>/firestore: two players on this machine (two data folders, two users) share their documents by pointing FORGE_FIRESTORE at one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    internal static class LocalDocumentStore
    {
        internal static string Root
        {
            get
            {
                string shared = Environment.GetEnvironmentVariable("FORGE_FIRESTORE");
                return string.IsNullOrEmpty(shared) ? Path.Combine(UnityEngine.Application.persistentDataPath, "firestore") : Path.GetFullPath(shared);
            }
        }

        /// <summary>Splits a slash-separated path and checks each id as Firestore does (no empty id, no "." or "..").</summary>
        internal static string[] Segments(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A Firestore path cannot be null or empty.");
            string[] segments = path.Split('/');
            foreach (string segment in segments)
            {
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOf('\0') >= 0)
                    throw new ArgumentException($"Invalid Firestore path '{path}'.");
            }
            return segments;
        }

        static string CollectionFolder(string collectionPath) => Path.Combine(new[] { Root }.Concat(Segments(collectionPath)).ToArray());

        static string DocumentFile(string collectionPath, string id) => Path.Combine(CollectionFolder(collectionPath), id + ".json");

        internal static JObject Read(string collectionPath, string id)
        {
            return Parse(LocalFiles.ReadAllTextOrNull(DocumentFile(collectionPath, id)));
        }

        internal static void Write(string collectionPath, string id, JObject data)
        {
            LocalFiles.WriteAllTextAtomic(DocumentFile(collectionPath, id), data.ToString(Formatting.Indented));
        }

        internal static void Delete(string collectionPath, string id)
        {
            LocalFiles.Delete(DocumentFile(collectionPath, id));
        }

        /// <summary>Every stored document of the collection, by id.</summary>
        internal static List<KeyValuePair<string, JObject>> List(string collectionPath)
        {
            var documents = new List<KeyValuePair<string, JObject>>();
            string folder = CollectionFolder(collectionPath);
            lock (LocalFiles.Gate)
            {
                if (!Directory.Exists(folder)) return documents;
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (!string.Equals(Path.GetExtension(file), ".json", StringComparison.Ordinal)) continue;
                    JObject data = Parse(LocalFiles.ReadAllTextOrNull(file));
                    if (data != null) documents.Add(new KeyValuePair<string, JObject>(Path.GetFileNameWithoutExtension(file), data));
                }
            }
            return documents;
        }

        static JObject Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                return JObject.Load(reader);
        }
    }
}
