// Stand-in for Unity's Collider family (UnityEngine: Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider):
// real shapes placed by their Transform (position, rotation, lossy scale), which Physics' queries, raycasts and trigger
// messages test against. Collision contacts are not simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        // Every collider made (scene objects, prefab assets, clones), held weakly; the queries keep the live, enabled ones.
        static readonly List<WeakReference<Collider>> All = new List<WeakReference<Collider>>();

        bool _enabled = true;

        protected Collider() { All.Add(new WeakReference<Collider>(this)); }

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }

        /// <summary>World-space axis-aligned bounds of the shape.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The point of the shape nearest to position (position itself when it is inside).</summary>
        internal abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Where a ray entering the shape from outside first meets it (no hit when it starts inside, as in Unity).</summary>
        internal abstract bool Intersect(Ray ray, out float distance, out Vector3 normal);

        internal bool IsQueryable => !_destroyed && _enabled && _gameObject != null && _gameObject.IsLive;

        /// <summary>The Rigidbody the collider belongs to (on its object or a parent), as Unity's attachedRigidbody.</summary>
        internal Rigidbody Body => GetComponentInParent<Rigidbody>();

        /// <summary>Whether two shapes touch: exact when one is a sphere (its centre against the other's nearest point), by their
        /// world bounds otherwise.</summary>
        internal static bool Overlap(Collider a, Collider b)
        {
            if (b is SphereCollider) { var t = a; a = b; b = t; }
            // For two non-sphere shapes this reports a touch whenever their world bounds meet, so
            // rotated boxes can touch here where Unity's exact shape test finds none.
            if (!(a is SphereCollider s)) return a.bounds.Intersects(b.bounds);
            var c = s.WorldCenter; float r = s.WorldRadius;
            return (b.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }

        /// <summary>The enabled colliders of live objects.</summary>
        internal static List<Collider> Live()
        {
            All.RemoveAll(w => !w.TryGetTarget(out var c) || c._destroyed);
            var list = new List<Collider>();
            foreach (var w in All) if (w.TryGetTarget(out var c) && c.IsQueryable) list.Add(c);
            return list;
        }

        // ── Shape helpers ──
        internal static Vector3 AbsScale(Transform t)
        {
            var s = t.lossyScale;
            return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }

        internal static Vector3 Axis(int direction) => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;

        /// <summary>Entering distance of a ray (unit direction) into a sphere; false when it misses or starts inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Ray against the box center ± size/2 in the transform's local space (rotated and scaled with it).</summary>
        internal static bool RayLocalBox(Transform tr, Vector3 center, Vector3 size, Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            var o = tr.InverseTransformPoint(ray.origin) - center;
            var d = tr.InverseTransformVector(ray.direction);
            var ext = new Vector3(Math.Abs(size.x) * 0.5f, Math.Abs(size.y) * 0.5f, Math.Abs(size.z) * 0.5f);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > ext[i]) return false;
                    continue;
                }
                float t1 = (-ext[i] - o[i]) / d[i], t2 = (ext[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            // Starting inside the box (or the box behind the ray) is no hit.
            if (axis < 0 || tMin < 0f) return false;
            distance = tMin;
            var n = Vector3.zero;
            n[axis] = sign;
            var sc = AbsScale(tr);
            normal = (tr.rotation * new Vector3(sc.x > 0f ? n.x / sc.x : n.x, sc.y > 0f ? n.y / sc.y : n.y, sc.z > 0f ? n.z / sc.z : n.z)).normalized;
            return true;
        }

        internal static Vector3 ClosestOnLocalBox(Transform tr, Vector3 center, Vector3 size, Vector3 position)
        {
            var p = tr.InverseTransformPoint(position) - center;
            var ext = new Vector3(Math.Abs(size.x) * 0.5f, Math.Abs(size.y) * 0.5f, Math.Abs(size.z) * 0.5f);
            var q = new Vector3(Mathf.Clamp(p.x, -ext.x, ext.x), Mathf.Clamp(p.y, -ext.y, ext.y), Mathf.Clamp(p.z, -ext.z, ext.z));
            return q == p ? position : tr.TransformPoint(center + q);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Renderer.TransformBounds(transform, new Bounds(center, size));
        internal override Vector3 ClosestPoint(Vector3 position) => ClosestOnLocalBox(transform, center, size, position);
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal) => RayLocalBox(transform, center, size, ray, out distance, out normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = AbsScale(transform); return Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z)); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override Vector3 ClosestPoint(Vector3 position)
        {
            var c = WorldCenter; float r = WorldRadius;
            var v = position - c;
            return v.sqrMagnitude <= r * r ? position : c + v.normalized * r;
        }
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            var c = WorldCenter;
            if (!RaySphere(ray.origin, ray.direction, c, WorldRadius, out distance)) return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The capsule in world space: the segment between its two sphere centres, and the radius.</summary>
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = AbsScale(t);
            int dir = Mathf.Clamp(direction, 0, 2);
            float axisScale = s[dir];
            float radial = Math.Max(s[(dir + 1) % 3], s[(dir + 2) % 3]);
            r = Math.Abs(radius) * radial;
            float half = Math.Max(0f, Math.Abs(height) * axisScale * 0.5f - r);
            var c = t.TransformPoint(center);
            var axis = t.rotation * Axis(dir);
            a = c - axis * half;
            b = c + axis * half;
        }

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        public override Bounds bounds
        {
            get
            {
                World(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.zero);
                bb.Encapsulate(b);
                bb.Expand(2f * r);
                return bb;
            }
        }

        internal override Vector3 ClosestPoint(Vector3 position)
        {
            World(out var a, out var b, out float r);
            var q = ClosestOnSegment(a, b, position);
            var v = position - q;
            return v.sqrMagnitude <= r * r ? position : q + v.normalized * r;
        }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            World(out var a, out var b, out float r);
            Vector3 o = ray.origin, d = ray.direction;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            // The cylinder between the two sphere centres.
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
            float h = qb * qb - qa * qc;
            if (baba > 1e-12f && qa > 1e-12f && h >= 0f)
            {
                float t = (-qb - (float)Math.Sqrt(h)) / qa;
                float y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba) best = t;
            }
            // The two end spheres.
            if (RaySphere(o, d, a, r, out float ta) && ta < best) best = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < best) best = tb;
            if (float.IsInfinity(best)) return false;
            distance = best;
            var p = ray.GetPoint(best);
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }
    }

    /// <summary>Tested as the box of its MeshFilter's mesh bounds, or a unit box when there is no mesh.</summary>
    public class MeshCollider : Collider
    {
        Bounds LocalBox()
        {
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            // A missing or all-zero mesh still gives a unit box here, and a mesh is tested as its
            // bounds box; a Unity MeshCollider tests the mesh's triangles and hits nothing without
            // a mesh.
            if (mesh != null && mesh.bounds.size != Vector3.zero) return mesh.bounds;
            return new Bounds(Vector3.zero, Vector3.one);
        }

        public override Bounds bounds => Renderer.TransformBounds(transform, LocalBox());
        internal override Vector3 ClosestPoint(Vector3 position) { var b = LocalBox(); return ClosestOnLocalBox(transform, b.center, b.size, position); }
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal) { var b = LocalBox(); return RayLocalBox(transform, b.center, b.size, ray, out distance, out normal); }
    }
}
