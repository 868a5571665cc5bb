/*
 * Implements the online service entirely in process, so authentication, snapshot duels, ranked
 * results, leaderboards and seasons work with no network. AuthenticateAnonymousAsync takes the
 * display name and starting RP and tier from the local save, profile and progression systems.
 * SubmitMatchResultAsync then changes RP, tier, wins and losses in private fields, and the
 * leaderboard methods read back from those fields. Call authentication first: until then PlayerId
 * and the name are null, RP is 0 and the tier is Bronze3. Every method returns an already
 * completed task, so callers that await it continue without yielding.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using UnityEngine;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Implementacao mock do IOnlineService.
    /// Simula autenticacao, submissao de snapshot, leaderboard e RP
    /// sem precisar de conexao com a nuvem. Essencial para testes offline.
    /// </summary>
    public class MockOnlineService : IOnlineService
    {
        public string PlayerId => _playerId;
        public string PlayerDisplayName => _displayName;
        public bool IsAuthenticated => _isAuthenticated;

        private string      _playerId;
        private string      _displayName;
        private bool        _isAuthenticated;
        /// <summary>
        /// Only authentication and SubmitMatchResultAsync write this, so the leaderboard methods
        /// report whatever the last of those two calls left here.
        /// </summary>
        private int         _simulatedRP;
        private RankTier    _simulatedTier = RankTier.Bronze3;
        /// <summary>
        /// Wins and losses grow by one per SubmitMatchResultAsync call and are not reset by
        /// authentication.
        /// </summary>
        private int         _simulatedWins;
        private int         _simulatedLosses;

        // Contador estático para os nomes de testador mockados
        private static int _mockPlayerCounter = 1;

        // Pool de snapshots para desafios
        private readonly List<TeamSnapshot> _mockSnapshotPool = new List<TeamSnapshot>();

        #region Autenticacao

        public Task<AuthResult> AuthenticateAnonymousAsync()
        {
            // The ID is "mock_player_" plus the first 8 hex digits of a new GUID in "N" format, so
            // each authentication call produces a different ID.
            _playerId = $"mock_player_{System.Guid.NewGuid().ToString("N").Substring(0, 8)}";
            // If SaveManager.Instance is null, both globalData and profile become null, and the
            // name and RP fall through to their last branches.
            var globalData = SaveManager.Instance?.LoadGlobalRankedData();
            var profile = SaveManager.Instance?.CurrentProfile;

            // Prioridade absoluta: usar o nome carregado do arquivo/local RankedGlobalSaveData
            if (globalData != null && !string.IsNullOrEmpty(globalData.GlobalDisplayName))
            {
                _displayName = globalData.GlobalDisplayName;
            }
            else if (profile != null && !string.IsNullOrEmpty(profile.PlayerName))
            {
                _displayName = profile.PlayerName;
            }
            else
            {
                // The counter is static and shared by all instances, so successive fallback names
                // run Testador_1, Testador_2 and so on.
                _displayName = $"Testador_{_mockPlayerCounter++}";
            }

            _isAuthenticated = true;

            // Sincronizar RP e Tier: garantir que o pontuação de Elo local
            // seja carregada corretamente em testes Play-mode e envios de leaderboard.
            if (RankedProgressionSystem.Instance != null &&
                (RankedProgressionSystem.Instance.CurrentRP > 0 || RankedProgressionSystem.Instance.CurrentTier != RankTier.Unranked))
            {
                // The progression system wins only when it holds RP above zero or a tier other
                // than Unranked. The profile wins only with nonzero RP or tier. The global data
                // branch is taken whenever that data exists, even if its values are zero.
                _simulatedRP = RankedProgressionSystem.Instance.CurrentRP;
                _simulatedTier = RankedProgressionSystem.Instance.CurrentTier;
            }
            else if (profile != null && (profile.RankedRP > 0 || profile.RankedTier > 0))
            {
                _simulatedRP = profile.RankedRP;
                // The profile stores the tier as an int, so it is cast straight to RankTier.
                _simulatedTier = (RankTier)profile.RankedTier;
            }
            else if (globalData != null)
            {
                _simulatedRP = globalData.RankedRP;
                _simulatedTier = (RankTier)globalData.RankedTier;
            }
            else
            {
                _simulatedRP = 0;
                _simulatedTier = RankTier.Bronze3;
            }

            Debug.Log($"<color=cyan>[MockOnlineService]</color> Autenticado como {_displayName} (ID: {_playerId}) | RP Inicial: {_simulatedRP} ({_simulatedTier})");

            // Limpar o pool de snapshots mock
            GenerateMockSnapshotPool();

            return Task.FromResult(new AuthResult
            {
                Success = true,
                PlayerId = _playerId,
                DisplayName = _displayName,
            });
        }

        public Task SetDisplayNameAsync(string name)
        {
            // The name is stored as given, with no check for null or empty, and nothing is
            // persisted.
            _displayName = name;
            return Task.CompletedTask;
        }

        #endregion

        #region Snapshots (Duelo Assincrono)

        public Task<SnapshotSubmitResult> SubmitSnapshotAsync(TeamSnapshot snapshot)
        {
            // A null Units list is logged as 0 units. The snapshot is not added to the pool, so it
            // is never returned by FetchOpponentSnapshotAsync.
            Debug.Log($"<color=cyan>[MockOnlineService]</color> Snapshot enviado (simulado) — Round {snapshot.Round}, {snapshot.Units?.Count ?? 0} unidades");
            return Task.FromResult(new SnapshotSubmitResult
            {
                Success = true,
                SnapshotId = "mock_snap_" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
            });
        }

        public Task<TeamSnapshot> FetchOpponentSnapshotAsync(int rankTier, int round, string excludePlayerId)
        {
            // Cenário 1: pool de snapshots preenchido -> usar um snapshot do pool
            if (!string.IsNullOrEmpty(excludePlayerId))
            {
                // A candidate needs units, a different PlayerId and a round within 3 of the
                // requested one. For round 5 that means rounds 2 to 8. An empty excludePlayerId
                // skips the pool entirely.
                var historyCandidates = _mockSnapshotPool.FindAll(s =>
                    s.Units != null && s.Units.Count > 0 &&
                    s.PlayerId != excludePlayerId &&
                    Mathf.Abs(s.Round - round) <= 3);

                if (historyCandidates.Count > 0)
                {
                    // The integer Random.Range excludes its maximum, so the index always falls
                    // between 0 and Count - 1.
                    TeamSnapshot selected = historyCandidates[UnityEngine.Random.Range(0, historyCandidates.Count)];
                    Debug.Log($"<color=cyan>[MockOnlineService]</color> Retornando snapshot mock do pool — '{selected.PlayerName}' Round {selected.Round}");
                    return Task.FromResult(selected);
                }
            }

            // Cenário 2: Pool vazio -> retornar null para usar o fallback de IA
            Debug.Log($"<color=cyan>[MockOnlineService]</color> Modo Mock: usando fallback de IA para Round {round}");
            // Because authentication empties the pool and nothing in this class fills it, the
            // filter finds nothing and this null result is what callers get.
            return Task.FromResult<TeamSnapshot>(null);
        }

        #endregion

        #region Ranked

        public Task<bool> StartMatchAsync()
        {
            Debug.Log($"<color=cyan>[MockOnlineService]</color> Match iniciado (simulado)");
            return Task.FromResult(true);
        }

        public Task<RankedMatchServerResult> SubmitMatchResultAsync(RankedMatchOutcome outcome)
        {
            // Validar com configs reais (Configuracoes de regras essenciais)
            var opps = RankedMatchManager.Instance?.Config;
            // Without a config these defaults apply: 12 trophies to count as a win, 2 per boss or
            // horde round won, 1 per other round won, and a flat RP delta of 20.
            int trophiesToWin = opps != null ? opps.TrophiesToWin : 12;

            // Calcular trofeus calculados e RP
            int trophies = 0;
            // Only won rounds add trophies. With the defaults, three normal wins plus one boss win
            // give 3 + 2 = 5 trophies.
            foreach (var rr in outcome.RoundResults)
            {
                if (rr.PlayerWon)
                    trophies += (rr.IsBossWave || rr.IsHordeWave) ? (opps != null ? opps.TrophiesPerBossWin : 2) : (opps != null ? opps.TrophiesPerWin : 1);
            }

            // This counts every round result, won or lost. lifesLeft is either 0 or 5.
            int surviving = outcome.RoundResults.Count;
            int lifesLeft = outcome.LostAllSeals ? 0 : 5;

            bool isPlacement = RankedProgressionSystem.Instance != null && RankedProgressionSystem.Instance.IsInPlacement;

            int delta = opps != null ?
                opps.CalculateRPDelta(trophies, surviving, lifesLeft, outcome.EndReason, isPlacement, _simulatedTier) :
                20;

            int prevRP = _simulatedRP;
            int newRP = _simulatedRP + delta;

            // Demoção RP Floor (protege o RP de ficar abaixo do piso do tier)
            if (opps != null && opps.DemotionMode == DemotionProtectionMode.TierFloor)
            {
                // The floor clamp runs only in TierFloor mode, with a RankSystem available, and
                // for tiers above Unranked. For example, with a floor of 1000, RP 1010 and a delta
                // of -30, newRP goes from 980 up to 1000.
                if (RankedProgressionSystem.Instance?.RankSystem != null)
                {
                    int floorRP = RankedProgressionSystem.Instance.RankSystem.GetTierFloorRP(_simulatedTier);
                    if (newRP < floorRP && _simulatedTier > RankTier.Unranked)
                    {
                        newRP = floorRP;
                    }
                }
            }

            // The clamp to zero is applied after the tier floor.
            _simulatedRP = Mathf.Max(0, newRP);
            RankTier prevTier = _simulatedTier;

            // Atualizar o Tier com base na tabela real do RankSystem
            if (RankedProgressionSystem.Instance?.RankSystem != null)
            {
                // Without a RankSystem the tier stays unchanged however RP moves. Promoted and
                // Demoted below compare the enum's underlying values.
                _simulatedTier = RankedProgressionSystem.Instance.RankSystem.CalculateTier(_simulatedRP);
            }

            // Reaching the threshold exactly counts as a win, so 12 of 12 is a win and 11 is a
            // loss.
            if (trophies >= trophiesToWin) _simulatedWins++;
            else _simulatedLosses++;

            Debug.Log($"<color=cyan>[MockOnlineService]</color> Match result simulado — Trofeus: {trophies}/{trophiesToWin} | RP: {(delta >= 0 ? "+" : "")}{delta} → {_simulatedRP} | Tier: {_simulatedTier}");

            // RPDelta is the raw delta from before the floor and zero clamps, so NewRP minus
            // PreviousRP can differ from it.
            return Task.FromResult(new RankedMatchServerResult
            {
                Success = true,
                RPDelta = delta,
                PreviousRP = prevRP,
                PreviousTier = prevTier,
                NewRP = _simulatedRP,
                NewTier = _simulatedTier,
                Promoted = _simulatedTier > prevTier,
                Demoted = _simulatedTier < prevTier,
            });
        }

        #endregion

        #region Heartbeat

        public Task SendHeartbeatAsync()
        {
            // Mock: no-op
            return Task.CompletedTask;
        }

        #endregion

        #region Leaderboard

        public Task<RankedPlayerData> GetRankedDataAsync()
        {
            // SeasonHighestTier reports the current tier, and PlacementMatchesPlayed is total
            // matches capped at 3.
            return Task.FromResult(new RankedPlayerData
            {
                PlayerId = _playerId,
                DisplayName = _displayName,
                RP = _simulatedRP,
                Tier = _simulatedTier,
                Wins = _simulatedWins,
                Losses = _simulatedLosses,
                SeasonId = "S1",
                SeasonHighestTier = (int)_simulatedTier,
                PlacementMatchesPlayed = Mathf.Min(_simulatedWins + _simulatedLosses, 3),
                DemotionProtectionLeft = 0,
            });
        }

        /// <summary>
        /// Builds 20 bots plus the local player, and the bots' numbers are rerolled on every call.
        /// </summary>
        public Task<List<LeaderboardEntry>> GetTopPlayersAsync(int limit = 50)
        {
            var entries = new List<LeaderboardEntry>();

            // Bots simulados
            string[] botNames =
            {
                "VortexMaster", "ShadowFang", "AuraKnight", "IronTitan", "CrimsonValkyrie",
                "FrostPhoenix", "VoidStrider", "ZenithBlade", "SolarisPrime", "ThunderClaw",
                "CelestialEcho", "RiftReaper", "NovaBreaker", "SoulBinder", "MysticDrake",
                "BloodMoon", "StormHerald", "DuneStalker", "GlacierGuard", "AbyssWatcher",
            };
            var rankSystem = RankedProgressionSystem.Instance?.RankSystem;

            for (int i = 0; i < botNames.Length; i++)
            {
                // Bot RP is 2850 - 65·i plus a random value from -15 to 14. Bot 0 lands between
                // 2835 and 2864, and bot 19 between 1600 and 1629, so the 1500 floor never
                // triggers with these 20 names.
                int botRP = Mathf.Max(1500, 2850 - i * 65 + UnityEngine.Random.Range(-15, 15));
                // Without a RankSystem, a bot with 2000 RP or more is Grandmaster and any other
                // bot is Master.
                RankTier botTier = rankSystem != null
                    ? rankSystem.CalculateTier(botRP)
                    : (botRP >= 2000 ? RankTier.Grandmaster : RankTier.Master);
                // Wins are 75 - 2·i plus -3 to 2, and losses are 20 + i plus -2 to 1, since the
                // integer Range excludes its maximum.
                int botWins = 75 - i * 2 + UnityEngine.Random.Range(-3, 3);
                int botLosses = 20 + i + UnityEngine.Random.Range(-2, 2);

                // Icon IDs cycle through icon_avatar_1 to icon_avatar_8 by bot index.
                entries.Add(new LeaderboardEntry
                {
                    PlayerId = $"mock_bot_{i}",
                    DisplayName = botNames[i],
                    ProfileIconId = $"icon_avatar_{i % 8 + 1}",
                    RP = botRP,
                    Tier = botTier,
                    Wins = botWins,
                    Losses = botLosses,
                    Rank = i + 1,
                });
            }

            // Jogador local
            entries.Add(new LeaderboardEntry
            {
                PlayerId = _playerId,
                DisplayName = _displayName,
                ProfileIconId = "icon_avatar_1",
                RP = _simulatedRP,
                Tier = _simulatedTier,
                Wins = _simulatedWins,
                Losses = _simulatedLosses,
                Rank = 999,
            });

            // Ordenar por RP
            entries.Sort((a, b) => b.RP.CompareTo(a.RP));

            // Atribuir ranks
            for (int i = 0; i < entries.Count; i++)
            {
                // Ranks are reassigned after the descending RP sort, which replaces the player's
                // placeholder 999. The sort is not stable, so entries with equal RP can come out
                // in any order.
                entries[i].Rank = i + 1;
                // The player's rank is pushed to the progression system before truncation, so it
                // is reported even when the limit cuts the player from the returned list.
                if (entries[i].PlayerId == _playerId && RankedProgressionSystem.Instance != null)
                {
                    RankedProgressionSystem.Instance.SetLeaderboardRank(i + 1);
                }
            }

            // A limit of 20 or less drops the lowest entries, and a limit of 0 returns an empty
            // list.
            if (entries.Count > limit)
                entries = entries.GetRange(0, limit);

            return Task.FromResult(entries);
        }

        public Task<LeaderboardEntry> GetPlayerRankAsync()
        {
            // The rank comes from a formula, not from the bot list. RP of 2850 or more gives rank
            // 1; otherwise the rank is max(1, 45 - RP/70) with integer division. So 700 RP gives
            // 35, 2800 gives 5 and 0 gives 45.
            int estimatedRP = _simulatedRP;
            RankTier estimatedTier = _simulatedTier;

            // Formula linear de ranking estimado a partir do RP simulado
            int estimatedRank = estimatedRP >= 2850 ? 1 : Mathf.Max(1, 45 - estimatedRP / 70);

            if (RankedProgressionSystem.Instance != null)
            {
                RankedProgressionSystem.Instance.SetLeaderboardRank(estimatedRank);
            }

            return Task.FromResult(new LeaderboardEntry
            {
                PlayerId = _playerId,
                DisplayName = _displayName,
                ProfileIconId = "icon_avatar_1",
                RP = estimatedRP,
                Tier = estimatedTier,
                Wins = _simulatedWins,
                Losses = _simulatedLosses,
                Rank = estimatedRank,
            });
        }

        #endregion

        #region Temporada

        public Task<SeasonInfo> GetCurrentSeasonAsync()
        {
            // The season is fixed, starts at timestamp 0 and ends at long.MaxValue, so it never
            // expires.
            return Task.FromResult(new SeasonInfo
            {
                SeasonId = "S1",
                SeasonName = "Season 1: Dawn of Honor",
                StartTimestampUtc = 0,
                EndTimestampUtc = long.MaxValue,
                FixedLevelIndex = 0,
            });
        }

        public Task<bool> IsQuotaExceededAsync()
        {
            return Task.FromResult(false);
        }

        #endregion

        #region Transferência Manual de Conta

        public Task<string> GenerateTransferCodeAsync()
        {
            // Every call returns the same fixed code.
            return Task.FromResult("MOCK99");
        }

        public Task<bool> LinkAccountWithTransferCodeAsync(string code)
        {
            // Any code is accepted and reported as linked, and no state changes.
            Debug.Log($"<color=cyan>[MockOnlineService]</color> Simulated linking account with code: {code}");
            return Task.FromResult(true);
        }

        #endregion

        #region Duo Co-op

        // O mock não simula salas Duo: o Duo troca o mock pelo serviço real (OnlineServiceLocator.EnsureInitialized(false))
        public Task<DuoRoomData> CreateDuoRoomAsync() => Task.FromResult<DuoRoomData>(null);
        /// <summary>
        /// Room calls return null or a completed task and keep no room state, so a caller polling a
        /// room here never sees a partner.
        /// </summary>
        public Task<DuoRoomData> JoinDuoRoomAsync(string roomCode) => Task.FromResult<DuoRoomData>(null);
        public Task LeaveDuoRoomAsync(string roomId, bool isHost) => Task.CompletedTask;
        public Task<DuoRoomData> GetDuoRoomStateAsync(string roomId) => Task.FromResult<DuoRoomData>(null);
        public Task SetDuoReadyStateAsync(string roomId, bool ready, bool combat, bool? isHost) => Task.CompletedTask;
        public Task SetDuoAdvisorAsync(string roomId, string advisorId, bool isHost) => Task.CompletedTask;
        public Task SubmitDuoPartnerSnapshotAsync(string roomId, TeamSnapshot snapshot, bool? isHost) => Task.CompletedTask;
        public Task<TeamSnapshot> GetDuoPartnerSnapshotAsync(string roomId, bool isHost) => Task.FromResult<TeamSnapshot>(null);
        public Task UpdateDuoCombatProgressAsync(string roomId, bool isHost, float myHp, float enemyHp, bool finished, bool won) => Task.CompletedTask;
        public Task SendDuoQuickChatAsync(string roomId, bool isHost, string messageKey) => Task.CompletedTask;

        #endregion

        #region Pool de Snapshots Mock

        /// <summary>
        /// Limpa o pool de snapshots mock para que a IA local controle os oponentes.
        /// </summary>
        private void GenerateMockSnapshotPool()
        {
            // This runs on every authentication, so re-authenticating empties any snapshots the
            // pool held.
            _mockSnapshotPool.Clear();
            Debug.Log($"<color=cyan>[MockOnlineService]</color> Pool de snapshots mock limpo. Fallback de IA será usado para simular oponentes dinâmicos.");
        }

        #endregion
    }
}
