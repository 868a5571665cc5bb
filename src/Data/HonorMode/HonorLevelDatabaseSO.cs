/*
 * Ordered catalogue of Honor Mode levels, exposed read-only. A level's index is its position in
 * the list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Forge.Core.Data.HonorMode
{
    [CreateAssetMenu(fileName = "HonorLevelDatabase", menuName = "Forge/Data/GameMode/Honor Level Database", order = 0)]
    public class HonorLevelDatabaseSO : ScriptableObject
    {
        [Header("Levels Configuration")]
        [Tooltip("Lista de todas as fases disponíveis no Honor Mode. A ordem aqui dita a ordem no carrossel e os índices.")]
        [SerializeField] private List<HonorLevelConfigSO> _levels = new List<HonorLevelConfigSO>();

        public IReadOnlyList<HonorLevelConfigSO> Levels => _levels;

        public int Count => _levels.Count;

        /// <summary>
        /// This clamps instead of failing: with 3 levels, index -1 returns level 0 and index 7
        /// returns level 2. Only a null or empty list returns null, though the chosen entry can
        /// itself be null.
        /// </summary>
        public HonorLevelConfigSO GetLevelSafe(int index)
        {
            if (_levels == null || _levels.Count == 0) return null;
            index = Mathf.Clamp(index, 0, _levels.Count - 1);
            return _levels[index];
        }

        public IReadOnlyList<HonorLevelConfigSO> GetAvailableLevels()
        {
            if (_levels == null) return new List<HonorLevelConfigSO>();
            // Skips null entries and levels the demo restriction service blocks, and builds a new
            // list. Its indices can therefore differ from those of Levels.
            return _levels.Where(l => l != null && !Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsLevelBlocked(l)).ToList();
        }
    }
}
