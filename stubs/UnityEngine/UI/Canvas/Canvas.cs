// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer, RenderMode and ICanvasRaycastFilter (UnityEngine): plain holders, except that a root screen-space canvas spans the screen and groups gate interaction and raycasts.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>Lets a component veto raycasts on its GameObject and the UI below it.</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>A plain holder of its settings, except that a root screen-space canvas keeps its RectTransform at the screen's size
    /// and centre (so a UI object's world position is its screen position) and a disabled Canvas hides what is under it.
    /// A MonoBehaviour here (a Behaviour in Unity) so that it gets OnEnable and LateUpdate to drive its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : MonoBehaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; DriveRootRect(); } }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value ?? "Default"; }
        public int sortingLayerID { get => 0; set { } }
        public float referencePixelsPerUnit { get => isRootCanvas ? m_ReferencePixelsPerUnit : rootCanvas.referencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        /// <summary>The scale applied to the root canvas (set by CanvasScaler); a nested canvas reports its root's.</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set { if (value <= 0f || m_ScaleFactor == value) return; m_ScaleFactor = value; DriveRootRect(); }
        }

        /// <summary>The nearest enabled Canvas above this one, if any.</summary>
        internal Canvas parentCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>())
                        if (c.enabled) return c;
                return null;
            }
        }
        public bool isRootCanvas => parentCanvas == null;
        public Canvas rootCanvas { get { var c = this; for (var p = c.parentCanvas; p != null; p = p.parentCanvas) c = p; return c; } }

        /// <summary>The order root canvases are drawn in (their order in the hierarchy).</summary>
        public int renderOrder
        {
            get
            {
                var root = rootCanvas;
                int i = 0;
                foreach (var c in FindObjectsOfType<Canvas>())
                {
                    if (c == root) return i;
                    if (c.isRootCanvas) i++;
                }
                return i;
            }
        }

        void OnEnable() => DriveRootRect();
        void LateUpdate() => DriveRootRect();

        /// <summary>As Unity drives a root screen-space canvas: centred on the screen, its size the screen's divided by the scale.</summary>
        internal void DriveRootRect()
        {
            if (m_RenderMode == RenderMode.WorldSpace || gameObject == null || !isRootCanvas) return;
            if (!(transform is RectTransform rt)) return;
            float w = Screen.width, h = Screen.height, s = m_ScaleFactor;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w / s, h / s);
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var parentScale = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            var local = new Vector3(parentScale.x != 0 ? s / parentScale.x : s, parentScale.y != 0 ? s / parentScale.y : s, parentScale.z != 0 ? s / parentScale.z : s);
            if (rt.localScale != local) rt.localScale = local;
            var centre = new Vector3(w * 0.5f, h * 0.5f, 0f);
            if (rt.position != centre) rt.position = centre;
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set { if (m_Interactable == value) return; m_Interactable = value; NotifyChanged(); } }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set { if (m_BlocksRaycasts == value) return; m_BlocksRaycasts = value; NotifyChanged(); } }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set { if (m_IgnoreParentGroups == value) return; m_IgnoreParentGroups = value; NotifyChanged(); } }

        /// <summary>A group lets raycasts through to its children only while it blocks raycasts.</summary>
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        // Unity sends OnCanvasGroupChanged to the UI below a group when the group changes.
        void NotifyChanged()
        {
            if (gameObject == null || !gameObject.activeInHierarchy) return;
            foreach (var b in gameObject.GetComponentsInChildren<UIBehaviour>(false))
            {
                try { b.SendCanvasGroupChanged(); }
                catch (Exception e) { StandIn.Engine.ReportException(e, b); }
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_Cull;

        public bool cull { get => m_Cull; set => m_Cull = value; }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) { var c = m_Color; c.a = alpha; m_Color = c; }
        public void Clear() { }
    }
}
