// Stand-in for Unity's Input System devices (UnityEngine.InputSystem): Keyboard and Mouse always exist (a desktop) and read the engine stand-in's InputState; Gamepad.current is null until StandInGamepad feeds a gamepad input.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    /// <summary>An input device.</summary>
    public abstract class InputDevice : InputControl
    {
        internal InputDevice() { }
        /// <summary>True when the device's state changed in this frame.</summary>
        public bool wasUpdatedThisFrame => UpdatedThisFrame();
        internal abstract bool UpdatedThisFrame();
    }

    /// <summary>The keyboard: its keys are the engine stand-in's KeyCodes (enterKey is KeyCode.Return).</summary>
    public class Keyboard : InputDevice
    {
        static readonly Keyboard Instance = new Keyboard();
        public static Keyboard current => Instance;

        /// <summary>
        /// Only these sixteen controls exist here, while Unity's Keyboard has a control for every
        /// key.
        /// </summary>
        public AnyKeyControl anyKey { get; }
        public KeyControl spaceKey { get; }
        public KeyControl enterKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl tabKey { get; }
        public KeyControl deleteKey { get; }
        public KeyControl upArrowKey { get; }
        public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; }
        public KeyControl rightArrowKey { get; }
        public KeyControl aKey { get; }
        public KeyControl dKey { get; }
        public KeyControl eKey { get; }
        public KeyControl qKey { get; }
        public KeyControl sKey { get; }
        public KeyControl wKey { get; }

        Keyboard()
        {
            anyKey = new AnyKeyControl(AnyHeld, () => AnyHeld() && !AnyHeldBefore(), () => !AnyHeld() && AnyHeldBefore());
            spaceKey = Key(KeyCode.Space);
            enterKey = Key(KeyCode.Return);
            escapeKey = Key(KeyCode.Escape);
            tabKey = Key(KeyCode.Tab);
            deleteKey = Key(KeyCode.Delete);
            upArrowKey = Key(KeyCode.UpArrow);
            downArrowKey = Key(KeyCode.DownArrow);
            leftArrowKey = Key(KeyCode.LeftArrow);
            rightArrowKey = Key(KeyCode.RightArrow);
            aKey = Key(KeyCode.A);
            dKey = Key(KeyCode.D);
            eKey = Key(KeyCode.E);
            qKey = Key(KeyCode.Q);
            sKey = Key(KeyCode.S);
            wKey = Key(KeyCode.W);
        }

        static KeyControl Key(KeyCode code) =>
            new KeyControl(() => InputState.Held.Contains(code), () => InputState.Down.Contains(code), () => InputState.Up.Contains(code));

        /// <summary>Keyboard keys only: the KeyCodes from Mouse0 on are mouse and joystick buttons.</summary>
        static bool IsKey(KeyCode k) => k != KeyCode.None && k < KeyCode.Mouse0;

        static bool AnyHeld()
        {
            foreach (var k in InputState.Held) if (IsKey(k)) return true;
            return false;
        }

        /// <summary>Whether any key was held in the previous frame: held now but not pressed this frame, or released this frame.</summary>
        static bool AnyHeldBefore()
        {
            foreach (var k in InputState.Held) if (IsKey(k) && !InputState.Down.Contains(k)) return true;
            foreach (var k in InputState.Up) if (IsKey(k)) return true;
            return false;
        }

        internal override bool UpdatedThisFrame()
        {
            foreach (var k in InputState.Down) if (IsKey(k)) return true;
            foreach (var k in InputState.Up) if (IsKey(k)) return true;
            return false;
        }
    }

    /// <summary>The mouse: position and buttons from InputState; delta is the change of position since the previous frame.</summary>
    public class Mouse : InputDevice
    {
        static readonly Mouse Instance = new Mouse();
        public static Mouse current => Instance;

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        /// <summary>
        /// Only the left and right buttons exist here; Unity's Mouse also has middleButton, scroll
        /// and further buttons.
        /// </summary>
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        Mouse()
        {
            position = new Vector2Control(() => InputState.MousePosition);
            delta = new Vector2Control(Delta);
            leftButton = Button(0);
            rightButton = Button(1);
        }

        static ButtonControl Button(int i) =>
            new ButtonControl(() => InputState.MouseHeld[i], () => InputState.MouseDown[i], () => InputState.MouseUp[i]);

        // The position is set between frames (by the player or a test), so the position seen at the first read of a frame is that
        // frame's; the delta is its difference from the position seen in the last frame that read it.
        static int _deltaFrame = -1;
        static Vector2 _lastPosition, _delta;

        static Vector2 Delta()
        {
            int frame = Time.frameCount;
            var pos = InputState.MousePosition;
            if (_deltaFrame < 0 || frame < _deltaFrame) { _lastPosition = pos; _delta = Vector2.zero; _deltaFrame = frame; }
            else if (frame != _deltaFrame) { _delta = pos - _lastPosition; _lastPosition = pos; _deltaFrame = frame; }
            return _delta;
        }

        internal override bool UpdatedThisFrame()
        {
            if (Delta() != Vector2.zero) return true;
            for (int i = 0; i < 3; i++) if (InputState.MouseDown[i] || InputState.MouseUp[i]) return true;
            return false;
        }
    }

    /// <summary>A gamepad, present once StandInGamepad has fed an input and until it disconnects it.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => GamepadFeed.Current;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        /// <summary>
        /// There is no rightStick here, which Unity's Gamepad has.
        /// </summary>
        public StickControl leftStick { get; }
        /// <summary>The pad's controls that a press reaches: its buttons, the d-pad's included.</summary>
        public IReadOnlyList<InputControl> allControls => _allControls;

        readonly List<InputControl> _allControls = new List<InputControl>();
        internal readonly GamepadFeed.State State = new GamepadFeed.State();

        internal Gamepad()
        {
            buttonSouth = Button("buttonSouth");
            buttonEast = Button("buttonEast");
            buttonWest = Button("buttonWest");
            buttonNorth = Button("buttonNorth");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            leftTrigger = Button("leftTrigger");
            rightTrigger = Button("rightTrigger");
            startButton = Button("start");
            selectButton = Button("select");
            leftStickButton = Button("leftStickPress");
            rightStickButton = Button("rightStickPress");
            dpad = new DpadControl(Button("dpad/up"), Button("dpad/down"), Button("dpad/left"), Button("dpad/right"));
            // The stick always reads zero here, whereas in Unity it reports the pad's stick.
            leftStick = new StickControl(() => Vector2.zero);
        }

        ButtonControl Button(string name)
        {
            var button = new ButtonControl(() => State.Held(name), () => State.PressedThisFrame(name), () => State.ReleasedThisFrame(name));
            _allControls.Add(button);
            return button;
        }

        internal override bool UpdatedThisFrame() => State.UpdatedThisFrame();
    }
}
