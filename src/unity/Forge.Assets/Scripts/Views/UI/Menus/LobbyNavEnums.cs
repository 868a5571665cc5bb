namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Top-level navigation tabs in the lobby screen.
    /// Ordered for display.
    /// </summary>
    public enum LobbyTab
    {
        Play,       // Normal / Ranked sub-navigation
        Glossary,   // Element/Status/Synergy encyclopedia
        Quests,     // Active daily quests
        Cosmetics,  // Cosmetic shop
        History     // Match history + replay
    }

    /// <summary>
    /// Sub-tabs inside the Play context panel.
    /// </summary>
    public enum PlaySubTab
    {
        Normal,
        Ranked
    }
}
