/*
 * Shows a glossary of synergies: a list of cards built from the database, and a detail panel for
 * the selected one. On the first enable, Initialize builds one card per non-null synergy and hides
 * the detail panel. Selecting a card highlights it, fills the header, description and tier rows,
 * then fades and scales the panel in. Cards blocked by the demo restriction service are still
 * listed, but their clicks are ignored. On each enable with nothing selected yet, the first card
 * is selected automatically. The selection is kept across later re-enables.
 */
using System.Collections.Generic;
using DG.Tweening;
using Forge.Core.Infrastructure.Demo;
using Forge.Core.Systems.Synergy;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Synergy encyclopedia. Left = scrollable list of all synergies.
    /// Click a card → Right panel shows lore + tier breakdown.
    /// </summary>
    public class SynergyGlossaryPanel : MonoBehaviour
    {
        [Header("═══ DATABASE ═══")]
        [SerializeField] private SynergyDatabaseSO _database;

        [Header("═══ CARD LIST (Left) ═══")]
        [SerializeField] private Transform _cardListContainer;
        [SerializeField] private SynergyGlossaryCard _cardPrefab;

        [Header("═══ DETAIL PANEL (Right) ═══")]
        [SerializeField] private CanvasGroup _detailCanvasGroup;
        [SerializeField] private RectTransform _detailPanel;

        [Header("Detail — Header")]
        [SerializeField] private Image _detailIcon;
        [SerializeField] private Image _detailHeaderBg;
        [SerializeField] private TextMeshProUGUI _txtDetailKanji;
        [SerializeField] private TextMeshProUGUI _txtDetailName;
        [SerializeField] private TextMeshProUGUI _txtDetailDescription;

        [Header("Detail — Tiers")]
        [SerializeField] private Transform _tierListContainer;
        [SerializeField] private SynergyGlossaryTierRow _tierRowPrefab;

        [Header("Detail — Mastery")]
        [SerializeField] private GameObject _masterySection;
        [SerializeField] private Image _masteryHeaderBg;
        [SerializeField] private TextMeshProUGUI _txtMasteryTitle;
        [SerializeField] private TextMeshProUGUI _txtMasteryEffects;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _detailFadeDuration = 0.18f;
        /// <summary>
        /// Extra delay added per card for the pop-in. With 0.04, the fourth card starts at 0.12
        /// seconds.
        /// </summary>
        [SerializeField] private float _cardStagger = 0.04f;

        private static readonly Color MasteryGold = new Color(1f, 0.85f, 0.2f);

        private List<SynergyGlossaryCard> _cards = new List<SynergyGlossaryCard>();
        private SynergyDefinitionSO _selectedSynergy;
        private bool _isInitialized;

        private void OnEnable()
        {
            // A previous selection survives disable/enable, so the auto-select runs only while
            // nothing has been chosen.
            if (!_isInitialized) Initialize();
            if (_cards.Count > 0 && _selectedSynergy == null) SelectCard(_cards[0]);
        }

        private void Initialize()
        {
            // The flag is set before the database check, so a missing database logs its error once
            // and is never retried.
            _isInitialized = true;

            if (_database == null)
            {
                Debug.LogError("[SynergyGlossaryPanel] Database not assigned!");
                return;
            }

            BuildCardList();

            if (_detailCanvasGroup != null)
            {
                // The detail panel stays invisible and click-through until ShowDetailPanel runs on
                // the first selection.
                _detailCanvasGroup.alpha = 0f;
                _detailCanvasGroup.interactable = false;
                _detailCanvasGroup.blocksRaycasts = false;
            }
        }

        // ─────────────────────────────────────
        //  CARD LIST
        // ─────────────────────────────────────
        private void BuildCardList()
        {
            // Clears any existing children, such as editor placeholders, before the cards are
            // built.
            foreach (Transform child in _cardListContainer)
                Destroy(child.gameObject);
            _cards.Clear();

            if (_database.AllSynergies == null) return;

            float delay = 0f;
            foreach (var synergy in _database.AllSynergies)
            {
                // Null entries are skipped, so a card's index in _cards can differ from its index
                // in the database.
                if (synergy == null) continue;

                var card = Instantiate(_cardPrefab, _cardListContainer);

                // The lock is evaluated once at build time and captured by the click closure. A
                // later change in restriction does not affect existing cards.
                bool isDemoLocked = Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsSynergyBlocked(synergy);
                card.Setup(synergy, () =>
                {
                    if (!isDemoLocked) SelectCard(card);
                }, isDemoLocked);

                // Each card pops in from 85% scale. SetLink kills the tween if the card is
                // destroyed mid-animation.
                card.transform.localScale = Vector3.one * 0.85f;
                card.transform.DOScale(Vector3.one, 0.2f)
                    .SetDelay(delay).SetEase(Ease.OutBack)
                    .SetLink(card.gameObject);

                _cards.Add(card);
                delay += _cardStagger;
            }
        }

        // ─────────────────────────────────────
        //  SELECTION
        // ─────────────────────────────────────
        private void SelectCard(SynergyGlossaryCard card)
        {
            if (card == null || card.Synergy == null) return;

            // Exactly one card, the clicked one, ends up marked selected.
            foreach (var c in _cards)
                c.SetSelected(c == card);

            _selectedSynergy = card.Synergy;
            PopulateDetailPanel(_selectedSynergy);
            ShowDetailPanel();
        }

        // ─────────────────────────────────────
        //  DETAIL PANEL
        // ─────────────────────────────────────
        private void PopulateDetailPanel(SynergyDefinitionSO synergy)
        {
            if (synergy == null) return;

            if (_detailIcon != null)
            {
                _detailIcon.sprite = synergy.Icon;
                _detailIcon.color = Color.white;
            }
            if (_detailHeaderBg != null)
            {
                var c = synergy.ThemeColor;
                // The theme colour is reused at quarter opacity as a tint behind the header.
                c.a = 0.25f;
                _detailHeaderBg.color = c;
            }

            if (_txtDetailKanji != null)
            {
                _txtDetailKanji.text = synergy.Kanji;
                _txtDetailKanji.color = synergy.ThemeColor;
            }
            if (_txtDetailName != null)
            {
                _txtDetailName.text = synergy.SynergyName.Value;
                _txtDetailName.color = synergy.ThemeColor;
            }
            if (_txtDetailDescription != null)
            {
                _txtDetailDescription.text = synergy.SynergyDescription.Value;
            }

            PopulateTiers(synergy);

            // This method always hides the mastery section, whichever synergy is shown.
            if (_masterySection != null)
                _masterySection.SetActive(false);
        }

        private void PopulateTiers(SynergyDefinitionSO synergy)
        {
            if (_tierListContainer == null || _tierRowPrefab == null) return;

            // Old tier rows are removed before new ones are added, so switching synergies does not
            // append rows.
            foreach (Transform child in _tierListContainer)
                Destroy(child.gameObject);

            if (synergy.Tiers == null) return;

            foreach (var tier in synergy.Tiers)
            {
                var row = Instantiate(_tierRowPrefab, _tierListContainer);
                row.Setup(tier, synergy.ThemeColor);
            }
        }

        private void ShowDetailPanel()
        {
            if (_detailCanvasGroup == null) return;

            _detailCanvasGroup.interactable = true;
            _detailCanvasGroup.blocksRaycasts = true;

            // The fade starts from the current alpha. Reselecting while the panel is visible
            // animates from 1 to 1, so only the scale pop is noticeable.
            _detailCanvasGroup.DOFade(1f, _detailFadeDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject);

            if (_detailPanel != null)
            {
                // The scale is reset on every selection, so each click replays the small
                // 97%-to-100% pop.
                _detailPanel.localScale = Vector3.one * 0.97f;
                _detailPanel.DOScale(Vector3.one, _detailFadeDuration)
                    .SetEase(Ease.OutBack)
                    .SetLink(gameObject);
            }
        }
    }
}
