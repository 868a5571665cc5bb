// Stand-in for Unity's AnimationCurve (UnityEngine): a real keyed curve evaluated by cubic Hermite interpolation of its keys' tangents, written from the game's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        // Always kept sorted by time.
        private List<Keyframe> m_Curve = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>A copy of the keys, in time order; setting replaces them all.</summary>
        public Keyframe[] keys
        {
            get => m_Curve.ToArray();
            set
            {
                m_Curve = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                m_Curve.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Curve.Count;

        /// <summary>Inserts the key in time order and returns its index; -1 if a key already sits at that time.</summary>
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Curve.Count && m_Curve[i].time < key.time) i++;
            if (i < m_Curve.Count && m_Curve[i].time == key.time) return -1;
            m_Curve.Insert(i, key);
            return i;
        }

        /// <summary>Adds a key whose tangents follow the slope of the curve at that time.</summary>
        public int AddKey(float time, float value)
        {
            float slope = Slope(time);
            return AddKey(new Keyframe(time, value, slope, slope));
        }

        private float Slope(float time)
        {
            const float h = 1e-3f;
            if (m_Curve.Count < 2) return 0f;
            return (Evaluate(time + h) - Evaluate(time - h)) / (2f * h);
        }

        /// <summary>
        /// Value of the curve at time. Outside the keys the end values hold (Unity's default clamp);
        /// between two keys a cubic Hermite spline uses the left key's out-tangent and the right key's
        /// in-tangent; an infinite tangent makes a step.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = m_Curve.Count;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Curve[0].time) return m_Curve[0].value;
            if (time >= m_Curve[n - 1].time) return m_Curve[n - 1].value;

            int i = 1;
            while (m_Curve[i].time < time) i++;
            Keyframe k0 = m_Curve[i - 1], k1 = m_Curve[i];

            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;

            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }

        /// <summary>Straight line between two keys.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, slope),
                new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>S-shaped curve: flat tangents at both ends.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, 0f),
                new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
