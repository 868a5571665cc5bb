using System;

namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// Global static event bus for tutorial bench slot notifications.
    /// BenchSlot instances call NotifySlotOccupied() when a card lands.
    /// TutorialManager subscribes via BenchSlotEvents.OnAnySlotOccupied.
    /// </summary>
    public static class BenchSlotEvents
    {
        public static event Action OnAnySlotOccupied;

        /// <summary>Called when a bench slot becomes occupied.</summary>
        public static void NotifySlotOccupied() => OnAnySlotOccupied?.Invoke();
    }
}
