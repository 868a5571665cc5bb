using UnityEngine;
using DG.Tweening;
using TMPro;
using Forge.Core.Systems.Events;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Visual states for a single timeline node relative to the current run position.
    /// </summary>
    public enum TimelineNodeState
    {
        Past,    // Completed wave
        Current, // Active wave being fought
        Future,  // Upcoming wave preview
        Hidden   // Outside visible window
    }
}
