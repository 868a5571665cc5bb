namespace Forge.Core.Enums
{
    /// <summary>
    /// Lado de uma unidade no combate. Player é o padrão de UnitEntity (_team = Team.Player).
    /// </summary>
    public enum Team
    {
        Player,
        Enemy
    }
}
