namespace Forge.Core.Infrastructure.Cursor
{
    /// <summary>
    /// Cursores resolvidos pelo CursorManager (sprites e hotspots no CursorConfigSO).
    /// </summary>
    public enum CursorType
    {
        Default,
        HoverInteractable,
        HoverBlocked,
        Drag
    }
}
