/*
 * Fills a scrollable list with one row per recorded match, taken either from the current profile's
 * Honor history or from the global ranked data, and shows an empty-state message when there are
 * none. Both Show methods first set a mode-specific empty message and then pass their list to
 * BuildList. BuildList clears old rows, toggles the empty state and scroll view, and instantiates
 * the new rows. Each row receives the shared databases and OnRowClicked, which forwards the
 * clicked entry to the Hall of Fame panel.
 */
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Localization;
using Forge.Core.Systems;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Main container panel for the Match History HONOR. Handles the list container,
    /// dynamic row instantiation, and empty state rendering.
    /// </summary>
    public class MatchHistoryPanelUI : MonoBehaviour
    {
        [Header("Containers")]
        [SerializeField] private Transform _listContainer;
        [SerializeField] private GameObject _emptyStateContainer;
        [SerializeField] private TextMeshProUGUI _emptyStateText;
        [SerializeField] private ScrollRect _scrollRect;

        [Header("Prefabs & UI")]
        [SerializeField] private MatchHistoryRowUI _rowPrefab;
        [SerializeField] private HallOfFamePanelUI _hallOfFamePanel;

        /// <summary>
        /// Opens the panel specifically showing Honor Mode matches.
        /// </summary>
        public void ShowHonorHistory()
        {
            var profile = SaveManager.Instance?.CurrentProfile;
            // With no SaveManager or profile the method returns before touching the list, so the
            // previous contents stay on screen.
            if (profile == null) return;

            var history = profile.HonorMatchHistory;
            // Set before BuildList so the message matches this mode if the list turns out empty.
            if (_emptyStateText != null)
                _emptyStateText.text = "ui_history_empty_honor".Loc();

            BuildList(history);
        }

        /// <summary>
        /// Opens the panel specifically showing Ranked Mode matches.
        /// </summary>
        public void ShowRankedHistory()
        {
            var rankedData = SaveManager.Instance?.LoadGlobalRankedData();
            if (rankedData == null) return;

            var history = rankedData.RankedMatchHistory;
            if (_emptyStateText != null)
                _emptyStateText.text = "ui_history_empty_ranked".Loc();

            BuildList(history);
        }

        [Header("Databases")]
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase;
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;
        [SerializeField] private HonorLevelDatabaseSO _honorLevelDatabase;
        [SerializeField] private Forge.Core.Data.Online.RankSystemConfigSO _rankSystemConfig;

        private void BuildList(List<MatchHistoryEntry> history)
        {
            // Clean existing child rows
            foreach (Transform child in _listContainer)
            {
                // Destroy is deferred to the end of the frame, so the old rows still sit under the
                // container while the new ones are added.
                Destroy(child.gameObject);
            }

            if (history == null || history.Count == 0)
            {
                if (_emptyStateContainer != null)
                {
                    _emptyStateContainer.SetActive(true);
                    
                    var canvasGroup = _emptyStateContainer.GetComponent<CanvasGroup>();
                    if (canvasGroup == null)
                        canvasGroup = _emptyStateContainer.AddComponent<CanvasGroup>();
                    // The empty-state overlay lets clicks and drags pass through instead of
                    // catching them.
                    canvasGroup.blocksRaycasts = false;
                    canvasGroup.interactable = false;
                }

                // Ensure ScrollRect is visible
                if (_scrollRect != null && !_scrollRect.gameObject.activeSelf)
                {
                    _scrollRect.gameObject.SetActive(true);
                }
                return;
            }

            if (_emptyStateContainer != null) _emptyStateContainer.SetActive(false);
            if (_scrollRect != null)
            {
                _scrollRect.gameObject.SetActive(true);
                // 1 is the top of the content, so each rebuilt list starts scrolled to its first
                // entry.
                _scrollRect.verticalNormalizedPosition = 1f;
            }

            foreach (var entry in history)
            {
                // Rows appear in the list's own order; no sorting is done here.
                var rowObj = Instantiate(_rowPrefab, _listContainer);
                rowObj.Setup(entry, _advisorDatabase, _creatureDatabase, _honorLevelDatabase, _rankSystemConfig, OnRowClicked);
            }
        }

        private void OnRowClicked(MatchHistoryEntry entry)
        {
            // If no Hall of Fame panel is assigned, clicks are ignored.
            if (_hallOfFamePanel != null)
            {
                _hallOfFamePanel.Show(entry);
            }
        }
    }
}
