namespace Forge.Core.Abilities
{
    /// <summary>
    /// Where a caster movement (Dash/Leap/Teleport) ends, relative to caster and target.
    /// </summary>
    public enum MovementDestination
    {
        ToTarget,
        BehindTarget,
        FromTargetToCaster,
        AwayFromCaster
    }
}
