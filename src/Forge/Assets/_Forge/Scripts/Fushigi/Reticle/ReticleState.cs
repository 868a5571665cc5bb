namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Representa o estado visual do reticle para comunicação
    /// com o player durante drag & drop.
    /// </summary>
    public enum ReticleState
    {
        Neutral,         // Estado padrão (não está over nada relevante)
        ValidDrop,       // Drop válido no board → reticle verde
        ValidMerge,      // Drop em cima de outra unit (possível merge) → reticle azul
        SwapUnit,        // Swap com unit compatível → reticle roxo
        Consumable,      // Soltando sobre consumable → reticle amarelo
        Invalid          // Drag cancelado ou área inválida → reticle vermelho
    }
}
