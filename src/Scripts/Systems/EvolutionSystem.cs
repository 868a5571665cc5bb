/*
 * Decides whether a unit can absorb another unit or a card, and reports what the merge would
 * produce. Both validators run guard checks in a fixed order and return the first failure as a
 * MergeResult carrying a message and a MergeFailReason. When every check passes, they add the
 * incoming elemental points to the target's points and ask RecipeValidator whether that absorption
 * makes the target evolve. They then report the resulting stage and the dominant element of the
 * summed points. The class holds no fields, so calls share no state.
 */
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Logic;
using UnityEngine;

namespace Forge.Core.Systems.Evolution {

    public static class EvolutionSystem {
        /// <summary>
        /// Gives callers a code to branch on, alongside the free text in Reason.
        /// </summary>
        public enum MergeFailReason {
            None,
            NullEntity,
            SameEntity,
            Dead,
            DifferentTeam,
            DifferentStage,
            MegaCannotEvolve,
            CardStageMismatch,
        }

        public struct MergeResult {
            public bool CanMerge;
            public string Reason;
            public MergeFailReason FailReason;
            public bool WillEvolve;
            public EvolutionStage ResultingStage;
            public ElementType DominantElement;

            public static MergeResult Success(bool willEvolve, EvolutionStage nextStage, ElementType element) {
                return new MergeResult {
                    CanMerge = true,
                    Reason = string.Empty,
                    FailReason = MergeFailReason.None,
                    WillEvolve = willEvolve,
                    ResultingStage = nextStage,
                    DominantElement = element,
                };
            }

            /// <summary>
            /// Fail leaves WillEvolve false and ResultingStage and DominantElement at their
            /// defaults, so read those fields only when CanMerge is true.
            /// </summary>
            public static MergeResult Fail(string reason, MergeFailReason failReason) {
                return new MergeResult {
                    CanMerge = false,
                    Reason = reason,
                    FailReason = failReason,
                };
            }
        }

        /// <summary>
        /// The order of the checks decides which reason is reported. When both units are Mega, the
        /// stages match, so the result is MegaCannotEvolve. When the target is Mega but the dragged
        /// unit is not, the result is DifferentStage.
        /// </summary>
        public static MergeResult ValidateUnitMerge(UnitEntity target, UnitEntity dragged) {
            if (target == null || dragged == null)
                return MergeResult.Fail("Entidade inválida", MergeFailReason.NullEntity);
            if (target == dragged)
                return MergeResult.Fail("Mesma unidade", MergeFailReason.SameEntity);
            if (target.IsDead || dragged.IsDead)
                return MergeResult.Fail("Entidade morta", MergeFailReason.Dead);
            if (target.Team != dragged.Team)
                return MergeResult.Fail("Times diferentes", MergeFailReason.DifferentTeam);
            if (target.CurrentStage != dragged.CurrentStage)
                return MergeResult.Fail("Estágios diferentes", MergeFailReason.DifferentStage);
            if (target.CurrentStage == EvolutionStage.Mega)
                return MergeResult.Fail("MAX", MergeFailReason.MegaCannotEvolve);

            var targetData = target.EvolutionData;
            // The dragged unit contributes its accumulated points plus the base points from its
            // stats.
            var draggedPoints = dragged.EvolutionData.Points + dragged.Stats.InitialElementalPoints;

            var preview = RecipeValidator.PreviewAbsorption(
                targetData.SpeciesId,
                targetData.CurrentStage,
                targetData.Points,
                draggedPoints);

            // The dominant element comes from this raw sum and does not depend on the preview's
            // outcome.
            var newTotal = targetData.Points + draggedPoints;
            var dominant = newTotal.GetDominant();

            return MergeResult.Success(
                preview.WillEvolve,
                preview.WillEvolve ? target.CurrentStage.GetNextStage() : target.CurrentStage,
                dominant);
        }

        /// <summary>
        /// Unlike the unit path, there is no team or same-entity check, and a stage mismatch
        /// reports CardStageMismatch instead of DifferentStage.
        /// </summary>
        public static MergeResult ValidateCardMerge(UnitEntity target, UnitStatsSO cardStats) {
            if (target == null || cardStats == null)
                return MergeResult.Fail("Entidade inválida", MergeFailReason.NullEntity);
            if (target.IsDead)
                return MergeResult.Fail("Entidade morta", MergeFailReason.Dead);
            if (target.CurrentStage != cardStats.EvolutionStage)
                return MergeResult.Fail("Estágios diferentes", MergeFailReason.CardStageMismatch);
            if (target.CurrentStage == EvolutionStage.Mega)
                return MergeResult.Fail("MAX", MergeFailReason.MegaCannotEvolve);

            var targetData = target.EvolutionData;
            // A card with empty initial points and a non-Neutral element counts as one point of
            // that element. A Neutral card with empty points contributes its empty points.
            var cardPoints = cardStats.InitialElementalPoints.IsEmpty && cardStats.Element != ElementType.Neutral
                ? ElementalPoints.Single(cardStats.Element, 1)
                : cardStats.InitialElementalPoints;

            var preview = RecipeValidator.PreviewAbsorption(
                targetData.SpeciesId,
                targetData.CurrentStage,
                targetData.Points,
                cardPoints);

            var newTotal = targetData.Points + cardPoints;
            var dominant = newTotal.GetDominant();

            // The stage advances by one only when the preview reports evolution; otherwise the
            // target's current stage is returned.
            return MergeResult.Success(
                preview.WillEvolve,
                preview.WillEvolve ? target.CurrentStage.GetNextStage() : target.CurrentStage,
                dominant);
        }
    }
}
