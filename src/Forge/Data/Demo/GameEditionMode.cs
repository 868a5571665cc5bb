namespace Forge.Core.Data.Demo
{
    /// <summary>
    /// Edição do jogo (DemoConfigSO.CurrentMode). Fora de Full, as block-lists da demo valem.
    /// </summary>
    public enum GameEditionMode
    {
        Full,
        Demo
    }
}
