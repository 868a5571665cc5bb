/*
 * Resets the caster's elemental points to the amount its current form needs. The points are
 * replaced by ElementalPoints.Single of the unit's own Element, sized by DeathPenaltyHandler's
 * requirement. TotalAbsorptions is passed back unchanged through RestoreEvolutionState.
 * IsValidTarget only accepts units holding more points in total than that requirement.
 */
using Forge.Core.Data;
using Forge.Core.Logic;
using UnityEngine;
using Forge.View.UI;

namespace Forge.Core.Abilities.Effects
{
    [System.Serializable]
    public class ResetEvolutionPointsEffect : AbilityEffect
    {
        public override bool IsValidTarget(AbilityContext context, UnitEntity target)
        {
            if (target == null || target.EvolutionData == null) return false;
            
            var points = target.EvolutionData.Points;
            if (points.Total == 0) return false;

            var husk = target.Element;
            int required = Forge.Core.Logic.Handlers.DeathPenaltyHandler.GetRequiredPointsForCurrentForm(target, husk);
            // Strictly greater: a unit already at exactly the required total, e.g. 4 against a
            // requirement of 4, is rejected.
            return points.Total > required;
        }

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || context.Caster.EvolutionData == null) return;

            ElementalPoints current = context.Caster.EvolutionData.Points;
            
            if (current.Total > 0)
            {
                // Keep Tier 1 / Husk requirement for current form
                var husk = context.Caster.Element;
                int required = Forge.Core.Logic.Handlers.DeathPenaltyHandler.GetRequiredPointsForCurrentForm(context.Caster, husk);
                // Example: Fire 6 and Water 3 on an Earth unit whose requirement is 2 become
                // ElementalPoints.Single(Earth, 2), regardless of the previous mix.
                ElementalPoints newPoints = ElementalPoints.Single(husk, required);

                context.Caster.EvolutionData.Points = newPoints;
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnText("Amnésia!", context.Caster.transform.position + Vector3.up * 2f, new Color(0.8f, 0.4f, 1f), 1.2f);
                }
                // Mantém o número de absorções (tamanho e poder)
                context.Caster.RestoreEvolutionState(newPoints, context.Caster.EvolutionData.TotalAbsorptions);
            }
        }

        public override string GetDescription()
        {
            return "Zera os pontos elementais da unidade, mantendo o tamanho e bônus de absorção.";
        }
    }
}
