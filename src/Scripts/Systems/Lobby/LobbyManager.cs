/*
 * Holds the state of one lobby match between the local human and CPU opponents, and applies every
 * change to that state. InitializeMatch or RestoreMatch fills the player list and the per-CPU
 * behaviour map, which is keyed by PlayerId. After that, StartRound pays round income,
 * ProcessCombatResult and ProcessDraw apply fight outcomes, and HandleElimination may end the
 * match. The human's gold goes through CurrencyManager when one exists, while CPU gold is written
 * straight to PlayerData. Most state-changing calls finish by raising OnRankingsChanged with a
 * freshly sorted list taken from GetRankings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.AI;
using Forge.Core.Data.Lobby;
using Forge.Core.Localization;
using Forge.Core.Systems.AI;
using Forge.Core.Systems.Synergy;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Estado da partida de lobby: N jogadores (o humano local + CPUs), vida, ouro,
    /// streaks, rodadas e eliminações.
    ///
    /// - O ouro do lobby vive em PlayerData (CurrencyManager delega ao HumanPlayer).
    /// - A renda de round (salário + juros + streak) é paga aqui em StartRound, para
    ///   todos os jogadores vivos; a do humano passa pelo CurrencyManager, para que o
    ///   ouro exibido, o log de transações e o HumanPlayer.Gold fiquem iguais.
    /// - Dano de derrota vem do BattleDamageCalculator; eliminações são registradas
    ///   no EliminationTracker.
    /// </summary>
    public class LobbyManager : MonoBehaviour
    {
        /// <summary>
        /// EnsureConfig tries two Resources paths in order; the second one lets the asset sit at
        /// the Resources root.
        /// </summary>
        private const string CONFIG_RESOURCE_PATH = "Config/LobbyConfig";
        private const string CONFIG_RESOURCE_FALLBACK = "LobbyConfig";
        private const string PROFILE_ICON_DB_PATH = "ProfileIconDatabase";
        /// <summary>
        /// InterestRateThreshold uses this only when no CurrencyManager config can be reached.
        /// </summary>
        private const int DEFAULT_INTEREST_THRESHOLD = 10;

        [Header("═══ CONFIG ═══")]
        [SerializeField] private LobbyConfigSO _config;

        [Header("═══ HUMANO ═══")]
        [Tooltip("Nome usado quando o perfil salvo não tem nome")]
        [SerializeField] private string _defaultHumanName = "Player";

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        /// <summary>
        /// Awake sets this from the first instance. OnDestroy clears it only if it still points at
        /// this object.
        /// </summary>
        public static LobbyManager Instance { get; private set; }

        // ==================== STATE ====================

        private readonly List<PlayerData> _players = new List<PlayerData>();
        /// <summary>
        /// Maps a CPU PlayerId to its personality and difficulty. The human (id 0) gets no entry
        /// from setup or restore. GetAIDifficulty adds a default entry for any CPU id it does not
        /// find.
        /// </summary>
        private readonly Dictionary<int, CPUProfile> _cpuProfiles = new Dictionary<int, CPUProfile>();
        private PlayerData _humanPlayer;
        private bool _isMatchActive;
        /// <summary>
        /// Round last passed to StartRound (clamped to at least 1) or taken from the restored wave.
        /// It is 0 before the first round.
        /// </summary>
        private int _currentRound;
        /// <summary>
        /// Last round whose income was paid. StartRound compares against it, so a repeated call for
        /// the same round pays nothing.
        /// </summary>
        private int _lastIncomeRound;
        /// <summary>
        /// Counts eliminations so far. Each eliminated player gets the next value as
        /// EliminationOrder, which GetRankings and RestoreMatch use for placement.
        /// </summary>
        private int _eliminationCounter;

        /// <summary>Comportamento fixo de uma CPU durante a partida.</summary>
        private class CPUProfile
        {
            public AIPersonalitySO Personality;
            public AIDifficultySO Difficulty;
        }

        // ==================== EVENTS ====================

        /// <summary>Lista de jogadores criada (nova partida ou restauração).</summary>
        public event Action<List<PlayerData>> OnPlayersInitialized;

        /// <summary>Ranking mudou (vida, eliminação). Lista já ordenada: 1º lugar primeiro.</summary>
        public event Action<List<PlayerData>> OnRankingsChanged;

        // ==================== PROPERTIES ====================

        public LobbyConfigSO Config => _config;
        public IReadOnlyList<PlayerData> Players => _players;
        public PlayerData HumanPlayer => _humanPlayer;
        public bool IsMatchActive => _isMatchActive;
        public int CurrentRound => _currentRound;
        public int AlivePlayerCount => _players.Count(p => p != null && p.IsAlive);

        /// <summary>Ouro guardado para ganhar 1 de juros (EconomyConfigSO do CurrencyManager, padrão 10).</summary>
        public int InterestRateThreshold
        {
            get
            {
                int threshold = CurrencyManager.Instance?.Config != null
                    ? CurrencyManager.Instance.Config.InterestRateThreshold
                    : DEFAULT_INTEREST_THRESHOLD;
                // Clamped to at least 1 because GetIncomeBreakdown divides gold by this value.
                return Mathf.Max(1, threshold);
            }
        }

        // ==================== LIFECYCLE ====================

        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the first one as Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Loading here makes Config usable before InitializeMatch runs.
            EnsureConfig();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void EnsureConfig()
        {
            // An asset assigned in the Inspector wins over both Resources lookups.
            if (_config != null) return;

            _config = Resources.Load<LobbyConfigSO>(CONFIG_RESOURCE_PATH);
            if (_config == null)
                _config = Resources.Load<LobbyConfigSO>(CONFIG_RESOURCE_FALLBACK);

            if (_config == null)
            {
                Debug.LogWarning($"<color=orange>[LobbyManager]</color> LobbyConfigSO não encontrado em Resources/{CONFIG_RESOURCE_PATH}. Usando valores padrão.");
                // The in-memory instance carries whatever defaults LobbyConfigSO declares, so a
                // match can still start without the asset.
                _config = ScriptableObject.CreateInstance<LobbyConfigSO>();
            }
        }

        // ==================== MATCH SETUP ====================

        /// <summary>
        /// Cria os jogadores de uma nova partida: o humano local + (TotalPlayers - 1) CPUs.
        /// </summary>
        public void InitializeMatch()
        {
            // Ensures _config is non-null for every read below.
            EnsureConfig();

            _players.Clear();
            _cpuProfiles.Clear();
            _eliminationCounter = 0;
            _currentRound = 0;
            _lastIncomeRound = 0;

            // The clamps keep at least one CPU, positive health and non-negative gold even with a
            // bad config. For example, TotalPlayers 8 gives the human plus 7 CPUs.
            int totalPlayers = Mathf.Max(2, _config.TotalPlayers);
            int startingHealth = Mathf.Max(1, _config.StartingHealth);
            int startingGold = Mathf.Max(0, _config.StartingGold);

            // --- Humano ---
            _humanPlayer = new PlayerData(0, GetHumanName(), true, startingHealth, startingGold);
            // The icon comes from the saved profile, if there is one.
            ApplyHumanIcon(_humanPlayer);
            _players.Add(_humanPlayer);

            // --- CPUs ---
            var cpuSlots = BuildCPUSlots(totalPlayers - 1);
            // CPU ids run from 1 to N in slot order, matching the keys stored in _cpuProfiles. The
            // human always has id 0 here.
            for (int i = 0; i < cpuSlots.Count; i++)
            {
                var slot = cpuSlots[i];
                int id = i + 1;
                // A difficulty's BonusStartingGold is added only to that CPU's starting gold. For
                // example, 10 base plus a bonus of 3 starts the CPU at 13.
                int bonusGold = slot.Difficulty != null ? slot.Difficulty.BonusStartingGold : 0;

                var cpu = new PlayerData(id, slot.Name, false, startingHealth, startingGold + bonusGold);
                // CPUs taken from the name list or given numbered names have no portrait, so they
                // keep PlayerData's default icon.
                if (slot.Portrait != null) cpu.ProfileIcon = slot.Portrait;

                _cpuProfiles[id] = new CPUProfile { Personality = slot.Personality, Difficulty = slot.Difficulty };
                _players.Add(cpu);
            }

            _isMatchActive = true;

            // Clearing the tracker and the matchmaking history stops eliminations and repeat
            // penalties from an earlier match carrying over.
            EliminationTracker.Instance?.Reset();
            MatchmakingSystem.Instance?.ResetHistory();

            Log($"Partida iniciada: {_players.Count} jogadores | HP {startingHealth} | Gold {startingGold}");
            foreach (var p in _players) Log($"  {p}");

            // Subscribers get a copy, so changes they make to the list do not touch _players.
            OnPlayersInitialized?.Invoke(new List<PlayerData>(_players));
            RaiseRankingsChanged();
        }

        /// <summary>
        /// Identity and behaviour chosen for one CPU before its PlayerData is created.
        /// </summary>
        private struct CPUSlot
        {
            public string Name;
            public Sprite Portrait;
            public AIPersonalitySO Personality;
            public AIDifficultySO Difficulty;
        }

        /// <summary>
        /// Monta identidade e comportamento das CPUs: perfis válidos do config primeiro
        /// (embaralhados), depois nomes de fallback.
        /// </summary>
        private List<CPUSlot> BuildCPUSlots(int count)
        {
            var slots = new List<CPUSlot>();
            var usedNames = new HashSet<string>();

            // Configured profiles are taken in random order. A profile with an empty name, or a
            // name already used, is skipped, so names are distinct across the profile and
            // name-list passes.
            var profiles = Shuffle(_config.GetValidProfiles());
            foreach (var profile in profiles)
            {
                if (slots.Count >= count) break;
                string name = (string)profile.Name;
                if (string.IsNullOrEmpty(name) || usedNames.Contains(name)) continue;
                usedNames.Add(name);

                slots.Add(new CPUSlot
                {
                    Name = name,
                    Portrait = profile.Portrait,
                    Personality = profile.GetEffectivePersonality(),
                    Difficulty = ResolveDifficulty(profile)
                });
            }

            // Plain names fill the remaining slots with no portrait or personality and the default
            // difficulty. A null name list counts as empty.
            var names = Shuffle(_config.AIPlayerNames ?? new List<string>());
            foreach (var name in names)
            {
                if (slots.Count >= count) break;
                if (string.IsNullOrEmpty(name) || usedNames.Contains(name)) continue;
                usedNames.Add(name);
                slots.Add(new CPUSlot { Name = name, Difficulty = ResolveDifficulty(null) });
            }

            // Lista de nomes esgotada: nomes numerados
            while (slots.Count < count)
            {
                // Numbered by slot position: with 2 slots already filled, the next CPU is named
                // CPU 3.
                string name = $"CPU {slots.Count + 1}";
                usedNames.Add(name);
                slots.Add(new CPUSlot { Name = name, Difficulty = ResolveDifficulty(null) });
            }

            return slots;
        }

        /// <summary>
        /// Priority order: a forced global difficulty first, then the profile's own difficulty with
        /// the global one passed as fallback, then the global one, and finally a newly created
        /// Challenger preset when nothing is configured.
        /// </summary>
        private AIDifficultySO ResolveDifficulty(AIProfileData profile)
        {
            if (_config.ForceGlobalDifficulty && _config.GlobalAIDifficulty != null)
                return _config.GlobalAIDifficulty;

            if (profile != null)
                return profile.GetEffectiveDifficulty(_config.GlobalAIDifficulty);

            return _config.GlobalAIDifficulty != null ? _config.GlobalAIDifficulty : AIDifficultySO.CreateChallenger();
        }

        private string GetHumanName()
        {
            string profileName = SaveManager.Instance?.CurrentProfile?.PlayerName;
            // A profile name that is empty or only whitespace falls back to the Inspector default.
            return string.IsNullOrWhiteSpace(profileName) ? _defaultHumanName : profileName;
        }

        private void ApplyHumanIcon(PlayerData human)
        {
            // A missing icon id, a missing database or an unknown id all leave the human's icon
            // unchanged.
            string iconId = SaveManager.Instance?.CurrentProfile?.ProfileIconId;
            if (string.IsNullOrEmpty(iconId)) return;

            var database = Resources.Load<ProfileIconDatabaseSO>(PROFILE_ICON_DB_PATH);
            var icon = database != null ? database.GetIcon(iconId) : null;
            if (icon != null) human.ProfileIcon = icon;
        }

        // ==================== ROUNDS ====================

        /// <summary>
        /// Início de um round: paga a renda de todos os jogadores vivos (a partir do round 2;
        /// o round 1 começa com o ouro inicial). Idempotente por round.
        /// </summary>
        public void StartRound(int round)
        {
            // Ignored when no match is active, so calls after EndMatch pay nothing.
            if (!_isMatchActive) return;

            // Round 0 or a negative round is treated as round 1.
            _currentRound = Mathf.Max(1, round);

            // Income is paid once per round from round 2 on. StartRound(2) pays every living
            // player and records 2; a second StartRound(2) skips payment because _lastIncomeRound
            // already equals 2.
            if (_currentRound > 1 && _lastIncomeRound != _currentRound)
            {
                _lastIncomeRound = _currentRound;

                foreach (var player in _players)
                {
                    // Eliminated players receive no income.
                    if (player == null || !player.IsAlive) continue;
                    PayRoundIncome(player);
                }
            }
            else if (_lastIncomeRound == 0)
            {
                // The first call of a fresh match, for round 1, only records the round, since
                // players begin round 1 holding the starting gold.
                _lastIncomeRound = _currentRound;
            }

            Log($"Round {_currentRound} iniciado | Vivos: {AlivePlayerCount}/{_players.Count}");
        }

        /// <summary>
        /// Renda do round para um jogador: salário + juros (ouro / limiar, até o teto) + bônus de streak.
        /// </summary>
        public int CalculateRoundIncome(PlayerData player)
        {
            if (player == null) return 0;
            GetIncomeBreakdown(player, out int salary, out int interest, out int streak, out int synergy);
            // The total includes the synergy share, which only the human can have above zero.
            return salary + interest + streak + synergy;
        }

        private void GetIncomeBreakdown(PlayerData player, out int salary, out int interest, out int streak, out int synergy)
        {
            // Negative config values are clamped to zero here, and the final parts are clamped
            // again below.
            salary = Mathf.Max(0, _config.BaseGoldPerRound);
            synergy = 0;

            int maxInterest = Mathf.Max(0, _config.MaxInterestGold);
            // For the human, a non-negative MaxInterestOverride on CurrencyManager replaces the
            // config cap.
            if (player.IsHuman && CurrencyManager.Instance != null && CurrencyManager.Instance.MaxInterestOverride >= 0)
                maxInterest = CurrencyManager.Instance.MaxInterestOverride;

            // Integer division gives one gold per full threshold. For example, 35 gold with
            // threshold 10 yields 3, and a cap of 5 leaves it at 3.
            interest = Mathf.Min(player.Gold / InterestRateThreshold, maxInterest);
            // Both streak bonuses are summed; each comes from its own streak counter on the
            // player.
            streak = _config.GetWinStreakBonus(player.WinStreak) + _config.GetLossStreakBonus(player.LossStreak);

            if (player.IsHuman)
            {
                // Sinergias do time do jogador (mesmas regras do CurrencyManager fora do lobby)
                if (TeamSynergySystem.Instance != null)
                {
                    // Synergy meta bonuses are floats and are rounded to whole gold. The interest
                    // bonus is added after the cap, so it can lift interest above maxInterest.
                    synergy = Mathf.RoundToInt(TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.GoldBonus));
                    interest += Mathf.RoundToInt(TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.InterestBonus));
                }
            }
            else
            {
                // CPU difficulty adds a flat salary bonus and scales interest after the cap. For
                // example, 2 interest with a 1.5 multiplier becomes 3.
                var difficulty = GetAIDifficulty(player);
                if (difficulty != null)
                {
                    salary += difficulty.BonusGoldPerRound;
                    interest = Mathf.RoundToInt(interest * difficulty.InterestMultiplier);
                }
            }

            // Negative bonuses or multipliers can shrink a part to zero at most, so income never
            // removes gold.
            interest = Mathf.Max(0, interest);
            synergy = Mathf.Max(0, synergy);
            streak = Mathf.Max(0, streak);
        }

        private void PayRoundIncome(PlayerData player)
        {
            // Computed at payment time, so interest uses the gold the player holds right now.
            GetIncomeBreakdown(player, out int salary, out int interest, out int streak, out int synergy);

            if (player.IsHuman)
            {
                // The human is credited one part at a time so each source appears separately in
                // the transaction log. CreditHumanGold drops any part that is zero.
                CreditHumanGold(salary, "gold_source_salary".Loc());
                CreditHumanGold(synergy, "gold_source_synergy".Loc());
                CreditHumanGold(interest, "gold_source_interest".Loc());
                // The label follows the win streak counter: with no active win streak, the amount
                // is labelled as loss streak.
                if (player.WinStreak > 0)
                    CreditHumanGold(streak, "gold_source_winstreak".Loc());
                else
                    CreditHumanGold(streak, "gold_source_lossstreak".Loc());
            }
            else
            {
                // CPU synergy is always zero, so these three parts equal CalculateRoundIncome for
                // that CPU.
                player.AddGold(salary + interest + streak);
            }

            Log($"Renda {player.PlayerName}: salário {salary} + juros {interest} + streak {streak} + sinergia {synergy} → {player.Gold}g");
        }

        /// <summary>
        /// Credita ouro ao humano pelo CurrencyManager (que, em modo lobby, escreve no HumanPlayer
        /// e notifica a UI/log de transações). Sem CurrencyManager, escreve direto no PlayerData.
        /// </summary>
        private void CreditHumanGold(int amount, string source)
        {
            // Zero or negative amounts are ignored, so this method never removes gold.
            if (amount <= 0 || _humanPlayer == null) return;

            if (CurrencyManager.Instance != null)
            {
                // Gold is compared before and after the call to tell whether CurrencyManager wrote
                // into HumanPlayer. If it did not, the amount is added here, so HumanPlayer.Gold
                // rises exactly once.
                int before = _humanPlayer.Gold;
                CurrencyManager.Instance.AddGold(amount, source);

                // CurrencyManager fora do modo lobby não escreve no HumanPlayer
                if (_humanPlayer.Gold == before)
                    _humanPlayer.AddGold(amount);
            }
            else
            {
                _humanPlayer.AddGold(amount);
            }
        }

        /// <summary>Ouro de vitória: base + 1 a cada WavesBetweenVictoryBonus rounds.</summary>
        public int CalculateVictoryGold(int round)
        {
            // Uses integer division. BaseVictoryGold 1, WavesBetweenVictoryBonus 5 and round 12
            // give 1 + 2 = 3. An interval of zero or less disables the bonus.
            int bonus = _config.WavesBetweenVictoryBonus > 0 ? Mathf.Max(0, round) / _config.WavesBetweenVictoryBonus : 0;
            return Mathf.Max(0, _config.BaseVictoryGold + bonus);
        }

        // ==================== ARMY ====================

        /// <summary>
        /// Copia as unidades do tabuleiro do humano para HumanPlayer.Army (usado por
        /// fantasmas e simulações de CPU).
        /// </summary>
        public void SyncHumanArmy(List<PlayerUnitData> army)
        {
            // There is nothing to sync before a human player exists.
            if (_humanPlayer == null) return;

            // Units with null stats are dropped, and a null army becomes an empty one.
            var units = army != null
                ? army.Where(u => u != null && u.Stats != null).ToList()
                : new List<PlayerUnitData>();

            // SetArmy preserva o ícone de perfil (ClearArmy o apagaria)
            _humanPlayer.SetArmy(units);
            Log($"Exército do humano sincronizado: {units.Count} unidades");
        }

        // ==================== COMBAT RESULTS ====================

        /// <summary>
        /// Aplica o resultado de um combate: dano ao perdedor (BattleDamageCalculator),
        /// vitória/derrota nas streaks, ouro de vitória para CPUs, eliminação.
        /// Em partidas contra fantasma, o lado fantasma não é afetado.
        /// </summary>
        public void ProcessCombatResult(PlayerData winner, PlayerData loser, int survivingUnits)
        {
            // Null players, or a player paired against itself, are ignored.
            if (winner == null || loser == null || winner == loser) return;

            // In a ghost match, one side is the ghost copy. That side receives no damage, streak
            // change or gold here.
            PlayerData ghost = MatchmakingSystem.Instance?.GetGhostSide(winner, loser);
            bool winnerIsGhost = ghost != null && ghost == winner;
            bool loserIsGhost = ghost != null && ghost == loser;

            int damage = 0;
            // A loser who is already eliminated takes no further damage and gets no loss recorded.
            if (!loserIsGhost && !loser.IsEliminated)
            {
                // Without a BattleDamageCalculator, damage equals the surviving unit count, with a
                // minimum of 1.
                damage = BattleDamageCalculator.Instance != null
                    ? BattleDamageCalculator.Instance.CalculateDamage(survivingUnits, _currentRound)
                    : Mathf.Max(1, survivingUnits);

                // The loss is counted first, so the heal rule below reads a streak that includes
                // this defeat.
                loser.RegisterLoss();
                ApplyDamage(loser, damage);

                // The heal applies only if the loser survived the damage.
                if (!loser.IsEliminated && _config.ShouldHealFromLossStreak(loser.LossStreak))
                {
                    loser.Heal(_config.LossStreakHeal);
                }
            }

            // An eliminated winner gets neither a win nor gold.
            if (!winnerIsGhost && !winner.IsEliminated)
            {
                winner.RegisterWin();

                // O humano recebe pelo ProcessHumanVictoryReward (chamado pelo RoundOrchestrator)
                if (!winner.IsHuman)
                    winner.AddGold(CalculateVictoryGold(_currentRound));
            }

            // Marking the pairing resolved keeps SimulateCPUCombats from fighting it again.
            MatchmakingSystem.Instance?.MarkResolved(winner, loser);

            Log($"Combate: {winner.PlayerName}{(winnerIsGhost ? " (fantasma)" : "")} venceu {loser.PlayerName}{(loserIsGhost ? " (fantasma)" : "")} " +
                $"| sobreviventes {survivingUnits} | dano {damage} | HP {loser.PlayerName}: {loser.CurrentHealth}");

            RaiseRankingsChanged();
        }

        /// <summary>
        /// Empate: ninguém perde vida; as duas streaks são interrompidas.
        /// </summary>
        public void ProcessDraw(PlayerData playerA, PlayerData playerB)
        {
            if (playerA == null || playerB == null || playerA == playerB) return;

            PlayerData ghost = MatchmakingSystem.Instance?.GetGhostSide(playerA, playerB);

            // Streaks reset on both sides that are real and still alive; the ghost copy keeps its
            // streaks.
            if (ghost != playerA && !playerA.IsEliminated) playerA.ResetStreaks();
            if (ghost != playerB && !playerB.IsEliminated) playerB.ResetStreaks();

            MatchmakingSystem.Instance?.MarkResolved(playerA, playerB);

            Log($"Empate: {playerA.PlayerName} x {playerB.PlayerName}");
            RaiseRankingsChanged();
        }

        /// <summary>
        /// Ouro de vitória do humano (base + escala por round), creditado via CurrencyManager.
        /// </summary>
        public void ProcessHumanVictoryReward(int round)
        {
            // An eliminated human receives no reward.
            if (_humanPlayer == null || _humanPlayer.IsEliminated) return;

            int gold = CalculateVictoryGold(round);
            CreditHumanGold(gold, "gold_source_victory".Loc());
            Log($"Recompensa de vitória do humano: +{gold}g (round {round})");
        }

        private void ApplyDamage(PlayerData player, int damage)
        {
            // Elimination is handled only on the change from alive to eliminated, so further
            // damage to a knocked-out player is not counted twice.
            bool wasAlive = !player.IsEliminated;
            player.TakeDamage(damage);

            if (wasAlive && player.IsEliminated)
            {
                HandleElimination(player);
            }
        }

        private void HandleElimination(PlayerData player)
        {
            // Order starts at 1 for the first player eliminated in the match.
            _eliminationCounter++;
            player.SetEliminationOrder(_eliminationCounter);

            // Counted after the player is already dead. With 8 players, the first elimination
            // leaves 7 alive and gives 8th place.
            int placement = AlivePlayerCount + 1;
            EliminationTracker.Instance?.RecordElimination(player, _currentRound, placement);

            Debug.Log($"<color=red>[LobbyManager]</color> {player.PlayerName} ELIMINADO no round {_currentRound} ({placement}º lugar)");

            // The match ends when the human dies or when at most one player is left. EndMatch
            // ignores repeated calls.
            if (player.IsHuman || AlivePlayerCount <= 1)
            {
                EndMatch();
            }
        }

        // ==================== QUERIES ====================

        public List<PlayerData> GetAliveCPUs()
        {
            return _players.Where(p => p != null && !p.IsHuman && p.IsAlive).ToList();
        }

        /// <summary>
        /// Ranking atual: vivos por vida (desc), depois eliminados do mais recente ao primeiro.
        /// </summary>
        public List<PlayerData> GetRankings()
        {
            // Living players rank by health, then by total wins, then by lower PlayerId, so the
            // order is stable.
            var alive = _players
                .Where(p => p != null && p.IsAlive)
                .OrderByDescending(p => p.CurrentHealth)
                .ThenByDescending(p => p.TotalWins)
                .ThenBy(p => p.PlayerId);

            // Eliminated players follow, the most recent first, so the first player knocked out
            // comes last.
            var eliminated = _players
                .Where(p => p != null && !p.IsAlive)
                .OrderByDescending(p => p.EliminationOrder)
                .ThenBy(p => p.PlayerId);

            return alive.Concat(eliminated).ToList();
        }

        /// <summary>Colocação atual (1 = primeiro). 0 se o jogador não está na partida.</summary>
        public int GetPlayerPlacement(PlayerData player)
        {
            if (player == null) return 0;
            // A player not in the ranking gives -1 from IndexOf, which becomes 0.
            int index = GetRankings().IndexOf(player);
            return index >= 0 ? index + 1 : 0;
        }

        public AIPersonalitySO GetAIPersonality(PlayerData player)
        {
            if (player == null || player.IsHuman) return null;
            return _cpuProfiles.TryGetValue(player.PlayerId, out var profile) ? profile.Personality : null;
        }

        public AIDifficultySO GetAIDifficulty(PlayerData player)
        {
            if (player == null || player.IsHuman) return null;
            // A CPU id missing from the map gets a default-difficulty entry stored on the first
            // request, so later calls return the same object.
            if (!_cpuProfiles.TryGetValue(player.PlayerId, out var profile))
            {
                profile = new CPUProfile { Difficulty = ResolveDifficulty(null) };
                _cpuProfiles[player.PlayerId] = profile;
            }
            // An entry whose difficulty is null is filled the same way.
            if (profile.Difficulty == null) profile.Difficulty = ResolveDifficulty(null);
            return profile.Difficulty;
        }

        // ==================== END / RESET / RESTORE ====================

        public void EndMatch()
        {
            // Only the first call while a match is active has any effect.
            if (!_isMatchActive) return;
            _isMatchActive = false;

            var rankings = GetRankings();
            string leader = rankings.Count > 0 ? rankings[0].PlayerName : "-";
            Log($"Partida encerrada no round {_currentRound} | Líder: {leader} | Vivos: {AlivePlayerCount}");

            // Listeners receive the final ranking.
            RaiseRankingsChanged();
        }

        public void ResetMatch()
        {
            // Unlike EndMatch, this drops every player and raises no event.
            _isMatchActive = false;
            _players.Clear();
            _cpuProfiles.Clear();
            _humanPlayer = null;
            _currentRound = 0;
            _lastIncomeRound = 0;
            _eliminationCounter = 0;

            EliminationTracker.Instance?.Reset();
            MatchmakingSystem.Instance?.ResetHistory();

            // A partida nova começa com tabuleiro e mão vazios, como a primeira
            Bench.SlotManager.Instance?.ClearAllSlots(true);
            Forge.View.UI.PlayerHandController.Instance?.ClearHand();

            Log("Partida resetada");
        }

        /// <summary>
        /// Reconstrói os jogadores a partir do save (RunSaveData.LobbyPlayers): vida, ouro,
        /// eliminação e streaks. Os exércitos das CPUs (não salvos) são refeitos pelo
        /// AIPlayerController jogando os rounds já passados.
        /// </summary>
        public void RestoreMatch(List<SavedPlayer> savedPlayers)
        {
            EnsureConfig();

            // A missing or empty saved list starts a fresh match instead.
            if (savedPlayers == null || savedPlayers.Count == 0)
            {
                Debug.LogWarning("<color=orange>[LobbyManager]</color> Save sem jogadores de lobby. Iniciando partida nova.");
                InitializeMatch();
                return;
            }

            _players.Clear();
            _cpuProfiles.Clear();
            _humanPlayer = null;

            // The round comes from the game loop's current wave rather than from the save, and is
            // at least 1.
            _currentRound = Mathf.Max(1, GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1);
            _lastIncomeRound = _currentRound; // renda deste round já foi paga antes do save

            // Saved CPUs are matched to profiles by name to recover portrait, personality and
            // difficulty.
            var validProfiles = _config.GetValidProfiles();

            // Sorting by PlayerId puts the human (id 0) first when present, matching the order of
            // a fresh match.
            foreach (var saved in savedPlayers.Where(s => s != null).OrderBy(s => s.PlayerId))
            {
                // A saved MaxHealth of 0 or less falls back to the config starting health.
                int maxHealth = saved.MaxHealth > 0 ? saved.MaxHealth : Mathf.Max(1, _config.StartingHealth);
                string name = string.IsNullOrEmpty(saved.PlayerName)
                    ? (saved.IsHuman ? GetHumanName() : $"CPU {saved.PlayerId}")
                    : saved.PlayerName;

                var player = new PlayerData(saved.PlayerId, name, saved.IsHuman, maxHealth, Mathf.Max(0, saved.Gold));

                // An eliminated save is reproduced by dealing at least the player's full health as
                // damage, then setting the saved elimination order.
                if (saved.IsEliminated || saved.CurrentHealth <= 0)
                {
                    player.TakeDamage(Mathf.Max(1, player.CurrentHealth));
                    player.SetEliminationOrder(saved.EliminationOrder);
                }
                else
                {
                    player.SetHealth(saved.CurrentHealth);
                }

                // Streak counters are rebuilt by calling RegisterWin and then RegisterLoss the
                // saved number of times.
                for (int i = 0; i < saved.WinStreak; i++) player.RegisterWin();
                for (int i = 0; i < saved.LossStreak; i++) player.RegisterLoss();

                if (saved.IsHuman)
                {
                    _humanPlayer = player;
                    ApplyHumanIcon(player);
                }
                else
                {
                    // A CPU whose name matches no profile gets no portrait or personality, and
                    // ResolveDifficulty takes its no-profile path.
                    var profile = validProfiles.FirstOrDefault(p => (string)p.Name == name);
                    if (profile != null && profile.Portrait != null) player.ProfileIcon = profile.Portrait;

                    _cpuProfiles[player.PlayerId] = new CPUProfile
                    {
                        Personality = profile?.GetEffectivePersonality(),
                        Difficulty = ResolveDifficulty(profile)
                    };
                }

                _players.Add(player);
            }

            // A save without a human gets a fresh one at id 0, inserted at the front of the list.
            if (_humanPlayer == null)
            {
                Debug.LogWarning("<color=orange>[LobbyManager]</color> Save sem jogador humano. Criando um.");
                _humanPlayer = new PlayerData(0, GetHumanName(), true, Mathf.Max(1, _config.StartingHealth), _config.StartingGold);
                _players.Insert(0, _humanPlayer);
            }

            // The counter resumes from the number of dead players, so the next elimination
            // continues the sequence.
            _eliminationCounter = _players.Count(p => !p.IsAlive);
            // A restored match is active only if the human is alive and at least one other player
            // is too.
            _isMatchActive = _humanPlayer.IsAlive && AlivePlayerCount > 1;

            // Eliminações restauradas (round da eliminação não é salvo)
            EliminationTracker.Instance?.Reset();
            int total = _players.Count;
            foreach (var dead in _players.Where(p => !p.IsAlive).OrderBy(p => p.EliminationOrder))
            {
                // Placement comes from the order: with 8 players, EliminationOrder 1 is 8th and 2
                // is 7th. An order of 0 falls back to the current alive count plus one.
                int placement = dead.EliminationOrder > 0 ? total - dead.EliminationOrder + 1 : AlivePlayerCount + 1;
                EliminationTracker.Instance?.RecordElimination(dead, 0, placement);
            }

            // Repeat penalties start empty after a restore.
            MatchmakingSystem.Instance?.ResetHistory();

            Log($"Partida restaurada no round {_currentRound}: {_players.Count} jogadores, {AlivePlayerCount} vivos");

            OnPlayersInitialized?.Invoke(new List<PlayerData>(_players));

            // Exércitos das CPUs não estão no save: refaz jogando os rounds até o atual
            AIPlayerController.Instance?.RebuildArmiesAfterRestore(_currentRound);

            RaiseRankingsChanged();
        }

        // ==================== HELPERS ====================

        private void RaiseRankingsChanged()
        {
            // Each call builds a new ranking list for the listeners.
            OnRankingsChanged?.Invoke(GetRankings());
        }

        /// <summary>
        /// Fisher–Yates shuffle on a copy, leaving the source list unchanged.
        /// </summary>
        private static List<T> Shuffle<T>(List<T> source)
        {
            var list = new List<T>(source);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
            return list;
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=cyan>[LobbyManager]</color> {msg}");
            }
        }
    }
}
