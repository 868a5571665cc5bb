/*
 * Holds one player unit's serializable lobby state: its stat asset, element, evolution stage,
 * position, species, points and flags. The stats constructor fills element, stage, species and
 * starting points from the asset, with defaults when the asset is null. GetStrength turns the
 * asset's health and attack plus the current stage into one comparable score.
 */
using System;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Systems.Lobby
{
    [Serializable]
    public class PlayerUnitData
    {
        public UnitStatsSO Stats;
        public ElementType Element;
        public EvolutionStage Stage;
        public Vector3 Position;
        public string SpeciesId;
        public ElementalPoints AccumulatedPoints;
        public bool IsShiny;
        public bool IsBoss;
        public int AbsorptionCount;
        public string EquippedCosmeticId = "";
        public float CustomScaleMultiplier = 1f;
        public float CustomStatMultiplier = 1f;
        public bool IsSheng;
        public ElementType ShengElement;
        public int SlotIndex = -1;                 // slot do banco; -1 = pela posição

        public PlayerUnitData() { }

        /// <summary>
        /// With null stats, Stats stays null and the unit gets the default element, the Baby stage,
        /// an empty species and zero points.
        /// </summary>
        public PlayerUnitData(UnitStatsSO stats, Vector3 position)
        {
            Stats = stats;
            Element = stats != null
                ? stats.Element
                : default(ElementType);
            Stage = stats != null
                ? stats.EvolutionStage
                : EvolutionStage.Baby;
            Position = position;
            // A null SpeciesId on the asset is also stored as "", so SpeciesId is never null after
            // this constructor.
            SpeciesId = stats != null
                ? stats.SpeciesId ?? ""
                : "";
            AccumulatedPoints = stats != null
                ? stats.InitialElementalPoints
                : ElementalPoints.Zero;
        }

        /// <summary>전력 점수 = (MaxHealth + AttackDamage × 5) × stage weight</summary>
        public float GetStrength()
        {
            if (Stats == null) return 0;
            // Example: MaxHealth 100 and AttackDamage 20 give 100 + 20 × 5 = 200, and an Adult
            // weight of 1.8 makes 360.
            float baseScore = Stats.MaxHealth + Stats.AttackDamage * 5f;
            float weight;
            switch (Stage)
            {
                case EvolutionStage.Baby:      weight = 1f;   break;
                case EvolutionStage.Child:     weight = 1.4f; break;
                case EvolutionStage.Adult:     weight = 1.8f; break;
                case EvolutionStage.Ultimate:  weight = 2.3f; break;
                case EvolutionStage.Mega:      weight = 3.0f; break;
                // Stages not listed weigh the same as Baby.
                default:                        weight = 1f;   break;
            }
            return baseScore * weight;
        }

        /// <summary>
        /// Prints "?" as the name when Stats is null.
        /// </summary>
        public override string ToString()
            => $"{Stats?.UnitName ?? "?"}({Stage}) [{SpeciesId}] pts={AccumulatedPoints} @{Position}";
    }
}
