// Stand-in for Unity's Input System controls (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls): each control reads the live state of its device: keys and mouse from the engine stand-in's InputState, the gamepad from what StandInGamepad fed.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A control of a device (a key, a button, a stick); the device itself is one too.</summary>
    public abstract class InputControl
    {
        internal InputControl() { }
    }

    /// <summary>A control whose value is of type TValue.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl() { }
        /// <summary>The control's current value (this frame's state).</summary>
        public TValue ReadValue() => ReadCurrent();
        internal abstract TValue ReadCurrent();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A single float value.</summary>
    public class AxisControl : InputControl<float>
    {
        readonly Func<float> _read;
        internal AxisControl(Func<float> read) { _read = read; }
        internal override float ReadCurrent() => _read != null ? _read() : 0f;
    }

    /// <summary>A button: pressed or not, with the transitions of this frame.</summary>
    public class ButtonControl : AxisControl
    {
        readonly Func<bool> _held, _down, _up;
        internal ButtonControl(Func<bool> held, Func<bool> down, Func<bool> up) : base(null) { _held = held; _down = down; _up = up; }
        public bool isPressed => _held();
        public bool wasPressedThisFrame => _down();
        public bool wasReleasedThisFrame => _up();
        internal override float ReadCurrent() => isPressed ? 1f : 0f;
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(Func<bool> held, Func<bool> down, Func<bool> up) : base(held, down, up) { }
    }

    /// <summary>Pressed while any key of the keyboard is held.</summary>
    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(Func<bool> held, Func<bool> down, Func<bool> up) : base(held, down, up) { }
    }

    /// <summary>A two-dimensional value (a pointer position or delta).</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        internal override Vector2 ReadCurrent() => _read != null ? _read() : Vector2.zero;
    }

    /// <summary>A thumbstick: its value is the stick's deflection, each axis in -1..1.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(Func<Vector2> read) : base(read) { }
    }

    /// <summary>A directional pad: four buttons, read together as a vector (diagonals normalized, as Unity does).</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right) : base(null)
        {
            this.up = up; this.down = down; this.left = left; this.right = right;
        }

        internal override Vector2 ReadCurrent()
        {
            var v = new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
            return v.x != 0f && v.y != 0f ? v.normalized : v;
        }
    }
}
