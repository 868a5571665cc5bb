// Stand-in for Unity's Rigidbody, RigidbodyConstraints and RigidbodyInterpolation (UnityEngine): a plain holder of the body's
// settings and velocities (nothing is simulated: no gravity, no forces); its position and MovePosition act on the Transform.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }

        /// <summary>The body's position, which is its Transform's.</summary>
        public Vector3 position
        {
            get => transform != null ? transform.position : Vector3.zero;
            // Writes the Transform at once; Unity moves the Transform only after the next physics
            // step.
            set { if (transform != null) transform.position = value; }
        }

        /// <summary>Moves the body to the position (at once: there is no physics step to wait for).</summary>
        public void MovePosition(Vector3 position) => this.position = position;
    }
}
