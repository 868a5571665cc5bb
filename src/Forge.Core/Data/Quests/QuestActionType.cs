namespace Forge.Core.Data.Quests
{
    /// <summary>
    /// Player action that advances a quest objective (QuestObjective.ActionType), reported by QuestManager.
    /// </summary>
    public enum QuestActionType
    {
        PerformFusion,
        PurchaseElement,
        DiscoverUnit,
        DiscoverShiny,
        WinRunAtHonorLevel,
        DefeatBoss,
        UnlockHonorLevel,
        KillEnemies,
        DealDamage,
        HealAmount,
        SpendGold,
        ClearWave
    }
}
