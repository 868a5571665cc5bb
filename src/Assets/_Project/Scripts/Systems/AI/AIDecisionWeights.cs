/*
 * Holds tunable weights for AI purchase, economy and positioning choices, shown in the Unity
 * Inspector under three headers. Each static preset is an expression-bodied property, so every
 * read builds a new instance, and a caller can change the one it gets without changing later
 * reads.
 */
using UnityEngine;

namespace Forge.Core.Systems.AI
{
    [System.Serializable]
    public class AIDecisionWeights
    {
        /// <summary>
        /// The Default preset differs from a plain constructor: it sets RerollValue and
        /// ClusterUnits to 0.5, while the field initializers give 1.0.
        /// </summary>
        public static AIDecisionWeights Default => new AIDecisionWeights
        {
            UnitStrength = 1.0f, SynergyBonus = 1.0f, ElementMatch = 1.0f,
            CostEfficiency = 1.0f, SaveForInterest = 1.0f, SpendOnStrength = 1.0f,
            RerollValue = 0.5f, FrontlinePreference = 1.0f, BacklinePreference = 1.0f,
            ClusterUnits = 0.5f
        };

        /// <summary>
        /// Compared with Default, this preset raises SpendOnStrength to 1.8 and cuts
        /// SaveForInterest to 0.3.
        /// </summary>
        public static AIDecisionWeights Aggressive => new AIDecisionWeights
        {
            UnitStrength = 1.5f, SynergyBonus = 0.8f, ElementMatch = 0.6f,
            CostEfficiency = 0.7f, SaveForInterest = 0.3f, SpendOnStrength = 1.8f,
            RerollValue = 1.2f, FrontlinePreference = 1.5f, BacklinePreference = 0.5f,
            ClusterUnits = 0.3f
        };

        public static AIDecisionWeights Defensive => new AIDecisionWeights
        {
            UnitStrength = 0.8f, SynergyBonus = 1.2f, ElementMatch = 1.0f,
            CostEfficiency = 1.5f, SaveForInterest = 1.5f, SpendOnStrength = 0.6f,
            RerollValue = 0.3f, FrontlinePreference = 1.2f, BacklinePreference = 0.8f,
            ClusterUnits = 1.0f
        };

        public static AIDecisionWeights SynergyFocused => new AIDecisionWeights
        {
            UnitStrength = 0.7f, SynergyBonus = 2.0f, ElementMatch = 1.8f,
            CostEfficiency = 1.0f, SaveForInterest = 1.0f, SpendOnStrength = 1.0f,
            RerollValue = 1.5f, FrontlinePreference = 1.0f, BacklinePreference = 1.0f,
            ClusterUnits = 1.2f
        };

        [Header("═══ PURCHASE WEIGHTS ═══")]
        [Range(0f, 2f)] public float UnitStrength = 1.0f;
        [Range(0f, 2f)] public float SynergyBonus = 1.0f;
        [Range(0f, 2f)] public float ElementMatch = 1.0f;
        [Range(0f, 2f)] public float CostEfficiency = 1.0f;

        [Header("═══ ECONOMY WEIGHTS ═══")]
        [Range(0f, 2f)] public float SaveForInterest = 1.0f;
        [Range(0f, 2f)] public float SpendOnStrength = 1.0f;
        [Range(0f, 2f)] public float RerollValue = 1.0f;

        [Header("═══ POSITIONING WEIGHTS ═══")]
        [Range(0f, 2f)] public float FrontlinePreference = 1.0f;
        [Range(0f, 2f)] public float BacklinePreference = 1.0f;
        [Range(0f, 2f)] public float ClusterUnits = 1.0f;
    }
}
