namespace Forge.Core.Enums
{
    /// <summary>
    /// Tipo de carta (CardDefSO.Kind). Unit leva a uma criatura no banco;
    /// Consumable/Enchantment/Summon são aplicadas sobre uma unidade;
    /// Building/Trap são construídas num slot.
    /// </summary>
    public enum CardKind
    {
        Unit,
        Consumable,
        Building,
        Trap,
        Enchantment,
        Summon
    }
}
