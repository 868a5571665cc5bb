/*
 * Hover trigger for a UI element. Setup stores the difficulty config to describe. Pointer enter
 * asks the linked DifficultyTooltipUI to show that config anchored on this element's own
 * RectTransform, and pointer exit hides the tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Forge.Core.Data.GameMode;

namespace Forge.View.UI.GameState.LevelSelect
{
    /// <summary>
    /// Attaches to any UI element to trigger the Difficulty Tooltip on hover.
    /// </summary>
    public class DifficultyTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private DifficultyTooltipUI _tooltipUI;
        
        private HonorDifficultyConfigSO _currentConfig;

        public void Setup(HonorDifficultyConfigSO config)
        {
            _currentConfig = config;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Nothing is shown until Setup has supplied a config, while exit below hides the
            // tooltip whether or not a config was ever set.
            if (_tooltipUI != null && _currentConfig != null)
            {
                _tooltipUI.Show(_currentConfig, GetComponent<RectTransform>());
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_tooltipUI != null)
            {
                _tooltipUI.Hide();
            }
        }
    }
}
