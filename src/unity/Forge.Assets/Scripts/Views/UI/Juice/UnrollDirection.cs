/*
 * Directions an unroll can expand from; the default is Center.
 */
namespace Forge.View.UI.Juice
{
    public enum UnrollDirection
    {
        Center,
        LeftToRight,
        RightToLeft
    }
}
