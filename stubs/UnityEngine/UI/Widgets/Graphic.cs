// Stand-in for Unity's Graphic, MaskableGraphic, IMeshModifier and BaseMeshEffect (UnityEngine.UI): drawing settings are plain holders; raycast targeting and draw order are real.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Vector4 m_RaycastPadding;

        protected Graphic() { }

        /// <summary>The material a Graphic uses when none is set ("Default UI Material").</summary>
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                {
                    var shader = Shader.Find("UI/Default");
                    if (shader != null) s_DefaultUI = new Material(shader) { name = "Default UI Material" };
                }
                return s_DefaultUI;
            }
        }

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest active and enabled Canvas on this object or above.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>())
                        if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>The CanvasRenderer on this object (added if missing, as Unity does).</summary>
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                if (r == null && gameObject != null) r = gameObject.AddComponent<CanvasRenderer>();
                return r;
            }
        }

        /// <summary>The draw order of this graphic under its canvas (later is on top); -1 when it is not drawn.</summary>
        public int depth
        {
            get
            {
                if (!IsActive()) return -1;
                var c = canvas;
                if (c == null) return -1;
                return DepthsUnder(c).TryGetValue(this, out var d) ? d : -1;
            }
        }

        // ── Dirty flags and the mesh: nothing is drawn, so nothing is rebuilt ──
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }

        /// <summary>Overridden by graphics that build their own mesh (UIRadarChart); nothing draws, so nothing calls it.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        public virtual void SetNativeSize() { }

        // ── Colour fades act on the CanvasRenderer (not on color), at once: nothing is drawn in between ──
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            var c = cr.GetColor();
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            cr.SetColor(c);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);

        /// <summary>Whether a raycast at the point may hit this graphic: walks up through the ICanvasRaycastFilters (CanvasGroups,
        /// masks, the game's filters) as Unity does, stopping at a canvas that overrides sorting.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null;)
            {
                bool continueTraversal = true;
                foreach (var comp in t.GetComponents<Component>())
                {
                    if (comp is Canvas cv && cv.overrideSorting) continueTraversal = false;
                    if (!(comp is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (comp is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups)
                        {
                            ignoreParentGroups = true;
                            valid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
                t = continueTraversal ? t.parent : null;
            }
            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnRectTransformDimensionsChange() { if (gameObject.activeInHierarchy) { SetVerticesDirty(); SetLayoutDirty(); } }
        protected override void OnTransformParentChanged() { base.OnTransformParentChanged(); SetAllDirty(); }
        protected override void OnDidApplyAnimationProperties() => SetAllDirty();

        /// <summary>The enabled graphics drawn by this canvas, with their draw order: depth-first through the hierarchy,
        /// leaving out inactive objects and whatever sits under another Canvas (nested, or disabled and so hidden).</summary>
        internal static Dictionary<Graphic, int> DepthsUnder(Canvas canvas)
        {
            var result = new Dictionary<Graphic, int>();
            if (canvas == null || !canvas.isActiveAndEnabled) return result;
            int next = 0;
            void Walk(Transform t, bool isRoot)
            {
                if (!t.gameObject.activeInHierarchy) return;
                if (!isRoot && t.GetComponent<Canvas>() != null) return;
                foreach (var g in t.GetComponents<Graphic>())
                    if (g.isActiveAndEnabled) result[g] = next++;
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), false);
            }
            Walk(canvas.transform, true);
            return result;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] bool m_Maskable = true;

        protected MaskableGraphic() { }

        public bool maskable { get => m_Maskable; set { if (m_Maskable == value) return; m_Maskable = value; SetMaterialDirty(); } }
    }

    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();

        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
        protected override void OnDidApplyAnimationProperties() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDidApplyAnimationProperties(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }
}
