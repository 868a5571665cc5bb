namespace Forge.Core.Abilities
{
    /// <summary>
    /// Where the zone of a CreateZoneEffect is created.
    /// </summary>
    public enum ZonePosition
    {
        AtCaster,
        AtTarget,
        AtPosition,
        BetweenCasterAndTarget
    }
}
