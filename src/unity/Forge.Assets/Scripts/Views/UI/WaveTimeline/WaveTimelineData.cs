using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Forge.View.UI.WaveTimeline
{
    public enum WaveNodeState
    {
        Completed,
        Current,
        Future
    }

    /// <summary>
    /// Data container representing upcoming encounters for wave previews.
    /// </summary>
    [Serializable]
    public struct WavePreviewData
    {
        public int WaveIndex;
        public string DisplayName;
        public float DifficultyRating;
    }
}
