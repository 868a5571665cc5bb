namespace Forge.Core.Infrastructure.Cursor
{
    /// <summary>
    /// Elemento de UI que decide o próprio cursor quando o ponteiro está sobre ele.
    /// O CursorManager procura esta interface (GetComponentInParent) antes das regras
    /// genéricas de botão/Selectable/carta.
    /// </summary>
    public interface ICursorTarget
    {
        /// <summary>Cursor a exibir sobre este elemento agora.</summary>
        CursorType GetCursorType();
    }
}
