/*
 * Maps each GamepadShortcutType to a control on the current gamepad, both to check whether it was
 * pressed this frame and to get a short on-screen label. Both methods switch over the same enum,
 * so a new value needs a case in each. Values with no case fall through to false and to an empty
 * string.
 */
using UnityEngine.InputSystem;
namespace Forge.View.UI.Juice
{
    public static class GamepadShortcutUtility
    {
        public static bool IsShortcutPressedThisFrame(GamepadShortcutType shortcut)
        {
            // None and the absence of any gamepad both return false at once, so callers can poll
            // every frame without checking for a device first. Gamepad.current is the Input
            // System's most recently used or added gamepad.
            if (shortcut == GamepadShortcutType.None || UnityEngine.InputSystem.Gamepad.current == null) return false;

            // wasPressedThisFrame is true only in the frame the press began, so a held button
            // reports once rather than every frame. The analog triggers count as pressed when they
            // cross the Input System's press threshold.
            return shortcut switch
            {
                GamepadShortcutType.ButtonSouth => UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame,
                GamepadShortcutType.ButtonEast => UnityEngine.InputSystem.Gamepad.current.buttonEast.wasPressedThisFrame,
                GamepadShortcutType.ButtonWest => UnityEngine.InputSystem.Gamepad.current.buttonWest.wasPressedThisFrame,
                GamepadShortcutType.ButtonNorth => UnityEngine.InputSystem.Gamepad.current.buttonNorth.wasPressedThisFrame,
                GamepadShortcutType.LeftShoulder => UnityEngine.InputSystem.Gamepad.current.leftShoulder.wasPressedThisFrame,
                GamepadShortcutType.RightShoulder => UnityEngine.InputSystem.Gamepad.current.rightShoulder.wasPressedThisFrame,
                GamepadShortcutType.LeftTrigger => UnityEngine.InputSystem.Gamepad.current.leftTrigger.wasPressedThisFrame,
                GamepadShortcutType.RightTrigger => UnityEngine.InputSystem.Gamepad.current.rightTrigger.wasPressedThisFrame,
                GamepadShortcutType.Start => UnityEngine.InputSystem.Gamepad.current.startButton.wasPressedThisFrame,
                GamepadShortcutType.Select => UnityEngine.InputSystem.Gamepad.current.selectButton.wasPressedThisFrame,
                GamepadShortcutType.DpadUp => UnityEngine.InputSystem.Gamepad.current.dpad.up.wasPressedThisFrame,
                GamepadShortcutType.DpadDown => UnityEngine.InputSystem.Gamepad.current.dpad.down.wasPressedThisFrame,
                GamepadShortcutType.DpadLeft => UnityEngine.InputSystem.Gamepad.current.dpad.left.wasPressedThisFrame,
                GamepadShortcutType.DpadRight => UnityEngine.InputSystem.Gamepad.current.dpad.right.wasPressedThisFrame,
                GamepadShortcutType.LeftStickClick => UnityEngine.InputSystem.Gamepad.current.leftStickButton.wasPressedThisFrame,
                GamepadShortcutType.RightStickClick => UnityEngine.InputSystem.Gamepad.current.rightStickButton.wasPressedThisFrame,
                _ => false
            };
        }

        public static string GetShortcutLabel(GamepadShortcutType shortcut)
        {
            // Face buttons are labelled by position: south is A, east is B, west is X and north is
            // Y. None and any unmatched value give an empty string.
            return shortcut switch
            {
                GamepadShortcutType.ButtonSouth => "A",
                GamepadShortcutType.ButtonEast => "B",
                GamepadShortcutType.ButtonWest => "X",
                GamepadShortcutType.ButtonNorth => "Y",
                GamepadShortcutType.LeftShoulder => "LB",
                GamepadShortcutType.RightShoulder => "RB",
                GamepadShortcutType.LeftTrigger => "LT",
                GamepadShortcutType.RightTrigger => "RT",
                GamepadShortcutType.Start => "START",
                GamepadShortcutType.Select => "BACK",
                GamepadShortcutType.DpadUp => "DPAD ▲",
                GamepadShortcutType.DpadDown => "DPAD ▼",
                GamepadShortcutType.DpadLeft => "DPAD ◀",
                GamepadShortcutType.DpadRight => "DPAD ▶",
                GamepadShortcutType.LeftStickClick => "LS",
                GamepadShortcutType.RightStickClick => "RS",
                _ => string.Empty
            };
        }
    }
}
