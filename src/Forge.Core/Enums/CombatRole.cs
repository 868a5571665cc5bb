namespace Forge.Core.Enums
{
    /// <summary>
    /// Papel de combate de uma unidade (UnitStatsSO.Role): define a linha na formação
    /// (FormationSolver) e o multiplicador de aggro (CombatTimingConfig).
    /// </summary>
    public enum CombatRole
    {
        Frontline,
        Midline,
        Backline,
        Assassin
    }
}
