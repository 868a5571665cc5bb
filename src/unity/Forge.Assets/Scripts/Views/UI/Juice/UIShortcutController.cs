using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Enumerates which physical Gamepad buttons can trigger UI actions or display visual icons.
    /// </summary>
    public enum GamepadShortcutType
    {
        None,
        ButtonSouth, // Xbox A / PS Cross
        ButtonEast,  // Xbox B / PS Circle
        ButtonWest,  // Xbox X / PS Square
        ButtonNorth, // Xbox Y / PS Triangle
        LeftShoulder, // Xbox LB / PS L1
        RightShoulder, // Xbox RB / PS R1
        LeftTrigger, // Xbox LT / PS L2
        RightTrigger, // Xbox RT / PS R2
        Start, // Xbox Menu / PS Options
        Select, // Xbox View / PS Share / Switch -
        DpadUp, // Xbox D-Pad Up
        DpadDown, // Xbox D-Pad Down
        DpadLeft, // Xbox D-Pad Left
        DpadRight, // Xbox D-Pad Right
        LeftStickClick, // Xbox L3 / PS L3
        RightStickClick // Xbox R3 / PS R3
    }

    /// <summary>
    /// Determines how the shortcut is activated.
    /// </summary>
    public enum ShortcutTriggerMode
    {
        [Tooltip("Dispara o atalho sempre que o botão estiver ativo na tela, mesmo sem foco direto.")]
        GlobalWhileActive,

        [Tooltip("Dispara o atalho apenas quando este botão estiver atualmente com foco/selecionado.")]
        WhenFocusedOnly
    }

    /// <summary>
    /// Determines what the shortcut does to its target buttons.
    /// </summary>
    public enum TargetButtonActionMode
    {
        [Tooltip("Simula o clique nos botões alvos.")]
        SimulateClick,

        [Tooltip("Transfere o foco do joystick imediatamente para o botão alvo.")]
        FocusTarget,

        [Tooltip("Alterna o estado de interatividade (interactable) do botão alvo.")]
        ToggleInteractable,

        [Tooltip("Ativa/Desativa o GameObject do botão alvo.")]
        ToggleGameObjectActive
    }
}
