// Stand-in for Unity's Physics, RaycastHit and QueryTriggerInteraction (UnityEngine): real ray and overlap queries over the
// enabled colliders of live objects, nearest hit first, honouring layer masks and triggers; trigger messages at each physics step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        Vector3 m_Point;
        Vector3 m_Normal;
        float m_Distance;
        Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; m_Point = point; m_Normal = normal; m_Distance = distance;
        }

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        /// <summary>Unity's project default: queries hit triggers unless told otherwise.</summary>
        const bool QueriesHitTriggers = true;

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (triggers == QueryTriggerInteraction.Ignore) return false;
                if (triggers == QueryTriggerInteraction.UseGlobal && !QueriesHitTriggers) return false;
            }
            return true;
        }

        // ── Raycast ──
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit along the ray within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (ray.direction == Vector3.zero || maxDistance < 0f) return false;
            bool found = false;
            float best = maxDistance;
            foreach (var c in Collider.Live())
            {
                if (!Accepts(c, layerMask, queryTriggerInteraction)) continue;
                if (!c.Intersect(ray, out float d, out Vector3 n) || d > best) continue;
                if (found && d == best) continue;
                best = d;
                hitInfo = new RaycastHit(c, ray.GetPoint(d), n, d);
                found = true;
            }
            return found;
        }

        // ── Overlap ──
        /// <summary>The colliders touching or inside the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            float r2 = radius * radius;
            foreach (var c in Collider.Live())
            {
                if (!Accepts(c, layerMask, queryTriggerInteraction)) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= r2) result.Add(c);
            }
            return result.ToArray();
        }

        // ── Trigger messages ──
        // The pairs (a trigger and another collider, one of them on a Rigidbody) that overlapped at the last physics step.
        static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        /// <summary>The physics step (after FixedUpdate): OnTriggerEnter/OnTriggerExit to the scripts of both objects when a pair
        /// starts/stops overlapping. A pair whose collider was disabled, deactivated or destroyed is dropped without a message, as in Unity.</summary>
        internal static void SendTriggerMessages()
        {
            var live = Collider.Live();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var a in live)
            {
                if (!a.isTrigger) continue;
                foreach (var b in live)
                {
                    if (b == a || (b.isTrigger && b.GetInstanceID() < a.GetInstanceID())) continue; // two triggers: one pair
                    Rigidbody ra = a.Body, rb = b.Body;
                    if ((ra == null && rb == null) || ra == rb) continue;
                    if (Collider.Overlap(a, b)) now.Add((a, b));
                }
            }
            var before = _touching;
            _touching = now;
            foreach (var p in now) if (!before.Contains(p)) Send(p, "OnTriggerEnter");
            foreach (var p in before) if (!now.Contains(p) && p.Item1.IsQueryable && p.Item2.IsQueryable) Send(p, "OnTriggerExit");
        }

        static void Send((Collider, Collider) pair, string message)
        {
            foreach (var b in pair.Item1.GetComponents<MonoBehaviour>()) StandIn.Lifecycle.Call(b, message, pair.Item2);
            foreach (var b in pair.Item2.GetComponents<MonoBehaviour>()) StandIn.Lifecycle.Call(b, message, pair.Item1);
        }
    }
}
