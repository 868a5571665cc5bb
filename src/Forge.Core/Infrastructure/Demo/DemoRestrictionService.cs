using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Demo;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.Quests;
using Forge.Core.Systems.Synergy;

namespace Forge.Core.Infrastructure.Demo
{
    /// <summary>
    /// Ponto único de consulta das restrições da edição Demo.
    ///
    /// Lê o DemoConfigSO de Resources "Demo/DemoConfig" (o mesmo asset do DemoThanksPanelUI)
    /// e delega às consultas do próprio SO. Sem o asset vale a edição Full, que é o padrão
    /// do DemoConfigSO (CurrentMode = Full): nada bloqueado, todas as quests permitidas.
    /// O asset é lido a cada consulta (Resources o mantém carregado): nenhuma cópia estática
    /// sobrevive à troca do conteúdo carregado.
    /// </summary>
    public static class DemoRestrictionService
    {
        private const string CONFIG_PATH = "Demo/DemoConfig";

        /// <summary>Config da edição (null quando o jogo não tem DemoConfig: edição Full). Resources guarda o asset carregado.</summary>
        private static DemoConfigSO Config => Resources.Load<DemoConfigSO>(CONFIG_PATH);

        /// <summary>Quest disponível nesta edição (fora da allow-list da demo: sem progresso e travada).</summary>
        public static bool IsQuestAllowed(QuestSO quest)
        {
            var config = Config;
            return config == null || config.IsQuestAllowed(quest);
        }

        /// <summary>Unidade bloqueada pela block-list da demo.</summary>
        public static bool IsUnitBlocked(UnitStatsSO unit)
        {
            var config = Config;
            return config != null && config.IsUnitBlocked(unit);
        }

        /// <summary>Receita bloqueada (o resultado dela é uma unidade bloqueada).</summary>
        public static bool IsRecipeBlocked(EvolutionRecipeSO recipe)
        {
            var config = Config;
            return config != null && config.IsRecipeBlocked(recipe);
        }

        /// <summary>Fase de Honra bloqueada (block-list ou pré-requisito bloqueado).</summary>
        public static bool IsLevelBlocked(HonorLevelConfigSO level)
        {
            var config = Config;
            return config != null && config.IsLevelBlocked(level);
        }

        /// <summary>Sinergia bloqueada pela block-list da demo.</summary>
        public static bool IsSynergyBlocked(SynergyDefinitionSO synergy)
        {
            var config = Config;
            return config != null && config.IsSynergyBlocked(synergy);
        }
    }
}
