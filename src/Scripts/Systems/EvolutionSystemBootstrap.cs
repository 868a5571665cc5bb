/*
 * Hands the creature database to RecipeValidator before other scripts run, because execution order
 * -100 puts this Awake ahead of default-order scripts, and passes null to the validator when the
 * object is destroyed. When logging is on, it also prints creature and recipe counts, one line per
 * recipe and a warning for each creature whose SpeciesId is empty.
 */
using UnityEngine;
using Forge.Core.Data;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Bootstrap do sistema de evolução.
    /// Garante inicialização correta antes de qualquer uso.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class EvolutionSystemBootstrap : MonoBehaviour
    {
        [Header("═══ DATABASE ═══")]
        [Tooltip("Arraste o CreatureDatabaseSO aqui")]
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;
        
        
        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _logOnInit = true;
        
        private void Awake()
        {
            // With no database assigned, RecipeValidator is not initialized here and none of the
            // logs run.
            if (_creatureDatabase == null)
            {
                Debug.LogError("[EvolutionBootstrap] CreatureDatabaseSO NÃO ATRIBUÍDO! " +
                    "Arraste o asset no Inspector. Evolução não vai funcionar.");
                return;
            }
            
            RecipeValidator.Initialize(_creatureDatabase);
            
            if (_logOnInit)
            {
                // A null array counts as 0 instead of throwing.
                int recipeCount = _creatureDatabase.AllRecipes?.Length ?? 0;
                int creatureCount = _creatureDatabase.AllCreatures?.Length ?? 0;
                Debug.Log(
                    "<color=green>[EvolutionBootstrap] ✓ Sistema de evolução inicializado!</color>\n" +
                    $"  Criaturas: {creatureCount}\n" +
                    $"  Receitas: {recipeCount}");
                
                // Log detalhado de cada recipe para debug
                if (_creatureDatabase.AllRecipes != null)
                {
                    foreach (var recipe in _creatureDatabase.AllRecipes)
                    {
                        // Both loops skip null entries in the arrays.
                        if (recipe == null) continue;
                        // A recipe that accepts any species prints QUALQUER instead of its
                        // SpeciesOrigin list.
                        string origins = recipe.AcceptsAnySpecies ? "QUALQUER" : 
                            string.Join(", ", recipe.SpeciesOrigin);
                        Debug.Log(
                            $"  <color=yellow>[Recipe]</color> {recipe.name}: " +
                            $"({origins}) @ {recipe.SourceStage} → {recipe.ResultSpeciesId} " +
                            $"| Req: {recipe.Requirements} | Pri: {recipe.CalculatedPriority}");
                    }
                }
                
                // Verifica criaturas com SpeciesId vazio
                if (_creatureDatabase.AllCreatures != null)
                {
                    foreach (var creature in _creatureDatabase.AllCreatures)
                    {
                        if (creature == null) continue;
                        // This only warns: a creature with an empty SpeciesId stays in the
                        // database, which has already been passed to the validator.
                        if (string.IsNullOrEmpty(creature.SpeciesId))
                        {
                            Debug.LogWarning(
                                $"  <color=red>[AVISO]</color> Criatura '{creature.UnitName}' " +
                                $"tem SpeciesId VAZIO! Abra o Inspector e salve para auto-gerar.");
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs even when Awake returned early without initializing, so null is still passed.
        /// </summary>
        private void OnDestroy()
        {
            // Limpa ao destruir (opcional)
            RecipeValidator.Initialize(null);
        }
    }
}
