/*
 * Rolls a weighted random shop of unit definitions for an AI opponent. The constructor groups the
 * roster's non-null units by evolution stage once. Each generation builds a pool of units whose
 * stage is unlocked and whose minimum round has passed, weighting every unit by its stage's weight
 * for that round. It then fills the first biased slots toward a species or element and the rest by
 * a plain weighted roll. Reroll wraps generation while carrying the reroll count forward, and the
 * query helpers at the end read only the current shop list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.Core.Systems.AI
{
    public class AIShopManager
    {
        /// <summary>
        /// May be null; BuildCache and BuildFallbackPool both tolerate that, and generation then
        /// returns an empty shop.
        /// </summary>
        private readonly ShopRosterSO _roster;
        private readonly int _shopSlots;
        private readonly int _rerollCost;
        /// <summary>
        /// GenerateShopBiasedTo zeroes this on every call, so Reroll has to restore the incremented
        /// value afterward.
        /// </summary>
        private int _rerollCount;

        /// <summary>
        /// Exposes the live internal list, which RemoveFromShop edits; GenerateShopBiasedTo hands
        /// callers a copy instead.
        /// </summary>
        public IReadOnlyList<UnitStatsSO> CurrentShop => _currentShop;
        public int RerollCost => _rerollCost;
        public int RerollCount => _rerollCount;
        public bool HasUnits => _currentShop.Count > 0;
        public int ShopSlots => _shopSlots;
        
        private List<UnitStatsSO> _currentShop = new List<UnitStatsSO>();
        /// <summary>
        /// Filled once in the constructor, so units added to the roster later never reach the
        /// pools.
        /// </summary>
        private Dictionary<EvolutionStage, List<UnitStatsSO>> _unitsByStage = new Dictionary<EvolutionStage, List<UnitStatsSO>>();
        
        public AIShopManager(ShopRosterSO roster, int shopSlots = 5, int rerollCost = 2)
        {
            _roster = roster;
            // Clamped so a shop always has at least one slot, even for zero or negative input.
            _shopSlots = Mathf.Max(1, shopSlots);
            _rerollCost = rerollCost;
            BuildCache();
        }
        
        private void BuildCache()
        {
            _unitsByStage.Clear();
            // With no roster or no unit list the cache stays empty, and every later pool falls
            // through to empty too.
            if (_roster?.AvailableUnits == null) return;
            
            foreach (var unit in _roster.AvailableUnits.Where(u => u != null))
            {
                if (!_unitsByStage.ContainsKey(unit.EvolutionStage))
                    _unitsByStage[unit.EvolutionStage] = new List<UnitStatsSO>();
                
                _unitsByStage[unit.EvolutionStage].Add(unit);
            }
        }
        
        // ---- Persistent Draft Bias ----
        // When a player is committed to a specific species, the shop keeps rolling units of that
        // species. Set to null to disable (pure random pool).
        public string PersistentTargetSpeciesId { get; set; }

        // Genera shop inicial.
        // If a PersistentTargetSpeciesId is configured, forces 2 "target" slots.
        public List<UnitStatsSO> GenerateShop(int currentRound)
        {
            // The persistent bias is species-only; the element stays None.
            int biasedSlots = string.IsNullOrEmpty(PersistentTargetSpeciesId) ? 0 : 2;
            return GenerateShopBiasedTo(PersistentTargetSpeciesId, ElementType.None, biasedSlots, currentRound);
        }

        // Shop with explicit per-slot bias. Pass:
        //   targetSpeciesId: non-null to force `biasedSlots` species-specific slots (e.g. evolution path)
        //   targetElement:   non-None with biasedSlots>0 to prefer units of that element in first slots
        //   biasedSlots:     how many of the first slots should follow the bias (rest roll fully random)
        public List<UnitStatsSO> GenerateShopBiasedTo(string targetSpeciesId, ElementType targetElement, int biasedSlots, int currentRound)
        {
            _currentShop.Clear();
            // Zeroing here means that calling GenerateShop directly also starts the reroll count
            // over.
            _rerollCount = 0;
            
            var weightedPool = BuildWeightedPool(currentRound);
            if (weightedPool.Count == 0)
            {
                // Used when no unit qualifies, for example when every unit's MinRoundAppearance is
                // later than the current round; fallback units ignore those round gates.
                weightedPool = BuildFallbackPool();
            }
            if (weightedPool.Count == 0)
            {
                return _currentShop;
            }
            
            // The pool never shrinks while slots are filled, so picks are made with replacement
            // and one unit can fill several slots.
            float totalWeight = weightedPool.Sum(x => x.weight);
            // Capped at _shopSlots - 1 so at least one slot always rolls unbiased: with 5 slots
            // and biasedSlots 9, biased is 4. With neither target set, biasedSlots is ignored.
            int biased = string.IsNullOrEmpty(targetSpeciesId) && targetElement == ElementType.None
                ? 0 : Mathf.Clamp(biasedSlots, 0, _shopSlots - 1);
            
            // Phase 1: biased slots
            // 1) Try species-specific pick first (if provided)
            // 2) Fall back to element-biased pick, then pure random
            for (int i = 0; i < biased; i++) {
                var unit = PickBiasedUnit(weightedPool, targetSpeciesId, targetElement, currentRound);
                _currentShop.Add(unit ?? WeightedRandom(weightedPool, totalWeight));
            }
            
            // Phase 2: remaining slots -> fully random weighted roll
            for (int i = biased; i < _shopSlots; i++) {
                _currentShop.Add(WeightedRandom(weightedPool, totalWeight));
            }
            
            // Returns a copy, so changes the caller makes don't alter the stored shop.
            return new List<UnitStatsSO>(_currentShop);
        }
        
        public List<UnitStatsSO> Reroll(int currentRound) {
            return Reroll(null, ElementType.None, 0, currentRound);
        }
        
        public List<UnitStatsSO> Reroll(string targetSpeciesId, ElementType targetElement, int biasedSlots, int currentRound) {
            // Captured before generation because GenerateShopBiasedTo resets the counter: after
            // two rerolls this becomes 3 and is written back once the new shop is built.
            int count = _rerollCount + 1;
            var shop = GenerateShopBiasedTo(targetSpeciesId, targetElement, biasedSlots, currentRound);
            _rerollCount = count;
            return shop;
        }
        
        public void RemoveFromShop(UnitStatsSO unit)
        {
            // Removes only the first matching entry, so a duplicate of the same unit in another
            // slot stays in the shop.
            _currentShop.Remove(unit);
        }
        
        public void ResetForNewRound()
        {
            _currentShop.Clear();
            _rerollCount = 0;
        }
        
        // ---- Weight logic ----
        private List<(UnitStatsSO unit, float weight)> BuildWeightedPool(int currentRound)
        {
            var pool = new List<(UnitStatsSO, float)>();
            
            foreach (var (stage, units) in _unitsByStage)
            {
                if (!IsStageUnlocked(stage, currentRound))
                    continue;
                
                var stageWeight = GetStageWeight(stage, currentRound);
                // Every listed stage has a positive weight, so this only skips a stage if the
                // weight table is changed.
                if (stageWeight <= 0f) continue;
                
                foreach (var unit in units)
                {
                    // Each unit carries its whole stage weight, so a stage with more units takes a
                    // proportionally larger share of the rolls.
                    if (unit.MinRoundAppearance <= currentRound)
                        pool.Add((unit, stageWeight));
                }
            }
            
            return pool;
        }
        
        private List<(UnitStatsSO, float)> BuildFallbackPool()
        {
            var pool = new List<(UnitStatsSO, float)>();
            // Baby units at equal weight 1, ignoring round gates, then the whole non-null roster
            // if no Baby entry exists.
            if (_unitsByStage.TryGetValue(EvolutionStage.Baby, out var baby)) {
                foreach (var u in baby)
                    pool.Add((u, 1f));
            }
            if (pool.Count == 0) {
                if (_roster?.AvailableUnits != null) {
                    foreach (var u in _roster.AvailableUnits.Where(u => u != null)) {
                        pool.Add((u, 1f));
                    }
                }
            }
            return pool;
        }
        
        // First attempts an explicit species roll; if no matching units are in the pool, then element;
        // otherwise falls back to a fully random weighted pick.
        private UnitStatsSO PickBiasedUnit(List<(UnitStatsSO unit, float weight)> pool,
                                            string targetSpeciesId, ElementType targetElement,
                                            int currentRound)
        {
            if (!string.IsNullOrEmpty(targetSpeciesId)) {
                var bySpecies = pool.Where(x => x.unit.SpeciesId == targetSpeciesId).ToList();
                // The species pick is uniform and ignores stage weights.
                if (bySpecies.Count > 0) return bySpecies[UnityEngine.Random.Range(0, bySpecies.Count)].unit;
            }
            // Reached when no species is given or no pool unit matches it.
            if (targetElement != ElementType.None) {
                var byElement = pool.Where(x => x.unit.Element == targetElement).ToList();
                if (byElement.Count > 0) {
                    float elementTotal = byElement.Sum(x => x.weight);
                    return WeightedRandom(byElement, elementTotal);
                }
            }
            // Final fallback when neither target matches: a plain weighted roll over the whole
            // pool.
            float fullTotal = pool.Sum(x => x.weight);
            return WeightedRandom(pool, fullTotal);
        }
        
        private bool IsStageUnlocked(EvolutionStage stage, int round)
        {
            // Stages not listed here are always unlocked.
            return stage switch
            {
                EvolutionStage.Baby => true,
                EvolutionStage.Child => round >= 4,
                EvolutionStage.Adult => round >= 8,
                EvolutionStage.Ultimate => round >= 12,
                EvolutionStage.Mega => round >= 18,
                _ => true
            };
        }
        
        private float GetStageWeight(EvolutionStage stage, int round)
        {
            float baseWeight = stage switch
            {
                EvolutionStage.Baby => 100f,
                EvolutionStage.Child => 60f,
                EvolutionStage.Adult => 35f,
                EvolutionStage.Ultimate => 15f,
                EvolutionStage.Mega => 5f,
                _ => 50f
            };
            
            // Example for round 9: the bonus is 0.2, so Child goes 60 to 72 and Baby 100 to 80.
            // Baby reaches its 0.5 floor of 50 at round 15. The Child test compares enum values,
            // so any stage declared at or after Child gets the boost.
            if (round > 5)
            {
                float progressionBonus = (round - 5) * 0.05f;
                if (stage >= EvolutionStage.Child)
                    baseWeight *= 1f + progressionBonus;
                if (stage == EvolutionStage.Baby)
                    baseWeight *= Mathf.Max(0.5f, 1f - progressionBonus);
            }
            
            return baseWeight;
        }
        
        private UnitStatsSO WeightedRandom(List<(UnitStatsSO unit, float weight)> pool, float total)
        {
            if (pool.Count == 0) return null;
            // The roll is drawn from 0 to total; a unit wins when the roll lands in its cumulative
            // band. With weights 100 and 60 (total 160), a roll of 120 passes the first band at
            // 100 and lands in the second at 160.
            float roll = UnityEngine.Random.Range(0f, total);
            float cumulative = 0f;
            foreach (var (unit, weight) in pool)
            {
                cumulative += weight;
                if (roll <= cumulative) return unit;
            }
            // Covers float rounding that leaves the roll just above the final cumulative sum.
            return pool[pool.Count - 1].unit;
        }
        
        public bool HasAffordableUnits(int gold) => _currentShop.Any(u => u != null && u.ShopCost <= gold);
        public UnitStatsSO GetCheapestUnit() => _currentShop.Where(u => u != null).OrderBy(u => u.ShopCost).FirstOrDefault();
        /// <summary>
        /// Yields 999 when the shop is empty or holds only null entries.
        /// </summary>
        public int GetCheapestCost() => GetCheapestUnit()?.ShopCost ?? 999;
        public List<UnitStatsSO> GetAffordableUnits(int maxCost) => _currentShop.Where(u => u != null && u.ShopCost <= maxCost).ToList();
        /// <summary>
        /// Strength is scored as MaxHealth plus five times AttackDamage, so health 200 with damage
        /// 30 scores 350.
        /// </summary>
        public UnitStatsSO GetStrongestUnit() => _currentShop.Where(u => u != null).OrderByDescending(u => u.MaxHealth + u.AttackDamage * 5f).FirstOrDefault();
        public List<UnitStatsSO> GetUnitsBySpecies(string speciesId) => _currentShop.Where(u => u != null && u.SpeciesId == speciesId).ToList();
        public List<UnitStatsSO> GetUnitsByElement(ElementType element) => _currentShop.Where(u => u != null && u.Element == element).ToList();
    }
}
