/*
 * Data asset for one Honor Mode level. It bundles display text with matching localization keys,
 * card art, an unlock rule, the run and enemy configuration assets, and an optional background
 * prefab.
 */
using UnityEngine;
using Forge.Core.Data.GameMode;

namespace Forge.Core.Data.HonorMode
{
    [CreateAssetMenu(fileName = "HonorLevelConfig", menuName = "Forge/Honor/Level Config", order = 1)]
    public class HonorLevelConfigSO : ScriptableObject
    {
        [Header("Level Information")]
        public string LevelName;
        /// <summary>
        /// Each display string has a parallel localization key, so both need to be kept in step.
        /// </summary>
        public string LevelNameLocKey;
        [TextArea]
        public string LevelDescription;
        public string LevelDescriptionLocKey;
        public Sprite CardArtwork;

        [Header("Unlock Conditions")]
        public LevelUnlockConditionType UnlockCondition;
        [Tooltip("Map required to be beaten. Only used if UnlockCondition is RequirePreviousMapDifficulty")]
        public HonorLevelConfigSO RequiredMap;
        [Tooltip("Minimum difficulty index required to be beaten on the Required Map")]
        public int RequiredDifficultyIndex;
        [Tooltip("Quest ID required to be completed. Only used if UnlockCondition is RequireQuestCompleted")]
        public string RequiredQuestId;

        [Header("Game Mode Configuration")]
        [Tooltip("The core configuration for economy, seal damage, rules etc.")]
        public HonorRunConfigSO RunConfig;

        [Tooltip("The timeline and AI configuration for enemy waves.")]
        public HonorAITeamConfigSO Enemies;

        [Header("Environment")]
        [Tooltip("Optional prefab to instantiate as the background environment for this level.")]
        public GameObject BackgroundPrefab;
    }
}
