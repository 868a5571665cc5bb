// Stand-in for Unity's EventSystem (UnityEngine.EventSystems): selection, RaycastAll, and its input module's keyboard part (the pointer part is PointerSimulator).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.EventSystems
{
    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        [SerializeField] GameObject m_FirstSelected;
        [SerializeField] bool m_sendNavigationEvents = true;

        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_SelectionGuard;
        [NonSerialized] BaseEventData m_DummyData;
        [NonSerialized] AxisEventData m_AxisEventData;
        [NonSerialized] bool m_FirstSelectionDone;

        protected EventSystem() { }

        /// <summary>The first enabled EventSystem (the one enabled earliest, unless set).</summary>
        public static EventSystem current
        {
            get => m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            set
            {
                int index = m_EventSystems.IndexOf(value);
                if (index > 0) { m_EventSystems.RemoveAt(index); m_EventSystems.Insert(0, value); }
                else if (index < 0) Debug.LogError("Failed setting EventSystem.current to unknown EventSystem " + value);
            }
        }

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;
        /// <summary>
        /// Always true in this stub, where Unity's EventSystem reports whether the application has
        /// focus, as last told by OnApplicationFocus.
        /// </summary>
        public bool isFocused => true;

        BaseEventData baseEventDataCache => m_DummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        /// <summary>Deselects the current object (OnDeselect) and selects the new one (OnSelect).</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        /// <summary>Raycasts through every enabled raycaster and sorts the hits topmost first, as Unity does.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var module in RaycasterManager.GetRaycasters().ToArray())
            {
                if (module == null || !module.IsActive()) continue;
                module.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort(RaycastComparer);
        }

        static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            // When the modules differ, Unity first puts the hit whose event camera has the greater
            // depth first (if both have a camera); this stub goes straight to the priorities.
            if (lhs.module != rhs.module)
            {
                if (lhs.module.sortOrderPriority != rhs.module.sortOrderPriority) return rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (lhs.module.renderOrderPriority != rhs.module.renderOrderPriority) return rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
            }
            // Compares raw sorting layer IDs, where Unity compares the layers' values from
            // SortingLayer.GetLayerValueFromID.
            if (lhs.sortingLayer != rhs.sortingLayer) return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module.rootRaycaster == rhs.module.rootRaycaster) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        /// <summary>True when the (simulated) mouse is over a raycast-target UI object.</summary>
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// This stub raycasts anew at the simulated mouse position, where Unity asks its current
        /// input module, which checks the pointer's last hover, and gives false without a module.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var data = new PointerEventData(this) { pointerId = pointerId, position = InputState.MousePosition };
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            return results.Count > 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        // The input module's keyboard part, once per frame on the current EventSystem.
        protected virtual void Update()
        {
            if (current != this) return;
            if (!m_FirstSelectionDone)
            {
                m_FirstSelectionDone = true;
                if (m_CurrentSelected == null && m_FirstSelected != null) SetSelectedGameObject(m_FirstSelected);
            }
            if (m_CurrentSelected == null) return;

            var data = baseEventDataCache;
            data.Reset();
            ExecuteEvents.Execute(m_CurrentSelected, data, ExecuteEvents.updateSelectedHandler);
            if (data.used || !m_sendNavigationEvents || m_CurrentSelected == null) return;

            var move = MoveDirection.None;
            // Only arrow-key presses move here, with no repeat while held, where Unity's
            // standalone module reads the Horizontal and Vertical axes with a repeat delay.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) move = MoveDirection.Left;
            else if (Input.GetKeyDown(KeyCode.RightArrow)) move = MoveDirection.Right;
            else if (Input.GetKeyDown(KeyCode.UpArrow)) move = MoveDirection.Up;
            else if (Input.GetKeyDown(KeyCode.DownArrow)) move = MoveDirection.Down;
            if (move != MoveDirection.None)
            {
                var axis = m_AxisEventData ??= new AxisEventData(this);
                axis.Reset();
                axis.moveDir = move;
                axis.moveVector = move == MoveDirection.Left ? Vector2.left : move == MoveDirection.Right ? Vector2.right : move == MoveDirection.Up ? Vector2.up : Vector2.down;
                ExecuteEvents.Execute(m_CurrentSelected, axis, ExecuteEvents.moveHandler);
                if (axis.used) return;
            }

            data.Reset();
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) ExecuteEvents.Execute(m_CurrentSelected, data, ExecuteEvents.submitHandler);
            if (Input.GetKeyDown(KeyCode.Escape)) ExecuteEvents.Execute(m_CurrentSelected, data, ExecuteEvents.cancelHandler);
        }

        public override string ToString() => "<b>Selected:</b>" + currentSelectedGameObject;
    }
}
