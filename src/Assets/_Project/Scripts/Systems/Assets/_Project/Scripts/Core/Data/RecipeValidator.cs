/*
 * Wraps a recipe database held in static state: Initialize must store it before any lookup, or
 * lookups log a warning, return null or false, or give an empty list. PreviewAbsorption adds the
 * incoming points to the current points and looks up the best recipe twice, once with the merged
 * points and once with the current points. That lets callers tell a recipe the merge newly reaches
 * from one that already matched. GetAllRecipes takes the priority-sorted list and drops recipes
 * that DemoRestrictionService reports as blocked.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Helper class for recipe validation and preview.
    /// Uses CreatureDatabase to find applicable recipes.
    /// </summary>
    public static class RecipeValidator
    {
        private static CreatureDatabaseSO _database;

        public static void Initialize(CreatureDatabaseSO database)
        {
            _database = database;
        }

        public static bool IsInitialized => _database != null;

        public static CreatureDatabaseSO Database => _database;

        public static EvolutionRecipeSO FindBestRecipe(string speciesId, EvolutionStage stage, ElementalPoints points)
        {
            if (_database == null)
            {
                Debug.LogWarning("[RecipeValidator] Database not initialized! Call RecipeValidator.Initialize() first.");
                return null;
            }

            return _database.FindBestRecipe(speciesId, stage, points);
        }

        public static bool HasPossibleRecipes(string speciesId, EvolutionStage stage)
        {
            if (_database == null) return false;

            var recipes = _database.GetRecipesForSpecies(speciesId, stage);
            return recipes.Count > 0;
        }

        public static RecipePreview PreviewAbsorption(
            string speciesId,
            EvolutionStage stage,
            ElementalPoints currentPoints,
            ElementalPoints incomingPoints)
        {
            var preview = new RecipePreview
            {
                MergedPoints = currentPoints + incomingPoints,
                SpeciesId = speciesId,
                CurrentStage = stage
            };

            // At a stage that cannot evolve, both lookups are skipped, so TriggeredRecipe stays
            // null and WillEvolve is false.
            if (!stage.CanEvolve())
            {
                preview.IsMaxStage = true;
                return preview;
            }

            preview.TriggeredRecipe = FindBestRecipe(speciesId, stage, preview.MergedPoints);
            // If the current points alone already reach a recipe, the merge does not count as a
            // new evolution, even when the merged points pick a different recipe.
            preview.WasAlreadyTriggered = FindBestRecipe(speciesId, stage, currentPoints) != null;

            return preview;
        }

        public static List<EvolutionRecipeSO> GetAllRecipes(string speciesId, EvolutionStage stage)
        {
            var availableRecipes = GetAllRecipesIncludingBlocked(speciesId, stage);
            availableRecipes.RemoveAll(r => Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsRecipeBlocked(r));
            return availableRecipes;
        }

        public static List<EvolutionRecipeSO> GetAllRecipesIncludingBlocked(string speciesId, EvolutionStage stage)
        {
            if (_database == null)
            {
                return new List<EvolutionRecipeSO>();
            }

            var recipes = _database.GetRecipesForSpecies(speciesId, stage);

            // Sorts the list from the database in place, highest CalculatedPriority first:
            // priorities 3, 9, 5 come out as 9, 5, 3.
            recipes.Sort((a, b) => b.CalculatedPriority.CompareTo(a.CalculatedPriority));

            return recipes;
        }
    }

    /// <summary>
    /// Result of a recipe preview.
    /// </summary>
    public struct RecipePreview
    {
        public ElementalPoints MergedPoints;
        public string SpeciesId;
        public EvolutionStage CurrentStage;

        public EvolutionRecipeSO TriggeredRecipe;
        public bool WasAlreadyTriggered;
        public bool IsMaxStage;

        /// <summary>
        /// True only when the merged points reach a recipe and the current points reached none.
        /// </summary>
        public readonly bool WillEvolve => TriggeredRecipe != null && !WasAlreadyTriggered;
        /// <summary>
        /// Gives an empty string when there is no recipe or no result stats.
        /// </summary>
        public readonly string ResultName => TriggeredRecipe?.ResultStats?.UnitName ?? "";
    }
}
