using System.Collections.Generic;
using Forge.Core.Traits;

namespace Forge.Core.Logic.Handlers
{
    /// <summary>
    /// Traits (genética) de uma unidade, resolvidas pelo TraitId no UnitTraitDatabaseSO.
    /// Os ids viajam com a criatura (SavedUnit.TraitIds, MegaConstituentSnapshot.TraitIds).
    /// </summary>
    public class UnitTraitHandler
    {
        private readonly List<UnitTraitSO> _traits = new List<UnitTraitSO>();

        /// <summary>Ids das traits atuais (para snapshot/save).</summary>
        public List<string> GetTraitIds()
        {
            var ids = new List<string>();
            foreach (var trait in _traits)
            {
                if (trait != null) ids.Add(trait.TraitId);
            }
            return ids;
        }

        /// <summary>Substitui as traits pelas registradas com estes ids (até o máximo por unidade, sem repetir).</summary>
        public void SetTraitsById(IEnumerable<string> traitIds)
        {
            _traits.Clear();
            if (traitIds == null) return;

            var database = UnitTraitDatabaseSO.Instance;
            foreach (var id in traitIds)
            {
                var trait = database.GetTrait(id);
                if (trait != null && !_traits.Contains(trait) && _traits.Count < database.MaxTraitsPerUnit)
                {
                    _traits.Add(trait);
                }
            }
        }
    }
}
