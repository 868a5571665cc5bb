/*
 * Connects the game to Firebase: anonymous sign-in, a player profile, ranked progress, opponent
 * team snapshots, a leaderboard, two-player "duo" rooms and account transfer codes.
 * AuthenticateAnonymousAsync is the only caller of EnsureFirebaseInitializedAsync, so it has to
 * run first; until then _auth is null, IsAuthenticated is false and every guarded method returns
 * early. Snapshot submission, match start and match results first POST to an HTTPS Cloud Function
 * through CallCloudFunctionHttpAsync. If that call throws, they fall back to writing Firestore
 * directly, and the result fallback computes the RP change on the client. Duo rooms are single
 * Firestore documents whose fields carry a "Host" or "Guest" prefix, and partners read them by
 * polling GetDuoRoomStateAsync.
 */
using Firebase;
using Firebase.Auth;
using Firebase.Firestore;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Implementação de backend online utilizando Firebase Auth, Firestore e HTTP Callable Cloud Functions (Spark Plan).
    /// </summary>
    public class FirebaseOnlineService : IOnlineService
    {
        /// <summary>
        /// Both handles stay null until EnsureFirebaseInitializedAsync succeeds, and later methods
        /// reach them only after the IsAuthenticated guard, which fails while _auth is null.
        /// </summary>
        private FirebaseAuth _auth;
        private FirebaseFirestore _db;
        /// <summary>
        /// Set once, and only after the dependency check reports Available; a failed check leaves
        /// it false, so the next sign-in attempt retries initialization.
        /// </summary>
        private bool _isInitialized = false;

        // Configurações de projeto e região (Atualizadas para o projeto Forge-Battle-Ranked)
        private string _projectId = "forge-battle-ranked";
        /// <summary>
        /// Together with _projectId this builds the Cloud Functions host in
        /// CallCloudFunctionHttpAsync, in the form region-project.cloudfunctions.net.
        /// </summary>
        private string _region = "us-central1"; 

        /// <summary>
        /// Empty string, not null, when no user is signed in, so string checks like
        /// string.IsNullOrEmpty(PlayerId) and equality tests stay valid.
        /// </summary>
        public string PlayerId => _auth?.CurrentUser?.UserId ?? string.Empty;
        public string PlayerDisplayName
        {
            get
            {
                // Resolution order: the Firebase Auth profile name, then the locally saved global
                // name, then the fixed "Jogador" default.
                if (!string.IsNullOrEmpty(_auth?.CurrentUser?.DisplayName))
                    return _auth.CurrentUser.DisplayName;

                var globalData = SaveManager.Instance?.LoadGlobalRankedData();
                if (globalData != null && !string.IsNullOrEmpty(globalData.GlobalDisplayName))
                    return globalData.GlobalDisplayName;

                return "Jogador";
            }
        }
        /// <summary>
        /// False both before initialization (_auth null) and after initialization without a
        /// signed-in user.
        /// </summary>
        public bool IsAuthenticated => _auth?.CurrentUser != null;

        /// <summary>
        /// Runs the Firebase dependency check at most until it succeeds once, then caches the
        /// default Auth and Firestore instances.
        /// </summary>
        private async Task EnsureFirebaseInitializedAsync()
        {
            if (_isInitialized) return;

            var dependencyStatus = await FirebaseApp.CheckAndFixDependenciesAsync();
            if (dependencyStatus == DependencyStatus.Available)
            {
                _auth = FirebaseAuth.DefaultInstance;
                _db = FirebaseFirestore.DefaultInstance;
                _isInitialized = true;
                Debug.Log("<color=cyan>[FirebaseOnlineService]</color> Firebase SDK (Auth & Firestore) inicializado com sucesso.");
            }
            else
            {
                Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Erro ao inicializar Firebase: {dependencyStatus}");
                // The exception reaches the try/catch in AuthenticateAnonymousAsync, which turns
                // it into a failed AuthResult.
                throw new Exception($"Firebase initialization failed: {dependencyStatus}");
            }
        }

        /// <summary>
        /// Initializes Firebase, signs in anonymously only when no user is cached, then pushes the
        /// locally saved display name to the cloud if it differs. Any exception yields Success =
        /// false with the message.
        /// </summary>
        public async Task<AuthResult> AuthenticateAnonymousAsync()
        {
            try
            {
                await EnsureFirebaseInitializedAsync();

                // An existing session is reused, so repeated calls keep the same PlayerId rather
                // than creating a new anonymous account.
                if (_auth.CurrentUser == null)
                {
                    var authResult = await _auth.SignInAnonymouslyAsync();
                    Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Autenticado anonimamente como {authResult.User.UserId}");
                }

                var globalData = SaveManager.Instance?.LoadGlobalRankedData();
                if (globalData != null && !string.IsNullOrEmpty(globalData.GlobalDisplayName))
                {
                    // The comparison avoids an Auth profile update plus a Firestore write on every
                    // sign-in when the name already matches.
                    if (_auth.CurrentUser != null && _auth.CurrentUser.DisplayName != globalData.GlobalDisplayName)
                    {
                        await SetDisplayNameAsync(globalData.GlobalDisplayName);
                    }
                }

                // Both values are read back through the properties, so DisplayName reflects the
                // profile update made just above.
                return new AuthResult { Success = true, PlayerId = PlayerId, DisplayName = PlayerDisplayName };
            }
            catch (Exception ex)
            {
                Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Erro na autenticacao: {ex.Message}");
                return new AuthResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Updates the Auth profile name, then merges name, id and icon into the player's
        /// rankedData document. Failures are logged and never rethrown.
        /// </summary>
        public async Task SetDisplayNameAsync(string name)
        {
            if (!IsAuthenticated) return;
            try
            {
                UserProfile profile = new UserProfile { DisplayName = name };
                // If this profile update throws, control jumps to the catch and the Firestore
                // write below never happens.
                await _auth.CurrentUser.UpdateUserProfileAsync(profile);

                if (_db != null && !string.IsNullOrEmpty(PlayerId))
                {
                    var globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
                    // The icon falls back to "icon_default", the same default GetGlobalIconId
                    // uses.
                    string currentIconId = globalData != null && !string.IsNullOrEmpty(globalData.GlobalProfileIconId) 
                        ? globalData.GlobalProfileIconId 
                        : "icon_default";

                    var leaderboardEntry = new Dictionary<string, object>
                    {
                        { "DisplayName", name },
                        { "PlayerId", PlayerId },
                        { "ProfileIconId", currentIconId }
                    };
                    // MergeAll writes only these three fields, leaving RP, Tier, Wins and other
                    // ranked fields in the same document untouched.
                    await _db.Collection("rankedData").Document(PlayerId).SetAsync(leaderboardEntry, SetOptions.MergeAll);
                }

                Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> DisplayName '{name}' atualizado com sucesso no Firebase Auth e Firestore.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao atualizar nome no Firebase: {ex.Message}");
            }
        }

        // --- SNAPSHOTS ---

        public async Task<SnapshotSubmitResult> SubmitSnapshotAsync(TeamSnapshot snapshot)
        {
            // Tries the submitSnapshot function first. On any failure it adds the snapshot to
            // teamSnapshots directly, returning the new document id as SnapshotId.
            if (!IsAuthenticated) return new SnapshotSubmitResult { Success = false, ErrorMessage = "Not authenticated" };

            // Tentar chamar a Callable Function primeiro
            try
            {
                string jsonSnapshot = JsonConvert.SerializeObject(snapshot);
                // Whatever text the function returns is used as-is as the snapshot id; no parsing
                // is applied.
                string functionResult = await CallCloudFunctionHttpAsync("submitSnapshot", jsonSnapshot);
                return new SnapshotSubmitResult { Success = true, SnapshotId = functionResult };
            }
            catch (Exception ex)
            {
                // FALLBACK SPARK PLAN: Gravar direto no Firestore se a Cloud Function falhar
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Cloud Function offline/Spark Plan ({ex.Message}). Escrevendo snapshot diretamente no Firestore...");
                
                try
                {
                    // The fallback overwrites identity and timestamp on the caller's own snapshot
                    // object, so those changes remain visible to the caller after the call.
                    snapshot.PlayerId = PlayerId;
                    snapshot.PlayerName = PlayerDisplayName;
                    snapshot.TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                    // AddAsync lets Firestore generate the document id, so every fallback
                    // submission creates a new document rather than replacing an earlier one.
                    DocumentReference snapRef = await _db.Collection("teamSnapshots").AddAsync(snapshot);
                    Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Snapshot gravado no Firestore! DocID: {snapRef.Id}");
                    return new SnapshotSubmitResult { Success = true, SnapshotId = snapRef.Id };
                }
                catch (Exception firestoreEx)
                {
                    Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Erro ao salvar snapshot no Firestore: {firestoreEx.Message}");
                    return new SnapshotSubmitResult { Success = false, ErrorMessage = firestoreEx.Message };
                }
            }
        }

        /// <summary>
        /// Reads up to 20 snapshots for the given round, keeps valid ones, prefers the requested
        /// rank tier and picks one at random. Null means nothing usable was found or the read
        /// failed.
        /// </summary>
        public async Task<TeamSnapshot> FetchOpponentSnapshotAsync(int rankTier, int round, string excludePlayerId)
        {
            if (!IsAuthenticated) return null;

            try
            {
                // Consulta snapshots disponíveis no Firestore
                QuerySnapshot snapshotsQuery = await _db.Collection("teamSnapshots")
                    .WhereEqualTo("Round", round)
                    .Limit(20) // Buscar alguns para randomizar localmente
                    .GetSnapshotAsync();

                // Only the 20 documents the query returned are considered, so tier filtering and
                // random choice happen among at most 20 candidates.
                var parsedList = new List<TeamSnapshot>();
                foreach (var doc in snapshotsQuery.Documents)
                {
                    var snap = doc.ConvertTo<TeamSnapshot>();
                    // An empty or null excludePlayerId disables the self-exclusion; otherwise the
                    // caller's own snapshots are dropped.
                    if (snap != null && (string.IsNullOrEmpty(excludePlayerId) || snap.PlayerId != excludePlayerId))
                    {
                        // Snapshots without units are discarded so an opponent always has at least
                        // one unit.
                        if (snap.Units != null && snap.Units.Count > 0)
                        {
                            parsedList.Add(snap);
                        }
                    }
                }

                // Filtrar pelo mesmo tier de rank
                var filteredByRank = parsedList.FindAll(s => s.RankTier == rankTier);
                // Example: 12 parsed snapshots, none at rankTier 4, gives all 12 as candidates; if
                // 3 match tier 4, only those 3 are candidates.
                List<TeamSnapshot> finalCandidates = filteredByRank.Count > 0 ? filteredByRank : parsedList;

                if (finalCandidates.Count > 0)
                {
                    // Unity's integer Random.Range excludes the upper bound, so the index is
                    // always between 0 and Count - 1.
                    var chosen = finalCandidates[UnityEngine.Random.Range(0, finalCandidates.Count)];
                    Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Snapshot encontrado: '{chosen.PlayerName}', Round={chosen.Round}, Unidades={chosen.Units?.Count ?? 0}");
                    return chosen;
                }

                // Reaching here means no candidate survived filtering; the method then falls
                // through to return null.
                Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Nenhum snapshot disponivel para Round={round}. Fallback para IA.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao buscar snapshot de oponente: {ex.Message}");
            }

            return null;
        }

        // --- MATCHMAKING & MATCH RESULTS ---

        public async Task<bool> StartMatchAsync()
        {
            // Returns false only when not authenticated. The Cloud Function path, the Firestore
            // fallback and even a failed fallback write all return true.
            if (!IsAuthenticated) return false;

            try
            {
                // The function response body is ignored; only the absence of an exception matters.
                await CallCloudFunctionHttpAsync("startRankedMatch", "{}");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Cloud Function offline/Spark Plan ({ex.Message}). Escrevendo activeMatch no Firestore...");
                try
                {
                    // The document is keyed by PlayerId and written without merge, so it replaces
                    // any earlier activeMatches entry for this player.
                    var activeMatchPlan = new Dictionary<string, object>
                    {
                        { "lastHeartbeat", FieldValue.ServerTimestamp },
                        { "status", "active" },
                        { "seasonId", "S1" }
                    };
                    await _db.Collection("activeMatches").Document(PlayerId).SetAsync(activeMatchPlan);
                    return true;
                }
                catch (Exception writeEx)
                {
                    Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao criar activeMatch no Firestore: {writeEx.Message}");
                    return true; 
                }
            }
        }

        /// <summary>
        /// Posts the outcome to validateMatchResult and deserializes its reply. If the call throws,
        /// it recomputes RP, tier and win/loss locally and overwrites the player's rankedData
        /// document.
        /// </summary>
        public async Task<RankedMatchServerResult> SubmitMatchResultAsync(RankedMatchOutcome outcome)
        {
            if (!IsAuthenticated) return new RankedMatchServerResult { Success = false, ErrorMessage = "Not authenticated" };

            try
            {
                string jsonOutcome = JsonConvert.SerializeObject(outcome);
                string functionResult = await CallCloudFunctionHttpAsync("validateMatchResult", jsonOutcome);

                // An empty reply neither throws nor returns here, so it falls through to the
                // generic failure result at the end.
                if (!string.IsNullOrEmpty(functionResult))
                    return JsonConvert.DeserializeObject<RankedMatchServerResult>(functionResult);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Cloud Function offline/Spark Plan ({ex.Message}). Atualizando RankedData diretamente no Firestore...");
                
                try
                {
                    // FALLBACK SPARK PLAN: Calcular progressão diretamente no client e salvar no Firestore!
                    RankedPlayerData currentData = await GetRankedDataAsync();
                    
                    // Regra de RP base vinda do SO
                    var rankConfig = RankedMatchManager.Instance?.Config;
                    // Either config may be null; each use below has a numeric default for that
                    // case.
                    var systemConfig = RankedProgressionSystem.Instance?.RankSystem;
                    
                    // Example with default config: four won rounds, one a boss wave, give 2 + 1 +
                    // 1 + 1 = 5; lost rounds add nothing.
                    int goldEarned = 0;
                    if (outcome.RoundResults != null)
                    {
                        foreach (var rr in outcome.RoundResults)
                        {
                            if (rr.PlayerWon)
                                goldEarned += (rr.IsBossWave || rr.IsHordeWave) ? (rankConfig?.TrophiesPerBossWin ?? 2) : (rankConfig?.TrophiesPerWin ?? 1);
                        }
                    }
                    else
                    {
                        // Without per-round results the client-claimed trophy count is taken
                        // directly.
                        goldEarned = outcome.TrophiesClaimedByClient; 
                    }

                    // Missing round results count as one round played.
                    int roundsPlayed = outcome.RoundResults?.Count ?? 1;
                    // Seals are reduced to two states: 0 if all were lost, otherwise a fixed 5.
                    int sealsRemaining = outcome.LostAllSeals ? 0 : 5;
                    // Example: 2 placement matches played against the default count of 3 gives 2 <
                    // 3, so this match counts as placement.
                    bool isPlacement = currentData.PlacementMatchesPlayed < (rankConfig?.PlacementMatchCount ?? 3);

                    int oldRP = currentData.RP;
                    RankTier oldTier = currentData.Tier;

                    // Without a config every match gives a fixed +20 RP, wins and losses alike.
                    int rpDelta = rankConfig != null 
                        ? rankConfig.CalculateRPDelta(goldEarned, roundsPlayed, sealsRemaining, outcome.EndReason, isPlacement, oldTier) 
                        : 20;

                    // The raw projection can go negative; the floor and the zero clamp below bound
                    // it.
                    int projectedRP = currentData.RP + rpDelta;

                    // DemotionMode restriction (Tier Floors)
                    if (rankConfig != null && rankConfig.DemotionMode == DemotionProtectionMode.TierFloor && systemConfig != null)
                    {
                        // Example: oldTier floor 300 with projectedRP 270 is raised to 300;
                        // Bronze3 is exempt and can drop below its floor.
                        int floorRP = systemConfig.GetTierFloorRP(oldTier);
                        if (projectedRP < floorRP && oldTier > RankTier.Bronze3)
                        {
                            projectedRP = floorRP;
                        }
                    }

                    // RP never goes below 0.
                    int newRP = Mathf.Max(0, projectedRP);
                    // Fallback tier is RP / 100 clamped to 0..17, e.g. 250 RP gives tier index 2
                    // and 5000 RP gives 17.
                    RankTier newTier = (RankTier)(systemConfig != null ? (int)systemConfig.CalculateTier(newRP) : Mathf.Clamp(newRP / 100, 0, 17));

                    // Atualiza o objeto local
                    currentData.RP = newRP;
                    currentData.Tier = newTier;
                    // Refreshes the stored name from the current display name so the leaderboard
                    // shows renames.
                    currentData.DisplayName = PlayerDisplayName; // Re-sincroniza o Handle/Apelido
                    
                    // Wins/Losses (Trophies >= 12 to win match)
                    if (goldEarned >= (rankConfig?.TrophiesToWin ?? 12)) currentData.Wins += 1;
                    else currentData.Losses += 1;

                    // Incremented on every fallback-processed match, also after placement, so it
                    // keeps counting past the placement count.
                    currentData.PlacementMatchesPlayed += 1;

                    // Grava no Firestore de vez!
                    await _db.Collection("rankedData").Document(PlayerId).SetAsync(currentData);

                    // Limpa a partida ativa
                    var activeMatchPlan = new Dictionary<string, object>
                    {
                        { "lastHeartbeat", FieldValue.ServerTimestamp },
                        { "status", "finished" },
                        { "seasonId", outcome.SeasonId }
                    };
                    // Written without merge, replacing the "active" document StartMatchAsync
                    // created and using the outcome's season id.
                    await _db.Collection("activeMatches").Document(PlayerId).SetAsync(activeMatchPlan);

                    Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> RankedData salvo com sucesso no Firestore! Novo RP: {newRP}");

                    // Promoted and Demoted compare enum order, so a tier change in either
                    // direction sets exactly one of them.
                    return new RankedMatchServerResult
                    {
                        Success = true,
                        PreviousRP = oldRP,
                        PreviousTier = oldTier,
                        NewRP = newRP,
                        RPDelta = rpDelta,
                        NewTier = newTier,
                        Promoted = newTier > oldTier,
                        Demoted = newTier < oldTier
                    };
                }
                catch (Exception writeEx)
                {
                    // A failed fallback write is only logged; control then reaches the generic
                    // failure result.
                    Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Erro ao atualizar RankedData no Firestore: {writeEx.Message}");
                }
            }

            // Reached when the function returned an empty reply or the local fallback threw.
            return new RankedMatchServerResult { Success = false, ErrorMessage = "Server validation failed" };
        }

        /// <summary>
        /// Refreshes only lastHeartbeat. UpdateAsync fails when the document does not exist, so
        /// heartbeats depend on StartMatchAsync having created it; failures are logged only.
        /// </summary>
        public async Task SendHeartbeatAsync()
        {
            if (!IsAuthenticated) return;
            try
            {
                var docRef = _db.Collection("activeMatches").Document(PlayerId);
                var heartbeat = new Dictionary<string, object> { { "lastHeartbeat", FieldValue.ServerTimestamp } };
                await docRef.UpdateAsync(heartbeat);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Heartbeat falhou: {ex.Message}");
            }
        }

        // --- RANKED DATA & LEADERBOARD ---

        public async Task<RankedPlayerData> GetRankedDataAsync()
        {
            // Unauthenticated callers get a record with only id and name, both possibly defaults.
            if (!IsAuthenticated) return new RankedPlayerData { PlayerId = PlayerId, DisplayName = PlayerDisplayName };

            try
            {
                var docRef = _db.Collection("rankedData").Document(PlayerId);
                DocumentSnapshot snapshot = await docRef.GetSnapshotAsync();
                
                if (snapshot.Exists)
                {
                    // ConvertTo maps document fields to properties by name, so the field names
                    // written elsewhere must match RankedPlayerData.
                    RankedPlayerData cloudData = snapshot.ConvertTo<RankedPlayerData>();
                    if (cloudData != null) return cloudData;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao buscar dados ranked: {ex.Message}");
            }

            // Returned for a missing document, a conversion result of null, or a read error: RP 0,
            // Bronze3, season S1.
            return new RankedPlayerData { PlayerId = PlayerId, DisplayName = PlayerDisplayName, RP = 0, Tier = RankTier.Bronze3, SeasonId = "S1" };
        }

        /// <summary>
        /// Returns up to limit entries ordered by RP descending, with 1-based ranks. On error it
        /// returns whatever was collected before the failure.
        /// </summary>
        public async Task<List<LeaderboardEntry>> GetTopPlayersAsync(int limit = 50)
        {
            var list = new List<LeaderboardEntry>();
            if (!IsAuthenticated) return list;

            try
            {
                QuerySnapshot query = await _db.Collection("rankedData")
                    .OrderByDescending("RP")
                    .Limit(limit)
                    .GetSnapshotAsync();

                // Ranks are assigned only to documents that converted, so a skipped document does
                // not leave a gap.
                int rankIndex = 1;
                foreach (var doc in query.Documents)
                {
                    var playerData = doc.ConvertTo<RankedPlayerData>();
                    if (playerData != null)
                    {
                        var entry = new LeaderboardEntry
                        {
                            PlayerId = playerData.PlayerId,
                            DisplayName = playerData.DisplayName,
                            ProfileIconId = playerData.ProfileIconId,
                            RP = playerData.RP,
                            Tier = playerData.Tier,
                            Wins = playerData.Wins,
                            Losses = playerData.Losses,
                            Rank = rankIndex++
                        };
                        list.Add(entry);

                        // Enriquecer a UI da progressão Ranked diretamente
                        if (entry.PlayerId == PlayerId && RankedProgressionSystem.Instance != null)
                        {
                            RankedProgressionSystem.Instance.SetLeaderboardRank(entry.Rank);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao buscar leaderboard: {ex.Message}");
            }

            return list;
        }

        /// <summary>
        /// Estimates the player's position as one plus the number of rankedData documents with
        /// strictly greater RP.
        /// </summary>
        public async Task<LeaderboardEntry> GetPlayerRankAsync()
        {
            if (!IsAuthenticated) return new LeaderboardEntry();

            var data = await GetRankedDataAsync();
            int playerRP = data?.RP ?? 0;
            // Stays 1 if Firestore is unavailable or the count query throws, since that exception
            // is swallowed.
            int playerRank = 1;

            // Calcular a posição aproximada contabilizando jogadores com RP superior no Firestore
            if (_db != null)
            {
                try
                {
                    var topPlayersQuery = await _db.Collection("rankedData")
                        .WhereGreaterThan("RP", playerRP)
                        .GetSnapshotAsync();
                    
                    // Example: 7 players above 1200 RP gives rank 8. Players tied on RP share the
                    // same rank because the comparison is strict.
                    playerRank = topPlayersQuery.Count + 1;
                }
                catch { }
            }

            // Atualiza a UI da posição no painel Ranked
            if (RankedProgressionSystem.Instance != null)
            {
                // The UI is updated even when the rank fell back to 1.
                RankedProgressionSystem.Instance.SetLeaderboardRank(playerRank);
            }

            return new LeaderboardEntry
            {
                PlayerId = PlayerId,
                DisplayName = PlayerDisplayName,
                ProfileIconId = data?.ProfileIconId,
                RP = playerRP,
                Tier = data?.Tier ?? RankTier.Bronze3,
                Wins = data?.Wins ?? 0,
                Losses = data?.Losses ?? 0,
                Rank = playerRank
            };
        }

        /// <summary>
        /// Season data is fixed in code and needs no network; the end time of long.MaxValue never
        /// expires.
        /// </summary>
        public Task<SeasonInfo> GetCurrentSeasonAsync()
        {
            var season = new SeasonInfo
            {
                SeasonId = "S1",
                SeasonName = "Season 1: Dawn of Honor",
                StartTimestampUtc = 0,
                EndTimestampUtc = long.MaxValue,
                FixedLevelIndex = 0
            };

            return Task.FromResult(season);
        }

        /// <summary>
        /// Reads a quotaExceeded flag from the system/dailyUsage document. A missing document,
        /// missing or non-boolean field, or read error all count as not exceeded.
        /// </summary>
        public async Task<bool> IsQuotaExceededAsync()
        {
            if (!IsAuthenticated) return false;
            try
            {
                var quotaDoc = await _db.Collection("system").Document("dailyUsage").GetSnapshotAsync();
                if (quotaDoc.Exists && quotaDoc.TryGetValue("quotaExceeded", out bool quotaOverloaded))
                {
                    return quotaOverloaded;
                }
            }
            catch { }
            return false;
        }

        // --- DUO CO-OP (salas em duoRooms/{código}: cada parceiro escreve o seu lado, o outro lê por polling) ---

        private DocumentReference DuoRoom(string roomId) => _db.Collection("duoRooms").Document(roomId);

        /// <summary>
        /// Field names are built by prefixing this side label, e.g. "HostIsReady" or
        /// "GuestSnapshotJson", so each partner writes only its own fields.
        /// </summary>
        private static string DuoSide(bool isHost) => isHost ? "Host" : "Guest";

        /// <summary>
        /// Picks an unused six-character code, stores a room with the host's profile and ranked
        /// standing, and returns it; null on failure or when not authenticated.
        /// </summary>
        public async Task<DuoRoomData> CreateDuoRoomAsync()
        {
            if (!IsAuthenticated) return null;
            try
            {
                // Código de 6 caracteres sem I, O, 1, 0 (como o código de transferência), livre no Firestore
                const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                string code;
                do
                {
                    // The 32 allowed symbols divide 256 evenly, so byte % 32 picks each symbol
                    // with equal chance (8 byte values each).
                    byte[] randomBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(6);
                    char[] buffer = new char[6];
                    for (int i = 0; i < buffer.Length; i++) buffer[i] = chars[randomBytes[i] % chars.Length];
                    code = new string(buffer);
                }
                while ((await DuoRoom(code).GetSnapshotAsync()).Exists);

                // RP and tier are captured at creation time and are not refreshed later.
                RankedPlayerData me = await GetRankedDataAsync();
                var room = new DuoRoomData
                {
                    RoomId = code,
                    RoomCode = code,
                    HostUid = PlayerId,
                    HostDisplayName = PlayerDisplayName,
                    HostProfileIconId = GetGlobalIconId(),
                    HostRP = me.RP,
                    HostTier = me.Tier
                };
                await DuoRoom(code).SetAsync(room);
                Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Sala Duo {code} criada.");
                return room;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao criar sala Duo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Normalizes the code, rejects missing, abandoned, self-hosted or occupied rooms, writes
        /// the guest fields and returns the re-read room.
        /// </summary>
        public async Task<DuoRoomData> JoinDuoRoomAsync(string roomCode)
        {
            if (!IsAuthenticated || string.IsNullOrEmpty(roomCode)) return null;
            try
            {
                // Codes are stored uppercase, so lowercase or space-padded input still matches.
                string code = roomCode.ToUpperInvariant().Trim();
                DuoRoomData room = await GetDuoRoomStateAsync(code);
                // A guest already listed under its own id passes the occupied check, so rejoining
                // the same room is allowed.
                if (room == null || room.PartnerLeft || room.HostUid == PlayerId || (room.HasGuest && room.GuestUid != PlayerId))
                {
                    Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Sala Duo {code} inexistente ou cheia.");
                    return null;
                }

                RankedPlayerData me = await GetRankedDataAsync();
                // UpdateAsync writes only guest fields and always resets GuestIsReady, so
                // rejoining clears an earlier ready state.
                await DuoRoom(code).UpdateAsync(new Dictionary<string, object>
                {
                    { "GuestUid", PlayerId },
                    { "GuestDisplayName", PlayerDisplayName },
                    { "GuestProfileIconId", GetGlobalIconId() },
                    { "GuestRP", me.RP },
                    { "GuestTier", me.Tier },
                    { "GuestIsReady", false }
                });
                Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Entrou na sala Duo {code}.");
                // The fresh read returns host and guest fields together as the room now stands.
                return await GetDuoRoomStateAsync(code);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao entrar na sala Duo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Behaviour depends on phase: with both ready it flags PartnerLeft; in the lobby the host
        /// deletes the room and a guest clears its slot.
        /// </summary>
        public async Task LeaveDuoRoomAsync(string roomId, bool isHost)
        {
            if (!IsAuthenticated || string.IsNullOrEmpty(roomId)) return;
            try
            {
                DuoRoomData room = await GetDuoRoomStateAsync(roomId);
                if (room == null) return;

                if (room.BothReady)
                    await DuoRoom(roomId).UpdateAsync(new Dictionary<string, object> { { "PartnerLeft", true } }); // partida em andamento: avisa o parceiro
                else if (isHost)
                    await DuoRoom(roomId).DeleteAsync(); // lobby: o host fecha a sala
                else
                    await DuoRoom(roomId).UpdateAsync(new Dictionary<string, object> { { "GuestUid", string.Empty }, { "GuestDisplayName", string.Empty }, { "GuestIsReady", false } });
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao sair da sala Duo: {ex.Message}");
            }
        }

        /// <summary>
        /// Central read used by every duo method that needs current state; returns null for a
        /// missing room or a read error.
        /// </summary>
        public async Task<DuoRoomData> GetDuoRoomStateAsync(string roomId)
        {
            if (!IsAuthenticated || string.IsNullOrEmpty(roomId)) return null;
            try
            {
                DocumentSnapshot doc = await DuoRoom(roomId).GetSnapshotAsync();
                return doc.Exists ? doc.ConvertTo<DuoRoomData>() : null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao ler sala Duo: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// When isHost is null the side is found by reading the room; a missing room gives null
        /// HostUid, which fails the comparison and selects "Guest".
        /// </summary>
        public async Task SetDuoReadyStateAsync(string roomId, bool ready, bool combat, bool? isHost)
        {
            string side = DuoSide(isHost ?? (await GetDuoRoomStateAsync(roomId))?.HostUid == PlayerId);
            // combat picks between the CombatReady and IsReady flags of the same side.
            await UpdateDuoSideAsync(roomId, new Dictionary<string, object> { { side + (combat ? "CombatReady" : "IsReady"), ready } });
        }

        /// <summary>
        /// Writes the chosen advisor id into this side's AdvisorId field.
        /// </summary>
        public Task SetDuoAdvisorAsync(string roomId, string advisorId, bool isHost)
        {
            return UpdateDuoSideAsync(roomId, new Dictionary<string, object> { { DuoSide(isHost) + "AdvisorId", advisorId } });
        }

        /// <summary>
        /// The team is stored as one JSON string field per side, not as nested Firestore data; a
        /// null snapshot writes nothing.
        /// </summary>
        public async Task SubmitDuoPartnerSnapshotAsync(string roomId, TeamSnapshot snapshot, bool? isHost)
        {
            if (snapshot == null) return;
            string side = DuoSide(isHost ?? (await GetDuoRoomStateAsync(roomId))?.HostUid == PlayerId);
            await UpdateDuoSideAsync(roomId, new Dictionary<string, object> { { side + "SnapshotJson", JsonConvert.SerializeObject(snapshot) } });
        }

        /// <summary>
        /// Reads the opposite side: the host gets GuestSnapshotJson and the guest gets
        /// HostSnapshotJson; null until the partner has submitted.
        /// </summary>
        public async Task<TeamSnapshot> GetDuoPartnerSnapshotAsync(string roomId, bool isHost)
        {
            DuoRoomData room = await GetDuoRoomStateAsync(roomId);
            string json = room == null ? null : (isHost ? room.GuestSnapshotJson : room.HostSnapshotJson);
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<TeamSnapshot>(json);
        }

        /// <summary>
        /// Publishes this side's combat HP, enemy HP and end state in one update for the partner's
        /// polling.
        /// </summary>
        public Task UpdateDuoCombatProgressAsync(string roomId, bool isHost, float myHp, float enemyHp, bool finished, bool won)
        {
            string side = DuoSide(isHost);
            return UpdateDuoSideAsync(roomId, new Dictionary<string, object>
            {
                { side + "CombatHp", myHp },
                { side + "EnemyCombatHp", enemyHp },
                { side + "CombatFinished", finished },
                { side + "CombatWon", won }
            });
        }

        /// <summary>
        /// The counter lets a polling partner spot a new message even when the same key is sent
        /// twice in a row, e.g. count 3 becomes 4.
        /// </summary>
        public async Task SendDuoQuickChatAsync(string roomId, bool isHost, string messageKey)
        {
            DuoRoomData room = await GetDuoRoomStateAsync(roomId);
            if (room == null) return;
            // The count is read and then written in two steps, based on the room state fetched
            // just above.
            int count = (isHost ? room.HostChatCount : room.GuestChatCount) + 1;
            await UpdateDuoSideAsync(roomId, new Dictionary<string, object> { { DuoSide(isHost) + "ChatKey", messageKey }, { DuoSide(isHost) + "ChatCount", count } });
        }

        /// <summary>
        /// Shared writer for duo fields: skips when unauthenticated or without an id, and only logs
        /// failures, such as updating a room that was deleted.
        /// </summary>
        private async Task UpdateDuoSideAsync(string roomId, Dictionary<string, object> fields)
        {
            if (!IsAuthenticated || string.IsNullOrEmpty(roomId)) return;
            try
            {
                await DuoRoom(roomId).UpdateAsync(fields);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Erro ao atualizar sala Duo: {ex.Message}");
            }
        }

        /// <summary>
        /// Same icon fallback as SetDisplayNameAsync: the saved global icon, or "icon_default".
        /// </summary>
        private static string GetGlobalIconId()
        {
            var globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            return globalData != null && !string.IsNullOrEmpty(globalData.GlobalProfileIconId) ? globalData.GlobalProfileIconId : "icon_default";
        }

        // --- CALLABLE FUNCTION PROTOCOL HELPERS (REST API) ---

        private async Task<string> CallCloudFunctionHttpAsync(string functionName, string payloadJson)
        {
            // URL padrão de funcoes do Firebase (Spark Plan): https://<region>-<projectId>.cloudfunctions.net/<functionName>
            string functionUrl = $"https://{_region}-{_projectId}.cloudfunctions.net/{functionName}";

            // Dereferences CurrentUser directly, so callers must have passed the IsAuthenticated
            // check; false asks for the cached token rather than forcing a refresh.
            string idToken = await _auth.CurrentUser.TokenAsync(false);
            // The payload is placed under a top-level "data" key, the request shape of HTTPS
            // callable functions; payloadJson must already be valid JSON.
            string wrappedPayload = "{\"data\":" + payloadJson + "}";
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(wrappedPayload);

            using (UnityEngine.Networking.UnityWebRequest request = new UnityEngine.Networking.UnityWebRequest(functionUrl, "POST"))
            {
                request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(idToken))
                    request.SetRequestHeader("Authorization", $"Bearer {idToken}");

                var asyncOp = request.SendWebRequest();
                // Polls each frame through Task.Yield instead of blocking, since UnityWebRequest
                // completes on Unity's loop.
                while (!asyncOp.isDone)
                    await Task.Yield();

                // Any non-success result throws, which is what triggers each caller's Firestore
                // fallback.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    throw new Exception($"Cloud Function '{functionName}' failed ({request.responseCode}): {request.error}");
                }

                // Returned as raw text; callers decide whether to parse it.
                return request.downloadHandler.text;
            }
        }

        // --- ACCOUNT TRANSFER CODES ---

        public async Task<string> GenerateTransferCodeAsync()
        {
            // Creates a six-character code from the same 32-symbol alphabet as duo rooms and
            // stores it with this player's id; returns null on failure.
            if (!IsAuthenticated) return null;
            
            try
            {
                // Generate a secure 6-character alphanumeric code
                string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // Excluding I, O, 1, 0 to avoid confusion
                char[] code = new char[6];
                byte[] randomBytes = new byte[code.Length];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                for (int i = 0; i < code.Length; i++)
                {
                    code[i] = chars[randomBytes[i] % chars.Length];
                }
                string generatedCode = new string(code);

                var transferData = new Dictionary<string, object>
                {
                    { "Code", generatedCode },
                    { "PlayerId", PlayerId },
                    { "CreatedAt", FieldValue.ServerTimestamp }
                };

                // The code is the document id, and SetAsync replaces any existing document with
                // the same code.
                await _db.Collection("transferCodes").Document(generatedCode).SetAsync(transferData);
                Debug.Log("<color=cyan>[FirebaseOnlineService]</color> Transfer Code generated.");
                
                return generatedCode;
            }
            catch (Exception ex)
            {
                Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Failed to generate transfer code: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copies the ranked data of the account that issued the code into the current account,
        /// then deletes the code and, if different, the old account's document.
        /// </summary>
        public async Task<bool> LinkAccountWithTransferCodeAsync(string code)
        {
            if (!IsAuthenticated) return false;
            if (string.IsNullOrEmpty(code)) return false;

            try
            {
                // Convert to uppercase and trim spaces
                code = code.ToUpperInvariant().Trim();
                
                var docRef = _db.Collection("transferCodes").Document(code);
                DocumentSnapshot snapshot = await docRef.GetSnapshotAsync();
                
                if (!snapshot.Exists)
                {
                    Debug.LogWarning($"<color=yellow>[FirebaseOnlineService]</color> Transfer code {code} not found.");
                    return false;
                }

                // A code document without a string PlayerId field ends at the final false return.
                if (snapshot.TryGetValue("PlayerId", out string oldPlayerId))
                {
                    // Retrieve the ranked data of the old player
                    var oldDataDoc = await _db.Collection("rankedData").Document(oldPlayerId).GetSnapshotAsync();
                    if (oldDataDoc.Exists)
                    {
                        RankedPlayerData oldData = oldDataDoc.ConvertTo<RankedPlayerData>();
                        if (oldData != null)
                        {
                            // Update the PlayerId to the new account's ID
                            oldData.PlayerId = PlayerId;
                            
                            // Save to our current account's document
                            await _db.Collection("rankedData").Document(PlayerId).SetAsync(oldData);

                            // Clean up: delete the transfer code and the old account document
                            await docRef.DeleteAsync();
                            // Using one's own code leaves the rankedData document in place, since
                            // deleting it would erase the data just written.
                            if (oldPlayerId != PlayerId)
                                await _db.Collection("rankedData").Document(oldPlayerId).DeleteAsync();

                            Debug.Log($"<color=cyan>[FirebaseOnlineService]</color> Account successfully linked and migrated from {oldPlayerId}!");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"<color=red>[FirebaseOnlineService]</color> Failed to link transfer code: {ex.Message}");
            }

            // Reached when the code has no player id, the old data is missing or unconvertible, or
            // an exception occurred.
            return false;
        }
    }
}
