namespace Forge.Core.Data.Cosmetics
{
    /// <summary>
    /// Slot a cosmetic occupies on the unit (CosmeticSO.Type).
    /// </summary>
    public enum CosmeticType
    {
        Hat,
        Face
    }
}
