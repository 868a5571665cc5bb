namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// UI element (or 3D area) spotlighted by a tutorial step (TutorialStepSO.HighlightTarget),
    /// resolved by TutorialHighlightResolver. None = no spotlight.
    /// </summary>
    public enum TutorialHighlightTarget
    {
        /// <summary>
        /// Kept first so its value is 0: an unset target gives no spotlight.
        /// </summary>
        None,
        ShopPanel,
        ShopOpenButton,
        ShopCloseButton,
        PlayerHandArea,
        BenchSlotsArea,
        BattleButton,
        SellZone,
        ReturnZone
    }
}
