using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data
{
    /// <summary>
    /// ScriptableObject que define uma receita de evolução.
    ///
    /// ARQUITETURA:
    /// Cada receita é um asset independente que pode ser criado/editado sem
    /// alterar código. O sistema carrega receitas de SO em vez de hardcodar
    /// condições em switch-cases.
    ///
    /// REQUISITOS SUPORTADOS:
    /// - Espécies de origem opcionais
    /// - Pontos mínimos de cada elemento
    /// - Estágio da criatura a evoluir
    /// - Prioridade para regra automática quando múltiplas satisfazem
    /// </summary>
    [CreateAssetMenu(fileName = "NewEvolutionRecipe", menuName = "Forge/Evolution/Recipe")]
    public class EvolutionRecipeSO : ScriptableObject
    {
        // ========================================
        // IDENTIFICAÇÃO
        // ========================================

        [Header("═══ RESULTADO ═══")]
        [Tooltip("ID da espécie resultante (ex: 'kappa', 'fenix')")]
        public string ResultSpeciesId;

        [Tooltip("UnitStatsSO da criatura resultante")]
        public UnitStatsSO ResultStats;

        // ========================================
        // ORIGEM (espécies que podem usar esta receita)
        // ========================================

        [Header("═══ REQUISITOS ═══")]
        [Tooltip("Espécies de origem que podem usar esta receita (vazio = qualquer)")]
        public string[] SpeciesOrigin;

        [Tooltip("Pontos elementais mínimos para ativar esta receita")]
        public ElementalPoints Requirements;

        // ========================================
        // PRIORIDADE (para regras automáticas)
        // ========================================

        [Header("═══ PRIORIDADE ═══")]
        [Tooltip("Prioridade manual (maior = preferida). 0 = usar prioridade automática")]
        public int ManualPriority;

        // ========================================
        // INFORMAÇÕES VISUAIS (para UI)
        // ========================================

        [Header("═══ LORE ═══")]
        [TextArea(2, 4)]
        public LocString Lore;

        // ========================================
        // VALIDAÇÃO
        // ========================================

        /// <summary>Indica se esta receita aceita qualquer espécie de origem.</summary>
        public bool AcceptsAnySpecies =>
            SpeciesOrigin == null || SpeciesOrigin.Length == 0;

        /// <summary>
        /// Prioridade efetiva: manual, ou calculada automaticamente quando ManualPriority = 0.
        /// Receitas mais específicas têm prioridade maior.
        /// </summary>
        public int CalculatedPriority
        {
            get
            {
                if (ManualPriority > 0) return ManualPriority;

                int uniqueElements = Requirements.UniqueElementCount;
                int totalPoints = Requirements.Total;

                // Mais elementos únicos = mais específico = mais prioridade
                // Mais pontos = mais específico
                return uniqueElements * 100 + totalPoints;
            }
        }

        // ========================================
        // RESTRIÇÕES DE ESTÁGIO
        // ========================================

        [Tooltip("Estágio de evolução de origem necessário (a criatura precisa estar neste estágio)")]
        public EvolutionStage SourceStage = EvolutionStage.Baby;

        // ========================================
        // MÉTODOS
        // ========================================

        /// <summary>Verifica se esta receita é aplicável para uma espécie específica.</summary>
        public bool IsValidForSpecies(string speciesId)
        {
            if (AcceptsAnySpecies) return true;
            if (string.IsNullOrEmpty(speciesId)) return false;

            foreach (string o in SpeciesOrigin)
            {
                if (string.Equals(o, speciesId, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Verifica se pontos elementais satisfazem os requisitos desta receita.</summary>
        public bool AreSatisfiedBy(ElementalPoints points)
        {
            return points.Satisfies(Requirements);
        }
    }
}
