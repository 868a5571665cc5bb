// Stand-in for Unity's RectTransformUtility (UnityEngine): screen/rect maths where a screen-space canvas lives at screen coordinates.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>A screen-space canvas (Overlay, or Camera treated the same) lives at screen coordinates, so a camera matters only for a
    /// rect on a World Space canvas (or on none); WorldToScreenPoint projects through the camera when one is given, as Unity does.</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null, default(Vector4));
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, default(Vector4));

        /// <summary>True if the screen point falls inside the rect shrunk by the padding (left, bottom, right, top).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null) return false;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            var r = rect.rect;
            return local.x >= r.xMin + offset.x && local.x <= r.xMax - offset.z && local.y >= r.yMin + offset.y && local.y <= r.yMax - offset.w;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            var ray = ScreenPointToRay(EffectiveCamera(rect, cam), screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float dist = 0f;
            float dot = Vector3.Dot(Vector3.Normalize(rect.position - ray.origin), plane.normal);
            if (dot != 0f && !plane.Raycast(ray, out dist)) return false;
            worldPoint = ray.GetPoint(dist);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            Vector3 pos = screenPos;
            pos.z -= 100f;
            return new Ray(pos, Vector3.forward);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            return cam.WorldToScreenPoint(worldPoint);
        }

        /// <summary>The camera that sees the rect: none for a screen-space canvas (its world is the screen).</summary>
        static Camera EffectiveCamera(RectTransform rect, Camera cam)
        {
            if (cam == null) return null;
            var canvas = UIScreen.RootCanvasOf(rect);
            return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? null : cam;
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Where things are on the simulated screen.</summary>
    static class UIScreen
    {
        public static Canvas RootCanvasOf(Transform t)
        {
            Canvas found = null;
            for (; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Canvas>())
                    if (c.enabled) found = c;
            return found;
        }

        /// <summary>The camera through which a UI object is seen: none for a screen-space canvas, else its camera (or the main one).</summary>
        public static Camera EventCameraFor(Canvas canvas)
        {
            if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return null;
            return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        }

        /// <summary>The screen point of an object: the centre of a UI rect, or a world object's projection through the main camera.</summary>
        public static Vector2 ScreenPositionOf(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                var centre = (corners[0] + corners[2]) * 0.5f;
                var canvas = RootCanvasOf(rt);
                if (canvas != null && canvas.renderMode != RenderMode.WorldSpace) return new Vector2(centre.x, centre.y);
                var cam = canvas != null ? EventCameraFor(canvas) : Camera.main;
                return cam != null ? (Vector2)cam.WorldToScreenPoint(centre) : new Vector2(centre.x, centre.y);
            }
            var main = Camera.main;
            var p = go.transform.position;
            return main != null ? (Vector2)main.WorldToScreenPoint(p) : new Vector2(p.x, p.y);
        }
    }
}
