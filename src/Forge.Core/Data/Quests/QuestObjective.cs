/*
 * Serializable description of one quest requirement. QuestSO.FormatDescription reads TargetAmount,
 * TargetValue and TargetId by the objective's list index. For WinRunAtHonorLevel objectives it can
 * show TargetValue as a difficulty name instead of a number.
 */
using System;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.Quests
{
    [Serializable]
    public class QuestObjective
    {
        [Tooltip("The action type required for this objective")]
        public QuestActionType ActionType;
        
        [Tooltip("How many times or how much of this action is needed")]
        public int TargetAmount;
        
        [Tooltip("Optional numeric target (e.g., specific Honor Level to beat)")]
        public int TargetValue;
        
        [Tooltip("Optional string target (e.g., Boss ID, Species ID)")]
        public string TargetId;
        
        [Tooltip("Optional elemental target (e.g., Perform 5 fusions of Fire)")]
        public ElementType TargetElement;

        [Tooltip("Minimum Difficulty Index required for this objective to progress (0 = Normal)")]
        public int RequiredDifficultyIndex;
    }
}
