/*
 * Position, rotation and maximum health kept for putting a unit back in place.
 */
using UnityEngine;

namespace Forge.Core.Systems.Lobby
{
    public struct UnitResetData
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float MaxHealth;
    }
}
