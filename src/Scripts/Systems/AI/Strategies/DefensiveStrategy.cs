/*
 * Runs the defensive AI's shop phase for one player: it buys, rerolls and sells based on a score
 * that rewards health relative to cost, defense and the frontline role, and cuts the score of
 * costs above 4. Purchases go down the ranked list within a budget that saves for interest, unless
 * a must-buy state frees all gold for the first buy. Initialize must run before any decision,
 * since Player and Context are used without null checks.
 */
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using UnityEngine;

namespace Forge.Core.Systems.AI.Strategies
{
    /// <summary>
    /// Estrategia defensiva - foca em personagens resistentes, high HP/ATK,
    /// economia saludavel (salva para juros).
    /// </summary>
    public class DefensiveStrategy : AIStrategyBase
    {
        public override string StrategyName => "Defensive";

        public DefensiveStrategy()
        {
            // Initialize replaces this with its weights argument, or the default when that is
            // null, so this value lasts only until Initialize runs.
            Weights = AIDecisionWeights.Defensive;
        }

        public override List<UnitStatsSO> DecidePurchases(List<UnitStatsSO> shopOptions, int maxUnits)
        {
            var result = new List<UnitStatsSO>();
            if (shopOptions == null || shopOptions.Count == 0) return result;

            int currentArmy = Player.ArmySize;
            int gold = Player.Gold;
            bool mustBuy = MustBuy(currentArmy);

            // The nullable cast makes Min return null instead of throwing when every option is
            // null, and 999 then means nothing is buyable.
            int cheapestCost = shopOptions.Where(u => u != null).Min(u => (int?)u.ShopCost) ?? 999;
            bool lowRoundEmptySlot = Context.CurrentRound < 8 && Context.LossStreak > 0;
            int spendable = (mustBuy || lowRoundEmptySlot) ? gold : GetSpendableGold(cheapestCost);

            // If the saved budget can't cover even the cheapest unit while slots are open, all
            // gold is allowed so slots don't stay empty.
            if (spendable < cheapestCost && Context.HasOpenSlots)
            {
                spendable = gold;
            }

            int spent = 0;

            // The loop uses continue, not break, so a cheaper unit lower in the ranking can still
            // fit after a costlier one is skipped.
            foreach (var unit in SortByScore(shopOptions).Where(u => u.ShopCost <= gold).ToList())
            {
                if (currentArmy >= maxUnits) break;
                if (spent + unit.ShopCost > gold) continue;
                if (spent + unit.ShopCost > spendable && !mustBuy) continue;

                if (mustBuy || EvaluateBuy(unit, currentArmy))
                {
                    result.Add(unit);
                    spent += unit.ShopCost;
                    currentArmy++;
                    // Only the first purchase skips the budget cap and EvaluateBuy; later ones
                    // must pass both.
                    mustBuy = false;
                }
            }

            return result;
        }

        private bool EvaluateBuy(UnitStatsSO unit, int currentArmy)
        {
            if (currentArmy < 3) return true;

            // Evolucoes sempre sao boas para defesa
            if (GetEvolutionPriorityScore(unit) >= 1.5f)
                return true;

            // Example: cost 3 with a stage value of 1 gives 40 * 3 * 1.4 = 168, so MaxHealth above
            // 252 counts as tough.
            float toughUnitThreshold = 40f * Mathf.Max(1, unit.ShopCost) * (1f + (int)unit.EvolutionStage * 0.4f);

            // Personagens muito resistentes ou baratos normalmente valem a pena
            if (unit.MaxHealth > toughUnitThreshold * 1.5f || unit.ShopCost <= 2)
                return Random.value < 0.75f;

            return Random.value < 0.45f;
        }

        public override bool ShouldReroll(List<UnitStatsSO> currentShop)
        {
            bool lowRoundEmptySlot = Context.CurrentRound < 8 && Context.LossStreak > 0;
            // Saving for interest blocks rerolls unless the player is desperate or in an early
            // round with a loss streak.
            if (Context.ShouldSaveForInterest() && !Context.IsDesperateState() && !lowRoundEmptySlot)
                return false;

            // Reroll se o shop atual e fraco
            bool hasStrongUnit = currentShop.Any(u =>
                u != null && (u.MaxHealth > (40f * u.ShopCost * 1.2f) || u.ShopCost <= 2 || GetEvolutionPriorityScore(u) >= 1f));

            return !hasStrongUnit && Random.value < 0.5f;
        }

        public override List<PlayerUnitData> DecideSales(int maxUnits)
        {
            var result = new List<PlayerUnitData>();
            if (Player.ArmySize <= maxUnits) return result;

            // Ascending order puts the weakest first, and 100,000 per stage outweighs the other
            // terms, so higher stages are sold last.
            var sorted = Player.Army
                .OrderBy(u => u.GetStrength() + CalculateStageRetentionScore(u) +
                              CalculateSynergyRetentionScore(u) +
                              u.AccumulatedPoints.Total * 25f)
                .ToList();
            // Example: 9 units with a max of 7 sells the 2 lowest.
            int toSell = Player.ArmySize - maxUnits;

            for (int i = 0; i < toSell && i < sorted.Count; i++)
            {
                result.Add(sorted[i]);
            }

            return result;
        }

        /// <summary>
        /// Estrategia defensiva favorece alto HP e Defesa.
        /// </summary>
        public override float CalculateUnitScore(UnitStatsSO unit)
        {
            float score = base.CalculateUnitScore(unit);

            // Example: cost 2 gives a threshold of 80, so MaxHealth 170 (over 160) multiplies the
            // score by 1.6. Defense is added after this tier, so the frontline and cost
            // multipliers also scale it.
            float toughUnitThreshold = 40f * Mathf.Max(1, unit.ShopCost);

            // Bonus progressivo e escalavel para personagens defensivos e resistentes
            if (unit.MaxHealth > toughUnitThreshold * 2f)
            {
                score *= 1.6f;
            }
            else if (unit.MaxHealth > toughUnitThreshold * 1.5f)
            {
                score *= 1.4f;
            }
            else if (unit.MaxHealth > toughUnitThreshold * 1.2f)
            {
                score *= 1.2f;
            }

            // Bonus por Defesa
            score += unit.Defense * 0.5f;

            // Bonus para Tanks
            if (unit.Role == CombatRole.Frontline)
            {
                score *= 1.1f;
            }

            // Penalizar personagens muito caros (estrategia defensiva quer eficiencia)
            if (unit.ShopCost > 4)
            {
                score *= 0.75f;
            }

            return score;
        }
    }
}
