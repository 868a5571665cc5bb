/*
 * Maps tutorial highlight target enum values to scene objects assigned in the Inspector, so
 * tutorial steps can point at screen elements without holding their own references. UI targets
 * resolve to a single RectTransform through ResolveUI, and the 3D bench target resolves to an
 * array of Transforms through Resolve3D. A value that neither method knows returns null, so
 * callers must null-check whichever method they use.
 */
using UnityEngine;
using Forge.Core.Domains.Tutorial;

namespace Forge.View.UI.Tutorial
{
    /// <summary>
    /// Resolves TutorialHighlightTarget enum values to actual Unity Transforms.
    /// </summary>
    public class TutorialHighlightResolver : MonoBehaviour
    {
        /// <summary>
        /// Each field is wired in the Inspector; leaving one unassigned makes its matching target
        /// resolve to null exactly like an unknown value.
        /// </summary>
        [Header("═══ HIGHLIGHT TARGETS ═══")]
        [Tooltip("The shop card hand manager area (the whole shop panel).")]
        [SerializeField] private RectTransform _shopPanel;

        [Tooltip("The 'Open Shop' button.")]
        [SerializeField] private RectTransform _shopOpenButton;

        [Tooltip("The 'Close Shop' button.")]
        [SerializeField] private RectTransform _shopCloseButton;

        [Tooltip("The player hand container area.")]
        [SerializeField] private RectTransform _playerHandArea;

        [Tooltip("The bench / board slots area.")]
        [SerializeField] private RectTransform _benchSlotsArea;

        [Tooltip("The 'Battle' button.")]
        [SerializeField] private RectTransform _battleButton;

        [Tooltip("The SellZone UI element.")]
        [SerializeField] private RectTransform _sellZone;

        [Tooltip("The ReturnToHandZone UI element.")]
        [SerializeField] private RectTransform _returnZone;

        [Header("═══ 3D HIGHLIGHT TARGETS ═══")]
        [Tooltip("The 3D transforms of the bench slots.")]
        [SerializeField] private Transform[] _benchSlots3D;

        /// <summary>
        /// Resolves a UI enum target to its RectTransform.
        /// </summary>
        public RectTransform ResolveUI(TutorialHighlightTarget target)
        {
            // Any enum value without an arm here falls to the discard case and yields null,
            // including values that only Resolve3D handles.
            return target switch
            {
                TutorialHighlightTarget.ShopPanel => _shopPanel,
                TutorialHighlightTarget.ShopOpenButton => _shopOpenButton,
                TutorialHighlightTarget.ShopCloseButton => _shopCloseButton,
                TutorialHighlightTarget.PlayerHandArea => _playerHandArea,
                TutorialHighlightTarget.BattleButton => _battleButton,
                TutorialHighlightTarget.SellZone => _sellZone,
                TutorialHighlightTarget.ReturnZone => _returnZone,
                _ => null
            };
        }

        /// <summary>
        /// Resolves a 3D enum target to its Transform.
        /// </summary>
        public Transform[] Resolve3D(TutorialHighlightTarget target)
        {
            // Only BenchSlotsArea matches here; the serialized array itself is returned rather
            // than a copy, so a caller that writes into it changes this component's field.
            return target switch
            {
                TutorialHighlightTarget.BenchSlotsArea => _benchSlots3D,
                _ => null
            };
        }
    }
}
