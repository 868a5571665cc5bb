/*
 * Kinds of cinematic camera shot; a default value is StaticForward.
 */
using UnityEngine;

namespace Forge.View.CameraSystems
{
    public enum CinematicShotType
    {
        StaticForward,
        DollyIn,
        DollyOut,
        TrackingLateralRight,
        TrackingLateralLeft,
        AerialPan,
        UnitFocus
    }
}
