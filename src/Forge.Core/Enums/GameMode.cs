namespace Forge.Core.Enums
{
    /// <summary>
    /// Modo da partida em curso (GameLoopManager.CurrentGameMode).
    /// Lobby é o padrão do GameLoopManager; Honor e Ranked são os modos IsHonorOrRanked
    /// (selos, relíquias, oráculo, seleção de advisor).
    /// </summary>
    public enum GameMode
    {
        Lobby,
        Honor,
        Ranked
    }
}
