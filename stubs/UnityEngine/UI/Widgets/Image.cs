// Stand-in for Unity's Image (UnityEngine.UI): a plain holder of its sprite and fill settings; SetNativeSize sizes the rect to the sprite.
using System;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ICanvasRaycastFilter
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] float m_AlphaHitTestMinimumThreshold;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        protected Image() { }

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => activeSprite; set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); } }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;

        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod == value) return; m_FillMethod = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { var v = Mathf.Clamp01(value); if (m_FillAmount == v) return; m_FillAmount = v; SetVerticesDirty(); } }
        public float alphaHitTestMinimumThreshold { get => m_AlphaHitTestMinimumThreshold; set => m_AlphaHitTestMinimumThreshold = value; }

        /// <summary>Sprite pixels per UI unit: the sprite's pixelsPerUnit over the canvas's reference (100), times the multiplier.</summary>
        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                float referencePpu = canvas != null ? canvas.referencePixelsPerUnit : 100f;
                return spritePpu / referencePpu * m_PixelsPerUnitMultiplier;
            }
        }

        /// <summary>Sizes the rect to the sprite's pixel size (at the canvas's reference pixels per unit).</summary>
        public override void SetNativeSize()
        {
            var s = activeSprite;
            if (s == null) return;
            float ppu = pixelsPerUnit;
            if (ppu <= 0f) ppu = 1f;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
            SetAllDirty();
        }

        /// <summary>Unity tests the sprite's alpha against alphaHitTestMinimumThreshold; the stand-in's sprites are blank, so any
        /// threshold from 0 to 1 lets the whole rect be hit.</summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => alphaHitTestMinimumThreshold <= 1f;
    }
}
