/*
 * Holds the runtime tier reached for one synergy definition.
 */
namespace Forge.Core.Systems.Synergy
{
    public class ActiveSynergyState
    {
        public SynergyDefinitionSO Definition;
        public SynergyTierDefinition CurrentTier;
        public int CurrentTierIndex;
        public bool IsActive => CurrentTier != null;

        public ActiveSynergyState(SynergyDefinitionSO definition)
        {
            Definition = definition;
            CurrentTier = null;
            // A null tier with index -1 means no tier is reached, so IsActive is false.
            CurrentTierIndex = -1;
        }
    }
}
