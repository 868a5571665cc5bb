namespace Forge.Core.Data.HonorMode
{
    /// <summary>
    /// How an Honor level becomes playable (HonorLevelConfigSO.UnlockCondition).
    /// RequirePreviousMapDifficulty uses RequiredMap/RequiredDifficultyIndex;
    /// RequireQuestCompleted uses RequiredQuestId.
    /// </summary>
    public enum LevelUnlockConditionType
    {
        AlwaysUnlocked,
        RequirePreviousMapDifficulty,
        RequireQuestCompleted
    }
}
