/*
 * Shows the local player's ranked state (tier name and icon, RP, division progress, win/loss
 * record, placement progress and season), read from RankedProgressionSystem.Instance. It also lets
 * the player open the leaderboard or start a ranked match through RankedMatchManager. RefreshUI
 * rebuilds every display from the progression system, so the hub keeps no ranked data of its own.
 * It runs on each enable and again whenever the system raises an RP, tier or leaderboard-rank
 * event. Subscriptions are made in OnEnable and removed in OnDisable, and only when the
 * progression singleton exists at that moment; _isConnecting is the one piece of state, used to
 * block repeat play requests.
 */
using Forge.Core.Systems.Online;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Data.Online;
using System;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Hub central de ranked — exibe rank, RP, W/L, temporada e botão de Jogar Ranked.
    /// </summary>
    public class RankedHubUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("Rank Display")]
        [SerializeField] private Image _imgRankIcon;
        [SerializeField] private TextMeshProUGUI _txtRankName;
        [SerializeField] private TextMeshProUGUI _txtRPValue;
        [SerializeField] private Slider _sliderRP;
        [SerializeField] private TextMeshProUGUI _txtRPInDivision;

        [Header("Player Info")]
        [SerializeField] private TextMeshProUGUI _txtPlayerName;
        [SerializeField] private TextMeshProUGUI _txtRecord;
        [SerializeField] private TextMeshProUGUI _txtPlacement;

        [Header("Season")]
        [SerializeField] private TextMeshProUGUI _txtSeasonInfo;

        [Header("Leaderboard")]
        [SerializeField] private Forge.View.UI.Juice.UIJuiceButton _btnLeaderboard;
        [SerializeField] private RankedLeaderboardUI _leaderboardPanel;

        [Header("Play Button")]
        [SerializeField] private Forge.View.UI.Juice.UIJuiceButton _btnPlayRanked;
        [SerializeField] private TextMeshProUGUI _txtBtnStatus;

        // Cores por tier
        [Header("Rank Colors (Fallback)")]
        [SerializeField] private Color _bronzeColor = new Color(0.8f, 0.5f, 0.2f);
        [SerializeField] private Color _silverColor = new Color(0.75f, 0.75f, 0.75f);
        [SerializeField] private Color _goldColor = new Color(1f, 0.84f, 0f);
        [SerializeField] private Color _platinumColor = new Color(0.6f, 0.85f, 0.9f);
        [SerializeField] private Color _diamondColor = new Color(0.55f, 0.8f, 1f);
        [SerializeField] private Color _masterColor = new Color(0.75f, 0.25f, 1f);

        // Singleton
        public static RankedHubUI Instance { get; private set; }

        // ======================================================================
        // LIFECYCLE
        // ======================================================================

        private void Awake()
        {
            // A second hub destroys its own GameObject and returns before wiring any listener, so
            // only the first instance becomes Instance and handles leaderboard clicks.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            // Only the leaderboard button is wired in code, through the Button component on the
            // same object as the UIJuiceButton; the listener is added once, in Awake, not on each
            // enable.
            Instance = this;

            // Conectar botões usando UIJuiceButton
            if (_btnLeaderboard != null && _btnLeaderboard.GetComponent<Button>() != null)
                _btnLeaderboard.GetComponent<Button>().onClick.AddListener(OnLeaderboardClicked);
        }

        /// <summary>
        /// Set when a ranked request starts and cleared only when the request fails or no match
        /// manager is found; while it is true, OnPlayRankedClicked returns at once.
        /// </summary>
        private bool _isConnecting = false;

        /// <summary>
        /// Subscribes only if the progression singleton already exists when the hub is enabled; if
        /// it appears later, the hub receives no events until it is disabled and enabled again.
        /// </summary>
        private void OnEnable()
        {
            // Inscrever nos eventos do RankedProgressionSystem
            if (RankedProgressionSystem.Instance != null)
            {
                RankedProgressionSystem.Instance.OnRPChanged += OnRPChanged;
                RankedProgressionSystem.Instance.OnTierChanged += OnTierChanged;
                RankedProgressionSystem.Instance.OnLeaderboardRankChanged += OnLeaderboardRankChanged;
            }

            // Refreshing right after subscribing brings the hub up to date on each enable,
            // covering changes made while it was disabled and unsubscribed.
            RefreshUI();
        }

        private void OnDisable()
        {
            // Desinscrever-se
            if (RankedProgressionSystem.Instance != null)
            {
                // Removes the same three handlers added in OnEnable, so a disabled hub does not
                // redraw; if the singleton is already gone, nothing is removed.
                RankedProgressionSystem.Instance.OnRPChanged -= OnRPChanged;
                RankedProgressionSystem.Instance.OnTierChanged -= OnTierChanged;
                RankedProgressionSystem.Instance.OnLeaderboardRankChanged -= OnLeaderboardRankChanged;
            }
        }

        // ======================================================================
        // REFRESH UI
        // ======================================================================

        public void RefreshUI()
        {
            var rps = RankedProgressionSystem.Instance;
            // Without the progression system, every widget keeps whatever it showed before.
            if (rps == null) { return; }

            var tier = rps.CurrentTier;
            var config = rps.RankSystem;
            // tierDef stays null when there is no config or no definition for the tier; the name
            // then falls back to the enum name and the icon sprite is left unchanged.
            var tierDef = config?.GetTierDef(tier);

            // Rank nome e ícone
            string rankName = tierDef != null ? tierDef.DisplayNameLocKey.Loc() : tier.ToString();

            // RP
            int rp = rps.CurrentRP;

            // Apex tiers (Master/Grandmaster) não usam divisões — exibem RP direto
            if (rps.IsApexTier)
            {
                // Exibir rank de leaderboard se disponível, caso contrário exibir o nome do tier
                int leaderboardRank = rps.LeaderboardRank;
                // For apex tiers with LeaderboardRank 3, the name reads like "Master #3" with the
                // number in gold; a rank of 0 or below shows the tier name alone.
                if (_txtRankName != null)
                    _txtRankName.text = leaderboardRank > 0
                        ? $"{rankName} <color=#FFD700>#{leaderboardRank}</color>"
                        : rankName;

                // N0 adds group separators and no decimals, so 12345 RP shows as "12,345 RP" under
                // an English culture.
                if (_txtRPValue != null)
                    _txtRPValue.text = $"{rp:N0} RP";

                // Barra cheia para Apex (não existem divisões)
                if (_sliderRP != null)
                    _sliderRP.value = 1f;

                // RP total no label de divisão (Apex não tem sub-divisões)
                if (_txtRPInDivision != null)
                    _txtRPInDivision.text = $"{rp:N0} RP (Apex)";
            }
            else
            {
                if (_txtRankName != null)
                    _txtRankName.text = rankName;

                if (_txtRPValue != null)
                    _txtRPValue.text = $"{rp} RP";

                // Progresso na divisão
                if (config != null)
                {
                    // GetDivisionProgress turns total RP into points within the current division;
                    // with curPts 40 and maxPts 100 the label reads "40 / 100 RP" and the slider
                    // takes the normalized value it returns.
                    config.GetDivisionProgress(rp, tier, out int curPts, out int maxPts, out float normalized);

                    if (_sliderRP != null)
                        _sliderRP.value = normalized;

                    if (_txtRPInDivision != null)
                        _txtRPInDivision.text = $"{curPts} / {maxPts} RP";
                }
                else
                {
                    // With no config, the bar rests at the half mark and the label falls back to
                    // total RP.
                    if (_sliderRP != null)
                        _sliderRP.value = 0.5f;

                    if (_txtRPInDivision != null)
                        _txtRPInDivision.text = $"{rp} RP";
                }
            }

            // Resolução de Cor
            Color tierColor = config != null ? config.GetTierColor(tier) : GetTierColor(tier);

            // The config's colour is used whenever a config exists; the serialized fallback
            // colours in GetTierColor apply only when RankSystem is null. The same colour tints
            // both the name and the icon.
            if (_txtRankName != null)
                _txtRankName.color = tierColor;

            if (_imgRankIcon != null)
            {
                _imgRankIcon.color = tierColor;
                
                // The icon is tinted on every refresh, but its sprite changes only when the tier
                // definition provides one, so otherwise the previous sprite stays.
                if (tierDef != null && tierDef.TierIcon != null)
                    _imgRankIcon.sprite = tierDef.TierIcon;
            }

            // Player name
            if (_txtPlayerName != null)
            {
                // Falls back to "Jogador" when there is no save manager, no current profile or no
                // stored name.
                string playerName = SaveManager.Instance?.CurrentProfile?.PlayerName ?? "Jogador";
                _txtPlayerName.text = playerName;
            }

            // W/L
            if (_txtRecord != null)
                _txtRecord.text = $"{rps.Wins}V - {rps.Losses}D";

            // Placement
            if (_txtPlacement != null)
            {
                // The record just above renders 5 wins and 3 losses as "5V - 3D". The placement
                // label is visible only during placement: for example, 2 of 5 matches played
                // passes 2 and 5 to the localized format. After placement it is hidden.
                if (rps.IsInPlacement)
                {
                    _txtPlacement.text = "ui_ranked_placement_count".Loc(rps.PlacementMatchesPlayed, rps.PlacementMatchesRequired);
                    _txtPlacement.gameObject.SetActive(true);
                }
                else
                {
                    _txtPlacement.gameObject.SetActive(false);
                }
            }

            // Temporada
            if (_txtSeasonInfo != null)
                _txtSeasonInfo.text = "ui_ranked_season".Loc(rps.CurrentSeasonId);
        }

        // ======================================================================
        // BUTTON HANDLERS
        // ======================================================================

        public void OnLeaderboardClicked()
        {
            // Prefers the panel assigned in the inspector and falls back to the
            // RankedLeaderboardUI singleton; with neither, the click does nothing.
            if (_leaderboardPanel != null)
                _leaderboardPanel.Open();
            else if (RankedLeaderboardUI.Instance != null)
                RankedLeaderboardUI.Instance.Open();
        }

        /// <summary>
        /// Runs as async void, so whatever raised the click does not wait for the match request to
        /// finish.
        /// </summary>
        public async void OnPlayRankedClicked()
        {
            // Repeated clicks during a pending request return here; the first click also sets a
            // localized "connecting" label and makes the button non-interactable.
            if (_isConnecting) return;
            _isConnecting = true;
            SetBtnStatus("ui_ranked_connecting".Loc(), false);

            var rmm = RankedMatchManager.Instance;
            // A missing manager is logged, and the button and flag are restored at once.
            if (rmm == null)
            {
                Debug.LogError("<color=red>[RankedHubUI]</color> RankedMatchManager nao encontrado!");
                SetBtnStatus("Jogar Ranked", true);
                _isConnecting = false;
                return;
            }

            // On failure the button comes back with a retry message and the flag is cleared; a
            // true result leaves the flag set and the button disabled, so no further play clicks
            // are accepted.
            bool result = await rmm.StartRankedMatchAsync();
            if (!result)
            {
                SetBtnStatus("Erro. Tente novamente.", true);
                _isConnecting = false;
            }
        }

        /// <summary>
        /// Each target is optional; interactability is set on the Button component beside the
        /// UIJuiceButton, not on the juice component itself.
        /// </summary>
        private void SetBtnStatus(string text, bool interactable)
        {
            if (_txtBtnStatus != null)
                _txtBtnStatus.text = text;
            if (_btnPlayRanked != null && _btnPlayRanked.GetComponent<Button>() != null)
                _btnPlayRanked.GetComponent<Button>().interactable = interactable;
        }

        // ======================================================================
        // EVENT HANDLERS
        // ======================================================================

        private void OnRPChanged(int oldRP, int newRP)
        {
            // Each event handler ignores its arguments and redraws the whole hub, so the display
            // always reflects the progression system's current state rather than the event
            // payload.
            RefreshUI();
        }

        private void OnTierChanged(RankTier oldTier, RankTier newTier)
        {
            RefreshUI();
        }

        private void OnLeaderboardRankChanged(int newRank)
        {
            RefreshUI();
        }

        // ======================================================================
        // RANK COLORS
        // ======================================================================

        private Color GetTierColor(RankTier tier)
        {
            // The three divisions of a tier share one colour, and Master and Grandmaster share
            // _masterColor; any other value gives white. This is reached only when the progression
            // system has no RankSystem.
            return tier switch
            {
                RankTier.Bronze3 or RankTier.Bronze2 or RankTier.Bronze1 => _bronzeColor,
                RankTier.Silver3 or RankTier.Silver2 or RankTier.Silver1 => _silverColor,
                RankTier.Gold3 or RankTier.Gold2 or RankTier.Gold1 => _goldColor,
                RankTier.Platinum3 or RankTier.Platinum2 or RankTier.Platinum1 => _platinumColor,
                RankTier.Diamond3 or RankTier.Diamond2 or RankTier.Diamond1 => _diamondColor,
                RankTier.Master or RankTier.Grandmaster => _masterColor,
                _ => Color.white
            };
        }
    }
}
