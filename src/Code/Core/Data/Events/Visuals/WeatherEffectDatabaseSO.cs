/*
 * Holds a list of named particle prefabs for weather effects and lets other code find them by name
 * or index, list names for a dropdown, and check the list for mistakes. Lookups are linear scans
 * that return the first entry whose Name matches exactly, so with duplicate names the later
 * entries are never returned. Validate reports such duplicates, along with empty names, null
 * prefabs and prefabs with no ParticleSystem.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Data.Events
{
    [CreateAssetMenu(fileName = "WeatherEffectDatabase", menuName = "Forge/Events/Weather Effect Database")]
    public class WeatherEffectDatabaseSO : ScriptableObject
    {
        [Header("═══ EFEITOS DISPONÍVEIS ═══")]
        [Tooltip("Todos os prefabs de partículas disponíveis para eventos")]
        public List<WeatherEffectEntry> Effects = new();

        public WeatherEffectEntry GetByName(string effectName)
        {
            foreach (var e in Effects)
                if (e.Name == effectName) return e;
            return null;
        }

        /// <summary>
        /// Returns Category/Name strings in the same order as Effects, so a picked position maps
        /// straight back into the list, as GetIndexByName does. An entry "Rain" in category
        /// Atmosphere gives "Atmosphere/Rain".
        /// </summary>
        public string[] GetAllNames()
        {
            var names = new string[Effects.Count];
            for (int i = 0; i < Effects.Count; i++)
            {
                var e = Effects[i];
                names[i] = $"{e.Category}/{e.Name}";
            }
            return names;
        }

        public string[] GetAllNamesFlat()
        {
            var names = new string[Effects.Count];
            for (int i = 0; i < Effects.Count; i++)
                names[i] = Effects[i].Name;
            return names;
        }

        /// <summary>
        /// Returns -1 when no entry matches, so callers must check the result before indexing.
        /// </summary>
        public int GetIndexByName(string effectName)
        {
            for (int i = 0; i < Effects.Count; i++)
                if (Effects[i].Name == effectName) return i;
            return -1;
        }

        public List<string> Validate()
        {
            var issues = new List<string>();
            for (int i = 0; i < Effects.Count; i++)
            {
                var e = Effects[i];
                if (string.IsNullOrEmpty(e.Name))
                    issues.Add($"Entry [{i}]: Nome vazio");
                if (e.Prefab == null)
                    issues.Add($"Entry [{i}] '{e.Name}': Prefab é null");
                if (e.Prefab != null && e.Prefab.GetComponentInChildren<ParticleSystem>() == null)
                    issues.Add($"Entry [{i}] '{e.Name}': Prefab não tem ParticleSystem");
            }
            // Each repeat beyond the first adds its own message, so three entries named "Mist"
            // produce two duplicate reports.
            var seen = new HashSet<string>();
            foreach (var e in Effects)
                if (!seen.Add(e.Name))
                    issues.Add($"Nome duplicado: '{e.Name}'");
            return issues;
        }
    }

    [System.Serializable]
    public class WeatherEffectEntry
    {
        [Tooltip("Nome exibido no dropdown do Inspector")]
        public string Name = "Novo Efeito";

        [Tooltip("O prefab com ParticleSystem(s)")]
        public GameObject Prefab;

        [Tooltip("Categoria para organização visual no dropdown")]
        public WeatherEffectCategory Category = WeatherEffectCategory.Atmosphere;

        [Tooltip("Ícone de preview no Inspector (opcional)")]
        public Sprite PreviewIcon;

        [Tooltip("Descrição para documentação interna")]
        [TextArea(1, 2)]
        public string Description = "";
    }
}
