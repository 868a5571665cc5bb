namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Categoria de um evento do oráculo (HonorOracleEventSO.Category).
    /// </summary>
    public enum OracleEventCategory
    {
        Dilemma
    }
}
