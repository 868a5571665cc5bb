// Stand-in for the Input System's UI input module (UnityEngine.InputSystem.UI): the gamepad part of the EventSystem's navigation. A d-pad press moves the selection (Selectable.OnMove), buttonSouth submits and buttonEast cancels, on the EventSystem's selected object; the keyboard part is the EventSystem stand-in's own.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EventSystem))]
    public class InputSystemUIInputModule : UIBehaviour
    {
        AxisEventData m_AxisEventData;
        BaseEventData m_BaseEventData;

        protected virtual void Update()
        {
            var eventSystem = GetComponent<EventSystem>();
            var gamepad = Gamepad.current;
            if (eventSystem == null || gamepad == null || EventSystem.current != eventSystem || !eventSystem.sendNavigationEvents) return;
            var selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return;

            var move = MoveDirection.None;
            if (gamepad.dpad.left.wasPressedThisFrame) move = MoveDirection.Left;
            else if (gamepad.dpad.right.wasPressedThisFrame) move = MoveDirection.Right;
            else if (gamepad.dpad.up.wasPressedThisFrame) move = MoveDirection.Up;
            else if (gamepad.dpad.down.wasPressedThisFrame) move = MoveDirection.Down;
            if (move != MoveDirection.None)
            {
                var axis = m_AxisEventData ??= new AxisEventData(eventSystem);
                axis.Reset();
                axis.moveDir = move;
                axis.moveVector = move == MoveDirection.Left ? Vector2.left : move == MoveDirection.Right ? Vector2.right : move == MoveDirection.Up ? Vector2.up : Vector2.down;
                ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
                return;
            }

            var data = m_BaseEventData ??= new BaseEventData(eventSystem);
            data.Reset();
            if (gamepad.buttonSouth.wasPressedThisFrame) ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
            else if (gamepad.buttonEast.wasPressedThisFrame) ExecuteEvents.Execute(selected, data, ExecuteEvents.cancelHandler);
        }
    }
}
