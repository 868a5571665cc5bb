/*
 * Grows the caster without touching its elemental points. It adds AbsorptionsToAdd to
 * EvolutionData.TotalAbsorptions and shows a green floating text. Then, if a UnitVisualController
 * exists among the caster's children, it snaps that visual to its new scale and plays a short
 * scale punch on it.
 */
using Forge.Core.Data;
using Forge.Core.Logic;
using UnityEngine;
using Forge.View.UI;
using Forge.View.Animation;
using DG.Tweening;

namespace Forge.Core.Abilities.Effects
{
    [System.Serializable]
    public class GrowthPillEffect : AbilityEffect
    {
        public int AbsorptionsToAdd = 5;
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || context.Caster.EvolutionData == null) return;

            // Just add absorptions, without changing elemental points
            context.Caster.EvolutionData.TotalAbsorptions += AbsorptionsToAdd;

            if (FloatingTextManager.Instance != null)
            {
                FloatingTextManager.Instance.SpawnText($"+{AbsorptionsToAdd} Crescimento!", context.Caster.transform.position + Vector3.up * 2f, Color.green, 1.2f);
            }

            // Visual punch (apenas no transform visual, não no transform da unidade)
            var visual = context.Caster.GetComponentInChildren<UnitVisualController>();
            if (visual != null)
            {
                // Scale is refreshed first so the punch oscillates around the new size; DOKill
                // then stops any running tween on this transform so repeated punches don't stack.
                visual.RefreshVisualScaleImmediate();
                
                visual.transform.DOKill();
                visual.transform.DOPunchScale(Vector3.one * 0.3f, 0.4f, 2, 0.5f);
            }
        }
        public override string GetDescription()
        {
            return $"Adiciona +{AbsorptionsToAdd} ao contador de absorções da unidade, aumentando seu tamanho físico e multiplicador de atributos base, sem alterar a receita elemental.";
        }
    }
}
