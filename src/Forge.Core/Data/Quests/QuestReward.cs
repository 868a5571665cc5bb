/*
 * Serializable description of one quest reward: a type, a numeric amount, a string id, an optional
 * cosmetic asset reference and an icon for display.
 */
using System;
using UnityEngine;
using Forge.Core.Data.Cosmetics;

namespace Forge.Core.Data.Quests
{
    [Serializable]
    public class QuestReward
    {
        public QuestRewardType RewardType;
        
        [Tooltip("Numeric amount for the reward (e.g., 100 Run Gold)")]
        public int Amount;
        
        [Tooltip("String ID for the reward (e.g., Specific Relic ID, Species ID for Shiny)")]
        public string RewardId;
        
        [Tooltip("Optional: Drag the CosmeticSO here if this reward unlocks a cosmetic, instead of typing the ID manually")]
        public CosmeticSO CosmeticReward;

        [Tooltip("Icon to display in the UI for this reward")]
        public Sprite RewardIcon;
    }
}
