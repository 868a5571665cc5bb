/*
 * Shows a preview of one synergy definition in a panel that fades and slides into view.
 * ShowPreview fills the header texts, tier pips and an optional mastery block, but only when the
 * synergy differs from the one already shown, then fades in if hidden. HidePreview and
 * ClearSelection fade the panel out. A pinned flag set by ShowPreview makes plain HidePreview
 * calls do nothing until a forced hide or ClearSelection. Awake must run first so the panel starts
 * transparent and the slide's home position is recorded.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Infrastructure.Modding;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Synergy;

namespace Forge.View.UI.GameState
{
    public class DraftSynergyPreviewPanel : MonoBehaviour
    {
        [Header("═══ PANEL ROOT ═══")]
        [SerializeField] private CanvasGroup _panelCanvasGroup;
        [SerializeField] private RectTransform _panelRect;

        [Header("═══ HEADER ═══")]
        [SerializeField] private Image _headerBg;
        [SerializeField] private Image _synergyIcon;
        [SerializeField] private TextMeshProUGUI _txtKanji;
        [SerializeField] private TextMeshProUGUI _txtName;
        [SerializeField] private TextMeshProUGUI _txtDescription;

        [Header("═══ TIERS ═══")]
        [SerializeField] private Transform _tierContainer;
        [SerializeField] private DraftTierPip _tierPipPrefab;

        [Header("═══ MASTERY ═══")]
        [SerializeField] private GameObject _masterySection;
        [SerializeField] private TextMeshProUGUI _txtMasteryName;
        [SerializeField] private TextMeshProUGUI _txtMasteryDesc;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _showDuration = 0.2f;
        [SerializeField] private float _hideDuration = 0.12f;
        /// <summary>
        /// Added to the rest position at the start of each show. With the default (20, 0) the panel
        /// starts 20 units to the right and slides left into place.
        /// </summary>
        [SerializeField] private Vector2 _slideOffset = new Vector2(20f, 0f);

        // Colors
        private static readonly Color MasteryGold = new Color(1f, 0.85f, 0.2f);

        private SynergyDefinitionSO _currentSynergy;
        /// <summary>
        /// Guards show and hide so a repeated call does not restart the animation.
        /// </summary>
        private bool _isVisible = false;
        private bool _isPinnedBySelection = false;
        private Vector2 _defaultAnchoredPosition;
        /// <summary>
        /// Holds the running fade so the next show or hide can kill it before starting its own.
        /// </summary>
        private Tween _fadeTween;

        public SynergyDefinitionSO CurrentSynergy => _currentSynergy;
        public bool IsPinned => _isPinnedBySelection;

        private void Awake()
        {
            if (_panelCanvasGroup != null)
            {
                // Starts hidden and not blocking raycasts, so the invisible panel catches no
                // clicks.
                _panelCanvasGroup.alpha = 0f;
                _panelCanvasGroup.interactable = false;
                _panelCanvasGroup.blocksRaycasts = false;
            }

            if (_panelRect != null)
            {
                _defaultAnchoredPosition = _panelRect.anchoredPosition;
            }
        }

        public void ShowPreview(SynergyDefinitionSO synergy, bool pinned = false)
        {
            // A null synergy is ignored and leaves the pinned state as it was.
            if (synergy == null) return;

            // Overwritten on every call, so an unpinned hover over a pinned panel unpins it.
            _isPinnedBySelection = pinned;

            // Repopulating only on change avoids destroying and re-creating pips when the same
            // synergy is hovered again.
            if (_currentSynergy != synergy)
            {
                _currentSynergy = synergy;
                Populate(synergy);
            }

            // When already visible, the content swaps in place without replaying the animation.
            if (!_isVisible)
            {
                AnimateShow();
            }
        }

        public void HidePreview(bool forceHide = false)
        {
            // A pinned panel stays open unless the caller forces the hide.
            if (_isPinnedBySelection && !forceHide) return;
            if (!_isVisible) return;

            AnimateHide();
        }

        public void ClearSelection()
        {
            _isPinnedBySelection = false;
            // Resetting to null makes the next ShowPreview repopulate, even for the same synergy.
            _currentSynergy = null;
            // Unlike HidePreview, this ignores _isVisible and runs the fade-out even on a hidden
            // panel.
            AnimateHide();
        }

        private void Populate(SynergyDefinitionSO synergy)
        {
            // Icon & Background Tint
            if (_synergyIcon != null)
            {
                _synergyIcon.sprite = synergy.Icon;
                _synergyIcon.color = Color.white;
            }

            if (_headerBg != null)
            {
                Color tint = synergy.ThemeColor;
                // Keeps the theme hue but at 20% opacity, so a pure red theme gives a faint red
                // header.
                tint.a = 0.2f;
                _headerBg.color = tint;
            }

            // Kanji
            if (_txtKanji != null)
            {
                _txtKanji.text = synergy.Kanji;
                _txtKanji.color = synergy.ThemeColor;
            }

            // Name & Description
            if (_txtName != null)
            {
                _txtName.text = synergy.SynergyName.Value;
                _txtName.color = synergy.ThemeColor;
            }

            if (_txtDescription != null)
            {
                _txtDescription.text = synergy.SynergyDescription.Value;
            }

            PopulateTierPips(synergy);
            PopulateMastery(synergy);
        }

        private void PopulateTierPips(SynergyDefinitionSO synergy)
        {
            if (_tierContainer == null || _tierPipPrefab == null) return;

            // Clear old pips
            foreach (Transform child in _tierContainer)
            {
                // Destroy takes effect after the current frame, so old pips remain as children
                // briefly while the new ones are added.
                Destroy(child.gameObject);
            }

            // With no tiers the container is left empty.
            if (synergy.Tiers == null) return;

            foreach (var tier in synergy.Tiers)
            {
                var pip = Instantiate(_tierPipPrefab, _tierContainer);
                pip.Setup(tier, synergy.ThemeColor);
            }
        }

        private void PopulateMastery(SynergyDefinitionSO synergy)
        {
            if (_masterySection == null) return;

            // The first tier marked as mastery wins, and any later ones are ignored.
            SynergyTierDefinition masteryTier = null;
            if (synergy.Tiers != null)
            foreach (var tier in synergy.Tiers)
            {
                if (tier.IsMastery)
                {
                    masteryTier = tier;
                    break;
                }
            }

            // A mastery tier with no effects is treated as having no mastery, so the section is
            // hidden.
            bool hasMastery = masteryTier != null && masteryTier.Effects != null && masteryTier.Effects.Count > 0;
            _masterySection.SetActive(hasMastery);

            if (!hasMastery) return;

            if (_txtMasteryName != null)
            {
                _txtMasteryName.text = masteryTier.TierName.Value;
                _txtMasteryName.color = MasteryGold;
            }

            if (_txtMasteryDesc != null)
            {
                var sb = new StringBuilder();
                foreach (var effect in masteryTier.Effects)
                {
                    // Effects without their own icon get a star prefix.
                    string icon = !string.IsNullOrEmpty(effect.EffectIcon) ? effect.EffectIcon + " " : "★ ";
                    sb.AppendLine($"{icon}<b>{effect.EffectName.Loc()}</b>");
                    sb.AppendLine($"  {effect.Description.Loc()}");
                }
                // TrimEnd drops the newline left by the last AppendLine.
                _txtMasteryDesc.text = sb.ToString().TrimEnd();
                _txtMasteryDesc.color = Color.white;
            }
        }

        private void AnimateShow()
        {
            _isVisible = true;
            // Kills the previous fade so an interrupted hide cannot keep lowering alpha.
            _fadeTween?.Kill();

            if (_panelCanvasGroup != null)
            {
                _panelCanvasGroup.interactable = true;
                _panelCanvasGroup.blocksRaycasts = true;
                _fadeTween = _panelCanvasGroup.DOFade(1f, _showDuration)
                    .SetEase(Ease.OutQuad)
                    .SetLink(gameObject);
            }

            if (_panelRect != null)
            {
                // Snaps to the offset start, then tweens back to the rest position recorded in
                // Awake.
                _panelRect.anchoredPosition = _defaultAnchoredPosition + _slideOffset;
                _panelRect.DOAnchorPos(_defaultAnchoredPosition, _showDuration)
                    .SetEase(Ease.OutCubic)
                    .SetLink(gameObject);
            }
        }

        private void AnimateHide()
        {
            _isVisible = false;
            _fadeTween?.Kill();

            if (_panelCanvasGroup != null)
            {
                // Input is disabled as soon as the hide starts, so clicks pass through the panel
                // while it fades.
                _panelCanvasGroup.interactable = false;
                _panelCanvasGroup.blocksRaycasts = false;
                _fadeTween = _panelCanvasGroup.DOFade(0f, _hideDuration)
                    .SetEase(Ease.OutQuad)
                    .SetLink(gameObject);
            }
        }
    }
}
