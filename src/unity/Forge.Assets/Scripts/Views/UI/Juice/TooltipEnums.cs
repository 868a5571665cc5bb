namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Where a tooltip is placed relative to its source.
    /// </summary>
    public enum TooltipAnchor
    {
        Mouse,
        Above,
        Below,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center
    }

    /// <summary>
    /// Priority of a tooltip request.
    /// </summary>
    public enum TooltipPriority
    {
        Low = 0,
        Normal = 50,
        High = 100,
        Critical = 200
    }
}
