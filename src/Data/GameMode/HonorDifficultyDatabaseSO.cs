/*
 * Ordered list of difficulty assets, where each difficulty's index is its position in the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Data.GameMode
{
    [CreateAssetMenu(fileName = "HonorDifficultyDatabase", menuName = "Forge/Honor Mode/Difficulty Database")]
    public class HonorDifficultyDatabaseSO : ScriptableObject
    {
        [Tooltip("Lista de dificuldades ordenadas (0 = Normal, 1 = Hard, etc)")]
        public List<HonorDifficultyConfigSO> Difficulties = new List<HonorDifficultyConfigSO>();

        public int Count => Difficulties.Count;

        /// <summary>
        /// An index that is negative or past the end returns null instead of throwing, so callers
        /// must check for null.
        /// </summary>
        public HonorDifficultyConfigSO GetDifficulty(int index)
        {
            if (index >= 0 && index < Difficulties.Count)
                return Difficulties[index];
            return null;
        }
    }
}
