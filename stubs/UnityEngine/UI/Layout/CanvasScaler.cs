// Stand-in for Unity's CanvasScaler (UnityEngine.UI): sets the root canvas's scaleFactor from the screen size each frame, as Unity's does.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Layout/Canvas Scaler", 101)]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100;
        [SerializeField] protected float m_ScaleFactor = 1;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;
        [SerializeField] protected float m_FallbackScreenDPI = 96;
        [SerializeField] protected float m_DefaultSpriteDPI = 96;
        [SerializeField] protected float m_DynamicPixelsPerUnit = 1;

        protected CanvasScaler() { }

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set
            {
                const float min = 0.00001f;
                m_ReferenceResolution = new Vector2(value.x > -min && value.x < min ? min * Mathf.Sign(value.x) : value.x, value.y > -min && value.y < min ? min * Mathf.Sign(value.y) : value.y);
            }
        }
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();
        protected override void OnDisable() { SetScaleFactor(1); base.OnDisable(); }

        /// <summary>
        /// Unlike Unity's, this stub only sets the canvas's scaleFactor: Unity also sets the
        /// canvas's referencePixelsPerUnit in every mode and resets it to 100 on disable.
        /// </summary>
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            if (canvas.renderMode == RenderMode.WorldSpace) { SetScaleFactor(m_DynamicPixelsPerUnit); return; }
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: SetScaleFactor(m_ScaleFactor); break;
                case ScaleMode.ScaleWithScreenSize: SetScaleFactor(ScaleWithScreenSize()); break;
                case ScaleMode.ConstantPhysicalSize:
                    float dpi = Screen.dpi > 0 ? Screen.dpi : m_FallbackScreenDPI;
                    // Unity divides by the DPI of its physical unit (72 for the default, points),
                    // but this stub has no physical unit and divides by m_DefaultSpriteDPI, so a
                    // 96 DPI screen gives 1 here, not 1.33.
                    SetScaleFactor(dpi / m_DefaultSpriteDPI);
                    break;
            }
        }

        float ScaleWithScreenSize()
        {
            float w = Screen.width, h = Screen.height;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                default:
                    float logWidth = (float)System.Math.Log(w / m_ReferenceResolution.x, 2);
                    float logHeight = (float)System.Math.Log(h / m_ReferenceResolution.y, 2);
                    return Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
            }
        }

        void SetScaleFactor(float f)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && f > 0f && canvas.isRootCanvas) canvas.scaleFactor = f;
        }
    }
}
