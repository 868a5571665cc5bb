using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using UnityEngine;

namespace Forge.Core.Systems.AI.Strategies
{
    /// <summary>
    /// Base abstrata para estrategias de AI.
    /// Cada estrategia implementa decisoes baseadas em seu tipo/perfil.
    /// </summary>
    public abstract class AIStrategyBase
    {
        protected PlayerData Player;
        protected AIDecisionWeights Weights;
        protected AIContext Context;
        protected AIEvolutionHandler EvolutionHandler;

        /// <summary>
        /// Nome da estrategia para logging.
        /// </summary>
        public abstract string StrategyName { get; }

        /// <summary>
        /// Inicializa a estrategia com dados do jogador.
        /// </summary>
        public virtual void Initialize(PlayerData player, AIDecisionWeights weights, AIContext context = null, AIEvolutionHandler evolutionHandler = null)
        {
            Player = player;
            Weights = weights ?? AIDecisionWeights.Default;
            Context = context ?? new AIContext();
            EvolutionHandler = evolutionHandler;
        }

        /// <summary>
        /// Sobrecarga para compatibilidade com codigo existente.
        /// </summary>
        public virtual void Initialize(PlayerData player, AIDecisionWeights weights, AIContext context = null)
        {
            Initialize(player, weights, context, null);
        }

        /// <summary>
        /// Atualiza o contexto de decisao (chamado antes de cada fase de decisao).
        /// </summary>
        public virtual void UpdateContext()
        {
            // Override para atualizar contexto especifico da estrategia
        }

        /// <summary>
        /// Decide quais personagens comprar do pool de opcoes disponiveis.
        /// </summary>
        public abstract List<UnitStatsSO> DecidePurchases(List<UnitStatsSO> shopOptions, int maxUnits);

        /// <summary>
        /// Decide se deve fazer reroll do shop atual.
        /// </summary>
        public abstract bool ShouldReroll(List<UnitStatsSO> currentShop);

        /// <summary>
        /// Decide quais personagens vender da formacao atual.
        /// </summary>
        public abstract List<PlayerUnitData> DecideSales(int maxUnits);

        /// <summary>
        /// Calcula uma pontuacao para um personagem baseada na estrategia.
        /// </summary>
        public virtual float CalculateUnitScore(UnitStatsSO unit)
        {
            if (unit == null) return 0f;

            float baseScore = 0f;

            // Pontuacao base por HP e dano
            baseScore += (unit.MaxHealth / 100f) * Weights.UnitStrength;
            baseScore += (unit.AttackDamage / 10f) * Weights.UnitStrength * 1.2f;

            // Bonus de eficiencia de custo
            float strengthPerGold = (unit.MaxHealth + unit.AttackDamage * 5f) / Mathf.Max(1, unit.ShopCost);
            baseScore += strengthPerGold * 0.05f * Weights.CostEfficiency;

            // Bonus de sinergia com elementos da composicao atual
            baseScore += CalculateSynergyBonus(unit);

            // Bonus de evolucao
            baseScore += (int)unit.EvolutionStage * 50f;

            // Bonus para upar personagem desta especie e familia (como os jogadores fazem)
            baseScore += GetEvolutionPriorityScore(unit);

            return baseScore;
        }

        /// <summary>
        /// Calcula bonus de sinergia com os elementos do jogador.
        /// </summary>
        protected float CalculateSynergyBonus(UnitStatsSO unit)
        {
            if (Player?.Army == null || unit == null || unit.Element == ElementType.None)
                return 0f;

            int sameElement = Player.Army.Count(u => u.Element == unit.Element);

            // Bonus exponencial para manter linhas consistentes
            if (sameElement >= 4) return 2.00f * Weights.SynergyBonus;
            if (sameElement >= 3) return 1.20f * Weights.SynergyBonus;
            if (sameElement >= 2) return 0.60f * Weights.SynergyBonus;
            if (sameElement >= 1) return 0.20f * Weights.SynergyBonus;

            return 0f;
        }

        /// <summary>
        /// Ranqueia unidades antes do corte final de formacao.
        /// O stage do personagem domina a decisao: evolucoes nunca sao vendidas por
        /// causa de HP, poder ou sinergia isolada.
        /// </summary>
        protected float CalculateStageRetentionScore(PlayerUnitData unit)
        {
            return (int)unit.Stage * 100_000f;
        }

        protected float CalculateSynergyRetentionScore(PlayerUnitData unit)
        {
            if (unit.Element == ElementType.None) return 0f;

            int sameElement = Player.Army.Count(u => u.Element == unit.Element);
            if (sameElement >= 4) return 5_000f;
            if (sameElement == 3) return 3_000f;
            if (sameElement == 2) return 1_000f;

            return 0f;
        }

        /// <summary>
        /// Bonus de pontuacao para tentativa de upar personagem atraves de evolucao.
        /// Prioriza personagens da mesma especie/familia que o jogador esta tentando upar.
        /// Delega para o handler externo quando disponivel (maximo conhecimento).
        /// </summary>
        protected float GetEvolutionPriorityScore(UnitStatsSO unit)
        {
            if (unit == null || Player?.Army == null) return 0f;

            // Usar o handler externo quando disponivel para obter contribuicao de evolucao real
            if (EvolutionHandler != null)
            {
                return EvolutionHandler.GetEvolutionContributionScore(unit);
            }

            // Fallback: calculo interno (para estrategias criadas diretamente sem handler)
            float bonus = 0f;

            foreach (var armyUnit in Player.Army)
            {
                if (armyUnit.Stage == EvolutionStage.Mega) continue;
                if (armyUnit.Stats == null) continue;

                // Mesma especie = bonus alto (evolucao direta)
                if (armyUnit.SpeciesId == unit.SpeciesId && !string.IsNullOrEmpty(unit.SpeciesId))
                {
                    bonus += 2f * Weights.SynergyBonus;
                }
                // Mesmo elemento = bonus medio (evolucao por elemento)
                else if (armyUnit.Element != ElementType.None && armyUnit.Element == unit.Element)
                {
                    bonus += 0.5f * Weights.SynergyBonus;
                }
            }

            return bonus;
        }

        /// <summary>
        /// Verifica se deve comprar independente de estrategia.
        /// </summary>
        protected bool MustBuy(int currentArmy)
        {
            return Context.HasOpenSlots || Context.IsDesperateState();
        }

        /// <summary>
        /// Calcula se pode comprar mais dadas as economias.
        /// </summary>
        protected int GetSpendableGold(int cheapestCost = 2)
        {
            return Context.GetSpendableGold(Weights.SaveForInterest, cheapestCost);
        }

        /// <summary>
        /// Verifica se o jogador pode pagar por uma unidade.
        /// </summary>
        protected bool CanAfford(UnitStatsSO unit, int alreadySpent = 0)
        {
            return unit != null && (Player.Gold - alreadySpent) >= unit.ShopCost;
        }

        /// <summary>
        /// Ordena personagens por pontuacao.
        /// </summary>
        protected List<UnitStatsSO> SortByScore(List<UnitStatsSO> units)
        {
            return units.Where(u => u != null).OrderByDescending(CalculateUnitScore).ToList();
        }
    }
}
