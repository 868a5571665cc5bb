/*
 * Enum of three board navigation modes; Inspecting is the default zero value.
 */
namespace Forge.Core.InputManagement
{
    public enum BoardNavMode
    {
        Inspecting,
        MovingUnit,
        PlacingCard
    }
}
