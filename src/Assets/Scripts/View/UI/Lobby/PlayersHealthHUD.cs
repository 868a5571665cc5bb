/*
 * Shows a row of portrait icons, one per lobby player, ordered by ranking and sharing one tooltip.
 * A single instance registers itself in Awake and subscribes to LobbyManager and MatchmakingSystem
 * events while enabled. Player initialization rebuilds the icons in ranking order. A ranking
 * change reorders them with a move animation only during the Setup phase; outside it a flag is
 * set, and the reorder then runs shortly after the next enable or on a RefreshRankings call. New
 * pairings highlight the human player's opponent, or clear highlights when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Systems.Lobby;
using Forge.Core.Enums;
using Forge.Core.Systems;

namespace Forge.View.UI.Lobby
{
    public class PlayersHealthHUD : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private Transform _container;
        [SerializeField] private PlayerPortraitIcon _portraitIconPrefab;
        [SerializeField] private PlayerTooltip _sharedTooltip;

        /// <summary>
        /// Set in Awake; a later copy destroys its own GameObject and leaves this one in place.
        /// </summary>
        public static PlayersHealthHUD Instance { get; private set; }

        private List<PlayerPortraitIcon> _icons = new List<PlayerPortraitIcon>();
        private bool _initialized;
        /// <summary>
        /// Set when a ranking change arrives outside Setup; ReorderIcons clears it.
        /// </summary>
        private bool _needsReorder;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnEnable()
        {
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.OnPlayersInitialized += HandlePlayersInitialized;
                LobbyManager.Instance.OnRankingsChanged += HandleRankingsChanged;

                // Catches up when players already exist because initialization ran before this was
                // enabled; _initialized stops later re-enables from rebuilding the icons.
                if (LobbyManager.Instance.Players?.Count > 0 && !_initialized)
                {
                    HandlePlayersInitialized(new List<PlayerData>(LobbyManager.Instance.Players));
                }
            }

            if (MatchmakingSystem.Instance != null)
            {
                MatchmakingSystem.Instance.OnPairingsGenerated += HandlePairingsGenerated;
            }

            // Execute a reorder that was deferred while outside the setup phase
            if (_initialized && _needsReorder)
            {
                // Waits 0.6 s and reorders only if the flag is still set, so a reorder done in the
                // meantime is not repeated.
                StartCoroutine(DelayedRefreshRankings());
            }
        }

        private void OnDisable()
        {
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.OnPlayersInitialized -= HandlePlayersInitialized;
                LobbyManager.Instance.OnRankingsChanged -= HandleRankingsChanged;
            }

            if (MatchmakingSystem.Instance != null)
            {
                MatchmakingSystem.Instance.OnPairingsGenerated -= HandlePairingsGenerated;
            }
        }

        private void HandlePlayersInitialized(List<PlayerData> players)
        {
            CreateIcons(players);
            _initialized = true;
        }

        private void HandleRankingsChanged(List<PlayerData> rankings)
        {
            // Outside the setup phase, defer the reorder until later
            if (GameLoopManager.Instance != null &&
                GameLoopManager.Instance.CurrentPhase != GamePhase.Setup)
            {
                _needsReorder = true;
                return;
            }

            ReorderIcons(rankings);
        }

        private void HandlePairingsGenerated(List<MatchmakingSystem.MatchPairing> pairings)
        {
            // Asks MatchmakingSystem for the human's opponent rather than reading the pairings
            // list.
            PlayerData humanOpponent = MatchmakingSystem.Instance.GetHumanOpponent();
            if (humanOpponent != null)
            {
                HighlightPlayer(humanOpponent);
            }
            else
            {
                ClearHighlights();
            }
        }

        /// <summary>
        /// Old icons are unbound before being destroyed, and each new icon gets the shared tooltip
        /// before Setup binds its player.
        /// </summary>
        private void CreateIcons(List<PlayerData> players)
        {
            // Clear existing icons, unbinding their players first
            foreach (var icon in _icons)
            {
                if (icon != null)
                {
                    icon.UnbindPlayer();
                    Destroy(icon.gameObject);
                }
            }
            _icons.Clear();

            // Prefers the LobbyManager's current ranking order and uses the event's list only when
            // no LobbyManager exists.
            List<PlayerData> sortedPlayers = LobbyManager.Instance?.GetRankings() ?? players;

            for (int i = 0; i < sortedPlayers.Count; i++)
            {
                PlayerPortraitIcon icon = Instantiate(_portraitIconPrefab, _container);
                icon.SetTooltip(_sharedTooltip);
                icon.Setup(sortedPlayers[i]);
                _icons.Add(icon);
            }
        }

        private void ReorderIcons(List<PlayerData> rankings)
        {
            _needsReorder = false;

            LayoutGroup layoutGroup = _container.GetComponent<LayoutGroup>();

            // Store current positions and kill in-flight tweens
            Dictionary<PlayerPortraitIcon, Vector2> oldLayoutPositions = new Dictionary<PlayerPortraitIcon, Vector2>();
            foreach (PlayerPortraitIcon icon in _icons)
            {
                // Stopping earlier reorder tweens first means the stored start position is
                // wherever the icon currently sits, even mid-move.
                icon.transform.DOKill();
                oldLayoutPositions[icon] = ((RectTransform)icon.transform).anchoredPosition;
            }

            // Sibling order drives the layout order; ranked players without an icon are skipped,
            // and the loop stops at the shorter of the two lists.
            for (int i = 0; i < rankings.Count && i < _icons.Count; i++)
            {
                PlayerData player = rankings[i];
                PlayerPortraitIcon icon = _icons.FirstOrDefault(ic => ic.Player == player);
                if (icon != null)
                {
                    icon.transform.SetSiblingIndex(i);
                }
            }

            // enable LayoutGroup, flush, then disable so we can
            // read the target positions without the layout overwriting our animation start
            if (layoutGroup != null) layoutGroup.enabled = true;
            // The rebuild computes target positions now instead of at the end of the frame, and
            // disabling the group afterwards keeps it from snapping icons back while they animate.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_container as RectTransform);
            if (layoutGroup != null) layoutGroup.enabled = false;

            float maxDuration = 0f;
            foreach (PlayerPortraitIcon icon in _icons)
            {
                RectTransform rt = (RectTransform)icon.transform;
                Vector2 targetPos = rt.anchoredPosition;

                // A moved icon returns to its old spot and animates to the target over 0.6 s: it
                // scales to 1.15 in the first 0.18 s, moves with an InOutBack overshoot of 1.2,
                // and scales back to 1 from 0.42 s to 0.6 s.
                if (oldLayoutPositions.TryGetValue(icon, out Vector2 oldPos) && oldPos != targetPos)
                {
                    rt.anchoredPosition = oldPos;

                    float duration = 0.6f;
                    maxDuration = Mathf.Max(maxDuration, duration);

                    Sequence seq = DOTween.Sequence();
                    seq.Append(icon.transform.DOScale(1.15f, duration * 0.3f).SetEase(Ease.OutBack));
                    seq.Join(rt.DOAnchorPos(targetPos, duration).SetEase(Ease.InOutBack, 1.2f));
                    seq.Insert(duration * 0.7f, icon.transform.DOScale(1f, duration * 0.3f).SetEase(Ease.InQuad));
                    seq.SetLink(icon.gameObject);
                }
                else
                {
                    // No movement — keep the layout's computed position
                    rt.anchoredPosition = targetPos;
                    icon.transform.localScale = Vector3.one;
                }
            }

            // Re-enable the LayoutGroup after animations complete
            if (layoutGroup != null && maxDuration > 0f)
            {
                // Re-enables the layout 0.65 s later, just after the last move ends; when no icon
                // moved, it is re-enabled at once.
                DOVirtual.DelayedCall(maxDuration + 0.05f, () =>
                {
                    if (layoutGroup != null) layoutGroup.enabled = true;
                }).SetLink(gameObject);
            }
            else if (layoutGroup != null)
            {
                layoutGroup.enabled = true;
            }
        }

        private System.Collections.IEnumerator DelayedRefreshRankings()
        {
            yield return new WaitForSeconds(0.6f);

            if (_needsReorder)
            {
                RefreshRankings();
            }
        }

        /// <summary>
        /// Reorders regardless of the game phase, and does nothing when there is no LobbyManager or
        /// it returns null rankings.
        /// </summary>
        public void RefreshRankings()
        {
            List<PlayerData> rankings = LobbyManager.Instance?.GetRankings();
            if (rankings != null)
            {
                ReorderIcons(rankings);
            }
        }

        public void HighlightPlayer(PlayerData player)
        {
            // Clearing first leaves at most one icon highlighted; if no icon matches the player,
            // every highlight simply ends up cleared.
            ClearHighlights();

            PlayerPortraitIcon icon = _icons.FirstOrDefault(ic => ic.Player == player);
            if (icon != null)
            {
                icon.SetOpponentHighlight(true);
                icon.Pulse();
            }
        }

        public void ClearHighlights()
        {
            foreach (var icon in _icons)
            {
                icon?.SetOpponentHighlight(false);
            }
        }

        public void ShowDamageAnimation(PlayerData player, int damage)
        {
        }
    }
}
