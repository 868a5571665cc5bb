namespace Forge.Core.Data
{
    /// <summary>
    /// Intensidade de um golpe para o "juice" de combate
    /// (hit stop e trauma de câmera em JuiceConfig).
    /// </summary>
    public enum HitIntensity
    {
        Light,
        Medium,
        Heavy,
        Critical
    }
}
