namespace Forge.Core.Abilities
{
    /// <summary>
    /// De qual time vêm os candidatos a alvo de uma habilidade (AbilitySO.GetCandidates).
    /// </summary>
    public enum TargetTeam
    {
        Self,
        Allies,
        AlliesExcludingSelf,
        Enemies,
        All
    }
}
