namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Categoria de um efeito de clima no dropdown do Inspector (WeatherEffectEntry.Category).
    /// </summary>
    public enum WeatherEffectCategory
    {
        Atmosphere
    }
}
