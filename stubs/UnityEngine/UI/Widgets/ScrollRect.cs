// Stand-in for Unity's ScrollRect (UnityEngine.UI): content moved by drags and scroll events, normalized positions from bounds, onValueChanged in LateUpdate.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [AddComponentMenu("UI/Scroll Rect", 37)]
    [SelectionBase]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] Vector2 m_PointerStartLocalCursor, m_ContentStartPosition, m_Velocity, m_PrevPosition;
        [NonSerialized] Bounds m_ContentBounds, m_ViewBounds, m_PrevContentBounds, m_PrevViewBounds;
        [NonSerialized] bool m_Dragging, m_Scrolling;

        protected ScrollRect() { }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : v.y;
        static Vector2 With(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }

        float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            float contentSize = Get(m_ContentBounds.size, axis), viewSize = Get(m_ViewBounds.size, axis);
            float contentMin = Get(m_ContentBounds.min, axis), viewMin = Get(m_ViewBounds.min, axis);
            // Unity also takes this branch when the two sizes are only approximately equal
            // (Mathf.Approximately); this stub takes it only for content no larger than the view,
            // and otherwise divides by the size difference.
            if (contentSize <= viewSize) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            UpdateBounds();
            float hiddenLength = Get(m_ContentBounds.size, axis) - Get(m_ViewBounds.size, axis);
            float contentBoundsMinPosition = Get(m_ViewBounds.min, axis) - value * hiddenLength;
            float newAnchored = Get(m_Content.anchoredPosition, axis) + contentBoundsMinPosition - Get(m_ContentBounds.min, axis);
            var anchored = m_Content.anchoredPosition;
            if (Mathf.Abs(Get(anchored, axis) - newAnchored) > 0.01f)
            {
                m_Content.anchoredPosition = With(anchored, axis, newAnchored);
                m_Velocity = With(m_Velocity, axis, 0f);
                UpdateBounds();
            }
        }

        // ── Bounds of the content in the viewport's space ──
        protected void UpdateBounds()
        {
            var view = viewRect;
            var vr = view.rect;
            m_ViewBounds = new Bounds(vr.center, vr.size);
            m_ContentBounds = GetContentBounds(view);
            if (m_Content == null) return;
            // A content smaller than the view is placed by its pivot (as Unity's AdjustBounds).
            var contentSize = m_ContentBounds.size;
            var contentPos = m_ContentBounds.center;
            var pivot = m_Content.pivot;
            var excess = m_ViewBounds.size - contentSize;
            if (excess.x > 0) { contentPos.x -= excess.x * (pivot.x - 0.5f); contentSize.x = m_ViewBounds.size.x; }
            if (excess.y > 0) { contentPos.y -= excess.y * (pivot.y - 0.5f); contentSize.y = m_ViewBounds.size.y; }
            // After this point, Unity's UpdateBounds has one more step for Clamped movement: it
            // shifts the computed content bounds so that content which has shrunk still covers the
            // view. This stub has no such step, so clamping happens only through CalculateOffset
            // in OnScroll and LateUpdate.
            m_ContentBounds.size = contentSize;
            m_ContentBounds.center = contentPos;
        }

        Bounds GetContentBounds(RectTransform view)
        {
            if (m_Content == null) return new Bounds();
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var b = new Bounds(view.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(view.InverseTransformPoint(corners[i]));
            return b;
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (m_MovementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min, max = m_ContentBounds.max;
            if (m_Horizontal)
            {
                min.x += delta.x; max.x += delta.x;
                float maxOffset = m_ViewBounds.max.x - max.x, minOffset = m_ViewBounds.min.x - min.x;
                if (minOffset < -0.001f) offset.x = minOffset; else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                min.y += delta.y; max.y += delta.y;
                float maxOffset = m_ViewBounds.max.y - max.y, minOffset = m_ViewBounds.min.y - min.y;
                if (maxOffset > 0.001f) offset.y = maxOffset; else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        static float RubberDelta(float overStretching, float viewSize) =>
            (1 - (1 / ((Mathf.Abs(overStretching) * 0.55f / viewSize) + 1))) * viewSize * Mathf.Sign(overStretching);

        // ── Input ──
        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            UpdateBounds();
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
            UpdateBounds();
            var position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            var offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (m_MovementType == MovementType.Elastic)
            {
                if (offset.x != 0) position.x -= RubberDelta(offset.x, m_ViewBounds.size.x);
                if (offset.y != 0) position.y -= RubberDelta(offset.y, m_ViewBounds.size.y);
            }
            SetContentAnchoredPosition(position);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            UpdateBounds();
            var delta = data.scrollDelta;
            delta.y *= -1;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0;
            }
            if (data.IsScrolling()) m_Scrolling = true;
            var position = m_Content.anchoredPosition + delta * m_ScrollSensitivity;
            if (m_MovementType == MovementType.Clamped) position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        // ── Movement after input, and onValueChanged ──
        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            // Unity forces any pending layout rebuild before it reads bounds here and in its drag
            // and scroll handlers; this stub reads the rects as they stand.
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            var offset = CalculateOffset(Vector2.zero);
            if (deltaTime > 0f)
            {
                if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
                {
                    var position = m_Content.anchoredPosition;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        float off = axis == 0 ? offset.x : offset.y;
                        float vel = axis == 0 ? m_Velocity.x : m_Velocity.y;
                        float pos = axis == 0 ? position.x : position.y;
                        if (m_MovementType == MovementType.Elastic && off != 0)
                        {
                            float smoothTime = m_Scrolling ? m_Elasticity * 3f : m_Elasticity;
                            pos = Mathf.SmoothDamp(pos, pos + off, ref vel, smoothTime, Mathf.Infinity, deltaTime);
                            if (Mathf.Abs(vel) < 1) vel = 0;
                        }
                        else if (m_Inertia)
                        {
                            vel *= Mathf.Pow(m_DecelerationRate, deltaTime);
                            if (Mathf.Abs(vel) < 1) vel = 0;
                            pos += vel * deltaTime;
                        }
                        else vel = 0;
                        position = With(position, axis, pos);
                        m_Velocity = With(m_Velocity, axis, vel);
                    }
                    if (m_MovementType == MovementType.Clamped)
                    {
                        offset = CalculateOffset(position - m_Content.anchoredPosition);
                        position += offset;
                    }
                    SetContentAnchoredPosition(position);
                }
                if (m_Dragging && m_Inertia)
                {
                    var newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / deltaTime;
                    m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10);
                }
            }
            if (m_ViewBounds != m_PrevViewBounds || m_ContentBounds != m_PrevContentBounds || m_Content.anchoredPosition != m_PrevPosition)
            {
                m_OnValueChanged.Invoke(normalizedPosition);
                UpdatePrevData();
            }
            m_Scrolling = false;
        }

        void UpdatePrevData()
        {
            m_PrevPosition = m_Content != null ? m_Content.anchoredPosition : Vector2.zero;
            m_PrevViewBounds = m_ViewBounds;
            m_PrevContentBounds = m_ContentBounds;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // This stub records the bounds and the previous position when the component is
            // enabled, whereas Unity does this in its post-layout rebuild, after layout has been
            // built.
            UpdateBounds();
            UpdatePrevData();
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Scrolling = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public override bool IsActive() => base.IsActive() && m_Content != null;
    }
}
