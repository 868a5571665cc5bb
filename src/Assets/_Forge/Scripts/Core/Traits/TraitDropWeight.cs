using System;
using UnityEngine;

namespace Forge.Core.Traits
{
    /// <summary>
    /// Struct que define a associação entre uma característica (UnitTraitSO) e seu peso de rolagem de sorteio (loot drop weight).
    /// Usada em listas ponderadas no UnitTraitLibrarySO.
    /// </summary>
    [Serializable]
    public struct TraitDropWeight
    {
        public UnitTraitSO Trait;
        public int Weight;
    }
}
