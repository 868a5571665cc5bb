/*
 * Declares the data exchanged with an online backend and the service interface that produces it.
 * Every service method returns a Task, so callers await each result; the auth and snapshot result
 * structs carry a Success flag with an ErrorMessage, as does the ranked match result. Duo co-op
 * calls made after creating or joining a room address it by room id and name the writing side
 * through isHost.
 */
using System;
using System.Collections.Generic;

namespace Forge.Core.Systems.Online
{
    // ===== AUTH =====

    public struct AuthResult
    {
        public bool Success;
        public string PlayerId;
        public string DisplayName;
        public string ErrorMessage;
    }

    // ===== TEAM SNAPSHOT =====

    public struct SnapshotSubmitResult
    {
        public bool Success;
        public string SnapshotId;
        public string ErrorMessage;
    }

    // ===== RANKED MODE ===== 

    [Serializable]
    public struct RoundResult
    {
        /// <summary>
        /// One ranked round: its wave, whether the player won, whether it was a boss or horde wave,
        /// and the id of the opponent snapshot faced; Serializable so it can be stored as data.
        /// </summary>
        public int Wave;
        public bool PlayerWon;
        public bool IsBossWave;
        public bool IsHordeWave;
        public string OpponentSnapshotId;
    }

    /// <summary>
    /// Reasons a ranked run ends; a default value reads as TrophiesReached.
    /// </summary>
    public enum RankedEndReason
    {
        TrophiesReached,
        SealsLost,
        RoundsExpired,
        Abandoned
    }

    /// <summary>
    /// Pairs the RP and tier held before a submitted match with those after it, plus the delta and
    /// promotion or demotion flags.
    /// </summary>
    public struct RankedMatchServerResult
    {
        public bool Success;
        public int RPDelta;
        public int PreviousRP;
        /// <summary>
        /// RankTier members rise in value from Unranked, which is zero, up to Grandmaster.
        /// </summary>
        public RankTier PreviousTier;
        public int NewRP;
        public RankTier NewTier;
        public bool Promoted;
        public bool Demoted;
        public string ErrorMessage;
    }

    // ===== SERVICE ABSTRACTION =====

    public interface IOnlineService
    {
        // Auth
        System.Threading.Tasks.Task<AuthResult> AuthenticateAnonymousAsync();
        string PlayerId { get; }
        string PlayerDisplayName { get; }
        bool IsAuthenticated { get; }
        System.Threading.Tasks.Task SetDisplayNameAsync(string name);

        // Snapshots
        System.Threading.Tasks.Task<SnapshotSubmitResult> SubmitSnapshotAsync(TeamSnapshot snapshot);
        /// <summary>
        /// rankTier is passed as an int rather than RankTier; with RankTier's declared order,
        /// Unranked maps to 0 and Bronze3 to 1.
        /// </summary>
        System.Threading.Tasks.Task<TeamSnapshot> FetchOpponentSnapshotAsync(int rankTier, int round, string excludePlayerId);

        // Ranked
        System.Threading.Tasks.Task<bool> StartMatchAsync();
        /// <summary>
        /// Sends the finished match outcome and returns the server's RP and tier changes as a
        /// RankedMatchServerResult.
        /// </summary>
        System.Threading.Tasks.Task<RankedMatchServerResult> SubmitMatchResultAsync(RankedMatchOutcome outcome);
        System.Threading.Tasks.Task SendHeartbeatAsync();
        System.Threading.Tasks.Task<RankedPlayerData> GetRankedDataAsync();

        // Leaderboard & Seasons
        System.Threading.Tasks.Task<List<LeaderboardEntry>> GetTopPlayersAsync(int limit = 50);
        System.Threading.Tasks.Task<LeaderboardEntry> GetPlayerRankAsync();
        System.Threading.Tasks.Task<SeasonInfo> GetCurrentSeasonAsync();

        // Campaign & Solo Ranked Quota
        System.Threading.Tasks.Task<bool> IsQuotaExceededAsync();

        // Cross-platform Account Linking
        System.Threading.Tasks.Task<string> GenerateTransferCodeAsync();
        /// <summary>
        /// Takes a code of the kind GenerateTransferCodeAsync returns; the bool reports whether
        /// linking succeeded.
        /// </summary>
        System.Threading.Tasks.Task<bool> LinkAccountWithTransferCodeAsync(string code);

        // Duo Co-op (sala por código; cada parceiro escreve o seu lado; isHost nulo = resolvido pelo PlayerId)
        System.Threading.Tasks.Task<DuoRoomData> CreateDuoRoomAsync();
        System.Threading.Tasks.Task<DuoRoomData> JoinDuoRoomAsync(string roomCode);
        System.Threading.Tasks.Task LeaveDuoRoomAsync(string roomId, bool isHost);
        System.Threading.Tasks.Task<DuoRoomData> GetDuoRoomStateAsync(string roomId);
        System.Threading.Tasks.Task SetDuoReadyStateAsync(string roomId, bool ready, bool combat, bool? isHost);
        System.Threading.Tasks.Task SetDuoAdvisorAsync(string roomId, string advisorId, bool isHost);
        System.Threading.Tasks.Task SubmitDuoPartnerSnapshotAsync(string roomId, TeamSnapshot snapshot, bool? isHost);
        System.Threading.Tasks.Task<TeamSnapshot> GetDuoPartnerSnapshotAsync(string roomId, bool isHost);
        /// <summary>
        /// Reports this side's combat state: its own HP, the enemy's HP, and, once finished is
        /// true, whether it won.
        /// </summary>
        System.Threading.Tasks.Task UpdateDuoCombatProgressAsync(string roomId, bool isHost, float myHp, float enemyHp, bool finished, bool won);
        System.Threading.Tasks.Task SendDuoQuickChatAsync(string roomId, bool isHost, string messageKey);
    }
}
