// Stand-in for Unity's Plane (UnityEngine): a real infinite plane (unit normal and distance) with ray casting, written from the game's callers.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;

        /// <summary>Plane through inPoint, facing inNormal.</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        public Plane(Vector3 inNormal, float d)
        {
            m_Normal = inNormal.normalized;
            m_Distance = d;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        /// <summary>Signed distance from the origin to the plane, measured against the normal.</summary>
        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }

        /// <summary>
        /// Where the ray meets the plane: true with enter = distance along the ray when it hits in front;
        /// false with enter = 0 when parallel, false with a negative enter when the plane is behind.
        /// </summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, m_Normal);
            float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(along, 0f))
            {
                enter = 0f;
                return false;
            }
            enter = toPlane / along;
            return enter > 0f;
        }
    }
}
