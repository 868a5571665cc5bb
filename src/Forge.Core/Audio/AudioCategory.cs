namespace Forge.Core.Audio
{
    /// <summary>
    /// Categoria de um AudioCueSO: roteamento no AudioMixer e regras de pausa.
    /// SFX, Ambient e Voice pausam com o jogo (AudioCueSO.PausesWithGame); Music e UI não.
    /// </summary>
    public enum AudioCategory
    {
        SFX,
        Music,
        UI,
        Ambient,
        Voice
    }
}
