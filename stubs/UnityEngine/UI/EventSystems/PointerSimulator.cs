// Part of the Unity stand-in: the mouse side of Unity's UI input module, driving clicks and drags asked for through Engine.Click/PointerDown/PointerDrag/PointerUp.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.EventSystems
{
    /// <summary>Plays the part of Unity's UI input module for the mouse. Each gesture step asked for is queued and carried out at the
    /// start of a later frame, before that frame's Updates, one step per frame, as the module processes the mouse once a frame: a
    /// press shows as Input.GetMouseButtonDown(0) in the frame where enter/pointerDown/initializePotentialDrag are sent, a move
    /// sends exit/enter, beginDrag and drag, and a release shows as GetMouseButtonUp(0) in the frame where pointerUp, click, drop and
    /// endDrag are sent. So a click (press, then release) takes two frames, and code that polls the mouse sees the press before the
    /// click's handlers run, as in Unity. The simulated mouse moves to the target's screen point; one PointerEventData is carried
    /// through the gesture. The methods return at once whether the step is expected to be taken (see each).</summary>
    internal static class PointerSimulator
    {
        enum StepKind { Press, Move, Release }
        readonly struct Step
        {
            public readonly StepKind Kind;
            public readonly GameObject Target;
            public Step(StepKind kind, GameObject target) { Kind = kind; Target = target; }
        }

        static PointerEventData s_Data;
        static EventSystem s_DataOwner;
        static bool s_Pressed;                      // the simulated button is down (steps carried out so far)
        static readonly Queue<Step> s_Steps = new Queue<Step>();
        static bool s_QueuedPressed, s_QueuedDragged;   // the state once the queued steps are carried out
        static GameObject s_QueuedPressTarget;
        static int s_LastFrame = -1;

        // ═══ Gestures (queued) ═══
        /// <summary>A full click on the target (a press, then a release the next frame). False when the target is missing, inactive
        /// or under a group that blocks raycasts (or a disabled canvas), or when nothing in its hierarchy handles a press or a click.</summary>
        public static bool Click(GameObject target)
        {
            if (!CanPoint(target)) return false;
            if (s_QueuedPressed) Up(null);
            Down(target);
            Up(target);
            return WouldTakePress(target);
        }

        /// <summary>Presses on the target (enter, pointerDown up the hierarchy, initializePotentialDrag on the drag handler).
        /// False when the target cannot be pointed at or nothing handles the press, a click or a drag.</summary>
        public static bool Down(GameObject target)
        {
            if (!CanPoint(target)) return false;
            if (s_QueuedPressed) Up(null);
            Enqueue(new Step(StepKind.Press, target));
            s_QueuedPressed = true;
            s_QueuedDragged = false;
            s_QueuedPressTarget = target;
            return WouldTakePress(target);
        }

        /// <summary>Moves the pressed pointer over `over` (enter/exit, beginDrag the first time, then drag). False without a press
        /// in progress, when `over` cannot be pointed at, or when nothing under the press handles a drag.</summary>
        public static bool Drag(GameObject over)
        {
            if (!s_QueuedPressed || !CanPoint(over)) return false;
            Enqueue(new Step(StepKind.Move, over));
            s_QueuedDragged = true;
            return ExecuteEvents.GetEventHandler<IDragHandler>(s_QueuedPressTarget) != null;
        }

        /// <summary>Releases over `over` (null: where the pointer is): pointerUp on the pressed object, click when the click handler
        /// under the pointer is the pressed one, drop up the hierarchy under the pointer after a drag, endDrag. False without a press
        /// in progress, or when none of these is expected to find a handler.</summary>
        public static bool Up(GameObject over)
        {
            if (!s_QueuedPressed) return false;
            var pressTarget = s_QueuedPressTarget;
            bool dragged = s_QueuedDragged;
            Enqueue(new Step(StepKind.Release, over));
            s_QueuedPressed = s_QueuedDragged = false;
            s_QueuedPressTarget = null;
            if (pressTarget == null) return false;
            var releaseOn = over != null ? over : pressTarget;
            var pressGo = ExecuteEvents.GetEventHandler<IPointerDownHandler>(pressTarget) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(pressTarget);
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(releaseOn);
            return (pressGo != null && ExecuteEvents.CanHandleEvent<IPointerUpHandler>(pressGo))
                || (click != null && click == ExecuteEvents.GetEventHandler<IPointerClickHandler>(pressTarget))
                || (dragged && ExecuteEvents.GetEventHandler<IDropHandler>(releaseOn) != null)
                || (dragged && ExecuteEvents.GetEventHandler<IDragHandler>(pressTarget) != null);
        }

        static bool WouldTakePress(GameObject target) =>
            ExecuteEvents.GetEventHandler<IPointerDownHandler>(target) != null || ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) != null || ExecuteEvents.GetEventHandler<IDragHandler>(target) != null;

        // ═══ Steps, carried out one per frame ═══
        static void DoPress(GameObject target)
        {
            if (s_Pressed) DoRelease(null);
            InputState.MouseDown[0] = true;
            InputState.MouseHeld[0] = true;
            s_Pressed = true;
            var data = Data();
            var over = CanPoint(target) ? target : null;
            MoveTo(data, over);

            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            DeselectIfSelectionChanged(over, data);

            var newPressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
            var newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (newPressed == null) newPressed = newClick;

            float time = Time.unscaledTime;
            if (newPressed != null && newPressed == data.lastPress)
            {
                data.clickCount = time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
                data.clickTime = time;
            }
            else data.clickCount = 1;

            data.pointerPress = newPressed;
            data.rawPointerPress = over;
            data.pointerClick = newClick;
            data.clickTime = time;

            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
        }

        static void DoMove(GameObject over)
        {
            if (!s_Pressed) return;
            var data = Data();
            MoveTo(data, CanPoint(over) ? over : null);
            if (data.pointerDrag == null) return;
            if (!data.dragging)
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        static void DoRelease(GameObject over)
        {
            if (!s_Pressed) return;
            InputState.MouseUp[0] = true;
            InputState.MouseHeld[0] = false;
            s_Pressed = false;
            var data = Data();
            if (over != null && over != data.pointerCurrentRaycast.gameObject)
            {
                MoveTo(data, CanPoint(over) ? over : null);
                if (data.dragging && data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
            var currentOver = data.pointerCurrentRaycast.gameObject;
            if (!CanPoint(currentOver)) currentOver = null;

            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOver);
            if (clickHandler != null && data.pointerClick == clickHandler && data.eligibleForClick)
                ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.ExecuteHierarchy(currentOver, data, ExecuteEvents.dropHandler);

            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerClick = null;
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.dragging = false;
            data.pointerDrag = null;

            if (currentOver != data.pointerEnter)
            {
                HandlePointerExitAndEnter(data, null);
                HandlePointerExitAndEnter(data, currentOver);
            }
        }

        // ═══ Pointer state ═══
        static PointerEventData Data()
        {
            var es = EventSystem.current;
            if (s_Data == null || s_DataOwner != es)
            {
                s_Data = new PointerEventData(es) { pointerId = -1, button = PointerEventData.InputButton.Left };
                s_DataOwner = es;
            }
            return s_Data;
        }

        // A UI object under a group that blocks raycasts, or under a disabled canvas (hidden), cannot be pointed at.
        static bool CanPoint(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (var t = go.transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.blocksRaycasts) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Canvas>())
                    if (!c.enabled) return false;
            return true;
        }

        static void MoveTo(PointerEventData data, GameObject over)
        {
            if (over == null)
            {
                data.delta = Vector2.zero;
                data.pointerCurrentRaycast = default;
                HandlePointerExitAndEnter(data, null);
                return;
            }
            var pos = UIScreen.ScreenPositionOf(over);
            data.delta = pos - data.position;
            data.position = pos;
            InputState.MousePosition = pos;
            BaseRaycaster module = null;
            for (var t = over.transform; t != null && module == null; t = t.parent)
                foreach (var r in t.GetComponents<BaseRaycaster>())
                    if (r.isActiveAndEnabled) { module = r; break; }
            data.pointerCurrentRaycast = new RaycastResult
            {
                gameObject = over,
                module = module,
                screenPosition = pos,
                worldPosition = over.transform.position,
                worldNormal = Vector3.back,
                sortingLayer = 0,
                depth = 0,
            };
            HandlePointerExitAndEnter(data, over);
        }

        static void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
        {
            var es = EventSystem.current;
            if (es == null) return;
            var selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
            if (selectHandlerGO != es.currentSelectedGameObject) es.SetSelectedGameObject(null, pointerEvent);
        }

        // As BaseInputModule: exit from the old hovered objects up to the common parent, enter into the new ones up to it.
        static void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnterTarget == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnterTarget && newEnterTarget) return;

            var commonRoot = FindCommonRoot(data.pointerEnter, newEnterTarget);
            if (data.pointerEnter != null)
            {
                for (var t = data.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (var t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                    data.hovered.Add(t.gameObject);
                }
            }
        }

        static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (var t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (var t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        // ═══ The per-frame hook: the engine's frame loop calls BeginFrame before the Updates ═══
        static void Enqueue(Step step) => s_Steps.Enqueue(step);

        /// <summary>Carries out the next queued step (at most one per frame).</summary>
        internal static void BeginFrame()
        {
            if (s_LastFrame == Time.frameCount) return;
            s_LastFrame = Time.frameCount;
            if (s_Steps.Count == 0) return;
            var step = s_Steps.Dequeue();
            switch (step.Kind)
            {
                case StepKind.Press: DoPress(step.Target); break;
                case StepKind.Move: DoMove(step.Target); break;
                case StepKind.Release: DoRelease(step.Target); break;
            }
        }

        /// <summary>After Engine.Reset, start from a clean pointer.</summary>
        internal static void Reset()
        {
            s_Steps.Clear();
            s_Data = null;
            s_DataOwner = null;
            s_Pressed = s_QueuedPressed = s_QueuedDragged = false;
            s_QueuedPressTarget = null;
            s_LastFrame = -1;
        }
    }
}
