/*
 * Keeps the player's ranked state (RP, tier, win and loss counts, placement progress, season id
 * and season best tier) in memory, loading it lazily from the global ranked save the first time a
 * getter or update needs it. Loading also applies a season soft reset when the saved season
 * differs from the configured one. Match results and cloud data both pass through SetRPAndTier,
 * which clamps RP, tracks the season best and raises change events. After every change, Save
 * writes the same values to the global record and to the active profile.
 */
using System;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Online;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Progressão ranqueada do jogador: RP, tier, vitórias/derrotas, partidas de colocação,
    /// temporada e posição no leaderboard.
    ///
    /// O estado local vive em RankedGlobalSaveData (SaveManager.LoadGlobalRankedData, comum a todos
    /// os perfis) e é espelhado no perfil ativo (ProfileSaveData.Ranked*). É atualizado com o
    /// resultado do servidor ao fim de cada partida (RankedMatchManager → ApplyMatchResult) e com
    /// os dados da nuvem ao iniciar uma partida (ApplyServerData). Na troca de temporada o RP é
    /// comprimido (RankedConfigSO.SoftResetCompressionPercent) e a colocação recomeça.
    ///
    /// Singleton persistente (DontDestroyOnLoad): hub, leaderboard, gameplay e serviços online o consultam.
    /// </summary>
    public class RankedProgressionSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake by the first instance and cleared in OnDestroy, so it is null before
        /// Awake and after that object is destroyed.
        /// </summary>
        public static RankedProgressionSystem Instance { get; private set; }

        [Header("═══ CONFIG ═══")]
        [Tooltip("Escala de tiers. Se vazio, carrega Resources/" + RANK_SYSTEM_PATH)]
        [SerializeField] private RankSystemConfigSO _rankSystem;
        /// <summary>
        /// Lookup order in Config: this field, then RankedMatchManager's config (re-read on every
        /// access, never cached), then a Resources load that is cached.
        /// </summary>
        [Tooltip("Regras da ranqueada (colocação, temporada). Se vazio, usa a do RankedMatchManager ou Resources/" + RANKED_CONFIG_PATH)]
        [SerializeField] private RankedConfigSO _rankedConfig;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string RANK_SYSTEM_PATH = "RankSystemConfig";
        private const string RANKED_CONFIG_PATH = "RankedConfig";
        private const string LOG_PREFIX = "<color=cyan>[RankedProgression]</color>";
        private const int DEFAULT_PLACEMENT_MATCHES = 3;

        /// <summary>
        /// Becomes true only once SaveManager.Instance exists. Reads made earlier return the
        /// defaults (0 RP, Unranked) and retry the load on the next access.
        /// </summary>
        private bool _isLoaded;
        private int _currentRP;
        private RankTier _currentTier = RankTier.Unranked;
        private int _wins;
        private int _losses;
        private int _placementMatchesPlayed;
        /// <summary>
        /// Holds a RankTier cast to int, so "highest" follows the enum's numeric order.
        /// </summary>
        private int _seasonHighestTier;
        private string _seasonId;
        /// <summary>
        /// Never saved or loaded: it starts at 0 (unknown) each session until SetLeaderboardRank is
        /// called.
        /// </summary>
        private int _leaderboardRank;

        // ═══════════════════════════════════════════════════════════
        // EVENTOS
        // ═══════════════════════════════════════════════════════════

        /// <summary>RP mudou (anterior, novo).</summary>
        public event Action<int, int> OnRPChanged;

        /// <summary>Tier mudou (anterior, novo).</summary>
        public event Action<RankTier, RankTier> OnTierChanged;

        /// <summary>Nova posição no leaderboard global.</summary>
        public event Action<int> OnLeaderboardRankChanged;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        public RankSystemConfigSO RankSystem
        {
            get
            {
                // If the resource is missing, the field stays null and the load is retried on
                // every access.
                if (_rankSystem == null) _rankSystem = Resources.Load<RankSystemConfigSO>(RANK_SYSTEM_PATH);
                return _rankSystem;
            }
        }

        private RankedConfigSO Config
        {
            get
            {
                if (_rankedConfig != null) return _rankedConfig;
                if (RankedMatchManager.Instance != null && RankedMatchManager.Instance.Config != null)
                    return RankedMatchManager.Instance.Config;
                _rankedConfig = Resources.Load<RankedConfigSO>(RANKED_CONFIG_PATH);
                return _rankedConfig;
            }
        }

        public int CurrentRP { get { EnsureLoaded(); return _currentRP; } }
        public RankTier CurrentTier { get { EnsureLoaded(); return _currentTier; } }
        public int Wins { get { EnsureLoaded(); return _wins; } }
        public int Losses { get { EnsureLoaded(); return _losses; } }
        public int PlacementMatchesPlayed { get { EnsureLoaded(); return _placementMatchesPlayed; } }

        /// <summary>
        /// A negative configured count is clamped to 0, which makes IsInPlacement always false.
        /// Without any config the requirement is 3.
        /// </summary>
        public int PlacementMatchesRequired => Config != null ? Mathf.Max(0, Config.PlacementMatchCount) : DEFAULT_PLACEMENT_MATCHES;

        /// <summary>Ainda nas partidas de colocação (calibração).</summary>
        public bool IsInPlacement => PlacementMatchesPlayed < PlacementMatchesRequired;

        /// <summary>Tier do topo (Master/Grandmaster): sem divisões.</summary>
        public bool IsApexTier
        {
            get
            {
                var tier = CurrentTier;
                // Without a RankSystem asset, only Master and Grandmaster count as apex.
                return RankSystem != null ? RankSystem.IsApexTier(tier) : (tier == RankTier.Master || tier == RankTier.Grandmaster);
            }
        }

        /// <summary>Posição no leaderboard global (0 = desconhecida).</summary>
        public int LeaderboardRank => _leaderboardRank;

        public string CurrentSeasonId
        {
            get
            {
                EnsureLoaded();
                // A season id set in the config takes priority over the saved one. "S1" is
                // returned only when both are empty.
                if (Config != null && !string.IsNullOrEmpty(Config.CurrentSeasonId)) return Config.CurrentSeasonId;
                return string.IsNullOrEmpty(_seasonId) ? "S1" : _seasonId;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A duplicate created by reloading a scene destroys its own GameObject and leaves the
            // existing singleton in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Detaching first is needed because DontDestroyOnLoad applies only to root
            // GameObjects.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // Forces the load, and any season reset, at startup even if nothing reads the state.
            // If SaveManager is not ready yet, the load is deferred to the first getter.
            EnsureLoaded();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // LEADERBOARD
        // ═══════════════════════════════════════════════════════════

        /// <summary>Posição no leaderboard informada pelo serviço online.</summary>
        public void SetLeaderboardRank(int rank)
        {
            // Repeating the same rank raises no event.
            if (rank == _leaderboardRank) return;
            _leaderboardRank = rank;
            OnLeaderboardRankChanged?.Invoke(rank);
        }

        // ═══════════════════════════════════════════════════════════
        // ATUALIZAÇÕES
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Aplica o resultado de uma partida: RP e tier do servidor, vitória/derrota e uma partida de
        /// colocação a mais. Resultado sem sucesso só conta a partida.
        /// </summary>
        public void ApplyMatchResult(RankedMatchServerResult result, bool won)
        {
            EnsureLoaded();

            // The counters move even when result.Success is false. The placement counter keeps
            // growing past the required count, since nothing caps it.
            if (won) _wins++;
            else _losses++;
            _placementMatchesPlayed++;

            // On failure, RP and tier keep their previous values.
            if (result.Success)
            {
                SetRPAndTier(result.NewRP, result.NewTier);
            }

            // The logged delta comes from the server result, while the RP and tier shown are the
            // local values after the update.
            Log($"Partida registrada: {(won ? "vitória" : "derrota")} | RP {(result.RPDelta >= 0 ? "+" : "")}{result.RPDelta} → {_currentRP} ({_currentTier}) | {_wins}V/{_losses}D | colocação {_placementMatchesPlayed}/{PlacementMatchesRequired}");
            Save();
        }

        /// <summary>Sincroniza com os dados ranqueados da nuvem (início de partida): RP e tier do servidor.</summary>
        public void ApplyServerData(RankedPlayerData data)
        {
            // Data without a PlayerId is ignored entirely, including the season id and counters.
            if (data == null || string.IsNullOrEmpty(data.PlayerId)) return;
            EnsureLoaded();

            // Contadores nunca voltam atrás (o mock recomeça os seus a cada sessão)
            _wins = Mathf.Max(_wins, data.Wins);
            _losses = Mathf.Max(_losses, data.Losses);
            _placementMatchesPlayed = Mathf.Max(_placementMatchesPlayed, data.PlacementMatchesPlayed);
            if (!string.IsNullOrEmpty(data.SeasonId)) _seasonId = data.SeasonId;
            _seasonHighestTier = Mathf.Max(_seasonHighestTier, data.SeasonHighestTier);

            // Unlike the counters, RP and tier are taken from the server as-is, so they can go
            // down here.
            SetRPAndTier(data.RP, data.Tier);
            Save();
        }

        private void SetRPAndTier(int rp, RankTier tier)
        {
            int oldRP = _currentRP;
            RankTier oldTier = _currentTier;

            // Negative RP is stored as 0. For example, oldRP 120 and rp -5 store 0 and raise
            // OnRPChanged(120, 0).
            _currentRP = Mathf.Max(0, rp);
            _currentTier = tier;
            // Any tier reached in the season raises the stored best, even if the player later
            // drops.
            _seasonHighestTier = Mathf.Max(_seasonHighestTier, (int)_currentTier);

            if (oldRP != _currentRP) OnRPChanged?.Invoke(oldRP, _currentRP);
            if (oldTier != _currentTier) OnTierChanged?.Invoke(oldTier, _currentTier);
        }

        // ═══════════════════════════════════════════════════════════
        // SAVE
        // ═══════════════════════════════════════════════════════════

        private void EnsureLoaded()
        {
            if (_isLoaded) return;
            var save = SaveManager.Instance;
            if (save == null) return;

            // The flag is set before reading the save, so a null global record still counts as
            // loaded. It also stops Save's CurrentSeasonId call during the season reset from
            // re-entering this method.
            _isLoaded = true;
            var global = save.LoadGlobalRankedData();
            if (global == null) return;

            _currentRP = Mathf.Max(0, global.RankedRP);
            _currentTier = (RankTier)global.RankedTier;
            _wins = global.RankedWins;
            _losses = global.RankedLosses;
            _placementMatchesPlayed = global.PlacementMatchesPlayed;
            _seasonHighestTier = global.SeasonHighestTier;
            _seasonId = global.RankedSeasonId;

            // Tier não gravado ainda (saves antigos): deriva do RP depois da colocação
            if (_currentTier == RankTier.Unranked && RankSystem != null && _placementMatchesPlayed >= PlacementMatchesRequired && _placementMatchesPlayed > 0)
            {
                // Runs only after placement is finished and at least one match was played. With
                // zero required and zero played, the tier stays Unranked.
                _currentTier = RankSystem.CalculateTier(_currentRP);
            }

            // Runs after all fields are read, so the compression uses the saved RP. SetRPAndTier
            // inside it can raise events from within a getter call.
            ApplySeasonResetIfNeeded();
        }

        /// <summary>Nova temporada no config: comprime o RP e recomeça recorde e colocação.</summary>
        private void ApplySeasonResetIfNeeded()
        {
            var config = Config;
            if (config == null || string.IsNullOrEmpty(config.CurrentSeasonId)) return;
            // An empty saved season (nothing recorded yet) or a matching season leaves the state
            // untouched.
            if (string.IsNullOrEmpty(_seasonId) || _seasonId == config.CurrentSeasonId) return;

            string oldSeason = _seasonId;
            // The percent is clamped to 0..1. For example, 1500 RP with 0.4 becomes
            // RoundToInt(1500 × 0.6) = 900, and 1.0 sends RP to 0.
            int compressedRP = Mathf.RoundToInt(_currentRP * (1f - Mathf.Clamp01(config.SoftResetCompressionPercent)));

            _seasonId = config.CurrentSeasonId;
            _wins = 0;
            _losses = 0;
            _placementMatchesPlayed = 0;
            // Cleared here so that SetRPAndTier sets the new season's best to the post-compression
            // tier.
            _seasonHighestTier = 0;

            // Without a RankSystem asset, the old tier is kept even though RP dropped.
            RankTier tier = RankSystem != null ? RankSystem.CalculateTier(compressedRP) : _currentTier;
            SetRPAndTier(compressedRP, tier);

            Log($"Nova temporada {oldSeason} → {_seasonId}: RP comprimido para {_currentRP} ({_currentTier}).");
            Save();
        }

        private void Save()
        {
            var save = SaveManager.Instance;
            if (save == null) return;

            // Reloads the global record and overwrites its fields. If it is null, only the profile
            // is written.
            var global = save.LoadGlobalRankedData();
            if (global != null)
            {
                global.RankedRP = _currentRP;
                global.RankedTier = (int)_currentTier;
                global.RankedWins = _wins;
                global.RankedLosses = _losses;
                global.PlacementMatchesPlayed = _placementMatchesPlayed;
                global.SeasonHighestTier = _seasonHighestTier;
                // An empty local season id is saved as CurrentSeasonId, meaning the config's
                // season or "S1".
                global.RankedSeasonId = string.IsNullOrEmpty(_seasonId) ? CurrentSeasonId : _seasonId;
                save.SaveGlobalRankedData(global);
            }

            var profile = save.CurrentProfile;
            if (profile != null)
            {
                profile.RankedRP = _currentRP;
                profile.RankedTier = (int)_currentTier;
                profile.RankedWins = _wins;
                profile.RankedLosses = _losses;
                profile.PlacementMatchesPlayed = _placementMatchesPlayed;
                profile.SeasonHighestTier = _seasonHighestTier;
                // An empty season id leaves the profile's stored season unchanged, unlike the
                // global record.
                if (!string.IsNullOrEmpty(_seasonId)) profile.RankedSeasonId = _seasonId;
                save.SaveProfile(false);
            }
        }

        private void Log(string message)
        {
            // Only logging is gated by _showDebugLogs; state changes and saves happen either way.
            if (_showDebugLogs) Debug.Log($"{LOG_PREFIX} {message}");
        }
    }
}
