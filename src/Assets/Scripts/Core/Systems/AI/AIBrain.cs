/*
 * Runs one computer-controlled player's shop turn in an auto-battler, deciding what to buy, which
 * units to merge into evolutions, when to reroll and what to sell. ExecuteTurn drives a fixed
 * sequence of stages over one shared PlayerData: a biased shop roll, filling empty slots, roster
 * upgrades, absorption-based evolutions, rerolls toward a chosen target species, strategy-led
 * purchases, rotation and sales, then a formation refresh. Between stages it calls UpdateContext
 * so that AIContext and the chosen strategy see the gold and army left by the previous stage. An
 * evolution target species, kept in fields and refreshed each turn and after every evolution,
 * biases shop generation, unit scoring, rerolls and rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.AI;
using Forge.Core.Enums;
using Forge.Core.Systems.AI.Strategies;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI
{
    /// <summary>
    /// The central brain of the AI. Orchestrates decision-making through a
    /// strategy; behavior is driven by personality and difficulty data.
    /// 
    /// Features:
    /// - Army validation fallback (AIArmyValidator)
    /// - Virtual bench slots for evolution absorption
    /// - Guarded Evolution Iteration (prevents synergy starvation)
    /// - Evolution rerolls toward a target species
    /// - Roster rotation & sales (CheckRosterRotation / ProcessSales)
    /// </summary>
    public class AIBrain
    {
        private readonly PlayerData _player;
        private readonly AIPersonalitySO _personality;
        private readonly AIShopManager _shopManager;
        private readonly AIEvolutionHandler _evolutionHandler;
        /// <summary>
        /// Picked once by SelectStrategy in the constructor and never replaced; unit scores,
        /// purchase lists, reroll choices and sale lists are delegated to it.
        /// </summary>
        private readonly AIStrategyBase _strategy;
        /// <summary>
        /// Shared with the strategy through Initialize, so every UpdateContext call here also
        /// changes what the strategy sees when it decides.
        /// </summary>
        private readonly AIContext _context;
        /// <summary>
        /// Built from personality and difficulty in BuildWeights before the strategy is
        /// initialized, since Initialize receives this instance.
        /// </summary>
        private readonly AIDecisionWeights _weights;
        private readonly AIDifficultySO _difficulty;

        // Evolution target tracking
        private ElementType _targetElement = ElementType.None;
        /// <summary>
        /// The species the AI is trying to evolve; it stays empty when there is no target, and
        /// callers test it with IsNullOrEmpty before using it.
        /// </summary>
        private string _targetSpeciesId = "";
        /// <summary>
        /// Runner-up species and element from the latest scoring; FindEvolutionTargetInShop looks
        /// for the species, and UpdateEvolutionTarget switches to the pair once the main target has
        /// gone stale too long.
        /// </summary>
        private ElementType _secondaryElement = ElementType.None;
        private string _secondarySpeciesId = "";
        /// <summary>
        /// Counts calls to UpdateEvolutionTarget in which the best-scored species stayed the same;
        /// it is reset whenever the target changes.
        /// </summary>
        private int _targetStaleRounds;
        /// <summary>
        /// Counts consecutive turns in which no stage changed the army size; CheckRosterRotation
        /// compares it with the personality's RotationThreshold.
        /// </summary>
        private int _roundsWithoutChange;
        /// <summary>
        /// Round of the last roster optimization; it starts at 0, so the first evaluation happens
        /// once the round reaches UpgradeEvaluationFrequency.
        /// </summary>
        private int _lastUpgradeRound;
        /// <summary>
        /// Free reroll tokens for the current turn, refilled from difficulty at the start of
        /// ExecuteTurn and used up by both TryEvolutionReroll and RunStrategicPurchases.
        /// </summary>
        private int _freeRerollsThisTurn;
        /// <summary>
        /// Subtracted from maxUnits to get the board limit that absorption and reroll checks use;
        /// for example, maxUnits 6 with 2 virtual slots gives a limit of 4, and the result is never
        /// below 1.
        /// </summary>
        public int VirtualBenchSlots { get; set; } = 0;
        /// <summary>
        /// When true, FillOpenSlots may add the cheapest shop card without paying whenever nothing
        /// in the shop is affordable.
        /// </summary>
        public bool AllowCheats { get; set; } = false;

        /// <summary>Current strategy name (for logging/debugging).</summary>
        public string StrategyName => _strategy?.StrategyName ?? "None";

        /// <summary>
        /// Sets up fields in a fixed order: personality and difficulty defaults first, then the
        /// weights that read them, then the strategy chosen from them, and finally a forced target
        /// calculation that needs the shop manager and evolution handler.
        /// </summary>
        public AIBrain(PlayerData player, AIPersonalitySO personality,
                       AIShopManager shopManager, AIEvolutionHandler evolutionHandler,
                       AIDifficultySO difficulty = null)
        {
            _player = player;
            // A missing personality is replaced by a neutral one built in code, so later reads of
            // personality fields do not need null checks.
            _personality = personality ?? CreateDefaultPersonality();
            _difficulty = difficulty ?? AIDifficultySO.CreateChallenger();
            _shopManager = shopManager;
            _evolutionHandler = evolutionHandler;
            _context = new AIContext();
            // BuildWeights and SelectStrategy both read _personality and _difficulty, so those two
            // must be assigned before these calls.
            _weights = BuildWeights();
            _strategy = SelectStrategy();
            _strategy.Initialize(_player, _weights, _context, _evolutionHandler);

            // Initialize the evolution target species
            UpdateEvolutionTarget(true);
        }

        // ========================================================================
        // TURN EXECUTION
        // ========================================================================

        /// <summary>
        /// Execute a complete AI turn.
        /// </summary>
        public void ExecuteTurn(int currentRound, int maxUnits)
        {
            // A skipped turn returns before the context or the free reroll tokens are refreshed,
            // so nothing in the army or gold changes that turn.
            if (_difficulty.ShouldSkipTurn()) return;

            // Refreshes the context before any decision so that gold, army size and reroll cost
            // reflect the start of this turn.
            UpdateContext(currentRound, maxUnits);
            // Tokens are set here, not added, so unused free rerolls from the previous turn do not
            // carry over.
            _freeRerollsThisTurn = _difficulty.FreeRerollsPerTurn;

            bool madeChanges = false;

            // Update target species once per round
            UpdateEvolutionTarget(false);

            // --- STAGE A: BIASED SHOP GENERATION ---
            bool doRerolls = _difficulty.EvolutionRerollThreshold < 101;
            // EvolutionRerollThreshold compares against a progress value clamped to 0–100, so a
            // threshold of 101 or more disables evolution rerolls; in that case the biased shop
            // generation also gets a reroll cap of 0.
            int rerollCap = doRerolls ? 1 : 0;
            _shopManager.GenerateShopBiasedTo(_targetSpeciesId, _targetElement, rerollCap, currentRound);

            // --- STAGE B: INITIAL BUYING ---
            int startBuy = _player.ArmySize;
            // Takes a copy of the shop because FillOpenSlots removes bought cards from the list it
            // is given while the shop manager also removes them.
            var shopList = _shopManager.CurrentShop.ToList();
            FillOpenSlots(shopList, currentRound, maxUnits);

            // madeChanges only looks at army size, so a purchase, a sale-and-buy swap that ends at
            // the same size, and a stat change are told apart only by the net count.
            if (_player.ArmySize != startBuy)
                madeChanges = true;

            // Context is refreshed after each stage so the next stage sees the gold spent and the
            // slots filled by the one before it.
            UpdateContext(currentRound, maxUnits);

            // --- STAGE C: ROSTER OPTIMIZATION & EVOLUTION ---
            int startOpt = _player.ArmySize;
            // Runs only every few rounds, as set by the personality, and may either absorb a unit
            // for an immediate evolution or swap the weakest unit for a shop card.
            OptimizeFullRoster(currentRound, maxUnits);
            if (_player.ArmySize != startOpt)
                madeChanges = true;

            UpdateContext(currentRound, maxUnits);

            int startEvo1 = _player.ArmySize;
            // Each absorption removes the sacrifice, so an evolution counts as a change through
            // the drop in army size.
            ProcessEvolutionsGuarded(maxUnits);
            if (_player.ArmySize != startEvo1)
                madeChanges = true;

            UpdateContext(currentRound, maxUnits);

            // --- STAGE D: SMART EVOLUTION REROLLS ---
            TryEvolutionReroll(currentRound, maxUnits);

            // --- STAGE E: STRATEGIC PURCHASES ---
            int startBuyClean = _player.ArmySize;
            // A fresh copy is taken because the earlier stages and any rerolls may have replaced
            // or emptied the shop.
            var shopList2 = _shopManager.CurrentShop.ToList();
            RunStrategicPurchases(shopList2, currentRound, maxUnits);
            if (_player.ArmySize != startBuyClean)
                madeChanges = true;

            UpdateContext(currentRound, maxUnits);

            // --- STAGE F: ROSTER CLEANING & ROTATION ---
            if (madeChanges)
            {
                // Any change this turn resets the stagnation counter, so rotation only fires after
                // RotationThreshold turns in a row with a stable army size.
                _roundsWithoutChange = 0;
            }
            else
            {
                _roundsWithoutChange++;
            }

            // Rotation runs before sales so that a unit it buys above maxUnits can still be
            // trimmed by ProcessSales.
            CheckRosterRotation(currentRound, maxUnits);

            // ProcessSales only acts when the army is over maxUnits, and the FillOpenSlots call
            // that follows only buys while the army is under maxUnits.
            ProcessSales(maxUnits);

            // Fill any newly opened slots from sales
            var shopList3 = _shopManager.CurrentShop.ToList();
            FillOpenSlots(shopList3, currentRound, maxUnits);

            // --- STAGE G: FORMATION RECALCULATION ---
            AIPlayerController.Instance?.RecalculateFormation(_player);
            // Runs last so that, whatever the earlier stages sold or absorbed, the player never
            // ends its turn with an empty army.
            EnsureMinimumArmy(currentRound);
        }

        // ========================================================================
        // PRIVATE METHODS
        // ========================================================================

        private void UpdateContext(int currentRound, int maxUnits)
        {
            // Rebuilds the shared context from the player's current state and reroll cost, then
            // lets the strategy refresh any state it derives from that context.
            _context.UpdateFromPlayer(_player, currentRound, maxUnits,
                _shopManager.RerollCost);
            _strategy.UpdateContext();
        }

        // ------------------------------------------------------------------------
        // STAGE B: INITIAL FILLING
        // ------------------------------------------------------------------------
        private void FillOpenSlots(List<UnitStatsSO> shopOptions, int currentRound, int maxUnits)
        {
            // Each pass, whether or not it buys anything, counts toward the 15-pass limit, so an
            // unaffordable shop without cheats ends the loop once the limit is reached.
            int safetyLimit = 0;
            while (_player.ArmySize < maxUnits && safetyLimit++ < 15)
            {
                // When the working list runs out, a new regular shop is generated for the round;
                // if that shop is also empty, filling stops.
                if (shopOptions.Count == 0) { _shopManager.GenerateShop(currentRound); shopOptions = _shopManager.CurrentShop.ToList(); if (shopOptions.Count == 0) break; }
                var affordable = shopOptions.Where(u => u != null && u.ShopCost <= _player.Gold).ToList();
                if (affordable.Count == 0)
                {
                    // Picks the cheapest non-null card; it is bought without payment only when
                    // AllowCheats is set, and otherwise the pass is used up without a purchase.
                    var offensiveCard = shopOptions.Where(u => u != null).OrderBy(u => u.ShopCost).FirstOrDefault();
                    if (offensiveCard != null && AllowCheats)
                    {
                        TryBuy(offensiveCard, true); _shopManager.RemoveFromShop(offensiveCard); shopOptions.Remove(offensiveCard);
                    }
                    continue;
                }
                // The difficulty's bad-decision roll picks the lowest-scoring affordable card
                // instead of the highest.
                var best = _difficulty.ShouldMakeBadDecision() ? affordable.OrderBy(ScoreUnit).First() : affordable.OrderByDescending(ScoreUnit).First();
                // The card is removed from both the shop manager and the local list so it cannot
                // be picked again in a later pass.
                TryBuy(best); _shopManager.RemoveFromShop(best); shopOptions.Remove(best);
            }
        }

        // ------------------------------------------------------------------------
        // SHOP STRATEGY: FULL ROSTER OPTIMIZATION
        // ------------------------------------------------------------------------
        private void OptimizeFullRoster(int currentRound, int maxUnits)
        {
            // Gate on evaluation frequency: with a frequency of 2 and a last upgrade in round 3,
            // round 4 gives 4 − 3 = 1 < 2 and is skipped, while round 5 runs and records 5.
            if (currentRound - _lastUpgradeRound < _personality.UpgradeEvaluationFrequency) return;
            _lastUpgradeRound = currentRound;

            var shopList = _shopManager.CurrentShop.ToList();
            // Returning before absorption means no shop also means no immediate-evolution
            // absorption this turn.
            if (shopList.Count == 0) return;

            // If an absorption would evolve a unit right away, do it first
            bool absorbed = TryAbsorbForImmedateEvolution(maxUnits);
            // After an absorption the army is one unit smaller, so the context is refreshed and at
            // most one more affordable card is bought to use the freed slot; the weakest-unit swap
            // is skipped on this path.
            if (absorbed)
            {
                UpdateContext(currentRound, maxUnits);
                shopList = _shopManager.CurrentShop.ToList();
                // Buy whatever else is best now
                if (_context.HasOpenSlots && shopList.Count > 0)
                {
                    // Unlike FillOpenSlots, this filter does not skip null entries, so it relies
                    // on CurrentShop holding no nulls.
                    var best = shopList.Where(u => u.ShopCost <= _player.Gold)
                                       .OrderByDescending(ScoreUnit)
                                       .FirstOrDefault();
                    if (best != null)
                    {
                        TryBuy(best);
                        _shopManager.RemoveFromShop(best);
                    }
                }
                // Returns so that an absorption turn never also sells and replaces its weakest
                // unit.
                return;
            }

            // Normal optimization: replace weakest
            TryUpgradeWeakest(shopList, maxUnits);
        }

        /// <summary>
        /// Scans every absorber–sacrifice pair in army order and performs the first absorption
        /// whose recipe preview reports an evolution. Mega-stage units and units without a species
        /// id never absorb. If the recipe validator is not initialized, no preview is made and the
        /// method always returns false.
        /// </summary>
        private bool TryAbsorbForImmedateEvolution(int maxUnits)
        {
            // Absorbing needs at least two units: one to absorb and one to be consumed.
            if (_player.ArmySize < 2) return false;

            var snapshot = _player.Army.ToList();
            foreach (var absorber in snapshot)
            {
                if (absorber.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(absorber.SpeciesId))
                    continue;

                foreach (var sacrifice in snapshot)
                {
                    if (!_evolutionHandler.CanAbsorb(absorber, sacrifice))
                        continue;

                    bool wouldEvolve = false;
                    // Without an initialized validator wouldEvolve stays false, so no absorption
                    // happens through this path.
                    if (RecipeValidator.IsInitialized)
                    {
                        var preview = RecipeValidator.PreviewAbsorption(
                            absorber.SpeciesId, absorber.Stage, 
                            absorber.AccumulatedPoints, sacrifice.Stats.InitialElementalPoints);
                        wouldEvolve = preview.WillEvolve;
                    }
                    
                    if (wouldEvolve)
                    {
                        // Returns right after one absorption because the snapshot no longer
                        // matches the army once the sacrifice is removed.
                        PerformSingleAbsorption(absorber, sacrifice);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sells the weakest unit that has no accumulated points and replaces it with a stronger
        /// affordable shop card, counting half the sold unit's cost toward affordability.
        /// </summary>
        private void TryUpgradeWeakest(List<UnitStatsSO> shopList, int maxUnits)
        {
            if (shopList.Count == 0 || _player.ArmySize == 0) return;

            var army = _player.Army.ToList();
            // Only units with zero accumulated points and an integer stage value below 3 can be
            // sold here, ordered from weakest to strongest.
            var candidates = army
                .Where(u => u.AccumulatedPoints.Total == 0 && (int)u.Stage < 3)
                .OrderBy(u => u.GetStrength())
                .ToList();

            PlayerUnitData weakest = null;
            bool preferCounter = false;
            
            foreach (var candidate in candidates)
            {
                // Counts units sharing the candidate's element; units of element None give a count
                // of 0 and so always qualify as unpaired.
                int countOfElement = army.Count(u => u.Element != ElementType.None && u.Element == candidate.Element);
                if (countOfElement < 2)
                {
                    weakest = candidate;
                    break;
                }
            }
            
            // If every candidate belongs to an element pair, the weakest one is taken anyway, but
            // its replacement must then share its element so the pair is kept.
            if (weakest == null)
            {
                weakest = candidates.FirstOrDefault();
                preferCounter = true;
            }

            if (weakest == null) return;

            // A replacement must beat the weakest unit's strength by the personality's margin; for
            // example, strength 100 with SellWeakThreshold 0.3 gives a threshold of 130.
            float threshold = weakest.GetStrength() * (1f + _personality.SellWeakThreshold);
            // Shop power is (MaxHealth + AttackDamage × 5) × stage multiplier; for example, 100
            // health and 10 attack at Child stage give (100 + 50) × 1.4 = 210. Affordability adds
            // half the sold unit's cost, using integer division, to current gold.
            var upgradeCandidates = shopList
                .Where(u => u != null && u.ShopCost <= _player.Gold + (weakest.Stats?.ShopCost ?? 0) / 2)
                .Where(u => { float power = (u.MaxHealth + u.AttackDamage * 5f) * GetStageMultiplier(u.EvolutionStage); return power > threshold; });
                
            if (preferCounter)
            {
                // Applied only on the fallback path, so an element pair is not broken by replacing
                // one member with another element.
                upgradeCandidates = upgradeCandidates.Where(u => u.Element == weakest.Element);
            }

            var best = upgradeCandidates.OrderByDescending(ScoreUnit).FirstOrDefault();

            // With PreferHigherStage set, a swap happens only when the shop card is at a strictly
            // higher stage than the unit it replaces.
            if (best == null || (_personality.PreferHigherStage && (int)best.EvolutionStage <= (int)weakest.Stage))
                return;

            // Sell value is half the shop cost, rounded down and at least 1: cost 5 gives 2, cost
            // 3 gives 1, and a unit without Stats is valued as cost 2, giving 1.
            int sellValue = Mathf.Max(1, (weakest.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(weakest);

            // If the gold from the sale still does not cover the card, it is added without payment
            // so the slot freed by the sale is refilled.
            if (!TryBuy(best))
                TryBuy(best, true);
            _shopManager.RemoveFromShop(best);
        }

        /// <summary>
        /// Multiplier applied to raw shop-card power in upgrade and defensive rotation checks,
        /// rising from 1.0 at Baby to 3.0 at Mega; unknown stages count as 1.0.
        /// </summary>
        private float GetStageMultiplier(EvolutionStage stage)
        {
            return stage switch
            {
                EvolutionStage.Baby => 1f,
                EvolutionStage.Child => 1.4f,
                EvolutionStage.Adult => 1.8f,
                EvolutionStage.Ultimate => 2.3f,
                EvolutionStage.Mega => 3.0f,
                _ => 1f
            };
        }

        // ------------------------------------------------------------------------
        // GUARDED EVOLUTION ITERATION
        // ------------------------------------------------------------------------
        private void ProcessEvolutionsGuarded(int maxUnits)
        {
            // Repeats single absorptions until none qualify or 15 passes have run, rescanning a
            // fresh snapshot after each one because every absorption removes a unit and may change
            // the absorber's species and stage.
            if (_evolutionHandler == null || _player.ArmySize < 2) return;

            int safetyLimit = 0;
            // Board limit used to decide whether a non-evolving absorption may shrink the army;
            // for example, maxUnits 6 and 2 virtual bench slots give 4.
            int minBoardLimit = Mathf.Max(1, maxUnits - VirtualBenchSlots);

            // Each pass performs at most one absorption, and a pass that performs none ends the
            // loop.
            while (safetyLimit++ < 15)
            {
                if (_player.ArmySize < 2) break;

                bool performedEvolution = false;
                // The snapshot is only valid until the first absorption, which is why both inner
                // loops break right after one.
                var snapshot = _player.Army.ToList();

                foreach (var absorber in snapshot)
                {
                    if (absorber.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(absorber.SpeciesId))
                        continue;

                    foreach (var sacrifice in snapshot)
                    {
                        if (!_evolutionHandler.CanAbsorb(absorber, sacrifice))
                            continue;

                        // Size after this absorption; with a limit of 4, an army of 5 may still
                        // absorb without evolving (projected 4), while an army of 4 may not
                        // (projected 3) unless an evolution is reached now or through its
                        // siblings.
                        int projectedArmySize = _player.ArmySize - 1;
                        bool meetsThreshold = false;
                        bool absorberAlreadyReady = false;

                        if (RecipeValidator.IsInitialized)
                        {
                            var preview = RecipeValidator.PreviewAbsorption(
                                absorber.SpeciesId, absorber.Stage,
                                absorber.AccumulatedPoints, sacrifice.Stats.InitialElementalPoints);
                            meetsThreshold = preview.WillEvolve;

                            // Skip when absorber and sacrifice are at different stages and no evolution follows.
                            if (absorber.Stage != sacrifice.Stage && !meetsThreshold)
                                continue;

                            // Check whether the absorber can reach an evolution with the remaining
                            // siblings of its species and stage; if so it absorbs anyway so it is not starved.
                            if (!meetsThreshold)
                            {
                                // Siblings are other units of the absorber's species and stage,
                                // not counting this sacrifice; they are tried in army order as
                                // follow-up sacrifices.
                                System.Collections.Generic.IEnumerable<PlayerUnitData> siblings = _player.Army
                                    .Where(u => u != absorber && u != sacrifice && u.SpeciesId == absorber.SpeciesId && u.Stage == absorber.Stage);
                                
                                // Points are carried forward as if each earlier sibling had also
                                // been absorbed, so the check looks for an evolution within a
                                // chain of absorptions and not just a single one.
                                var currentPoints = absorber.AccumulatedPoints + sacrifice.Stats.InitialElementalPoints;
                                
                                foreach (var s2 in siblings.ToList())
                                {
                                    var preview2 = RecipeValidator.PreviewAbsorption(
                                        absorber.SpeciesId, absorber.Stage, currentPoints, s2.Stats.InitialElementalPoints);
                                    
                                    if (preview2.WillEvolve)
                                    {
                                        absorberAlreadyReady = true;
                                        break;
                                    }
                                    // Adds this sibling's points before testing the next one, so
                                    // for example a first sibling that falls short still
                                    // contributes toward the second sibling's preview.
                                    currentPoints += s2.Stats.InitialElementalPoints;
                                }
                            }
                        }

                        // Stop for this absorber if: not ready to evolve, not close, AND the army would drop below the board limit
                        if (!meetsThreshold && !absorberAlreadyReady && projectedArmySize < minBoardLimit)
                            break;

                        // Reached when the absorption evolves now, when a sibling chain could
                        // complete an evolution, or when the army stays at or above the board
                        // limit; without an initialized validator only the last of these can
                        // apply.
                        PerformSingleAbsorption(absorber, sacrifice);
                        performedEvolution = true;
                        break;
                    }

                    if (performedEvolution)
                        break;
                }

                // No absorber found a valid partner in this pass, so further passes would see the
                // same army and the loop stops.
                if (!performedEvolution)
                    break;
            }
        }

        /// <summary>
        /// Moves the sacrifice's initial elemental points into the absorber and removes the
        /// sacrifice, then applies the best matching recipe if one exists. The absorber keeps its
        /// accumulated points after evolving.
        /// </summary>
        private void PerformSingleAbsorption(PlayerUnitData absorber, PlayerUnitData sacrifice)
        {
            // Consume sacrifice
            absorber.AccumulatedPoints += sacrifice.Stats.InitialElementalPoints;
            // The sacrifice is removed before the recipe lookup, so the unit is consumed even when
            // no recipe matches.
            _player.RemoveUnit(sacrifice);

            // Check for evolution
            if (RecipeValidator.IsInitialized)
            {
                // With the validator uninitialized, points are still added and the sacrifice
                // removed, but the absorber never changes form.
                var recipe = RecipeValidator.FindBestRecipe(
                    absorber.SpeciesId, absorber.Stage, absorber.AccumulatedPoints);

                if (recipe?.ResultStats != null)
                {
                    // Stats, stage, element and species id are all replaced from the recipe
                    // result, which is why the evolution target is then recomputed with force.
                    absorber.Stats = recipe.ResultStats;
                    absorber.Stage = recipe.ResultStats.EvolutionStage;
                    absorber.Element = recipe.ResultStats.Element;
                    absorber.SpeciesId = recipe.ResultSpeciesId;

                    // Recalculate priority target after evolution
                    UpdateEvolutionTarget(true);
                }
            }
        }

        // ------------------------------------------------------------------------
        // SMART EVOLUTION REROLL LOGIC
        // ------------------------------------------------------------------------
        private void TryEvolutionReroll(int currentRound, int maxUnits)
        {
            // Guard: never reroll when saving for interest, unless desperate
            if (_context.ShouldSaveForInterest() && !_context.IsDesperateState())
                return;

            // If reroll threshold is 101 (reroll disabled)
            if (_difficulty.EvolutionRerollThreshold >= 101) return;
            // With no target species there is nothing to reroll toward, so the stage is skipped.
            if (string.IsNullOrEmpty(_targetSpeciesId)) return;

            // Only reroll once the army reaches the board limit, or when a free reroll is available
            int minBoardLimit = Mathf.Max(1, maxUnits - VirtualBenchSlots);
            // Paid rerolls happen only once the army has reached the board limit; a free reroll
            // token lets a smaller army reroll as well.
            if (_player.ArmySize < minBoardLimit && _freeRerollsThisTurn <= 0) return;

            var targetCandidates = _player.Army.Where(u =>
                u.SpeciesId == _targetSpeciesId && u.Stage != EvolutionStage.Mega).ToList();

            // The first army unit of the target species that is not Mega is used as the evolution
            // target, in army order.
            var target = targetCandidates.FirstOrDefault();
            if (target == null) return;

            int progressPct = CalculateRecipeProgressPct(target);
            // Progress comes from CalculateRecipeProgressPct and lies between 0 and 100; the AI
            // rerolls only once the target is at least EvolutionRerollThreshold percent of the way
            // to a recipe.
            if (progressPct < _difficulty.EvolutionRerollThreshold) return;

            // Each attempt either ends the loop by buying or deciding, or pays for one biased
            // reroll and inspects the new shop on the next attempt.
            for (int rerollAttempt = 0; rerollAttempt < _difficulty.MaxEvolutionRerolls; rerollAttempt++)
            {
                // Uses the target species' listed roster cost, or 3 if the roster or species is
                // not found, so that the AI keeps enough gold to buy after rerolling.
                int cost = GetTargetSpeciesCost();
                // A free token makes this reroll cost nothing, and in that case the gold check
                // below is skipped entirely.
                int rerollCost = _freeRerollsThisTurn > 0 ? 0 : _shopManager.RerollCost;

                // Check affordability: can afford reroll + buy this turn (or has free reroll)
                if (_player.Gold < rerollCost + cost && _freeRerollsThisTurn <= 0) break;

                // PHASE 1: INSPECT SHOP FIRST
                // Check if the target species is already available before paying to reroll
                var targetUnit = FindEvolutionTargetInShop();

                // A matching card ends the reroll loop in every branch, whether it is bought,
                // absorbed or left in the shop.
                if (targetUnit != null)
                {
                    // If we have open space on the bench, buy it immediately WITHOUT rerolling!
                    if (_context.HasOpenSlots)
                    {
                        if (TryBuy(targetUnit))
                        {
                            _shopManager.RemoveFromShop(targetUnit);
                        }
                        break;
                    }
                    else
                    {
                        // Board/Bench is full. Check if we can evolve the target directly by sacrificing the weakest unit!
                        var preview = RecipeValidator.IsInitialized
                            ? RecipeValidator.PreviewAbsorption(
                                target.SpeciesId, target.Stage,
                                target.AccumulatedPoints, targetUnit.InitialElementalPoints)
                            : new RecipePreview();

                        // The preview tests the target unit absorbing the shop card's initial
                        // points; when the validator is not initialized, an empty preview is used,
                        // which never reports an evolution.
                        if (preview.WillEvolve)
                        {
                            // Frees a slot by selling a unit that is not of the target species,
                            // then refreshes the context so the purchase sees the added gold.
                            SellWeakestForEvolution();
                            UpdateContext(currentRound, maxUnits);

                            // If the sale did not cover the card, it is added without payment so
                            // the evolution still happens.
                            if (!TryBuy(targetUnit))
                                TryBuy(targetUnit, true);
                            _shopManager.RemoveFromShop(targetUnit);
                            // Runs the guarded absorption loop right away so the bought card is
                            // merged into the target in the same turn.
                            ProcessEvolutionsGuarded(maxUnits);
                            UpdateContext(currentRound, maxUnits);
                            break;
                        }
                        else
                        {
                            // Target unit is present, but cannot absorb right now.
                            // STOP rerolling completely to conserve gold and avoid losing targets!
                            break;
                        }
                    }
                }

                // PHASE 2: Spend resources to reroll if unit wasn't in shop
                if (rerollCost > 0) _player.SpendGold(rerollCost);
                else _freeRerollsThisTurn--; // Consume free reroll token
                // Pays for a reroll or uses up a free token, then regenerates the shop biased
                // toward the target species and element for the next attempt.
                _shopManager.Reroll(_targetSpeciesId, _targetElement, 3, currentRound);
            }
        }

        /// <summary>Find target species or elemental counterpart in shop.</summary>
        private UnitStatsSO FindEvolutionTargetInShop()
        {
            // Checks in priority order: target species, then secondary species, then any card of
            // the target element, taking the cheapest card in whichever group is found first.
            var speciesUnit = _shopManager.GetUnitsBySpecies(_targetSpeciesId);
            if (speciesUnit.Count > 0)
                return speciesUnit.OrderBy(u => u.ShopCost).First();

            // Try secondary target
            if (!string.IsNullOrEmpty(_secondarySpeciesId))
            {
                // The secondary species is tried only when the main species is absent, so it is
                // never preferred over a cheaper-looking main species card.
                var secondaryUnits = _shopManager.GetUnitsBySpecies(_secondarySpeciesId);
                if (secondaryUnits.Count > 0)
                    return secondaryUnits.OrderBy(u => u.ShopCost).First();
            }

            // Try element match
            if (_targetElement != ElementType.None)
            {
                // The element fallback is skipped when no target element is set.
                var elementUnits = _shopManager.GetUnitsByElement(_targetElement);
                if (elementUnits.Count > 0)
                    return elementUnits.OrderBy(u => u.ShopCost).First();
            }

            return null;
        }

        private int GetTargetSpeciesCost()
        {
            // Looks up the shop cost of the first roster entry of the target species; a missing
            // controller, roster or species falls back to 3.
            return AIPlayerController.Instance?.ShopRoster?.AvailableUnits
                ?.FirstOrDefault(x => x?.SpeciesId == _targetSpeciesId)?.ShopCost ?? 3;
        }

        private void SellWeakestForEvolution()
        {
            // First choice is the weakest unit outside the target species that has no accumulated
            // points and an integer stage value below 3, so partly built units are kept.
            var weakest = _player.Army
                .Where(u => u.SpeciesId != _targetSpeciesId &&
                            u.AccumulatedPoints.Total == 0 &&
                            (int)u.Stage < 3)
                .OrderBy(u => u.GetStrength())
                .FirstOrDefault();
                
            if (weakest == null)
            {
                // Fallback allows units that already hold points, still sparing the target species
                // and stages whose integer value is 3 or higher.
                weakest = _player.Army
                    .Where(u => u.SpeciesId != _targetSpeciesId && (int)u.Stage < 3)
                    .OrderBy(u => u.GetStrength())
                    .FirstOrDefault();
            }

            if (weakest == null) return;

            // Same half-cost sale rule as elsewhere: at least 1, and 1 for a unit without Stats.
            int sellValue = Mathf.Max(1, (weakest.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(weakest);
        }

        // ------------------------------------------------------------------------
        // STRATEGIC PURCHASES
        // ------------------------------------------------------------------------
        private void RunStrategicPurchases(List<UnitStatsSO> shopOptions, int currentRound, int maxUnits)
        {
            // Skipped entirely when the army has no open slots or when the difficulty rolls a bad
            // decision for this turn.
            if (!_context.HasOpenSlots || _difficulty.ShouldMakeBadDecision()) return;

            int safetyLimit = 0;
            // At most 6 passes; each pass either buys from the strategy's list or rerolls once,
            // and a pass that can do neither ends the loop.
            while (safetyLimit++ < 6)
            {
                // Refreshed at the start of each pass so the strategy's purchase and reroll
                // decisions see gold and army size after the previous pass.
                UpdateContext(currentRound, maxUnits);

                if (_player.ArmySize >= maxUnits) break;
                bool hasFreeReroll = _freeRerollsThisTurn > 0;
                // Stops when nothing in the shop is affordable, unless a free reroll token could
                // still bring a new shop.
                if (!_shopManager.HasAffordableUnits(_player.Gold) && !hasFreeReroll) break;
                if (shopOptions.Count == 0) break;

                // Delegate to strategy
                var decisions = _strategy.DecidePurchases(shopOptions, maxUnits);

                bool madePurchase = false;

                // Buys in the order the strategy returns, skipping any card that can no longer be
                // afforded, and stops once the army is full.
                foreach (var unit in decisions)
                {
                    if (_player.ArmySize >= maxUnits) break;
                    if (TryBuy(unit))
                    {
                        _shopManager.RemoveFromShop(unit);
                        shopOptions.Remove(unit);
                        madePurchase = true;
                    }
                }

                // A reroll is considered only when nothing was bought this pass; it needs smart
                // rerolls enabled, the strategy's approval, and either a free token or enough gold
                // for the reroll plus the cheapest card.
                if (!madePurchase)
                {
                    int rerollCost = _freeRerollsThisTurn > 0 ? 0 : _shopManager.RerollCost;
                    // Requires gold for the reroll plus the cheapest card, so a paid reroll is not
                    // made if nothing could be bought afterward.
                    bool canAfford = _player.Gold >= rerollCost + _shopManager.GetCheapestCost();

                    if (!_difficulty.AllowSmartReroll || (!canAfford && !hasFreeReroll)) break;
                    if (!_strategy.ShouldReroll(shopOptions)) break;

                    if (rerollCost > 0) _player.SpendGold(rerollCost);
                    else _freeRerollsThisTurn--; // Consume free reroll token
                    // The rerolled shop list replaces the local options, so the next pass hands
                    // fresh cards to the strategy.
                    shopOptions = _shopManager.Reroll(currentRound);
                }
            }
        }

        // ------------------------------------------------------------------------
        // ROSTER ROTATION STRATEGIES
        // ------------------------------------------------------------------------
        private void CheckRosterRotation(int currentRound, int maxUnits)
        {
            // Rotation is limited to rounds before 10 and needs at least RotationThreshold
            // stagnant turns and a non-empty army.
            if (currentRound >= 10 || _roundsWithoutChange < _personality.RotationThreshold || _player.ArmySize == 0) return;

            // Resetting here means a further rotation needs another full run of stagnant turns,
            // whether or not this rotation swaps anything.
            _roundsWithoutChange = 0;
            var freshOptions = _shopManager.CurrentShop.ToList();
            // An empty shop is replaced by one biased toward the target with a reroll cap of 1
            // before a rotation style is chosen.
            if (freshOptions.Count == 0) 
            {
                _shopManager.GenerateShopBiasedTo(_targetSpeciesId, _targetElement, 1, currentRound);
                freshOptions = _shopManager.CurrentShop.ToList();
            }

            // Personality branches are checked in order, so aggression above 0.7 wins even if
            // synergy is also above 0.7; aggression below 0.3 leads to defensive rotation only
            // when synergy is not above 0.7.
            if (_personality.AggressionWeight > 0.7f)
                RotateAggressive(freshOptions, currentRound, maxUnits);
            else if (_personality.SynergyWeight > 0.7f)
                RotateSynergy(freshOptions, maxUnits);
            else if (_personality.AggressionWeight < 0.3f)
                RotateDefensive(freshOptions, maxUnits);
            else
                RotateBalanced(freshOptions, maxUnits);
        }

        private void RotateAggressive(List<UnitStatsSO> shop, int currentRound, int maxUnits)
        {
            // Chooses the weakest unit with no points, an integer stage value below 3 and no other
            // unit of its element; the count includes the unit itself, so below 2 means it is
            // alone.
            var toSell = _player.Army
                .Where(u => u.AccumulatedPoints.Total == 0 &&
                            _player.Army.Count(x => x.Element == u.Element) < 2 &&
                            (int)u.Stage < 3)
                .OrderBy(u => u.GetStrength())
                .FirstOrDefault();

            if (toSell == null) return;

            // The replacement must hit harder than the sold unit and be affordable with half its
            // cost added to current gold; the hardest-hitting card is chosen.
            var best = shop
                .Where(u => u != null && u.ShopCost <= _player.Gold + (toSell.Stats?.ShopCost ?? 0) / 2 &&
                            u.AttackDamage > (toSell.Stats?.AttackDamage ?? 0f))
                .OrderByDescending(u => u.AttackDamage)
                .FirstOrDefault();

            if (best == null) return;

            // The sale happens only after a replacement has been found, so a failed search leaves
            // the army unchanged.
            int sellValue = Mathf.Max(1, (toSell.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(toSell);

            if (!TryBuy(best))
                TryBuy(best, true);
            _shopManager.RemoveFromShop(best);
        }

        private void RotateSynergy(List<UnitStatsSO> shop, int maxUnits)
        {
            // Only cards of the target element or species that current gold can cover are
            // considered.
            var best = shop
                .Where(u => u != null && (u.Element == _targetElement || u.SpeciesId == _targetSpeciesId) &&
                            u.ShopCost <= _player.Gold)
                .OrderByDescending(ScoreUnit)
                .FirstOrDefault();

            if (best == null) return;

            // With an open slot the card is just bought with no sale; if the purchase fails,
            // nothing else happens.
            if (_context.HasOpenSlots)
            {
                if (TryBuy(best))
                    _shopManager.RemoveFromShop(best);
                return;
            }

            // Picks the weakest unit outside the target element with no points and an integer
            // stage value below 3 to make room for the synergy card.
            var worstSameElement = _player.Army
                .Where(u => u.Element != _targetElement && u.AccumulatedPoints.Total == 0 && (int)u.Stage < 3)
                .OrderBy(u => u.GetStrength())
                .FirstOrDefault();

            if (worstSameElement == null) return;

            int sellValue = Mathf.Max(1, (worstSameElement.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(worstSameElement);

            // The card was already affordable before the sale, so the free fallback only runs if
            // SpendGold itself refuses.
            if (!TryBuy(best))
                TryBuy(best, true);
            _shopManager.RemoveFromShop(best);
        }

        private void RotateDefensive(List<UnitStatsSO> shop, int maxUnits)
        {
            // Takes the weakest unit with an integer stage value below 3, regardless of its
            // points.
            var weakest = _player.Army
                .Where(u => (int)u.Stage < 3)
                .OrderBy(u => u.GetStrength())
                .FirstOrDefault();

            // If that unit shares its element with another unit, rotation stops instead of looking
            // further down the list.
            if (weakest == null || _player.Army.Count(u => u.Element == weakest.Element) >= 2) return;

            // A replacement must be 60% stronger; for example, strength 100 requires shop power
            // above 160 using the health-plus-five-times-attack formula and the stage multiplier.
            float minPower = weakest.GetStrength() * 1.6f;

            var best = shop
                .Where(u => u != null && u.ShopCost <= _player.Gold &&
                            (u.MaxHealth + u.AttackDamage * 5f) * GetStageMultiplier(u.EvolutionStage) > minPower)
                .OrderByDescending(ScoreUnit)
                .FirstOrDefault();

            if (best == null) return;

            int sellValue = Mathf.Max(1, (weakest.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(weakest);

            // Gold was checked before the sale, so the free fallback only runs if SpendGold
            // refuses the purchase.
            if (!TryBuy(best))
                TryBuy(best, true);
            _shopManager.RemoveFromShop(best);
        }

        private void RotateBalanced(List<UnitStatsSO> shop, int maxUnits)
        {
            if (_player.ArmySize == 0) return;

            // Randomly picks one Baby unit with no points whose element no other unit shares.
            var sell = _player.Army
                .Where(u => u.AccumulatedPoints.Total == 0 && u.Stage == EvolutionStage.Baby &&
                            _player.Army.Count(x => x.Element == u.Element) < 2)
                .OrderBy(_ => UnityEngine.Random.value)
                .FirstOrDefault();

            if (sell == null) return;

            int sellValue = Mathf.Max(1, (sell.Stats?.ShopCost ?? 2) / 2);
            _player.AddGold(sellValue);
            _player.RemoveUnit(sell);

            // The purchase is searched only after the sale, so the sale's gold counts toward
            // affordability; if no card is affordable, the sold slot stays empty.
            var buy = shop
                .Where(u => u != null && u.ShopCost <= _player.Gold)
                .OrderByDescending(ScoreUnit)
                .FirstOrDefault();

            if (buy != null)
            {
                if (!TryBuy(buy))
                    TryBuy(buy, true);
                _shopManager.RemoveFromShop(buy);
            }
        }

        // ------------------------------------------------------------------------
        // EVOLUTION TARGET & RECIPE CALCULATIONS
        // ------------------------------------------------------------------------
        private void UpdateEvolutionTarget(bool forceUpdate)
        {
            // An empty army clears both targets and the shop manager's shared target, so biased
            // shop generation has nothing to favor.
            if (_player.ArmySize == 0)
            {
                _targetSpeciesId = "";
                _targetElement = ElementType.None;
                _secondarySpeciesId = "";
                _secondaryElement = ElementType.None;
                _shopManager.PersistentTargetSpeciesId = null;
                return;
            }

            // Low decision quality swaps the target for a random non-Mega unit's species and
            // element when forced, when there is no target, after 2 stale rounds, or on a 40% roll
            // each call. This path returns before the shop manager's shared target is updated.
            if (_difficulty.DecisionQuality < 0.6f)
            {
                // Rookie drifts away from its target species
                if (forceUpdate || string.IsNullOrEmpty(_targetSpeciesId) || _targetStaleRounds >= 2 || UnityEngine.Random.value < 0.4f)
                {
                    // Random order is made by sorting on a fresh random value for each unit; an
                    // army of only Mega units leaves the target empty.
                    var randomUnit = _player.Army
                        .Where(u => u.Stage != EvolutionStage.Mega)
                        .OrderBy(_ => UnityEngine.Random.value)
                        .FirstOrDefault();

                    _targetSpeciesId = randomUnit?.SpeciesId ?? "";
                    _targetElement = randomUnit?.Element ?? ElementType.None;
                    _targetStaleRounds = 0;
                }
                return;
            }

            // Without recipe data, the target element is the most common element in the army, and
            // the species is that of the element's unit with the most accumulated points; this
            // path also returns before the shared target is updated.
            if (!RecipeValidator.IsInitialized)
            {
                var dom = GetDominantElement();
                var unit = _player.Army
                    .Where(u => u.Element == dom && u.Stage != EvolutionStage.Mega)
                    .OrderByDescending(u => u.AccumulatedPoints.Total)
                    .FirstOrDefault();

                _targetSpeciesId = unit?.SpeciesId ?? "";
                _targetElement = dom;
                return;
            }

            // Each non-Mega unit with a species id is scored by ScoreEvolutionTarget against its
            // recipes, and the list is sorted from best to worst.
            var scoredUnits = _player.Army
                .Where(u => u.Stage != EvolutionStage.Mega && !string.IsNullOrEmpty(u.SpeciesId))
                .Select(u =>
                {
                    var recipes = RecipeValidator.GetAllRecipes(u.SpeciesId, u.Stage);
                    return new { Unit = u, Score = ScoreEvolutionTarget(u, recipes) };
                })
                .OrderByDescending(x => x.Score)
                .ToList();

            if (scoredUnits.Count > 0)
            {
                var bestUnit = scoredUnits[0].Unit;
                // The target species comes from the best unit, but the target element comes from
                // the evolution handler's priority element and not from that unit's element.
                if (bestUnit.SpeciesId != _targetSpeciesId || forceUpdate)
                {
                    _targetSpeciesId = bestUnit.SpeciesId;
                    _targetElement = _evolutionHandler.GetPriorityElement();
                    _targetStaleRounds = 0;
                }
                else
                {
                    // The same species winning again counts as a stale round for this target.
                    _targetStaleRounds++;
                }

                // The runner-up becomes the secondary target; with only one candidate the
                // secondary is cleared, which also blocks the stale-target swap below.
                if (scoredUnits.Count > 1)
                {
                    _secondarySpeciesId = scoredUnits[1].Unit.SpeciesId;
                    _secondaryElement = scoredUnits[1].Unit.Element;
                }
                else
                {
                    _secondarySpeciesId = "";
                    _secondaryElement = ElementType.None;
                }
            }

            // Stronger difficulties keep a target longer before giving up: 6 stale rounds at
            // DecisionQuality 0.95 or more, 4 otherwise.
            int maxStaleTolerance = _difficulty.DecisionQuality >= 0.95f ? 6 : 4;
            // When the switch happens, the runner-up becomes the target, and the next call may
            // switch back if the original species still scores highest.
            if (_targetStaleRounds >= maxStaleTolerance && !forceUpdate && !string.IsNullOrEmpty(_secondarySpeciesId))
            {
                _targetStaleRounds = 0;
                _targetSpeciesId = _secondarySpeciesId;
                _targetElement = _secondaryElement;
            }

            // Share the target species with the shop manager
            _shopManager.PersistentTargetSpeciesId = _targetSpeciesId;
        }

        private float ScoreEvolutionTarget(PlayerUnitData unit, List<EvolutionRecipeSO> recipes)
        {
            // Score is twice the recipe progress percent plus 30 per integer stage value; for
            // example, 50% progress at a stage with value 2 gives 100 + 60 = 160.
            float score = CalculateRecipeProgressPct(unit) * 2f;
            score += (int)unit.Stage * 30f;

            // High-quality difficulties also add 30% of the best recipe's result power, using
            // health plus five times attack, where the best recipe is the one with the highest
            // CalculatedPriority.
            if (_difficulty.DecisionQuality >= 0.9f && recipes.Count > 0)
            {
                var best = recipes.OrderByDescending(r => r.CalculatedPriority).First();
                score += ((best.ResultStats?.MaxHealth ?? 0f) + (best.ResultStats?.AttackDamage ?? 0f) * 5f) * 0.3f;
            }

            return score;
        }

        private int CalculateRecipeProgressPct(PlayerUnitData unit)
        {
            // Returns 0 when there is no recipe data or no recipe for the unit's species and
            // stage, which is always below a threshold of 1 or more.
            if (!RecipeValidator.IsInitialized) return 0;

            var recipes = RecipeValidator.GetAllRecipes(unit.SpeciesId, unit.Stage);
            if (recipes.Count == 0) return 0;

            int maxProgress = 0;
            foreach (var recipe in recipes)
            {
                var req = recipe.Requirements;
                int total = req.Total;
                if (total <= 0) continue;

                // Only points that match a requirement count, each capped at the amount required,
                // so extra points in one element cannot stand in for another.
                int matched =
                    Mathf.Min(unit.AccumulatedPoints.Wood, req.Wood) +
                    Mathf.Min(unit.AccumulatedPoints.Fire, req.Fire) +
                    Mathf.Min(unit.AccumulatedPoints.Earth, req.Earth) +
                    Mathf.Min(unit.AccumulatedPoints.Metal, req.Metal) +
                    Mathf.Min(unit.AccumulatedPoints.Water, req.Water);

                // Example: a recipe with Total 6 needing Fire 4 and Water 2, against accumulated
                // Fire 5 and Water 0, matches 4 + 0 = 4, and 4 / 6 × 100 rounds to 67.
                int pct = Mathf.RoundToInt((matched / (float)total) * 100f);
                if (pct > maxProgress) maxProgress = pct;
            }

            // The best percentage over all recipes for this species and stage is returned.
            return Mathf.Clamp(maxProgress, 0, 100);
        }

        private ElementType GetDominantElement()
        {
            var elements = _player.GetElementCounts();
            if (elements.Count == 0) return ElementType.None;
            // Ties go to whichever entry GetElementCounts yields first, because OrderByDescending
            // keeps the original order of equal keys.
            return elements.OrderByDescending(kv => kv.Value).First().Key;
        }

        // ------------------------------------------------------------------------
        // HELPERS
        // ------------------------------------------------------------------------
        private float ScoreUnit(UnitStatsSO unit)
        {
            if (unit == null) return 0f;
            // Base score from the strategy, plus twice the evolution handler's contribution score,
            // plus 5 for the target species or else 2 for the target element; for example, 10 and
            // 3 give 16, and 21 with the species bonus.
            float score = _strategy.CalculateUnitScore(unit);

            // Evolution contribution scoring: measures how fast the unit contributes to evolution (Evo % per round)
            score += _evolutionHandler.GetEvolutionContributionScore(unit) * 2f;

            // The element bonus is skipped when no target element is set, so units of element None
            // do not gain from an empty target.
            if (unit.SpeciesId == _targetSpeciesId) score += 5f;
            else if (unit.Element == _targetElement && _targetElement != ElementType.None)
                score += 2f;

            return score;
        }

        private bool TryBuy(UnitStatsSO unit, bool free = false)
        {
            if (unit == null) return false;

            // Every card costs at least 1 gold, even one with a shop cost of 0.
            int actualCost = Mathf.Max(1, unit.ShopCost);

            if (!free)
            {
                if (_player.Gold < actualCost) return false;
                // Both checks must pass before the unit is created, so a refused payment leaves
                // the army unchanged.
                if (!_player.SpendGold(actualCost)) return false;
            }

            // The formation slot is based on the current army size as an index and the unit's
            // role; without a controller the unit is placed at the origin.
            var data = new PlayerUnitData(unit,
                AIPlayerController.Instance?.CalculateFormationPosition(
                    _player.ArmySize, unit.Role) ?? Vector3.zero);

            _player.AddUnit(data);
            return true;
        }

        private void ProcessSales(int maxUnits)
        {
            // Sales happen only when the army is over maxUnits, and which units go is left to the
            // strategy.
            if (_player.ArmySize <= maxUnits) return;

            var toSell = _strategy.DecideSales(maxUnits);
            foreach (var unit in toSell)
            {
                // Each sold unit returns half its shop cost, rounded down and at least 1.
                int value = Mathf.Max(1, (unit.Stats?.ShopCost ?? 2) / 2);
                _player.AddGold(value);
                _player.RemoveUnit(unit);
            }
        }

        private void EnsureMinimumArmy(int currentRound)
        {
            // Acts only on an empty army, buying the cheapest shop unit for gold or for free if
            // gold falls short.
            if (_player.ArmySize >= 1) return;

            var cheapest = _shopManager.GetCheapestUnit();
            if (cheapest != null)
            {
                if (!TryBuy(cheapest)) TryBuy(cheapest, true);
            }
            else
            {
                // With no unit in the shop at all, the army validator is asked to repair the
                // roster from the controller's shop roster.
                AIArmyValidator.ValidateAndFix(_player, AIPlayerController.Instance?.ShopRoster, currentRound);
            }
        }

        private AIStrategyBase SelectStrategy()
        {
            // Without adaptive strategy the AI always plays defensively, whatever its personality
            // weights.
            if (!_difficulty.AllowAdaptiveStrategy)
                return new DefensiveStrategy();

            // Checks run in order, so a high efficiency multiplier chooses the adaptive strategy
            // before any weight comparison is made.
            if (_personality.EfficiencyMultiplier >= 1.1f)
                return new AdaptiveStrategy();

            // Aggressive needs aggression strictly above both economy and synergy; ties fall
            // through, so the default personality with all three at 0.5 ends up with
            // DefensiveStrategy.
            if (_personality.AggressionWeight > _personality.EconomyWeight &&
                _personality.AggressionWeight > _personality.SynergyWeight)
                return new AggressiveStrategy();

            if (_personality.SynergyWeight > _personality.EconomyWeight)
                return new SynergyHunterStrategy();

            return new DefensiveStrategy();
        }

        private AIDecisionWeights BuildWeights()
        {
            // Most weights are the matching personality value plus 0.5, so a weight of 0 still
            // gives 0.5; for example, AggressionWeight 0.5 gives UnitStrength 1.0. Formation
            // preference is 1.5 for the preferred role and 1 otherwise.
            var w = new AIDecisionWeights
            {
                UnitStrength = _personality.AggressionWeight + 0.5f,
                SynergyBonus = _personality.SynergyWeight + 0.5f,
                CostEfficiency = _personality.EconomyWeight + 0.5f,
                SaveForInterest = _personality.EconomyWeight,
                SpendOnStrength = _personality.AggressionWeight,
                ElementMatch = _personality.ElementBias + 0.5f,
                RerollValue = _personality.RerollChance,
                FrontlinePreference = _personality.PreferredFormation == CombatRole.Frontline ? 1.5f : 1f,
                BacklinePreference = _personality.PreferredFormation == CombatRole.Backline ? 1.5f : 1f
            };

            // Low decision quality scales weights down and high quality scales them up; for
            // example, UnitStrength 1.0 becomes 0.7 below 0.6 and 1.2 above 0.9, while values
            // between those bounds stay unchanged.
            if (_difficulty.DecisionQuality < 0.6f)
            {
                w.UnitStrength *= 0.7f;
                w.SynergyBonus *= 0.6f;
                w.CostEfficiency *= 0.65f;
                w.RerollValue *= 0.4f;
            }
            else if (_difficulty.DecisionQuality > 0.9f)
            {
                w.UnitStrength *= 1.2f;
                w.SynergyBonus *= 1.25f;
                w.ElementMatch *= 1.15f;
                w.CostEfficiency *= 1.1f;
            }

            return w;
        }

        private static AIPersonalitySO CreateDefaultPersonality()
        {
            // Builds an in-memory personality with middle weights; fields not set here, such as
            // ElementBias, RerollChance and PreferHigherStage, keep the ScriptableObject's
            // defaults.
            var p = ScriptableObject.CreateInstance<AIPersonalitySO>();
            p.PersonalityName = "Default";
            p.AggressionWeight = 0.5f;
            p.EconomyWeight = 0.5f;
            p.SynergyWeight = 0.5f;
            p.EfficiencyMultiplier = 1.0f;
            p.RotationThreshold = 3;
            p.SellWeakThreshold = 0.3f;
            p.UpgradeEvaluationFrequency = 2;
            return p;
        }
    }
}
