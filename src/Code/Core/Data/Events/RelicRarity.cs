namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Raridade de uma relíquia (HonorRelicSO.Rarity), da mais comum à mais rara; Cursed à parte.
    /// Pesos de sorteio em HonorRunConfigSO.GetRarityWeight, cores em HonorRelicSO.GetRarityColor.
    /// </summary>
    public enum RelicRarity
    {
        Common,
        Uncommon,
        Rare,
        Legendary,
        Cursed
    }
}
