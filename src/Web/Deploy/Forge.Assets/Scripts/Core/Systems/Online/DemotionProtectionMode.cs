namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// How much protection a rank gives when losing matches.
    /// </summary>
    public enum DemotionProtectionMode
    {
        TierFloor,
        MatchShield,
        Disabled
    }
}
