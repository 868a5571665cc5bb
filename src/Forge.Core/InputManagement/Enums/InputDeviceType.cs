namespace Forge.Core.InputManagement
{
    /// <summary>
    /// Represents the type of input device currently being used by the player.
    /// </summary>
    public enum InputDeviceType
    {
        /// <summary>
        /// Standard Keyboard and Mouse input.
        /// </summary>
        MouseKeyboard,

        /// <summary>
        /// Gamepad / Controller input (Xbox, PlayStation, Switch Pro).
        /// </summary>
        Gamepad
    }
}
