// Stand-in for a gamepad plugged into Unity's Input System (UnityEngine.InputSystem): the player's and the tests' feed of gamepad input, outside Unity's own names. A fed change shows in the next engine frame, as a real device's state shows at the next input update.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Feeds gamepad input. Buttons are named by their Gamepad control paths or property names: buttonSouth, buttonEast, buttonWest,
    /// buttonNorth, leftShoulder, rightShoulder, leftTrigger, rightTrigger, start (startButton), select (selectButton),
    /// leftStickPress (leftStickButton), rightStickPress (rightStickButton), dpad/up, dpad/down, dpad/left, dpad/right
    /// (the sticks stay centred). Feeding connects a gamepad (Gamepad.current) at once; Engine.Reset unplugs it.
    /// </summary>
    public static class StandInGamepad
    {
        /// <summary>A full press: the button is down (wasPressedThisFrame) during the next frame and released (wasReleasedThisFrame) the frame after.</summary>
        public static void Press(string button)
        {
            var name = GamepadFeed.ButtonName(button);
            var state = GamepadFeed.Connect().State;
            int next = Time.frameCount + 1;
            state.Enqueue(next, name, true);
            state.Enqueue(next + 1, name, false);
        }
    }

    /// <summary>The fed gamepad and its state, frame-stamped so that reads in any order within a frame agree.</summary>
    internal static class GamepadFeed
    {
        static readonly string[] Buttons =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "start", "select", "leftStickPress", "rightStickPress", "dpad/up", "dpad/down", "dpad/left", "dpad/right",
        };
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "startButton", "start" }, { "selectButton", "select" },
            { "leftStickButton", "leftStickPress" }, { "rightStickButton", "rightStickPress" },
        };

        static Gamepad _current;
        // A hidden object that Engine.Reset destroys like every other: once it is gone, the gamepad is unplugged.
        static GameObject _resetToken;
        static bool _tokenMade;

        internal static Gamepad Current
        {
            get { CheckReset(); return _current; }
        }

        internal static Gamepad Connect()
        {
            CheckReset();
            if (_resetToken == null)
            {
                _resetToken = new GameObject("[StandIn Gamepad]") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_resetToken);
                _tokenMade = true;
            }
            return _current ?? (_current = new Gamepad());
        }

        static void CheckReset()
        {
            if (_tokenMade && _resetToken == null) { _tokenMade = false; _resetToken = null; _current = null; }
        }

        static string Normalize(string s)
        {
            s = (s ?? "").Trim();
            if (s.StartsWith("<Gamepad>/", StringComparison.OrdinalIgnoreCase)) s = s.Substring("<Gamepad>/".Length);
            return s;
        }

        internal static string ButtonName(string button)
        {
            var s = Normalize(button);
            if (Aliases.TryGetValue(s, out var alias)) return alias;
            foreach (var b in Buttons) if (string.Equals(b, s, StringComparison.OrdinalIgnoreCase)) return b;
            throw new ArgumentException($"Unknown gamepad button '{button}'. Known: {string.Join(", ", Buttons)}.");
        }

        internal sealed class State
        {
            sealed class Button { public bool Held; public int DownFrame = -1, UpFrame = -1; }
            struct Change { public int Frame; public string Control; public bool Down; }

            readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
            readonly List<Change> _pending = new List<Change>();
            int _updatedFrame = -1;
            int _syncedFrame = -1;

            internal void Enqueue(int frame, string control, bool down)
            {
                int i = _pending.Count;
                while (i > 0 && _pending[i - 1].Frame > frame) i--;
                _pending.Insert(i, new Change { Frame = frame, Control = control, Down = down });
            }

            /// <summary>Applies the changes due by this frame, each at its own frame.</summary>
            void Sync()
            {
                int frame = Time.frameCount;
                if (frame == _syncedFrame) return;
                _syncedFrame = frame;
                while (_pending.Count > 0 && _pending[0].Frame <= frame)
                {
                    var c = _pending[0];
                    _pending.RemoveAt(0);
                    var b = Get(c.Control);
                    if (b.Held == c.Down) continue;
                    b.Held = c.Down;
                    if (c.Down) b.DownFrame = c.Frame; else b.UpFrame = c.Frame;
                    _updatedFrame = c.Frame;
                }
            }

            Button Get(string name)
            {
                if (!_buttons.TryGetValue(name, out var b)) _buttons[name] = b = new Button();
                return b;
            }

            internal bool Held(string name) { Sync(); return Get(name).Held; }
            internal bool PressedThisFrame(string name) { Sync(); return Get(name).DownFrame == Time.frameCount; }
            internal bool ReleasedThisFrame(string name) { Sync(); return Get(name).UpFrame == Time.frameCount; }
            internal bool UpdatedThisFrame() { Sync(); return _updatedFrame == Time.frameCount; }
        }
    }
}
