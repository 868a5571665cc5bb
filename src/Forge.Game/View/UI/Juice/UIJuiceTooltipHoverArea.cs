using Forge;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Component for tooltip hover area (for tooltips with StayVisibleOnHover enabled).
    /// Tracks mouse position while inside and fires exit only when mouse leaves.
    /// </summary>
    [RequireComponent(typeof(UIJuiceTooltip))]
    [AddComponentMenu("UI/Juice/Juice Tooltip Hover Area")]
    public class UIJuiceTooltipHoverArea : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private UIJuiceTooltip _tooltip;

        private void Awake()
        {
            _tooltip = GetComponent<UIJuiceTooltip>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _tooltip?.OnPointerEnter();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltip?.OnPointerExit();
        }
    }
}
