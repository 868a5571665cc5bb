namespace Forge.Core.Abilities.Projectiles
{
    /// <summary>
    /// Família de um template de projétil (ProjectileTemplate.Type).
    /// </summary>
    public enum ProjectileType
    {
        Arrow,
        Bolt,
        Orb,
        Missile,
        Bullet,
        Wave
    }
}
