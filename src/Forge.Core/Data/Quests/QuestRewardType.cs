namespace Forge.Core.Data.Quests
{
    /// <summary>
    /// Reward granted when a quest completes (QuestReward.RewardType), applied by QuestManager.
    /// </summary>
    public enum QuestRewardType
    {
        PersistentGold,
        RunGold,
        UnlockSpecificShiny,
        SpecificRelic,
        IncreaseBenchSlot,
        UnlockCosmetic,
        UnlockSynergy,
        UnlockAdvisor,
        UnlockLevel
    }
}
