/*
 * Visual states of a bench slot; Hidden is the default value.
 */
namespace Forge.Core.Systems.Bench
{
    public enum SlotVisualState
    {
        Hidden,
        Idle,
        HoverEmpty,
        HoverSwap,
        HoverMerge,
        DropSuccess,
        DropFail
    }
}
