namespace Forge.Core.Abilities
{
    /// <summary>
    /// Como os alvos são escolhidos entre os candidatos (AbilitySO.ApplyTargetSelection).
    /// </summary>
    public enum TargetSelection
    {
        CurrentTarget,      // Alvo atual do conjurador (senão o mais próximo)
        Self,
        Nearest,
        Farthest,
        LowestHP,
        HighestHP,
        LowestHPPercent,
        HighestHPPercent,
        LowestAttack,
        HighestAttack,
        Random,
        All
    }
}
