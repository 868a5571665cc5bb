/*
 * Captures the state of a unit merged into a Mega form, taken either from a live battlefield unit
 * or from a card with optional saved state. It also defines the serializable records used to
 * persist that state. FromUnit copies the unit's evolution data, flags, multipliers, cosmetic and
 * traits. FromCard copies saved progress when a SavedUnit is given, and otherwise builds a fresh
 * constituent from the card's stats. The evolution history list is copied into a new list, so the
 * snapshot does not share it with its source. SavedMegaConstituent stores the same data with enums
 * and elemental points flattened to ints.
 */
using Forge.Core.Enums;
using Forge.Core.Logic;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Data
{
    [System.Serializable]
    public class MegaConstituentSnapshot
    {
        public UnitStatsSO Stats;
        public ElementalPoints AccumulatedPoints;
        public int BondLevel;
        /// <summary>
        /// Both factories write -1 when there is no evolution data or saved state to copy from.
        /// </summary>
        public int LastBondIncrementWave;
        public int TotalAbsorptions;
        public List<string> EvolutionHistoryStatsIds;
        public bool IsShiny;
        public bool IsSheng;
        public ElementType ShengElement;
        public int GoldInvested;
        public string SpeciesId; // Identifies the constituent's species

        // Passado do UnitEntity durante o sacrifício
        public float CustomScaleMultiplier = 1f;
        public float CustomStatMultiplier = 1f;
        public List<string> TraitIds = new List<string>();
        public string EquippedCosmeticId;

        /// <summary>
        /// Cria um snapshot a partir de um UnitEntity (campo de batalha).
        /// </summary>
        public static MegaConstituentSnapshot FromUnit(UnitEntity unit)
        {
            // A null unit yields null rather than an empty snapshot, so callers must check the
            // result.
            if (unit == null)
                return null;

            // EvolutionData may be null. Every field read from it then falls back to default
            // points, 0, -1, an empty list or an empty string.
            var data = unit.EvolutionData;
            return new MegaConstituentSnapshot
            {
                Stats = unit.Stats,
                AccumulatedPoints = data?.Points ?? default,
                BondLevel = data?.BondLevel ?? 0,
                LastBondIncrementWave = data?.LastBondIncrementWave ?? -1,
                TotalAbsorptions = data?.TotalAbsorptions ?? 0,
                EvolutionHistoryStatsIds = data != null
                    ? new List<string>(data.EvolutionHistoryStatsIds)
                    : new List<string>(),
                IsShiny = unit.IsShiny,
                IsSheng = unit.IsSheng,
                ShengElement = unit.ShengElement,
                GoldInvested = unit.GoldInvested,
                SpeciesId = data?.SpeciesId ?? "",
                CustomScaleMultiplier = unit.CustomScaleMultiplier,
                CustomStatMultiplier = unit.CustomStatMultiplier,
                EquippedCosmeticId = unit.EquippedCosmeticId,
                TraitIds = unit.TraitHandler?.GetTraitIds() ?? new List<string>()
            };
        }

        /// <summary>
        /// Cria um snapshot a partir de SavedUnit (fase de preparação).
        /// </summary>
        public static MegaConstituentSnapshot FromCard(UnitStatsSO cardStats, SavedUnit cardState = null, bool isShiny = false, bool isSheng = false, ElementType shengElement = ElementType.None)
        {
            // Null stats yield null; both later paths dereference cardStats.
            if (cardStats == null)
                return null;

            // If we have SavedUnit, use its accumulated points
            if (cardState != null)
            {
                // Saved state supplies the progress fields. The shiny and Sheng flags are ORed
                // with the arguments, so a saved true is never cleared by a false argument.
                // ShengElement comes from the save only when the save is Sheng. For example, a
                // save with IsSheng false plus arguments isSheng true and shengElement Water gives
                // IsSheng true and ShengElement Water. Multipliers reset to 1 and the cosmetic id
                // to empty.
                return new MegaConstituentSnapshot
                {
                    Stats = cardStats,
                    AccumulatedPoints = new ElementalPoints
                    {
                        Fire = cardState.PointsFire,
                        Water = cardState.PointsWater,
                        Wood = cardState.PointsWood,
                        Metal = cardState.PointsMetal,
                        Earth = cardState.PointsEarth
                    },
                    BondLevel = cardState.BondLevel,
                    LastBondIncrementWave = cardState.LastBondIncrementWave,
                    TotalAbsorptions = cardState.TotalAbsorptions,
                    EvolutionHistoryStatsIds = cardState.EvolutionHistoryStatsIds != null
                        ? new List<string>(cardState.EvolutionHistoryStatsIds)
                        : new List<string>(),
                    IsShiny = cardState.IsShiny || isShiny,
                    IsSheng = cardState.IsSheng || isSheng,
                    ShengElement = cardState.IsSheng ? (ElementType)cardState.ShengElement : shengElement,
                    GoldInvested = cardState.GoldInvested,
                    SpeciesId = cardState.SpeciesId ?? cardStats.SpeciesId,
                    CustomScaleMultiplier = 1f,
                    CustomStatMultiplier = 1f,
                    EquippedCosmeticId = "",
                    TraitIds = cardState.TraitIds != null
                        ? new List<string>(cardState.TraitIds)
                        : new List<string>()
                };
            }

            // Fallback: criar snapshot básico a partir do stats (sem card state accumulated)
            bool shouldHaveShenging = isSheng;
            
            // An explicit shengElement wins. Otherwise a Sheng card with an element takes that
            // element's GetGeneratedElement result, and every other case gets None.
            ElementType finalShengElement = shengElement != ElementType.None 
                ? shengElement 
                : (shouldHaveShenging && cardStats.Element != ElementType.None 
                    ? cardStats.Element.GetGeneratedElement() 
                    : ElementType.None);

            // A card with no initial points but with an element starts with one point of that
            // element, so the points are empty only when the card also has no element.
            ElementalPoints finalPoints = cardStats.InitialElementalPoints;
            if (finalPoints.IsEmpty && cardStats.Element != ElementType.None)
            {
                finalPoints = ElementalPoints.Single(cardStats.Element, 1);
            }

            if (shouldHaveShenging)
            {
                // The shift runs after the one-point seeding, so a seeded point is shifted as
                // well.
                finalPoints = finalPoints.ShiftWuXing();
            }

            return new MegaConstituentSnapshot
            {
                Stats = cardStats,
                AccumulatedPoints = finalPoints,
                BondLevel = 0,
                LastBondIncrementWave = -1,
                TotalAbsorptions = 0,
                EvolutionHistoryStatsIds = new List<string>(),
                IsShiny = isShiny,
                IsSheng = shouldHaveShenging,
                ShengElement = finalShengElement,
                GoldInvested = 0,
                SpeciesId = cardStats.SpeciesId,
                CustomScaleMultiplier = 1f,
                CustomStatMultiplier = 1f,
                EquippedCosmeticId = "",
                TraitIds = new List<string>()
            };
        }
    }

    [System.Serializable]
    public class SavedPermanentBonus
    {
        public int StatType;
        public float Amount;
    }

    /// <summary>
    /// Persisted form of a constituent: stats are referenced by an id string, enums are stored as
    /// ints, and elemental points are split into five int fields.
    /// </summary>
    [System.Serializable]
    public class SavedMegaConstituent
    {
        public string UnitStatsId;
        public int EvolutionStage;
        /// <summary>
        /// Stored as an int; reading code casts it back to the enum, as FromCard does with
        /// SavedUnit.ShengElement.
        /// </summary>
        public int ElementType;
        public string SpeciesId;

        public bool IsShiny;
        public bool IsSheng;
        public int ShengElement;
        public int GoldInvested;

        // Accumulated elemental points
        public int PointsFire;
        public int PointsWater;
        public int PointsWood;
        public int PointsMetal;
        public int PointsEarth;

        public int TotalAbsorptions;
        public int BondLevel;
        public int LastBondIncrementWave;

        /// <summary>
        /// Defaults match the snapshot's: empty lists, multipliers of 1 and an empty cosmetic id.
        /// </summary>
        public List<string> EvolutionHistoryStatsIds = new List<string>();
        public float CustomScaleMultiplier = 1f;
        public float CustomStatMultiplier = 1f;
        public string EquippedCosmeticId = "";
        public List<string> TraitIds = new List<string>();
    }
}
