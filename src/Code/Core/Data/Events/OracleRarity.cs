namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Raridade de um evento do oráculo (HonorOracleEventSO.Rarity).
    /// Nenhum valor é lido pelo código: o campo só existe nos dados dos eventos.
    /// </summary>
    public enum OracleRarity
    {
    }
}
