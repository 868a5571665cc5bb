/*
 * Implements an ability effect that drains the caster's dominant element. It removes up to
 * PointsToExtract points from that element only and writes the reduced totals back to the caster's
 * EvolutionData. It then hands the player a cloned Essence card of the same element, carrying the
 * removed amount as BonusPoints. The five card fields map one-to-one to element types for that
 * choice. After the deduction, casters past the Baby stage are checked against
 * DeathPenaltyHandler's requirement for their current form and may regress.
 */
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Enums;
using UnityEngine;
using Forge.View.UI;

namespace Forge.Core.Abilities.Effects
{
    [System.Serializable]
    public class ExtractElementalPointsEffect : AbilityEffect
    {
        /// <summary>
        /// Upper bound per use; the actual amount is capped by the dominant element's points, e.g.
        /// 3 against a Fire of 5 removes 3, against a Fire of 2 removes 2.
        /// </summary>
        public int PointsToExtract = 3;
        
        public CardDefSO FireEssenceCard;
        public CardDefSO WaterEssenceCard;
        public CardDefSO WoodEssenceCard;
        public CardDefSO MetalEssenceCard;
        public CardDefSO EarthEssenceCard;

        public override bool IsValidTarget(AbilityContext context, UnitEntity target)
        {
            if (target == null || target.EvolutionData == null) return false;
            return target.EvolutionData.Points.Total > 0;
        }

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || context.Caster.EvolutionData == null) return;

            ElementalPoints current = context.Caster.EvolutionData.Points;
            
            // With no points at all, only the gray "Vazio!" text is shown and the method returns
            // before any card or regression logic runs.
            if (current.Total == 0) 
            {
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnText("Vazio!", context.Caster.transform.position + Vector3.up * 2f, Color.gray, 1.2f);
                }
                return;
            }

            ElementType dominantType = current.GetDominant();
            int currentPoints = current.GetElement(dominantType);
            
            // Regra: extrai até `PointsToExtract`.
            // Se o elemento dominante tiver menos que isso, extrai só os dele (não tira de outros).
            int pointsToRemove = Mathf.Min(PointsToExtract, currentPoints);

            // Stops when nothing would be removed, such as with a PointsToExtract of zero or less,
            // so no card is created and no regression check happens.
            if (pointsToRemove <= 0) return;

            ElementalPoints updated = context.Caster.EvolutionData.Points;
            
            // Remove do dominante
            if (dominantType == ElementType.Fire) updated.Fire = Mathf.Max(0, updated.Fire - pointsToRemove);
            else if (dominantType == ElementType.Water) updated.Water = Mathf.Max(0, updated.Water - pointsToRemove);
            else if (dominantType == ElementType.Wood) updated.Wood = Mathf.Max(0, updated.Wood - pointsToRemove);
            else if (dominantType == ElementType.Metal) updated.Metal = Mathf.Max(0, updated.Metal - pointsToRemove);
            else if (dominantType == ElementType.Earth) updated.Earth = Mathf.Max(0, updated.Earth - pointsToRemove);

            context.Caster.EvolutionData.Points = updated;

            // Seleciona a carta baseada no dominante
            CardDefSO cardDef = null;
            // An element with no case here, or an unassigned card field, leaves cardDef null and
            // skips the card and its floating text, while the points stay removed.
            switch (dominantType)
            {
                case ElementType.Fire: cardDef = FireEssenceCard; break;
                case ElementType.Water: cardDef = WaterEssenceCard; break;
                case ElementType.Wood: cardDef = WoodEssenceCard; break;
                case ElementType.Metal: cardDef = MetalEssenceCard; break;
                case ElementType.Earth: cardDef = EarthEssenceCard; break;
            }

            // Gera a carta e coloca na mão
            if (cardDef != null && PlayerHandController.Instance != null)
            {
                // Instantiate makes a runtime copy of the ScriptableObject so the BonusPoints and
                // description overrides below do not change the shared asset.
                CardDefSO spawnDef = Object.Instantiate(cardDef);
                spawnDef.BonusPoints = ElementalPoints.Single(dominantType, pointsToRemove);
                
                // Substitui o "+2" na descrição por "+PointsToRemove" caso o texto original tenha o 2.
                if (spawnDef.Description.HasKey)
                {
                    // For pointsToRemove 3 a description containing "+2" shows "+3"; a description
                    // without "+2" is stored as the override unchanged.
                    string desc = spawnDef.Description.Value.Replace("+2", $"+{pointsToRemove}");
                    spawnDef.OverrideDescription = desc;
                }

                PlayerHandController.Instance.AddNonUnitCardToHand(spawnDef);
                
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnText($"-{pointsToRemove} {dominantType}", context.Caster.transform.position + Vector3.up * 2f, dominantType.GetColor(), 1.2f);
                }
            }

            // Se a unidade estiver acima do stage Baby, verifica se ela caiu da forma requerida.
            if (context.Caster.CurrentStage > EvolutionStage.Baby)
            {
                // Runs after the points were written back, so the comparison uses the reduced
                // value; e.g. a requirement of 5 with Fire dropping from 6 to 3 triggers
                // TryRegressEvolution.
                int requiredPointsForCurrentForm = Forge.Core.Logic.Handlers.DeathPenaltyHandler.GetRequiredPointsForCurrentForm(context.Caster, dominantType);
                
                // Pega o valor atualizado do elemento dominante
                int updatedDominantPoints = context.Caster.EvolutionData.Points.GetElement(dominantType);

                if (updatedDominantPoints < requiredPointsForCurrentForm)
                {
                    Forge.Core.Logic.Handlers.DeathPenaltyHandler.TryRegressEvolution(context.Caster);
                }
            }
        }

        public override string GetDescription()
        {
            return $"Extrai até {PointsToExtract} pontos do elemento dominante e joga uma carta de Essência na mão.";
        }
    }
}
