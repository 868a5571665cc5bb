namespace Forge.Core.Abilities
{
    /// <summary>
    /// Atributo com bônus permanente acumulado na unidade (PermanentStatTracker, PermanentStatBonusEffect).
    /// </summary>
    public enum PermanentStatType
    {
        Attack,
        MaxHP,
        Defense,
        Speed,
        AttackSpeed,
        CritChance
    }
}
