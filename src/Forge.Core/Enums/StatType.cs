namespace Forge.Core.Enums
{
    /// <summary>
    /// Atributos de combate de uma unidade (UnitEntity.GetCalculatedStat, StatModData dos status effects,
    /// bônus de absorção em StatModifierCalculator).
    /// </summary>
    public enum StatType
    {
        Attack,
        Health,
        Defense,
        Speed,
        AttackSpeed,
        CritChance,
        CritDamage,
        DodgeChance,
        ArmorPenetration
    }
}
