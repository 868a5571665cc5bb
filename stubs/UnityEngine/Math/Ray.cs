// Stand-in for Unity's Ray (UnityEngine): an origin and a unit direction, written from the game's callers.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        /// <summary>The direction is stored normalised.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        /// <summary>The point at distance units along the ray.</summary>
        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString()
            => "Origin: " + m_Origin.ToString() + ", Dir: " + m_Direction.ToString();
    }
}
