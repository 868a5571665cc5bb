namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Tipo de um modificador global de evento Wu Xing (GlobalModifier.Type).
    /// Só é exibido pelo nome ("global_mod_{tipo}"); nenhum valor é lido pelo código.
    /// </summary>
    public enum GlobalModifierType
    {
    }
}
