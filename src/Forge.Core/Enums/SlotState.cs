namespace Forge.Core.Enums
{
    /// <summary>
    /// Estado lógico de um slot do banco durante o arrasto (BenchSlot.SetState),
    /// convertido em SlotVisualState para o feedback visual.
    /// </summary>
    public enum SlotState
    {
        Idle,
        HoverEmpty,
        HoverSwap,
        HoverMerge
    }
}
