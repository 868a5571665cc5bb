/*
 * Grants the caster elemental evolution points that match the team's leading synergy. Apply reads
 * the active synergies from the TeamSynergySystem singleton and picks one by tier, then by fielded
 * unit count. It maps that synergy's id to one of five elements by substring and sizes the grant
 * by the caster's evolution stage. It then passes a single-element ElementalPoints to
 * GrantEvolutionPoints and shows floating text.
 */
using UnityEngine;
using System.Linq;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Synergy;
using Forge.View.UI;

namespace Forge.Core.Abilities.Effects
{
    [System.Serializable]
    public class AdaptiveElementEffect : AbilityEffect
    {
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            // Returns without a caster or its evolution data, so neither points nor text are
            // produced.
            if (context.Caster == null || context.Caster.EvolutionData == null) return;

            if (TeamSynergySystem.Instance == null) return;

            var activeSynergies = TeamSynergySystem.Instance.ActiveSynergies;

            // With no active synergies, only the gray floating text appears and nothing is
            // granted.
            if (activeSynergies == null || activeSynergies.Count == 0)
            {
                if (Forge.View.UI.FloatingTextManager.Instance != null)
                {
                    Forge.View.UI.FloatingTextManager.Instance.SpawnText("Sem Sinergia!", context.Caster.transform.position + Vector3.up * 2f, UnityEngine.Color.gray, 1.2f);
                }
                return;
            }

            // A unidade pega a "frequência" da sinergia mais forte e com mais membros no campo.
            var strongestSynergyState = System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(activeSynergies.Values, (ActiveSynergyState s) => s.CurrentTierIndex), (ActiveSynergyState s) => TeamSynergySystem.Instance.GetUnitCountForSynergy(s.Definition.SynergyId)).FirstOrDefault();

            // Ranking is by CurrentTierIndex descending, and the GetUnitCountForSynergy count only
            // breaks ties, so a higher-tier synergy wins even against one with more units.
            if (strongestSynergyState == null) return;

            ElementType targetElement = ElementType.None;
            string id = strongestSynergyState.Definition.SynergyId.ToLowerInvariant();

            // The first matching test wins, so order settles mixed ids: "metal_earth" maps to
            // Metal because metal is checked before earth. Unmatched ids fall back to Fire, so
            // targetElement never stays None.
            if (id.Contains("fire") || id.Contains("fogo")) targetElement = ElementType.Fire;
            else if (id.Contains("water") || id.Contains("agua")) targetElement = ElementType.Water;
            else if (id.Contains("wood") || id.Contains("madeira")) targetElement = ElementType.Wood;
            else if (id.Contains("metal")) targetElement = ElementType.Metal;
            else if (id.Contains("earth") || id.Contains("terra")) targetElement = ElementType.Earth;
            else targetElement = ElementType.Fire; // Fallback
            
            // Stages absent from the switch keep this value of 1.
            int ptsToGain = 1; // Por default (Baby)

            switch (context.Caster.CurrentStage)
            {
                case EvolutionStage.Baby:
                    ptsToGain = 1;
                    break;
                case EvolutionStage.Child:
                    ptsToGain = 3;
                    break;
                case EvolutionStage.Adult:
                case EvolutionStage.Ultimate:
                case EvolutionStage.Mega:
                    ptsToGain = 9;
                    break;
            }

            // Exactly one field gets set, because targetElement is always one of these five here;
            // a Child caster with a water synergy grants Water = 3.
            var pointsToGrant = new ElementalPoints();
            if (targetElement == ElementType.Fire) pointsToGrant.Fire = ptsToGain;
            else if (targetElement == ElementType.Water) pointsToGrant.Water = ptsToGain;
            else if (targetElement == ElementType.Wood) pointsToGrant.Wood = ptsToGain;
            else if (targetElement == ElementType.Metal) pointsToGrant.Metal = ptsToGain;
            else if (targetElement == ElementType.Earth) pointsToGrant.Earth = ptsToGain;

            context.Caster.GrantEvolutionPoints(pointsToGrant);

            if (Forge.View.UI.FloatingTextManager.Instance != null)
            {
                Forge.View.UI.FloatingTextManager.Instance.SpawnText($"Sintonizado!", context.Caster.transform.position + Vector3.up * 2f, Forge.View.UI.ElementTypeUIExtensions.GetColor(targetElement), 1.2f);
            }
        }

        public override string GetDescription()
        {
            return "Sintoniza os pontos elementais da unidade com a sinergia mais forte em campo, escalando conforme sua evolução.";
        }
    }
}
