namespace Forge.Core.Enums
{
    /// <summary>
    /// Modo de jogar uma carta (CardDefSO.DefaultPlayType).
    /// Nenhum valor é lido pelo código: o campo só existe nos dados das cartas.
    /// </summary>
    public enum PlayType
    {
    }
}
