/*
 * Buys the best-scored affordable units while holding back a small gold reserve. It rerolls the
 * shop unless a high-damage or evolution-priority unit is offered, and it sells the lowest-value
 * units once the army is over its cap. Some buy and reroll choices are random, so identical inputs
 * can give different results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI.Strategies
{
    public class AggressiveStrategy : AIStrategyBase
    {
        public override string StrategyName => "Aggressive";
        
        public AggressiveStrategy()
        {
            Weights = AIDecisionWeights.Aggressive;
        }
        
        public override List<UnitStatsSO> DecidePurchases(List<UnitStatsSO> shopOptions, int maxUnits)
        {
            var purchases = new List<UnitStatsSO>();
            if (shopOptions == null || shopOptions.Count == 0) return purchases;
            
            int currentArmy = Player.ArmySize;
            int gold = Player.Gold;
            
            bool mustBuy = MustBuy(currentArmy);
            // When health is low or a loss streak is running, the reserve is dropped and all gold
            // can be spent.
            bool needsNothing = Context.IsLowHealth || Context.LossStreak > 0;
            int reserve = needsNothing ? 0 : 6;
            // For example, with 10 gold and no forced buy, the budget is 10 - 6 = 4.
            int buyBudget = mustBuy ? gold : Mathf.Max(0, gold - reserve);
            // If the reserve leaves less than 2 gold and slots are open, the reserve is waived.
            // With 7 gold, a budget of 1 becomes 7.
            if (buyBudget < 2 && Context.HasOpenSlots) buyBudget = gold;
            
            int spent = 0;
            
            foreach (var unit in SortByScore(shopOptions).Where(u => u.ShopCost <= gold).ToList())
            {
                if (currentArmy >= maxUnits) break;
                if (spent + unit.ShopCost > gold) continue;
                // A forced buy ignores the reserve budget but is still limited by total gold on
                // the line above.
                if (spent + unit.ShopCost > buyBudget && !mustBuy) continue;
                if (!mustBuy && !EvaluateBuy(unit, currentArmy)) continue;
                
                purchases.Add(unit);
                spent += unit.ShopCost;
                currentArmy++;
                // Only the first purchase is forced. Later units must fit the budget and pass
                // EvaluateBuy.
                mustBuy = false;
            }
            
            return purchases;
        }
        
        private bool EvaluateBuy(UnitStatsSO unit, int currentArmy)
        {
            // With fewer than 3 units, every affordable candidate is accepted.
            if (currentArmy < 3) return true;
            
            float evoScore = GetEvolutionPriorityScore(unit);
            if (evoScore >= 1.5f) return true;
            
            // The expected damage grows with cost and evolution stage. At cost 3 and stage value 1
            // it is 5*3*1.4 = 21, so damage above 31.5 is bought 90% of the time, above 25.2 75%,
            // and otherwise 40%.
            float expected = 5f * Mathf.Max(1, unit.ShopCost) * (1f + (int)unit.EvolutionStage * 0.4f);
            if (unit.AttackDamage > expected * 1.5f) return UnityEngine.Random.value < 0.9f;
            if (unit.AttackDamage > expected * 1.2f) return UnityEngine.Random.value < 0.75f;
            
            return UnityEngine.Random.value < 0.4f;
        }
        
        public override bool ShouldReroll(List<UnitStatsSO> currentShop)
        {
            // Early in the game (before round 8), any loss counts as an emergency that overrides
            // saving for interest.
            bool emergency = Context.CurrentRound < 8 && Context.LossStreak > 0;
            if (Context.ShouldSaveForInterest() && !Context.IsDesperateState() && !emergency)
                return false;
            
            bool hasPriority = currentShop.Any(u =>
            {
                if (u == null) return false;
                // Unlike EvaluateBuy, this uses a flat 1.2 factor with no evolution-stage term.
                float expected = 5f * u.ShopCost * 1.2f;
                return u.AttackDamage > expected || GetEvolutionPriorityScore(u) >= 1.5f;
            });
            
            // When no priority unit is in the shop, the reroll still happens only 85% of the time.
            return !hasPriority && UnityEngine.Random.value < 0.85f;
        }
        
        public override List<PlayerUnitData> DecideSales(int maxUnits)
        {
            var sales = new List<PlayerUnitData>();
            if (Player.ArmySize <= maxUnits) return sales;
            
            // Sorted ascending, so the units with the lowest combined strength, stage, synergy and
            // accumulated-point value are sold first. Each accumulated point is worth 20.
            var sorted = Player.Army
                .OrderBy(u => u.GetStrength() + CalculateStageRetentionScore(u) + CalculateSynergyRetentionScore(u)
                            + u.AccumulatedPoints.Total * 20f)
                .ToList();
            int toSell = Player.ArmySize - maxUnits;
            for (int i = 0; i < toSell && i < sorted.Count; i++)
                sales.Add(sorted[i]);
            
            return sales;
        }
        
        public override float CalculateUnitScore(UnitStatsSO unit)
        {
            float baseScore = base.CalculateUnitScore(unit);
            float expected = 5f * Mathf.Max(1, unit.ShopCost);
            // The multipliers stack, so damage above twice the expected value multiplies the score
            // by 1.5 * 1.3 = 1.95.
            if (unit.AttackDamage > expected * 1.5f) baseScore *= 1.5f;
            if (unit.AttackDamage > expected * 2f) baseScore *= 1.3f;
            baseScore += unit.AttackSpeed * 0.3f;
            return baseScore;
        }
    }
}
