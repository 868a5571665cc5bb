/*
 * Shows a ranked leaderboard panel. Opening it refreshes the season header and starts an async
 * fetch unless one finished under 30 seconds ago and rows exist. The fetch makes sure an online
 * service exists and is authenticated, pushes a pending display-name change from saved data, then
 * requests the top 50 players and the local player's rank together and passes both to
 * RenderLeaderboard. Rendering binds the three podium slots, creates one row per entry and fills
 * the sticky own-rank bar. A single _isLoading flag keeps refresh clicks and reopenings from
 * starting overlapping fetches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Systems;
using Forge.Core.Systems.Online;
using Forge.Core.Data.Online;
using Forge.Core.Data;
using Forge.View.UI.Juice;
using Forge.Core.Localization;

namespace Forge.View.UI.Online
{
    [RequireComponent(typeof(UIJuicePanel))]
    public class RankedLeaderboardUI : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
        /// </summary>
        public static RankedLeaderboardUI Instance { get; private set; }

        [Header("Header & Season")]
        [SerializeField] private TextMeshProUGUI _txtTitle;
        [SerializeField] private TextMeshProUGUI _txtSeasonInfo; // e.g. "Temporada 1: O Despertar da Forja"
        [SerializeField] private UIJuiceButton _btnClose;

        [Header("Configuration")]
        [SerializeField] private RankSystemConfigSO _rankSystemConfig;
        [SerializeField] private ProfileIconDatabaseSO _profileIconDatabase;

        [Header("Podium (Top 3 Highlights)")]
        [SerializeField] private GameObject _podiumContainer;
        [SerializeField] private RankedLeaderboardEntryUI _podiumFirst;  // Rank 1
        [SerializeField] private RankedLeaderboardEntryUI _podiumSecond; // Rank 2
        [SerializeField] private RankedLeaderboardEntryUI _podiumThird;  // Rank 3

        [Header("List / Scroll View")]
        [SerializeField] private Transform _entriesContainer;
        [SerializeField] private GameObject _entryPrefab;
        [SerializeField] private GameObject _loadingSpinner;
        [SerializeField] private GameObject _emptyStateNotice;

        [Header("Sticky My Rank Bar")]
        [SerializeField] private GameObject _myRankContainer;
        [SerializeField] private RankedLeaderboardEntryUI _myRankEntry;
        [SerializeField] private TextMeshProUGUI _txtMyRankSummary; // e.g. "Rank #45 — Silver III"

        [Header("Refresh")]
        [SerializeField] private UIJuiceButton _btnRefresh;
        [SerializeField] private TextMeshProUGUI _txtRefreshCooldown;

        private UIJuicePanel _juicePanel;
        private List<RankedLeaderboardEntryUI> _instantiatedEntries = new List<RankedLeaderboardEntryUI>();
        private bool _isLoading;
        /// <summary>
        /// MinValue makes the elapsed time on the first Open huge, so the cache always counts as
        /// expired then.
        /// </summary>
        private DateTime _lastFetchTime = DateTime.MinValue;
        private const float CACHE_DURATION_SECONDS = 30f;

        /// <summary>
        /// Invoked only after the close animation has finished and the GameObject is deactivated.
        /// </summary>
        public System.Action OnClosedCallback;

        public bool IsOpen => gameObject.activeSelf && _juicePanel != null && _juicePanel.IsOpen;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            _juicePanel = GetComponent<UIJuicePanel>();
            _juicePanel.SetExternalControl(true);

            // Listeners are attached to the Button on the same object, so a UIJuiceButton without
            // a Button gets no click handling.
            if (_btnClose != null && _btnClose.GetComponent<Button>() != null)
            {
                _btnClose.GetComponent<Button>().onClick.AddListener(Close);
            }

            if (_btnRefresh != null && _btnRefresh.GetComponent<Button>() != null)
            {
                _btnRefresh.GetComponent<Button>().onClick.AddListener(OnRefreshClicked);
            }
        }

        public void Open()
        {
            gameObject.SetActive(true);
            _juicePanel.Open();

            UpdateSeasonHeader();
            
            // Check cache validity
            if ((DateTime.UtcNow - _lastFetchTime).TotalSeconds > CACHE_DURATION_SECONDS || _instantiatedEntries.Count == 0)
            {
                // The task is discarded because the fetch catches and logs its own exceptions. For
                // example, if the last fetch was 20 s ago and rows exist, nothing is fetched; at
                // 31 s, or with zero rows, a fetch starts.
                _ = FetchLeaderboardDataAsync();
            }
        }

        public void Close()
        {
            // Deactivation and the callback run from the panel's completion callback, not
            // immediately.
            _juicePanel.Close(() =>
            {
                gameObject.SetActive(false);
                OnClosedCallback?.Invoke();
            });
        }

        private void OnRefreshClicked()
        {
            // FetchLeaderboardDataAsync checks this flag again, so both the button path and direct
            // callers are guarded.
            if (_isLoading) return;
            _ = FetchLeaderboardDataAsync();
        }

        private void UpdateSeasonHeader()
        {
            var seasonConfig = RankedMatchManager.Instance?.Config;
            // The fallback name is used when the manager, its config or the name itself is null.
            string seasonName = seasonConfig?.CurrentSeasonName ?? "Season 1: Dawn of Honor";
            
            if (_txtSeasonInfo != null)
                _txtSeasonInfo.text = seasonName;
                
            if (_txtTitle != null)
                _txtTitle.text = "ui_ranked_leaderboard_title".Loc();
        }

        /// <summary>
        /// Public and awaitable; a call made while another fetch is running returns at once without
        /// fetching.
        /// </summary>
        public async Task FetchLeaderboardDataAsync()
        {
            if (_isLoading) return;
            _isLoading = true;

            // Clear visual containers
            if (_myRankContainer != null) _myRankContainer.SetActive(false);
            // Existing rows are removed before the request so stale data is not visible while the
            // spinner shows.
            if (_entriesContainer != null)
            {
                foreach (Transform child in _entriesContainer)
                {
                    Destroy(child.gameObject);
                }
            }

            if (_loadingSpinner != null)
            {
                _loadingSpinner.SetActive(true);
                var spinnerRect = _loadingSpinner.GetComponent<RectTransform>();
                if (spinnerRect != null)
                {
                    spinnerRect.sizeDelta = new Vector2(400f, 100f);
                }
            }
            if (_emptyStateNotice != null) _emptyStateNotice.SetActive(false);

            try
            {
                // Ensure online service is set and authenticated
                if (OnlineServiceLocator.Current == null)
                {
                    // The service is created only when the shared locator is empty, so later
                    // callers reuse it; the mock is chosen only when the manager exists and asks
                    // for it.
                    if (RankedMatchManager.Instance != null && RankedMatchManager.Instance.UseMockService)
                    {
                        OnlineServiceLocator.Current = new MockOnlineService();
                    }
                    else
                    {
                        OnlineServiceLocator.Current = new FirebaseOnlineService();
                    }
                }

                if (!OnlineServiceLocator.Current.IsAuthenticated)
                {
                    await OnlineServiceLocator.Current.AuthenticateAnonymousAsync();
                }

                // Sync dirty profile
                var globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
                // The dirty flag is cleared and saved only after the name call completes; if that
                // call throws, control jumps to the catch with the flag still set, so the next
                // fetch retries.
                if (globalData != null && globalData.IsProfileDirty)
                {
                    await OnlineServiceLocator.Current.SetDisplayNameAsync(globalData.GlobalDisplayName);
                    globalData.IsProfileDirty = false;
                    SaveManager.Instance.SaveGlobalRankedData(globalData);
                }

                // Fetch parallel
                var onlineService = OnlineServiceLocator.Current;
                // Both requests start before any await, so they run concurrently; the 50 here
                // matches the threshold used for the own-rank summary.
                var topPlayersTask = onlineService.GetTopPlayersAsync(50);
                var myRankTask = onlineService.GetPlayerRankAsync();

                // Await both
                await Task.WhenAll(topPlayersTask, myRankTask);

                // After WhenAll both tasks are complete, so Result does not block; a null list
                // becomes empty and leads to the empty-state notice.
                var topPlayers = topPlayersTask.Result ?? new List<LeaderboardEntry>();
                var myRank = myRankTask.Result;

                // Stamped only on success, so after a failure the next Open refetches once the old
                // stamp has expired or when no rows exist.
                _lastFetchTime = DateTime.UtcNow;

                // Render
                RenderLeaderboard(topPlayers, myRank);
            }
            catch (Exception ex)
            {
                // On failure nothing is shown to the player: the list stays empty and the
                // empty-state notice stays hidden.
                Debug.LogError($"<color=red>[RankedLeaderboardUI]</color> Erro ao buscar dados do Leaderboard: {ex.Message}");
            }
            finally
            {
                // Reset in finally so a failed fetch does not block later refreshes.
                _isLoading = false;
                if (_loadingSpinner != null) _loadingSpinner.SetActive(false);
            }
        }

        private void RenderLeaderboard(List<LeaderboardEntry> entries, LeaderboardEntry myRank)
        {
            // Rows are marked as the local player by comparing PlayerId against this value, with
            // an empty string when no service or id is available.
            string currentPlayerId = OnlineServiceLocator.Current?.PlayerId ?? "";

            // Clear list container
            if (_entriesContainer != null)
            {
                foreach (Transform child in _entriesContainer)
                {
                    Destroy(child.gameObject);
                }
            }
            _instantiatedEntries.Clear();

            // On an empty result the podium slots keep whatever they were last bound to; only the
            // notice changes.
            if (entries == null || entries.Count == 0)
            {
                if (_emptyStateNotice != null) _emptyStateNotice.SetActive(true);
                return;
            }

            // 1. Bind Podium (Top 3)
            if (_podiumFirst != null && entries.Count > 0)
            {
                // Podium slots take list positions 0, 1 and 2, so the order of the returned list
                // decides the podium; with two entries the third slot is not rebound.
                _podiumFirst.Bind(entries[0], entries[0].PlayerId == currentPlayerId, _rankSystemConfig, _profileIconDatabase);
            }
            if (_podiumSecond != null && entries.Count > 1)
            {
                _podiumSecond.Bind(entries[1], entries[1].PlayerId == currentPlayerId, _rankSystemConfig, _profileIconDatabase);
            }
            if (_podiumThird != null && entries.Count > 2)
            {
                _podiumThird.Bind(entries[2], entries[2].PlayerId == currentPlayerId, _rankSystemConfig, _profileIconDatabase);
            }

            // 2. Instantiate full list rows (Top 50)
            if (_entriesContainer != null && _entryPrefab != null)
            {
                // Every entry, the top three included, also gets a scroll row.
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    var go = Instantiate(_entryPrefab, _entriesContainer);
                    var entryUI = go.GetComponent<RankedLeaderboardEntryUI>();
                    // A prefab instance without the entry component stays in the container but is
                    // not tracked or bound.
                    if (entryUI != null)
                    {
                        bool isLocalPlayer = entry.PlayerId == currentPlayerId;
                        entryUI.Bind(entry, isLocalPlayer, _rankSystemConfig, _profileIconDatabase);
                        _instantiatedEntries.Add(entryUI);
                    }
                }
            }

            // 3. Bind Sticky My Rank Bar
            if (_myRankContainer != null)
            {
                // A null rank hides the bar.
                if (myRank != null)
                {
                    _myRankContainer.SetActive(true);
                    if (_myRankEntry != null)
                    {
                        _myRankEntry.Bind(myRank, true, _rankSystemConfig, _profileIconDatabase);
                    }
                    if (_txtMyRankSummary != null)
                    {
                        // Rank 12 shows the top-50 text with the rank; rank 73 shows the standing
                        // text with rank and RP.
                        if (myRank.Rank <= 50)
                        {
                            _txtMyRankSummary.text = "ui_ranked_top50_qualified".Loc(myRank.Rank);
                        }
                        else
                        {
                            _txtMyRankSummary.text = "ui_ranked_your_standing".Loc(myRank.Rank, myRank.RP);
                        }
                    }
                }
                else
                {
                    // Player might have 0 RP or is unranked
                    _myRankContainer.SetActive(false);
                }
            }
        }
    }
}
