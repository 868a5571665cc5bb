/*
 * Serializable settings that pair a Button with a TargetButtonActionMode and an optional delay in
 * seconds, shown as a nested group in the Unity inspector.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Forge.View.UI.Juice
{
    [System.Serializable]
    public class TargetButtonBinding
    {
        [Tooltip("Botão alvo a ser acionado/focado.")]
        public Button targetButton;

        [Tooltip("Ação a ser realizada no botão alvo.")]
        public TargetButtonActionMode actionMode;

        [Tooltip("Delay opcional em segundos antes de executar a ação no botão alvo.")]
        public float delay;
    }
}
