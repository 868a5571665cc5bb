using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// ShopUpgradeConfigSO - Configuração robusta de unlock em gold para evolução da loja
    /// 
    /// Filosofia:
    /// - Design System Driven: Configuração visual rica no Inspector
    /// - Fail-safe Design: Menu sempre utilizável, mesmo com dados inconsistentes
    /// - Match-based Approach: Early-run friendly com unlocks em partidas estratégicas
    /// - Session-limited: Meta-progression por match, não infinita
    /// 
    /// Contrato de Entrada: Stage assets, valores de unlock, ordenação
    /// Contrato de Saída: Query segura por stage, defaults explícitos, enablement robusto
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/Shop/Upgrade Config")]
    public class ShopUpgradeConfigSO : ScriptableObject
    {
        [Header("Stage Unlock Configuration")]
        [Tooltip("Configuração de cada estágio de evolução na loja")]
        [SerializeField] private List<StageConfig> _stageConfigs = new List<StageConfig>();

        [Header("Visual Feedback")]
        [SerializeField] private string _maxLevelMessage = "Shop at Maximum Level!";

        // ====================================================================
        // PÚBLICO API - Queries Seguras
        // ====================================================================

        /// <summary>
        /// Obtém a configuração de um estágio específico.
        /// Retorna null se o estágio não estiver configurado.
        /// </summary>
        public StageConfig GetStageConfig(EvolutionStage stage)
        {
            return _stageConfigs.Find(c => c.Stage == stage);
        }

        /// <summary>
        /// Obtém o custo de unlock de um estágio.
        /// Retorna int.MaxValue se o estágio não estiver configurado (nunca desbloqueia).
        /// </summary>
        public int GetUnlockCost(EvolutionStage stage)
        {
            var config = GetStageConfig(stage);
            return config?.UnlockCost ?? int.MaxValue;
        }

        /// <summary>
        /// Obtém todas as configurações de stages (para iteração segura).
        /// </summary>
        public IReadOnlyList<StageConfig> AllStageConfigs => _stageConfigs;

        /// <summary>
        /// Mensagem visual quando o jogador atingiu o maior stage possível.
        /// </summary>
        public string MaxLevelMessage => _maxLevelMessage;
    }

    /// <summary>
    /// StageConfig - Configuração individual de um estágio de evolução
    /// </summary>
    [Serializable]
    public class StageConfig
    {
        [Tooltip("O estágio de evolução")]
        public EvolutionStage Stage;

        [Tooltip("Custo em gold para desbloquear este estágio")]
        [Min(0)]
        public int UnlockCost = 0;

        [Tooltip("Se este estágio está desbloqueado por padrão")]
        public bool IsUnlockedByDefault = false;

        [Tooltip("Descrição visual do estágio para UI")]
        [TextArea(1, 2)]
        public string StageDescription;

        [Tooltip("Peso de spawn (maior = mais comum)")]
        [Range(0f, 100f)]
        public float SpawnWeight = 50f;
    }
}
