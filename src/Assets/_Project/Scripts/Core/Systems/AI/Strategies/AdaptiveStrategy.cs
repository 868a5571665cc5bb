/*
 * Wraps three fixed strategies (aggressive, defensive, synergy) and hands every purchase, reroll,
 * sale and scoring call to whichever one is active. Initialize gives each inner strategy the same
 * player, context and evolution handler but its own preset weights, and makes defensive the
 * starting mode. Each UpdateContext call refreshes the base context and then re-picks the mode, so
 * Initialize must run first or the active strategy is still null.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI.Strategies
{
    public class AdaptiveStrategy : AIStrategyBase
    {
        private readonly AggressiveStrategy _aggressive = new AggressiveStrategy();
        private readonly DefensiveStrategy _defensive = new DefensiveStrategy();
        private readonly SynergyHunterStrategy _synergy = new SynergyHunterStrategy();
        
        private AIStrategyBase _active;
        private string _activeMode = "";
        
        public override string StrategyName => "Adaptive";
        
        public override void Initialize(PlayerData player, AIDecisionWeights weights, AIContext context = null, AIEvolutionHandler evolutionHandler = null)
        {
            base.Initialize(player, weights, context, evolutionHandler);
            _aggressive.Initialize(player, AIDecisionWeights.Aggressive, context, evolutionHandler);
            _defensive.Initialize(player, AIDecisionWeights.Defensive, context, evolutionHandler);
            _synergy.Initialize(player, AIDecisionWeights.SynergyFocused, context, evolutionHandler);
            // Starts in defensive mode, so decisions made before the first UpdateContext use the
            // defensive strategy.
            _active = _defensive;
            _activeMode = "Defensive";
        }
        
        public override void UpdateContext()
        {
            base.UpdateContext();
            // SelectMode reads Context, so it has to run after base.UpdateContext has refreshed
            // it.
            SelectMode();
        }
        
        private void SelectMode()
        {
            string newMode;
            AIStrategyBase newStrategy;
            
            // The branches are checked in order and the first match wins. A player at low but not
            // critical health on a 3-win streak with 30 gold therefore gets Synergy, because the
            // health check comes before the win-streak check.
            if (Context.IsCriticalHealth || (Context.IsLosing && Context.LossStreak >= 4))
            {
                newMode = "Aggressive"; newStrategy = _aggressive;
            }
            else if (Context.IsLowHealth)
            {
                newMode = "Synergy"; newStrategy = _synergy;
            }
            else if (Context.IsWinning && Context.WinStreak >= 3 && Player.Gold >= 30)
            {
                newMode = "Defensive"; newStrategy = _defensive;
            }
            else if (Context.HasActiveSynergy || (Player.Gold > 20 && Player.ArmySize >= 3))
            {
                newMode = "Synergy"; newStrategy = _synergy;
            }
            else
            {
                newMode = "Defensive"; newStrategy = _defensive;
            }
            
            // Modes are compared by name. Staying in Synergy through a different branch leaves the
            // strategy unchanged and logs nothing.
            if (newMode != _activeMode)
            {
                Debug.Log($"[Adaptive] {Player?.PlayerName}: {_activeMode} → {newMode}");
                _activeMode = newMode;
                _active = newStrategy;
            }
        }
        
        public override List<UnitStatsSO> DecidePurchases(List<UnitStatsSO> shopOptions, int maxUnits)
            => _active.DecidePurchases(shopOptions, maxUnits);
        
        public override bool ShouldReroll(List<UnitStatsSO> currentShop)
            => _active.ShouldReroll(currentShop);
        
        public override List<PlayerUnitData> DecideSales(int maxUnits)
            => _active.DecideSales(maxUnits);
        
        public override float CalculateUnitScore(UnitStatsSO unit)
            => _active.CalculateUnitScore(unit);
    }
}
