using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using UnityEngine;

namespace Forge.Core.Systems.AI.Strategies
{
    /// <summary>
    /// Estrategia de caça a sinergias - foca em compor times com elementos
    /// consistentes para ativar bonus de sinergia.
    /// </summary>
    public class SynergyHunterStrategy : AIStrategyBase
    {
        private ElementType _targetElement = ElementType.None;
        private ElementType _secondaryElement = ElementType.None;

        public override string StrategyName => "SynergyHunter";

        public SynergyHunterStrategy()
        {
            Weights = AIDecisionWeights.SynergyFocused;
        }

        public override List<UnitStatsSO> DecidePurchases(List<UnitStatsSO> shopOptions, int maxUnits)
        {
            var result = new List<UnitStatsSO>();
            if (shopOptions == null || shopOptions.Count == 0) return result;

            // Atualiza elementos alvo baseado no que já tem e o que está disponível
            UpdateTargetElements(shopOptions);

            int currentArmy = Player.ArmySize;
            int gold = Player.Gold;
            bool mustBuy = MustBuy(currentArmy);

            int cheapestCost = shopOptions.Where(u => u != null).Min(u => (int?)u.ShopCost) ?? 999;
            bool lowRoundEmptySlot = Context.CurrentRound < 8 && Context.LossStreak > 0;
            int spendable = (mustBuy || lowRoundEmptySlot) ? gold : GetSpendableGold(cheapestCost);

            if (spendable < cheapestCost && Context.HasOpenSlots)
            {
                spendable = gold;
            }

            int spent = 0;

            foreach (var unit in shopOptions
                .Where(u => u != null && u.ShopCost <= gold)
                .OrderByDescending(u => CalculateSynergyPriority(u))
                .ThenByDescending(u => CalculateUnitScore(u))
                .ToList())
            {
                if (currentArmy >= maxUnits) break;
                if (spent + unit.ShopCost > gold) continue;
                if (spent + unit.ShopCost > spendable && !mustBuy) continue;

                if (mustBuy || EvaluateBuy(unit, currentArmy))
                {
                    result.Add(unit);
                    spent += unit.ShopCost;
                    currentArmy++;
                    mustBuy = false;
                }
            }

            return result;
        }

        private bool EvaluateBuy(UnitStatsSO unit, int currentArmy)
        {
            if (currentArmy < 3) return true;

            // Evolucoes sempre sao boas - compra com alta chance
            if (GetEvolutionPriorityScore(unit) >= 1.5f)
                return true;

            // Sempre comprar personagens do elemento alvo
            if (unit.Element == _targetElement)
                return Random.value < 0.9f;

            // Comprar elemento secundario com boa chance
            if (unit.Element == _secondaryElement)
                return Random.value < 0.7f;

            // Raramente comprar personagens fora do elemento
            return Random.value < 0.2f;
        }

        /// <summary>
        /// Determina o elemento alvo baseado na composicao atual ou do shop.
        /// </summary>
        private void UpdateTargetElements(List<UnitStatsSO> shopOptions)
        {
            var elementCounts = Player.GetElementCounts();

            if (elementCounts.Count > 0)
            {
                // Ordenar por quantidade e pegar os 2 mais frequentes
                var sorted = elementCounts.OrderByDescending(kv => kv.Value).ToList();
                _targetElement = sorted[0].Key;
                _secondaryElement = sorted.Count > 1 ? sorted[1].Key : ElementType.None;
            }
            else
            {
                // Se nao tem personagens, escolher o elemento mais comum no shop
                var elementCounts2 = new Dictionary<ElementType, int>();
                foreach (var unit in shopOptions)
                {
                    if (unit == null || unit.Element == ElementType.None) continue;

                    if (!elementCounts2.TryGetValue(unit.Element, out int c))
                        elementCounts2[unit.Element] = 0;
                    elementCounts2[unit.Element] = c + 1;
                }

                if (elementCounts2.Count > 0)
                {
                    _targetElement = elementCounts2.OrderByDescending(kv => kv.Value).First().Key;
                }
            }
        }

        /// <summary>
        /// Calcula prioridade de compra focada em sinergia e evolucao.
        /// </summary>
        private float CalculateSynergyPriority(UnitStatsSO unit)
        {
            if (unit.Element == ElementType.None) return 0f;

            // Bonus de evolucao - prioridade maxima
            float evolutionBonus = GetEvolutionPriorityScore(unit) * 2f;

            // Principal elemento = alta prioridade
            if (unit.Element == _targetElement)
            {
                int current = Player.Army?.Count(u => u.Element == _targetElement) ?? 0;
                float bonus = (current + 1) * 3f;

                // Bonus extra PREMIUM para 2+ do mesmo elemento (cria linha)
                if (current == 1) bonus += 5f;

                return (bonus + evolutionBonus) * Weights.SynergyBonus;
            }

            // Secundario = media prioridade
            if (unit.Element == _secondaryElement)
            {
                int current = Player.Army?.Count(u => u.Element == _secondaryElement) ?? 0;
                return ((current + 1) * 2f + evolutionBonus) * Weights.SynergyBonus;
            }

            // Fora do alvo = BAIXA prioridade, mas evolucao ainda conta
            return evolutionBonus;
        }

        public override bool ShouldReroll(List<UnitStatsSO> currentShop)
        {
            bool lowRoundEmptySlot = Context.CurrentRound < 8 && Context.LossStreak > 0;
            if (Context.ShouldSaveForInterest() && !Context.IsDesperateState() && !lowRoundEmptySlot)
                return false;

            // Reroll agressivo se nao ve personagens do elemento alvo
            bool hasTarget = currentShop.Any(u =>
                u != null && (u.Element == _targetElement || u.Element == _secondaryElement ||
                              GetEvolutionPriorityScore(u) >= 1f));

            return !hasTarget && Random.value < 0.75f;
        }

        public override List<PlayerUnitData> DecideSales(int maxUnits)
        {
            var result = new List<PlayerUnitData>();
            if (Player.ArmySize <= maxUnits) return result;

            // Manter elemento principal, vender os outros
            var sorted = Player.Army
                .OrderBy(u =>
                {
                    float strength = u.GetStrength() +
                                     CalculateStageRetentionScore(u) +
                                     CalculateSynergyRetentionScore(u) +
                                     u.AccumulatedPoints.Total * 30f;

                    if (u.Element == _targetElement) return 20000f + strength;
                    if (u.Element == _secondaryElement) return 10000f + strength;
                    if (u.Element == ElementType.None) return 1000f + strength;

                    return strength;
                })
                .ToList();

            int toSell = Player.ArmySize - maxUnits;
            for (int i = 0; i < toSell && i < sorted.Count; i++)
            {
                result.Add(sorted[i]);
            }

            return result;
        }

        public override float CalculateUnitScore(UnitStatsSO unit)
        {
            float score = base.CalculateUnitScore(unit);

            // Bonus grande para elemento alvo
            if (unit.Element == _targetElement)
            {
                score *= 1.8f;
            }
            else if (unit.Element == _secondaryElement)
            {
                score *= 1.4f;
            }
            else if (unit.Element == ElementType.None)
            {
                // Sem elemento vale menos que elemental
                score *= 0.6f;
            }

            return score;
        }
    }
}
