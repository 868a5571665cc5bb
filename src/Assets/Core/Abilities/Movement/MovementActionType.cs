namespace Forge.Core.Abilities
{
    /// <summary>
    /// Kind of movement performed by a MovementActionEffect.
    /// Dash, Leap and Teleport move the caster; Knockback and Pull move the targets.
    /// </summary>
    public enum MovementActionType
    {
        Dash,
        Leap,
        Teleport,
        Knockback,
        Pull
    }
}
