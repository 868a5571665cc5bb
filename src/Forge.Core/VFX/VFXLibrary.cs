/*
 * Indexes VFXDefinition and VFXDefinitionSet assets from the serialized lists into three
 * dictionaries: by definition ID, by element and category, and by ability ID. The cache is built
 * in OnEnable. Any lookup that finds its dictionary null rebuilds it lazily. Element-and-category
 * lookups fall back to the neutral element.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.VFX
{
    /// <summary>
    /// ScriptableObject que centraliza todas as definições de VFX do jogo.
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/VFX/VFX Library")]
    public class VFXLibrary : ScriptableObject
    {
        [Header("Definições Registradas")]
        [SerializeField] private List<VFXDefinition> _definitions = new List<VFXDefinition>();

        [Header("Sets de Habilidades")]
        [SerializeField] private List<VFXDefinitionSet> _definitionSets = new List<VFXDefinitionSet>();

        private Dictionary<string, VFXDefinition> _byId;
        private Dictionary<(ElementType, VFXCategory), List<VFXDefinition>> _byElementCategory;
        private Dictionary<string, VFXDefinitionSet> _byAbilityId;

        private void OnEnable()
        {
            BuildCache();
        }

        private void BuildCache()
        {
            _byId = new Dictionary<string, VFXDefinition>();
            _byElementCategory = new Dictionary<(ElementType, VFXCategory), List<VFXDefinition>>();
            _byAbilityId = new Dictionary<string, VFXDefinitionSet>();

            foreach (var def in _definitions)
            {
                // Null entries and entries with an empty ID are skipped. With duplicate IDs, the
                // later entry replaces the earlier one in the ID map, while the element-category
                // lists keep every entry in list order.
                if (def == null || string.IsNullOrEmpty(def.DefinitionId)) continue;

                _byId[def.DefinitionId] = def;

                var key = (def.Element, def.Category);
                if (!_byElementCategory.ContainsKey(key))
                    _byElementCategory[key] = new List<VFXDefinition>();
                _byElementCategory[key].Add(def);
            }

            foreach (var set in _definitionSets)
            {
                if (set == null || string.IsNullOrEmpty(set.AbilityId)) continue;

                _byAbilityId[set.AbilityId] = set;
            }
        }

        /// <summary>Obtém um conjunto completo de VFXs pelo ID da habilidade.</summary>
        public VFXDefinitionSet GetSetByAbilityId(string abilityId)
        {
            // abilityId must not be null, since Dictionary.TryGetValue throws on a null key; an
            // unknown ID returns null. The same holds for GetById.
            if (_byAbilityId == null) BuildCache();
            return _byAbilityId.TryGetValue(abilityId, out var set) ? set : null;
        }

        public VFXDefinition GetById(string id)
        {
            if (_byId == null) BuildCache();
            return _byId.TryGetValue(id, out var def) ? def : null;
        }

        public VFXDefinition Get(ElementType element, VFXCategory category)
        {
            if (_byElementCategory == null) BuildCache();

            var key = (element, category);
            // Returns the first definition registered for the pair. If there is none, it returns
            // the first one for ElementType.None in the same category; for example, a request for
            // an element that has no entry in that category gets the None entry. Otherwise it
            // returns null.
            if (_byElementCategory.TryGetValue(key, out var defs) && defs.Count > 0)
                return defs[0];

            var neutralKey = (ElementType.None, category);
            if (_byElementCategory.TryGetValue(neutralKey, out var neutralDefs) && neutralDefs.Count > 0)
                return neutralDefs[0];

            return null;
        }

        public List<VFXDefinition> GetAllByCategory(VFXCategory category)
        {
            if (_byElementCategory == null) BuildCache();
            var result = new List<VFXDefinition>();
            // Scans the serialized list rather than the cache, so it also includes definitions
            // with empty IDs; each call returns a new, possibly empty, list.
            foreach (var d in _definitions)
                if (d != null && d.Category == category) result.Add(d);
            return result;
        }
    }
}
