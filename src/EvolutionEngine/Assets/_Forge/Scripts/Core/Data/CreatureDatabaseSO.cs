using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Infrastructure.Demo;

using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// Database geral de criaturas e receitas do jogo.
    /// Facilita busca de receitas por espécie/estágio sem precisar conhecer SOs específicos.
    /// </summary>
    [CreateAssetMenu(fileName = "CreatureDatabase", menuName = "Forge/Evolution/Creature Database")]
    public class CreatureDatabaseSO : ScriptableObject
    {
        [Header("═══ CRIATURAS ═══")]
        [Tooltip("Todas as criaturas do jogo")]
        public UnitStatsSO[] AllCreatures;

        [Header("═══ RECEITAS ═══")]
        [Tooltip("Todas as receitas de evolução")]
        public EvolutionRecipeSO[] AllRecipes;

        // ===== CACHE DE PERFORMANCE =====
        private Dictionary<string, UnitStatsSO> _speciesCache;
        private Dictionary<EvolutionStage, List<EvolutionRecipeSO>> _stageCache;
        private bool _isCacheBuilt;

        /// <summary>
        /// Constrói cache de busca para performance O(1) em vez de O(n)
        /// </summary>
        private void BuildCache()
        {
            if (_isCacheBuilt) return;

            _speciesCache = new Dictionary<string, UnitStatsSO>();
            _stageCache = new Dictionary<EvolutionStage, List<EvolutionRecipeSO>>();

            // Cache de espécies
            if (AllCreatures != null)
            {
                foreach (var creature in AllCreatures)
                {
                    if (creature == null) continue;
                    string key = creature.SpeciesId;
                    if (!string.IsNullOrEmpty(key) && !_speciesCache.ContainsKey(key))
                    {
                        _speciesCache[key] = creature;
                    }
                }
            }

            // Cache de receitas por estágio
            if (AllRecipes != null)
            {
                foreach (var recipe in AllRecipes)
                {
                    if (recipe == null) continue;
                    if (!_stageCache.ContainsKey(recipe.SourceStage))
                    {
                        _stageCache[recipe.SourceStage] = new List<EvolutionRecipeSO>();
                    }
                    _stageCache[recipe.SourceStage].Add(recipe);
                }
            }

            _isCacheBuilt = true;
        }

        /// <summary>
        /// Invalida o cache - chamar se arrays forem alterados via código
        /// </summary>
        public void InvalidateCache()
        {
            _isCacheBuilt = false;
            _speciesCache = null;
            _stageCache = null;
        }

        // ===== MÉTODOS DE BUSCA =====

        /// <summary>
        /// Busca uma criatura pelo SpeciesId - O(1) com cache
        /// </summary>
        public UnitStatsSO GetBySpeciesId(string speciesId)
        {
            if (string.IsNullOrEmpty(speciesId)) return null;

            BuildCache();
            _speciesCache.TryGetValue(speciesId, out var creature);
            return creature;
        }

        /// <summary>
        /// Retorna todas as criaturas de um estágio
        /// </summary>
        public List<UnitStatsSO> GetCreaturesByStage(EvolutionStage stage)
        {
            BuildCache();
            var results = new List<UnitStatsSO>();
            if (AllCreatures == null) return results;

            foreach (var creature in AllCreatures)
            {
                if (creature != null && creature.EvolutionStage == stage)
                {
                    results.Add(creature);
                }
            }

            return results;
        }

        /// <summary>
        /// Retorna apenas criaturas disponíveis na demo (respeitando restrições)
        /// </summary>
        public IEnumerable<UnitStatsSO> GetAvailableCreatures()
        {
            if (AllCreatures == null) return new List<UnitStatsSO>();
            return AllCreatures.Where(c => c != null && !DemoRestrictionService.IsUnitBlocked(c));
        }

        /// <summary>
        /// Retorna todas as receitas para um estágio fonte
        /// </summary>
        public List<EvolutionRecipeSO> GetRecipesForStage(EvolutionStage sourceStage)
        {
            BuildCache();
            if (_stageCache.TryGetValue(sourceStage, out var recipes))
            {
                return new List<EvolutionRecipeSO>(recipes);
            }
            return new List<EvolutionRecipeSO>();
        }

        /// <summary>
        /// Retorna todas as receitas válidas para uma espécie específica (cached)
        /// </summary>
        public List<EvolutionRecipeSO> GetRecipesForSpecies(string speciesId, EvolutionStage currentStage)
        {
            BuildCache();

            var validRecipes = new List<EvolutionRecipeSO>();

            if (!_stageCache.TryGetValue(currentStage, out var recipesAtStage))
            {
                return validRecipes;
            }

            foreach (var recipe in recipesAtStage)
            {
                if (recipe.IsValidForSpecies(speciesId))
                {
                    validRecipes.Add(recipe);
                }
            }

            return validRecipes;
        }

        /// <summary>
        /// Encontra a melhor receita que uma criatura pode usar
        /// </summary>
        public EvolutionRecipeSO FindBestRecipe(
            string speciesId,
            EvolutionStage currentStage,
            ElementalPoints points)
        {
            var possibleRecipes = GetRecipesForSpecies(speciesId, currentStage);

            if (possibleRecipes.Count == 0)
                return null;

            // Filtrar receitas satisfeitas e ordenar por prioridade
            EvolutionRecipeSO bestRecipe = null;
            int bestPriority = -1;

            foreach (var recipe in possibleRecipes)
            {
                if (!recipe.AreSatisfiedBy(points)) continue;
                if (DemoRestrictionService.IsRecipeBlocked(recipe)) continue;
                
                int priority = recipe.CalculatedPriority;
                if (priority > bestPriority)
                {
                    bestPriority = priority;
                    bestRecipe = recipe;
                }
                else if (priority == bestPriority && bestRecipe != null)
                {
                    // Tie-breaker: alfabético pelo ResultSpeciesId
                    if (string.Compare(recipe.ResultSpeciesId, bestRecipe.ResultSpeciesId, System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        bestRecipe = recipe;
                    }
                }
            }

            return bestRecipe;
        }

        /// <summary>
        /// Retorna apenas receitas disponíveis na demo (respeitando restrições)
        /// </summary>
        public IEnumerable<EvolutionRecipeSO> GetAvailableRecipes()
        {
            if (AllRecipes == null) return new List<EvolutionRecipeSO>();
            return AllRecipes.Where(r => r != null && !DemoRestrictionService.IsRecipeBlocked(r));
        }
    }
}
