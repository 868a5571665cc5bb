/*
 * Enum of five platform targets; Offline is the default zero value.
 */
namespace Forge.Core.Data.Platform
{
    public enum TargetPlatform
    {
        Offline,
        Steam,
        Firebase,
        EpicGames,
        NintendoSwitch
    }
}
