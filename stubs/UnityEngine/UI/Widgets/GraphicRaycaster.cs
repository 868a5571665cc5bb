// Stand-in for Unity's GraphicRaycaster (UnityEngine.UI): the raycast-target graphics of its canvas under a screen point, topmost first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [AddComponentMenu("Event/Graphic Raycaster")]
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] bool m_IgnoreReversedGraphics = true;

        protected GraphicRaycaster() { }

        Canvas canvas => GetComponent<Canvas>();

        /// <summary>None for a screen-space canvas (in the stand-in its world is the screen), else its camera or the main one.</summary>
        public override Camera eventCamera => UIScreen.EventCameraFor(canvas);

        public override int sortOrderPriority
        {
            get { var c = canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? EffectiveSortingOrder(c) : base.sortOrderPriority; }
        }

        public override int renderOrderPriority
        {
            get { var c = canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.rootCanvas.renderOrder : base.renderOrderPriority; }
        }

        static int EffectiveSortingOrder(Canvas c)
        {
            while (!c.overrideSorting && !c.isRootCanvas) c = c.parentCanvas;
            return c.sortingOrder;
        }

        /// <summary>
        /// Unity's Raycast can also drop graphics that sit behind 2D or 3D colliders
        /// (blockingObjects, blockingMask); this stub has no such setting, so it acts like Unity's
        /// default of None.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            var cam = eventCamera;
            Vector2 pos = eventData.position;
            // Unity turns the point into viewport coordinates and also returns when there is a
            // camera and the point falls outside 0..1; this stub checks the screen bounds only
            // when there is no camera.
            if (cam == null && (pos.x < 0f || pos.y < 0f || pos.x > Screen.width || pos.y > Screen.height)) return;

            var hits = new List<(Graphic g, int depth)>();
            foreach (var kv in Graphic.DepthsUnder(c))
            {
                var g = kv.Key;
                if (!g.raycastTarget) continue;
                var cr = g.GetComponent<CanvasRenderer>();
                if (cr != null && cr.cull) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam, g.raycastPadding)) continue;
                if (cam != null && cam.WorldToScreenPoint(g.rectTransform.position).z > cam.farClipPlane) continue;
                if (g.Raycast(pos, cam)) hits.Add((g, kv.Value));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));

            var ray = RectTransformUtility.ScreenPointToRay(cam, pos);
            int sortingOrder = EffectiveSortingOrder(c);
            foreach (var (g, depth) in hits)
            {
                var go = g.gameObject;
                var forward = g.transform.rotation * Vector3.forward;
                if (m_IgnoreReversedGraphics)
                {
                    var viewForward = cam == null ? Vector3.forward : cam.transform.rotation * Vector3.forward;
                    if (Vector3.Dot(viewForward, forward) <= 0f) continue;
                }
                float distance = 0f;
                if (cam != null && c.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    distance = Vector3.Dot(forward, g.transform.position - ray.origin) / Vector3.Dot(forward, ray.direction);
                    if (distance < 0f) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = go,
                    module = this,
                    distance = distance,
                    screenPosition = pos,
                    index = resultAppendList.Count,
                    depth = depth,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = sortingOrder,
                    worldPosition = ray.origin + ray.direction * distance,
                    worldNormal = -forward,
                });
            }
        }
    }
}
