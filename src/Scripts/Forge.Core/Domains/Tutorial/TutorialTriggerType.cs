namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// Game event that advances the tutorial to the next step (TutorialStepSO.AdvanceTrigger).
    /// </summary>
    public enum TutorialTriggerType
    {
        /// <summary>
        /// Unity stores enum fields by number, so inserting a member shifts every later stored
        /// trigger.
        /// </summary>
        PlayerConfirmed,    // The speech bubble's confirm button
        Automatic,          // After TutorialStepSO.AutoAdvanceDelay seconds
        UnitPurchased,
        UnitPlacedOnBench,
        UnitSold,
        UnitReturnedToHand,
        ShopClosed,
        BattlePressed       // Combat phase begins
    }
}
