using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// ONLY used for elements that need to stay pure white regardless of Juice.
    /// Keeping this to a minimum is highly recommended for a polished UI.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public class UIJuiceIgnore : MonoBehaviour
    {
    }
}
