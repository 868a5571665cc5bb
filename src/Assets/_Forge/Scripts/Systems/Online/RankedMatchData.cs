using System;
using System.Collections.Generic;
using Firebase.Firestore;
using Forge.Core.Data;
using Forge.Core.Data.Online;

namespace Forge.Core.Systems.Online
{
    #region Match Outcome

    /// <summary>
    /// Resultado completo de uma partida Ranked, preenchido ao final do Match.
    /// </summary>
    [Serializable]
    public class RankedMatchOutcome
    {
        public string SeasonId;
        public int TrophiesClaimedByClient;       // Calculado pelo cliente
        public bool LostAllSeals;
        public RankedEndReason EndReason;
        public TeamSnapshot OwnSnapshot;           // Snapshot do time do jogador

        // Resultados por round
        public List<RoundResult> RoundResults = new List<RoundResult>();
    }

    #endregion

    #region Player / Leaderboard

    /// <summary>
    /// Dados ranqueados do jogador no Firestore.
    /// </summary>
    [Serializable]
    [FirestoreData]
    public class RankedPlayerData
    {
        [FirestoreProperty] public string PlayerId { get; set; }
        [FirestoreProperty] public string DisplayName { get; set; }
        [FirestoreProperty] public string ProfileIconId { get; set; }
        [FirestoreProperty] public int RP { get; set; }                    // Progresso ranqueado
        [FirestoreProperty] public RankTier Tier { get; set; }             // Tier derivado
        [FirestoreProperty] public int Wins { get; set; }
        [FirestoreProperty] public int Losses { get; set; }
        [FirestoreProperty] public string SeasonId { get; set; }
        [FirestoreProperty] public int SeasonHighestTier { get; set; }
        [FirestoreProperty] public int PlacementMatchesPlayed { get; set; }
        [FirestoreProperty] public int DemotionProtectionLeft { get; set; }
    }

    /// <summary>
    /// Entry for the global ranked leaderboard.
    /// </summary>
    [Serializable]
    public class LeaderboardEntry
    {
        public string PlayerId;
        public string DisplayName;
        public string ProfileIconId;
        public int RP;
        public RankTier Tier;
        public int Wins;
        public int Losses;
        public int Rank;
        public int TotalMatches => Wins + Losses;
        public float WinRate => TotalMatches > 0 ? (float)Wins / TotalMatches * 100f : 0f;
    }

    #endregion

    #region Season

    /// <summary>
    /// Metadados de uma temporada ativa.
    /// </summary>
    [Serializable]
    public class SeasonInfo
    {
        public string SeasonId;
        public string SeasonName;
        public long StartTimestampUtc;
        public long EndTimestampUtc;
        public int FixedLevelIndex; // Layout do canvas fixo da temporada
    }

    #endregion
}
