using System;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// Snapshot completo de um run para save/load. Serializável via JsonUtility.
    /// </summary>
    [Serializable]
    public class RunSaveData
    {
        // ═══ META ═══
        public bool IsRunActive;
        public int CurrentWave;
        public int RunSeed;                         // Semente para RNG determinístico
        public int CurrentHonorLevelIndex;
        public int CurrentDifficultyIndex;          // Índice da dificuldade selecionada
        public GamePhase CurrentPhase;
        public int UnlockedSlotCount;               // Slots desbloqueados da hand
        public string ActiveAdvisorId;              // null se nenhum
        public int AdvisorStackCount;
        public bool IsRankedRun;
        public int CurrentTrophies;                 // Simulação de Troféus da IA (TrophyRange spread)
        public bool IsDuoRun;                       // Ranqueada Duo (fila Duo) com um parceiro
        public string DuoSessionId;                 // Sala Duo da partida (DuoRoomData.RoomId)

        // ═══ ECONOMY ═══
        public SavedEconomy Economy = new SavedEconomy();

        // ═══ LOBBY (HP dos jogadores e bots) ═══
        public List<SavedPlayer> LobbyPlayers = new List<SavedPlayer>();

        // ═══ BENCH ═══
        public List<SavedUnit> BenchUnits = new List<SavedUnit>();

        // ═══ HAND ═══
        public List<SavedHandCard> HandCards = new List<SavedHandCard>();

        // ═══ SHOP ═══
        public List<SavedShopSlot> ShopSlots = new List<SavedShopSlot>();

        // ═══ HONOR STATS ═══
        public SavedHonorStats HonorStats = new SavedHonorStats();

        // ═══ RELICS ═══
        public SavedRelicData RelicData = new SavedRelicData();

        // ═══ ORACLE ═══
        public SavedOracleData OracleData = new SavedOracleData();

        // ═══ QUESTS ═══
        public List<QuestSaveData> ActiveRunQuests = new List<QuestSaveData>();

        // ═══ SYNERGIES ═══
        public List<string> ActiveSynergyPoolIds = new List<string>();

        // ═══ DETECTIVE (in-run, IDs voltam a se repetir em novo run) ═══
        public List<string> OpponentSnapshotIdsThisRun = new List<string>();

        public RunSaveData()
        {
            IsRunActive = false;
            CurrentHonorLevelIndex = 0;
            CurrentDifficultyIndex = 0;
            UnlockedSlotCount = 2;
            RunSeed = Guid.NewGuid().GetHashCode(); // Random seed (diferente a cada PLAY)
            LobbyPlayers = new List<SavedPlayer>();
            BenchUnits = new List<SavedUnit>();
            HandCards = new List<SavedHandCard>();
            ShopSlots = new List<SavedShopSlot>();
            HonorStats = new SavedHonorStats();
            Economy = new SavedEconomy();
            RelicData = new SavedRelicData();
            OracleData = new SavedOracleData();
            ActiveRunQuests = new List<QuestSaveData>();
            ActiveSynergyPoolIds = new List<string>();
        }
    }

    [Serializable]
    public class RankedGlobalSaveData
    {
        public string RankedSeasonId = "S1";
        public int RankedRP = 0;
        public int RankedCoins = 0;
        
        public int LastSeenRP = 0;
        public int LastSeenRankedCoins = 0;
        public bool HasInitializedLastSeen = false;
        
        // Cache global de progresso
        public int RankedTier = 0;
        public int RankedWins = 0;
        public int RankedLosses = 0;
        public int SeasonHighestTier = 0;
        
        // Placement state
        public int PlacementMatchesPlayed = 0;
        public int DemotionProtectionLeft = 0;
        public bool HasRegisteredName = false;
        
        // Cache global de perfil
        public string GlobalDisplayName = "";
        public string GlobalProfileIconId = "icon_default";
        
        // Cache de histórico de ranqueada
        public List<MatchHistoryEntry> RankedMatchHistory = new List<MatchHistoryEntry>();
        
        public bool IsProfileDirty = false;
    }
}
