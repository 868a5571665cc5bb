// Stand-in for Unity's Camera (UnityEngine): a plain holder of its settings, with Camera.main and real perspective and
// orthographic projection between world, viewport and screen (from its Transform, Screen's size, fov and aspect).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // Every camera made (scene objects, prefab assets, clones), held weakly; Camera.main keeps the live ones.
        static readonly List<WeakReference<Camera>> Cameras = new List<WeakReference<Camera>>();

        public Camera() { Cameras.Add(new WeakReference<Camera>(this)); }

        /// <summary>The first enabled camera on a live object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                Cameras.RemoveAll(w => !w.TryGetTarget(out var c) || c._destroyed);
                foreach (var w in Cameras)
                    if (w.TryGetTarget(out var c) && c._enabled && c._gameObject != null && c._gameObject.IsLive && c._gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>The camera renders to the whole screen: its viewport is Screen's size.</summary>
        static Rect PixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        static float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // ── Spaces: view (x right, y up, z forward from the camera), viewport (0..1, z = depth), screen (pixels, z = depth) ──
        Vector3 Position => transform != null ? transform.position : Vector3.zero;
        Quaternion Rotation => transform != null ? transform.rotation : Quaternion.identity;
        float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        Vector3 WorldToView(Vector3 p) => Quaternion.Inverse(Rotation) * (p - Position);
        Vector3 ViewToWorld(Vector3 v) => Position + Rotation * v;

        Vector3 ViewToViewport(Vector3 v)
        {
            float nx, ny;
            if (orthographic)
            {
                nx = v.x / (orthographicSize * Aspect);
                ny = v.y / orthographicSize;
            }
            else
            {
                float z = Mathf.Abs(v.z) < 1e-6f ? (v.z < 0f ? -1e-6f : 1e-6f) : v.z;
                nx = v.x / (z * TanHalfFov * Aspect);
                ny = v.y / (z * TanHalfFov);
            }
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, v.z);
        }

        Vector3 ViewportToView(Vector3 vp)
        {
            float nx = vp.x * 2f - 1f, ny = vp.y * 2f - 1f, z = vp.z;
            if (orthographic) return new Vector3(nx * orthographicSize * Aspect, ny * orthographicSize, z);
            return new Vector3(nx * z * TanHalfFov * Aspect, ny * z * TanHalfFov, z);
        }

        Vector3 ScreenToViewport(Vector3 s)
        {
            var r = PixelRect;
            return new Vector3(r.width != 0f ? (s.x - r.x) / r.width : 0f, r.height != 0f ? (s.y - r.y) / r.height : 0f, s.z);
        }

        Vector3 ViewportToScreen(Vector3 v)
        {
            var r = PixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position) => ViewToViewport(WorldToView(position));
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreen(WorldToViewportPoint(position));
        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewToWorld(ViewportToView(position));

        /// <summary>The ray from the near plane through the viewport point (along the view direction when orthographic).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(origin, Rotation * Vector3.forward);
            return new Ray(origin, origin - Position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewport(position));
    }
}
