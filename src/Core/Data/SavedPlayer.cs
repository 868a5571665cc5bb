/*
 * Declares the serializable records for a run in progress: players, board units, hand cards, shop
 * slots, wave results, honor stats, economy, relics, oracle blessings and quest progress. Each
 * record holds only ints, floats, bools, strings and lists. Enums are kept as ints and assets are
 * referenced by string id, so the data can be rebuilt after loading. SavedHandCard nests a full
 * SavedUnit when a card carries unit state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Data
{
    [Serializable]
    public class SavedPlayer
    {
        public int PlayerId;
        public string PlayerName;
        public bool IsHuman;
        public int CurrentHealth;
        public int MaxHealth;
        public int Gold;
        public bool IsEliminated;
        public int EliminationOrder;
        public int WinStreak;
        public int LossStreak;
    }

    [Serializable]
    public class SavedUnit
    {
        public string UnitStatsId;      // referência ao ScriptableObject
        /// <summary>
        /// Three floats rather than a Vector3, keeping the record to primitive fields.
        /// </summary>
        public float PosX, PosY, PosZ;  // posição no grid
        public int EvolutionStage;      // EvolutionStage enum como int
        public int ElementType;         // ElementType enum como int
        public string SpeciesId;        // ID na linha evolutiva
        public bool IsShiny;
        public bool IsSheng;            // variante Sheng
        public int ShengElement;        // ElementType enum como int
        /// <summary>
        /// One counter per element, in place of an ElementalPoints value.
        /// </summary>
        public int PointsFire, PointsWater, PointsWood, PointsMetal, PointsEarth;
        public int TotalAbsorptions;    // Total absorvido (separado de pontos elementais)
        public int GoldInvested;        // Valor total investido (loja + absorções)
        public int BondLevel;           // Bond level
        public int LastBondIncrementWave; // Wave when BondLevel last incremented
        /// <summary>
        /// Ids of the stats assets this unit passed through while evolving, kept as strings like
        /// UnitStatsId.
        /// </summary>
        public List<string> EvolutionHistoryStatsIds = new List<string>();
        public List<string> TraitIds = new List<string>(); // UnitTraitSO.TraitId

        /// <summary>Damage dealt in the last completed round.</summary>
        public float LastRoundDamageDealt;
        /// <summary>Whether this unit participated in the last round.</summary>
        public bool ParticipatedInLastRound;
    }

    [Serializable]
    public class SavedHandCard
    {
        public string UnitStatsId;      // null para cartas CardDefinitionSO
        public string CardDefId;        // preenchido para CardDefinitionSO
        public bool IsNonUnit;
        public bool IsShiny;
        public bool HasUnitState;       // true se unitState foi preenchido
        public SavedUnit UnitState;     // dados detalhados de stats_id, pontos, investimento
        /// <summary>
        /// Marks a card as locked for the current turn only, saved so the lock survives a reload
        /// within that turn.
        /// </summary>
        public bool IsLockedThisTurn;
    }

    [Serializable]
    public class SavedShopSlot
    {
        /// <summary>
        /// Records the slot's position in the shop. Empty slots are kept with IsEmpty set, so every
        /// index can still be stored.
        /// </summary>
        public int SlotIndex;
        public string UnitStatsId;
        public string CardDefId;
        public bool IsEmpty;
        public bool IsNonUnit;
        public bool IsShiny;
    }

    [Serializable]
    public class WaveRecord
    {
        public int WaveNumber;
        public bool PlayerWon;
        public int DamageTaken;
    }

    [Serializable]
    public class SavedHonorStats
    {
        public int CurrentSeals;
        public float PlayTime;
        public int TotalRoundsWon;
        public int TotalRoundsLost;
        public int TotalKills;
        public float TotalDamageDealt;
        public List<WaveRecord> WaveHistory = new List<WaveRecord>();
    }

    [Serializable]
    public class SavedEconomy
    {
        public int CurrentGold;
        public int WinStreak;
        public int LossStreak;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public int LastIncomeWave = -1;
    }

    [Serializable]
    public class SavedRelicData
    {
        public List<string> ActiveRelicIds = new List<string>();
        public List<string> AcquiredRelicIds = new List<string>();
        public bool DoubleNextCombatReward = false;
    }

    [Serializable]
    public class SavedBlessing
    {
        public string BlessingId;
        /// <summary>
        /// The number of combats left for this blessing, saved alongside its id.
        /// </summary>
        public int RemainingCombats;
    }

    [Serializable]
    public class SavedOracleData
    {
        public string                CurrentOracleId;
        public List<SavedBlessing>   ActiveBlessings = new List<SavedBlessing>();
        /// <summary>
        /// Ids of oracles already shown, stored separately from the current oracle and its active
        /// blessings.
        /// </summary>
        public List<string>          SeenOracleIds   = new List<string>();
    }

    [Serializable]
    public class QuestSaveData
    {
        public string QuestId;
        /// <summary>
        /// One progress counter per quest objective, matched to objectives by index.
        /// </summary>
        public int[] CurrentProgress;
        public bool IsCompleted;
        public bool IsRewardClaimed;

        /// <summary>
        /// With this constructor CurrentProgress is left null until it is assigned, for example by
        /// deserialization.
        /// </summary>
        public QuestSaveData()
        {
        }

        /// <summary>
        /// Allocates one zeroed counter per objective. For objectiveCount 3, CurrentProgress is {0,
        /// 0, 0}. A count of 0 gives an empty array, and a negative count throws when the array is
        /// created.
        /// </summary>
        public QuestSaveData(string questId, int objectiveCount)
        {
            QuestId = questId;
            CurrentProgress = new int[objectiveCount];
            IsCompleted = false;
            IsRewardClaimed = false;
        }
    }
}
