/*
 * Holds the synergy definition assets and answers lookups over them: by id, the entries flagged as
 * default, and the entries the demo restriction service does not block. Every query skips null
 * entries, and each list query returns a fresh list.
 */
using System.Collections.Generic;
using Forge.Core.Infrastructure.Demo;
using UnityEngine;
namespace Forge.Core.Systems.Synergy
{
    [CreateAssetMenu(menuName = "Forge/Synergy/Database", fileName = "SynergyDatabase")]
    public class SynergyDatabaseSO : ScriptableObject
    {
        public List<SynergyDefinitionSO> AllSynergies = new List<SynergyDefinitionSO>();

        public SynergyDefinitionSO GetById(string id)
        {
            // A null or empty id returns null at once; with duplicate ids the first match in list
            // order wins.
            if (string.IsNullOrEmpty(id)) return null;

            foreach (var syn in AllSynergies)
            {
                if (syn != null && syn.SynergyId == id)
                    return syn;
            }
            return null;
        }

        public List<SynergyDefinitionSO> GetDefaults()
        {
            var defaults = new List<SynergyDefinitionSO>();
            foreach (var syn in AllSynergies)
            {
                if (syn != null && syn.IsDefault)
                    defaults.Add(syn);
            }
            return defaults;
        }

        public List<SynergyDefinitionSO> GetAvailableSynergies()
        {
            var available = new List<SynergyDefinitionSO>();
            foreach (var syn in AllSynergies)
            {
                if (syn == null) continue;
                // Blocked entries are left out of the result.
                if (DemoRestrictionService.IsSynergyBlocked(syn))
                    continue;

                available.Add(syn);
            }
            return available;
        }
    }
}
