namespace Forge.Core.Abilities.Projectiles
{
    /// <summary>
    /// Modelo visual de um projétil (ProjectileTemplate.ModelType).
    /// Custom usa ProjectileTemplate.CustomMesh; Sprite usa ProjectileTemplate.CustomSprite.
    /// </summary>
    public enum ProjectileModelType
    {
        Sphere,
        Cube,
        Capsule,
        Quad,
        Custom,
        Sprite
    }
}
