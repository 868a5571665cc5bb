/*
 * Maps each ElementType to an icon sprite. The mapping lives in a ScriptableObject asset that is
 * loaded lazily from Resources and kept in a static field. GetSprite builds a lookup dictionary
 * from the elements list on its first call and answers every later call from that dictionary.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;
namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "ElementDatabase", menuName = "Forge/Element Database")]
    public class ElementDatabase : ScriptableObject
    {
        // Auto-load from Resources — no Inspector needed
        private static ElementDatabase _instance;
        public static ElementDatabase Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The load runs only while the static reference is null, so a missing asset is
                    // looked up again, and the error logged again, on every access.
                    _instance = Resources.Load<ElementDatabase>("ElementDatabase");
                    if (_instance == null)
                    {
                        Debug.LogError("Crie um ElementDatabase dentro de uma pasta Resources com o nome 'ElementDatabase'.");
                    }
                }
                return _instance;
            }
        }

        [System.Serializable]
        public struct ElementEntry
        {
            public ElementType type;
            public Sprite icon;
        }

        public List<ElementEntry> elements;

        private Dictionary<ElementType, Sprite> _cache;

        public Sprite GetSprite(ElementType type)
        {
            if (_cache == null)
            {
                _cache = new Dictionary<ElementType, Sprite>();
                // If two entries share a type, the later one overwrites the earlier. Types with no
                // entry make GetSprite return null.
                foreach (var e in elements)
                    _cache[e.type] = e.icon;
            }

            if (_cache.TryGetValue(type, out var s)) return s;
            return null;
        }
    }
}
