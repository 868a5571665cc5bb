namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Categoria de uma relíquia (HonorRelicSO.Category).
    /// </summary>
    public enum RelicCategory
    {
        Utility
    }
}
