namespace Forge.Core.Data.Quests
{
    /// <summary>
    /// Lifetime of a quest (QuestSO.Scope): Profile quests persist across runs,
    /// Run quests are tracked in the current run's save only.
    /// </summary>
    public enum QuestScope
    {
        Profile,
        Run
    }
}
