/*
 * Animation styles a unit can use; Balanced is the default value.
 */
using UnityEngine;

namespace Forge.View.Animation
{
    public enum AnimationPersonality
    {
        Balanced,
        Aggressive,
        Calm,
        Energetic,
        Heavy
    }
}
