/*
 * Defines the serializable records of a player profile: level progress, per-match history with the
 * units that took part, and the profile itself. The profile holds currency, ranked standing,
 * unlock and discovery lists, quests, cosmetics and draft choices. Enum-like values are stored as
 * ints and assets are referenced by string ids, so the records hold only primitives, strings and
 * lists. ProfileSaveData's constructor fills starting values for a slot, and its two unlock
 * methods add ids to the discovery lists without duplicates.
 */
using System;
using System.Collections.Generic;

namespace Forge.Core.Data
{
    [Serializable]
    public class LevelProgressionData
    {
        public string LevelId;
        /// <summary>
        /// The highest difficulty reached for the level named by LevelId. Several entries can sit
        /// in LevelProgressions, one record per level.
        /// </summary>
        public int MaxDifficultyUnlocked;
    }

    [Serializable]
    public class HistoryUnitEntry
    {
        public string UnitStatsId;
        public string SpeciesId;
        /// <summary>
        /// Stored as an int rather than the EvolutionStage enum, like the other stage and tier
        /// fields in these records.
        /// </summary>
        public int EvolutionStage;
        public bool IsShiny;
        public bool IsMVP;
        public float DamageDealt;
        public string EquippedCosmeticId;
    }

    [Serializable]
    public class MatchHistoryEntry
    {
        public bool IsVictory;
        public bool IsRanked;
        public string AdvisorId;
        public int HonorLevelIndex;
        public int DifficultyIndex;
        public int WavesPlayed;
        public int TotalKills;
        public float PlayTime;
        public int RoundsWon;
        public int RoundsLost;
        public float TotalDamage;
        public int RankedRPDelta;
        public int RankedTierAfter;
        /// <summary>
        /// Seconds since the Unix epoch, held in a long so the value does not overflow an int.
        /// </summary>
        public long TimestampUnix;
        /// <summary>
        /// The list starts empty so that units can be added at once, without a null check after
        /// construction.
        /// </summary>
        public List<HistoryUnitEntry> Units = new List<HistoryUnitEntry>();
    }

    [Serializable]
    public class ProfileSaveData
    {
        public int ProfileSlot;
        public string PlayerName;
        public int PersistentGold;
        /// <summary>CosmeticSO ID of the profile icon (empty = default avatar).</summary>
        public string ProfileIconId;
        public float TotalPlayTime;
        public bool HasSeenDemoEnding;
        public bool HasCompletedTutorial;

        /// <summary>Maximum match history entries stored per mode (FIFO).</summary>
        public const int MaxMatchHistoryPerMode = 30;

        // --- Ranked System ---
        public int RankedRP;
        public int RankedCoins;
        public int RankedTier; // saved as int to avoid enum bundle issues
        public int RankedWins;
        public int RankedLosses;
        public int SeasonHighestTier;
        public int PlacementMatchesPlayed;
        public int DemotionProtectionLeft;

        // Progression System
        public int UnlockedHonorLevels = 1;
        public List<string> UnlockedGuardians = new List<string>();

        // Discovery & Quests
        public List<string> DiscoveredUnits = new List<string>();
        public List<string> DiscoveredShinies = new List<string>();
        public List<QuestSaveData> ActiveProfileQuests = new List<QuestSaveData>();
        public List<string> CompletedProfileQuests = new List<string>();

        // Unified Cosmetics
        public List<string> UnlockedCosmetics = new List<string>();
        public List<string> EquippedCosmetics = new List<string>();

        // Level Progression
        public List<LevelProgressionData> LevelProgressions = new List<LevelProgressionData>();

        // Synergy & Advisor
        public List<string> UnlockedSynergyIds = new List<string>();
        public List<string> UnlockedAdvisorIds = new List<string>();
        public List<string> LastDraftSynergyIds = new List<string>();
        public string LastDraftAdvisorId = "";

        // Profile-wide match history per mode (FIFO, max 30)
        public List<MatchHistoryEntry> HonorMatchHistory = new List<MatchHistoryEntry>();

        // Season tracking
        public string RankedSeasonId = "S1";

        /// <summary>
        /// The list initializers above already run before this body, so the body creates a second
        /// set of empty lists. Either way a new profile starts with every list empty, zero gold,
        /// one unlocked honor level and the default name.
        /// </summary>
        public ProfileSaveData(int slot)
        {
            ProfileSlot = slot;
            PlayerName = "Zenith";
            PersistentGold = 0;
            UnlockedHonorLevels = 1;
            UnlockedGuardians = new List<string>();

            DiscoveredUnits = new List<string>();
            DiscoveredShinies = new List<string>();
            ActiveProfileQuests = new List<QuestSaveData>();
            CompletedProfileQuests = new List<string>();

            UnlockedCosmetics = new List<string>();
            EquippedCosmetics = new List<string>();

            LevelProgressions = new List<LevelProgressionData>();
            UnlockedSynergyIds = new List<string>();
            UnlockedAdvisorIds = new List<string>();
            LastDraftSynergyIds = new List<string>();
            LastDraftAdvisorId = "";
        }

        /// <summary>Adiciona uma espécie à Dex de descobertas.</summary>
        public bool UnlockUnit(string speciesId)
        {
            // A null or empty id is rejected with false and nothing is stored.
            if (string.IsNullOrEmpty(speciesId)) return false;
            // Contains is a linear, case-sensitive search, so ids that differ only in letter case
            // are kept as separate entries. The method returns true only when the id was newly
            // added, so callers can react to a first discovery.
            if (!DiscoveredUnits.Contains(speciesId))
            {
                DiscoveredUnits.Add(speciesId);
                return true;
            }
            return false;
        }

        /// <summary>Adiciona uma espécie shiny à Dex de shinys descobertos.</summary>
        public bool UnlockShiny(string speciesId)
        {
            // Works like UnlockUnit but on the shiny list. The same species can therefore be
            // recorded once in each list.
            if (string.IsNullOrEmpty(speciesId)) return false;
            if (!DiscoveredShinies.Contains(speciesId))
            {
                DiscoveredShinies.Add(speciesId);
                return true;
            }
            return false;
        }
    }
}
