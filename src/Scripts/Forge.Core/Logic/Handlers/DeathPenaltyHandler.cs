/*
 * Applies death penalties to the player's slotted units. ProcessPendingDeathPenalties finds
 * flagged units and passes each to ApplyDeathPenalty. That method scales a per-stage base penalty
 * from the honor run config down by bond level, then either subtracts it from the dominant
 * element's points or, if that would drop them below what the current form requires, rolls a
 * bond-weighted chance. A successful roll clamps the points to the requirement; a failed roll
 * sheds points and regresses the unit. Precursor forms come from the recorded evolution history,
 * resolved by name, or from a random database pick.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Localization;
using Forge.View.UI;

namespace Forge.Core.Logic.Handlers
{
    public static class DeathPenaltyHandler
    {
        public static void ProcessPendingDeathPenalties()
        {
            var honorSystem = HonorEventSystem.Instance;
            // Without the honor system or its run config there is nothing to base a penalty on, so
            // processing stops.
            if (honorSystem == null || honorSystem.RunConfig == null) return;
            
            // Outros modos leais nao aplicam honor death penalties deflacionarios
            if (GameLoopManager.Instance == null || !GameLoopManager.Instance.IsHonorOrRanked) return;

            // All the global checks run before any slot is visited, so a disabled mode leaves
            // every pending flag set.
            if (!honorSystem.IsDeathPenaltyEnabled) return;

            if (SlotManager.Instance == null) return;

            // Only unlocked slots are scanned, so units in other slots keep their pending flag for
            // a later call.
            var slots = SlotManager.Instance.GetUnlockedSlots();
            foreach (var slot in slots)
            {
                if (slot == null || !slot.IsOccupied || slot.Occupant == null) continue;

                var unit = slot.Occupant.UnitEntity;
                if (unit != null && unit.Team == Team.Player)
                {
                    var evolData = unit.EvolutionData;
                    if (evolData != null && evolData.HasPendingDeathPenalty)
                    {
                        // Clear immediately to ensure the penalty is applied only once even if frames lag
                        evolData.HasPendingDeathPenalty = false;
                        // Each flagged player unit is processed independently. One unit's outcome
                        // does not affect the others.
                        ApplyDeathPenalty(unit);
                    }
                }
            }
        }

        private static void ApplyDeathPenalty(UnitEntity unit)
        {
            var honorSystem = HonorEventSystem.Instance;
            // Baby or any unlisted stage yields 0, and the method returns before any bond math.
            int basePenalty = GetBasePenalty(unit.CurrentStage, honorSystem.RunConfig);

            if (basePenalty <= 0) return;

            // Scaling Penalty: the penalty shrinks linearly with the bond ratio.
            int maxBond = honorSystem.RunConfig.MaxBondLevel;
            // For example, a base of 4 with bond 5 of max 10 gives a ratio of 0.5, a multiplier of
            // 0.5 and a scaledPenalty of 2. When maxBond is 0 the ratio is 0 and the full penalty
            // applies. A bond at or above max gives a multiplier of 0 or less, which takes the
            // protected branch.
            int bondLevel = unit.EvolutionData.BondLevel;
            
            // Normalized Bond (0.0 - 1.0)
            float bondRatio = maxBond > 0 ? (float)bondLevel / (float)maxBond : 0f;
            
            float penaltyMultiplier = 1.0f - bondRatio;
            
            // Mathf.RoundToInt rounds halves to even, so 5 × 0.5 = 2.5 becomes 2.
            int scaledPenalty = Mathf.RoundToInt(basePenalty * penaltyMultiplier);
            
            // If the bond ratio brings the penalty below 1, the creature is fully protected
            if (scaledPenalty <= 0)
            {
                Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                    Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_protected"), 
                    unit.transform.position + Vector3.up * 1.5f, 
                    Color.cyan
                );
                return;
            }
            
            var dominant = unit.EvolutionData.GetDominantElement();
            // If the points report no dominant element, the unit's own element is used so the
            // penalty still has a target.
            if (dominant == ElementType.None) dominant = unit.Element;
            int dominantPts = unit.EvolutionData.Points.GetElement(dominant);
            int requiredForCurrent = GetRequiredPointsForCurrentForm(unit, dominant);

            // For example, 10 dominant points minus a penalty of 2 against a requirement of 9
            // gives 8 < 9, which takes the roll path. Anything that stays at or above the
            // requirement takes the flat deduction below.
            if (dominantPts - scaledPenalty < requiredForCurrent)
            {
                // Bond protection roll (35% base, up to 90% at max bond)
                float bondCap = maxBond > 0 ? maxBond : 10f;
                // When maxBond is 0 the divisor becomes 10. With bond 5 of max 10 the normalized
                // bond is 0.5 and the probability is 0.35 + 0.275 = 0.625.
                float normalizedBond = Mathf.Clamp01((float)bondLevel / bondCap);
                float regressionProb = Mathf.Clamp01(0.35f + (0.55f * normalizedBond));

                // A draw below regressionProb takes the protective branch, so a higher bond makes
                // keeping the form likelier.
                if (Random.value < regressionProb)
                {
                    // PROBABILITY ROLL SUCCESS: Bond successfully protects the evolution branch!
                    // Cap points to the threshold (minimum requirement of current stage) and skip regression
                    unit.EvolutionData.Points.SetElement(dominant, requiredForCurrent);

                    Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                        Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_protected"), 
                        unit.transform.position + Vector3.up * 2.0f, 
                        new Color(1f, 0.4f, 0.7f) // Pink/Magenta to signify partnership/bond
                    );

                    // Trigger beautiful burst animation to signify survival
                    var preStats = PeekPrecursorStats(unit);
                    // Peek is used here so the history entry stays in place; a later regression
                    // still finds the same precursor.
                    unit.EvolutionHandler?.PlayBondSaveAnimation(preStats);
                }
                else
                {
                    // PROBABILITY ROLL FAILED OR LOW BOND: Apply regression to precursor form
                    var precursorStats = PopPrecursorStats(unit);
                    
                    // Integer loss: regressing a stage drops the creature's past EV pool to max capacity of new form minus 1 point
                    int currentStageMax;
                    // The value is keyed by the current stage. For example, Adult gives 9, so
                    // targetCap is 8.
                    switch (unit.CurrentStage)
                    {
                        case EvolutionStage.Child: currentStageMax = 3; break;
                        case EvolutionStage.Adult: currentStageMax = 9; break;
                        case EvolutionStage.Ultimate: currentStageMax = 27; break;
                        case EvolutionStage.Mega: currentStageMax = 81; break;
                        default: currentStageMax = 1; break;
                    }

                    int precursorCap = currentStageMax;
                    int targetCap = Mathf.Max(0, precursorCap - 1);
                    int initialTotal = unit.EvolutionData.Points.Total;

                    // Shed points down to cap
                    while (unit.EvolutionData.Points.Total > targetCap)
                    {
                        // This removes one point at a time from whichever element is dominant at
                        // that moment, so the largest pools drain first. The loop ends if no
                        // dominant element is reported.
                        var dom = unit.EvolutionData.Points.GetDominant();
                        if (dom == ElementType.None) break;
                        int val = unit.EvolutionData.Points.GetElement(dom);
                        unit.EvolutionData.Points.SetElement(dom, val - 1);
                    }

                    // For example, a total of 12 on an Adult with a cap of 8 gives 4. The text
                    // shows at least 1 even when nothing was removed.
                    int shedPoints = Mathf.Max(1, initialTotal - unit.EvolutionData.Points.Total);

                    // Dramatic floating text
                    Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                        Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_ep_lost_notice", shedPoints), 
                        unit.transform.position + Vector3.up * 1.5f, 
                        Color.red
                    );

                    // Points are shed whether or not a precursor was resolved; only the regression
                    // text and animation need one.
                    if (precursorStats != null)
                    {
                        Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                            Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_regression_notice"), 
                            unit.transform.position + Vector3.up * 2.2f, 
                            Color.red
                        );

                        unit.EvolutionHandler?.PlayRegressionAnimation(precursorStats);
                    }
                }
            }
            else
            {
                // Flat deduction of EP from dominant element
                var penaltyPoints = ElementalPoints.Single(dominant, scaledPenalty);
                // This path deducts the full scaled penalty from the dominant element only, with
                // no roll.
                unit.EvolutionData.Points = unit.EvolutionData.Points - penaltyPoints;
                
                // Notify EP loss
                Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                    Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_ep_lost_notice", scaledPenalty), 
                    unit.transform.position + Vector3.up * 1.5f, 
                    Color.red
                );
            }
        }

        private static int GetBasePenalty(EvolutionStage stage, Forge.Core.Data.GameMode.HonorRunConfigSO config)
        {
            if (stage == EvolutionStage.Baby) return 0;

            switch (stage)
            {
                case EvolutionStage.Child: return config.ChildDeathPenalty;
                case EvolutionStage.Adult: return config.AdultDeathPenalty;
                case EvolutionStage.Ultimate: return config.UltimateDeathPenalty;
                case EvolutionStage.Mega: return config.MegaDeathPenalty;
                default: return 0;
            }
        }

        /// <summary>
        /// Gets the maximum EP required for the unit's current dominant form.
        /// Queries CreatureDatabaseSO (RecipeValidator) to resolve actual design thresholds.
        /// </summary>
        public static int GetRequiredPointsForCurrentForm(UnitEntity unit, ElementType dominant)
        {
            // A null unit forwards null stats, so the lookup can only match on recipes and the
            // stage table.
            return GetRequiredPointsForCurrentForm(unit?.Stats, dominant);
        }

        /// <summary>
        /// Gets the maximum EP required for a given unit stats form and dominant element.
        /// </summary>
        public static int GetRequiredPointsForCurrentForm(UnitStatsSO stats, ElementType dominant)
        {
            if (stats != null)
            {
                // The stats asset's own initial points for that element win when they are
                // positive.
                int primary = stats.InitialElementalPoints.GetElement(dominant);
                if (primary > 0) return primary;
            }

            if (RecipeValidator.IsInitialized && RecipeValidator.Database != null && RecipeValidator.Database.AllRecipes != null)
            {
                var recipes = RecipeValidator.Database.AllRecipes;
                for (int i = 0; i < recipes.Length; i++)
                {
                    var recipe = recipes[i];
                    if (recipe == null) continue;

                    bool matchesStats = recipe.ResultStats == stats;
                    // A recipe matches by asset reference or by species id ignoring case. The
                    // first match with a positive requirement for the element is returned.
                    bool matchesSpeciesId = !string.IsNullOrEmpty(stats?.SpeciesId) && string.Equals(recipe.ResultSpeciesId, stats.SpeciesId, System.StringComparison.OrdinalIgnoreCase);

                    if (matchesStats || matchesSpeciesId)
                    {
                        int req = recipe.Requirements.GetElement(dominant);
                        if (req > 0) return req;
                    }
                }
            }

            // This is the last fallback, a fixed value per stage. Null stats count as Baby, which
            // gives 1.
            switch (stats?.EvolutionStage ?? EvolutionStage.Baby)
            {
                case EvolutionStage.Child: return 3;
                case EvolutionStage.Adult: return 9;
                case EvolutionStage.Ultimate: return 27;
                case EvolutionStage.Mega: return 81;
                default: return 1;
            }
        }

        private static UnitStatsSO PeekPrecursorStats(UnitEntity unit)
        {
            if (unit == null || unit.EvolutionData == null) return null;

            if (unit.EvolutionData.EvolutionHistoryStatsIds != null &&
                unit.EvolutionData.EvolutionHistoryStatsIds.Count > 0)
            {
                // The most recent history entry names the precursor, and it is read without being
                // removed.
                string precursorName = unit.EvolutionData.EvolutionHistoryStatsIds.Last();
                return ResolveUnitStats(precursorName);
            }

            return FindRandomPrecursorStats(unit);
        }

        private static UnitStatsSO PopPrecursorStats(UnitEntity unit)
        {
            if (unit == null || unit.EvolutionData == null) return null;

            UnitStatsSO precursorStats = null;

            // 1. Try to use recorded evolution history
            if (unit.EvolutionData.EvolutionHistoryStatsIds != null &&
                unit.EvolutionData.EvolutionHistoryStatsIds.Count > 0)
            {
                string precursorName = unit.EvolutionData.EvolutionHistoryStatsIds.Last();
                // Pop it from the history list since we are regressing backwards!
                unit.EvolutionData.EvolutionHistoryStatsIds.RemoveAt(unit.EvolutionData.EvolutionHistoryStatsIds.Count - 1);
                
                precursorStats = ResolveUnitStats(precursorName);
            }

            // 2. Fallback: Search random creatures in deck or database matching stage - 1 and element type
            if (precursorStats == null)
            {
                // This runs when the history is empty or its last name could not be resolved.
                precursorStats = FindRandomPrecursorStats(unit);
            }

            return precursorStats;
        }

        /// <summary>
        /// Regresses an unit to its previous evolution form when its dominant EP falls below required threshold.
        /// Exposed publicly for display unit regression upon equipping.
        /// </summary>
        public static void TryRegressEvolution(UnitEntity unit)
        {
            if (unit == null || unit.EvolutionData == null) return;

            // Unlike ApplyDeathPenalty, there is no roll here, and points are shed only when a
            // precursor is found.
            var precursorStats = PopPrecursorStats(unit);

            if (precursorStats != null)
            {
                // Apply regression (shed points)
                int currentStageMax;
                // These are the same per-stage values as in ApplyDeathPenalty. For example, Child
                // gives a cap of 3 and a target of 2.
                switch (unit.CurrentStage)
                {
                    case EvolutionStage.Child: currentStageMax = 3; break;
                    case EvolutionStage.Adult: currentStageMax = 9; break;
                    case EvolutionStage.Ultimate: currentStageMax = 27; break;
                    case EvolutionStage.Mega: currentStageMax = 81; break;
                    default: currentStageMax = 1; break;
                }

                int precursorCap = currentStageMax;
                int targetCap = Mathf.Max(0, precursorCap - 1);

                while (unit.EvolutionData.Points.Total > targetCap)
                {
                    var dom = unit.EvolutionData.Points.GetDominant();
                    if (dom == ElementType.None) break;
                    int val = unit.EvolutionData.Points.GetElement(dom);
                    unit.EvolutionData.Points.SetElement(dom, val - 1);
                }

                // Dramatic notice
                Forge.View.UI.FloatingTextManager.Instance?.SpawnHonorEventText(
                    Forge.Core.Localization.LocalizationExtensions.Loc("ui_honor_bond_regression_notice"), 
                    unit.transform.position + Vector3.up * 2.2f, 
                    Color.red
                );

                unit.EvolutionHandler?.PlayRegressionAnimation(precursorStats);
            }
        }

        private static UnitStatsSO FindRandomPrecursorStats(UnitEntity unit)
        {
            // The enum arithmetic steps one stage down, and Baby minus one is clamped back to
            // Baby.
            EvolutionStage precursorStage = unit.CurrentStage - 1;
            if (precursorStage < EvolutionStage.Baby) precursorStage = EvolutionStage.Baby;

            var candidates = new List<UnitStatsSO>();

            // Search RecipeValidator reverse recipes
            if (RecipeValidator.IsInitialized && RecipeValidator.Database != null)
            {
                var dbs = RecipeValidator.Database;
                if (dbs.AllRecipes != null)
                {
                    foreach (var recipe in dbs.AllRecipes)
                    {
                        if (recipe == null) continue;
                        // This collects the origin species of recipes that produce this unit's
                        // stats or species from the stage just below, skipping duplicates.
                        if ((recipe.ResultStats == unit.Stats || 
                             (!string.IsNullOrEmpty(recipe.ResultSpeciesId) && 
                              string.Equals(recipe.ResultSpeciesId, unit.SpeciesId, System.StringComparison.OrdinalIgnoreCase))) && 
                            recipe.SourceStage == precursorStage)
                        {
                            if (recipe.SpeciesOrigin != null && recipe.SpeciesOrigin.Length > 0)
                            {
                                foreach (var origin in recipe.SpeciesOrigin)
                                {
                                    var stats = dbs.GetBySpeciesId(origin);
                                    if (stats != null && !candidates.Contains(stats)) candidates.Add(stats);
                                }
                            }
                        }
                    }
                }

                // Fallback to creatures with same stage and element
                if (candidates.Count == 0)
                {
                    // With no recipe origins, the search falls back to same-element creatures of
                    // the lower stage, then to any creature of that stage.
                    var stageCreatures = dbs.GetCreaturesByStage(precursorStage);
                    foreach (var s in stageCreatures)
                    {
                        if (s != null && s.Element == unit.Element && !candidates.Contains(s)) candidates.Add(s);
                    }

                    // If still 0 candidates, just pick any creature of the lower stage in DB
                    if (candidates.Count == 0 && stageCreatures.Count > 0)
                    {
                        candidates.AddRange(stageCreatures);
                    }
                }
            }

            // Pick random candidate
            if (candidates.Count > 0)
            {
                // The integer Random.Range excludes its upper bound, so every candidate index can
                // be picked.
                int index = UnityEngine.Random.Range(0, candidates.Count);
                return candidates[index];
            }

            // Null results when there is no initialized database or no candidate was found.
            return null;
        }

        private static UnitStatsSO ResolveUnitStats(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return null;

            // 1. Search within DeckManager
            if (DeckManager.Instance != null && DeckManager.Instance.HasValidDeck)
            {
                var available = DeckManager.Instance.GetAvailableUnits(99); // Get all available
                foreach (var stats in available)
                {
                    // Deck units match on asset name only, ignoring case.
                    if (stats != null && string.Equals(stats.name, assetName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return stats;
                    }
                }
            }

            // 2. Search within RecipeValidator Database
            if (RecipeValidator.IsInitialized && RecipeValidator.Database != null && RecipeValidator.Database.AllCreatures != null)
            {
                foreach (var stats in RecipeValidator.Database.AllCreatures)
                {
                    if (stats != null)
                    {
                        // Database creatures match on either asset name or species id, ignoring
                        // case. The first match wins.
                        if (string.Equals(stats.name, assetName, System.StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(stats.SpeciesId, assetName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return stats;
                        }
                    }
                }
            }

            // 3. Fallback to Resources load
            var loaded = Resources.Load<UnitStatsSO>("Units/" + assetName);
            // The Units subfolder is tried before the Resources root.
            if (loaded != null) return loaded;

            return Resources.Load<UnitStatsSO>(assetName);
        }
    }
}
