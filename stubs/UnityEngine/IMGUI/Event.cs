// Stand-in for Unity's IMGUI Event and EventType (UnityEngine): Event.current is a Layout event, or a KeyDown event with the
// key pressed this frame (read from the stand-in's input state), so OnGUI code that checks typed keys sees them.
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        static Event _current;
        static int _currentFrame = -1;

        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; } = KeyCode.None;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        /// <summary>Marks the event used: later readers this frame see EventType.Used.</summary>
        public void Use() => type = EventType.Used;

        /// <summary>The event of this frame: KeyDown for the first key pressed this frame (lowest KeyCode), else Layout.</summary>
        internal static void Reset() { _current = null; _currentFrame = -1; }

        public static Event current
        {
            get
            {
                var key = InputState.Down.Count > 0 ? InputState.Down.Min() : KeyCode.None;
                bool stale = _current == null || _currentFrame != Time.frameCount || (_current.type != EventType.Used && _current.keyCode != key);
                if (stale)
                {
                    _current = key != KeyCode.None ? new Event { type = EventType.KeyDown, keyCode = key } : new Event { type = EventType.Layout };
                    _currentFrame = Time.frameCount;
                }
                return _current;
            }
        }
    }
}
