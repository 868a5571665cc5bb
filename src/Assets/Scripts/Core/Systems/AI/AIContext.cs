using UnityEngine;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI
{
    /// <summary>
    /// Retrato da situação de uma CPU no momento da decisão (ouro, vida, streaks,
    /// espaço no exército, juros). Atualizado pelo AIBrain antes de cada fase
    /// (UpdateFromPlayer) e lido pelas estratégias.
    /// </summary>
    public class AIContext
    {
        private const int DEFAULT_INTEREST_THRESHOLD = 10;
        private const int DEFAULT_MAX_INTEREST = 5;

        /// <summary>Vida (%) abaixo da qual a CPU se considera em perigo.</summary>
        public const float LOW_HEALTH_THRESHOLD = 0.4f;

        /// <summary>Vida (%) abaixo da qual a CPU está a uma ou duas derrotas da eliminação.</summary>
        public const float CRITICAL_HEALTH_THRESHOLD = 0.2f;

        /// <summary>Round a partir do qual vale a pena guardar ouro para juros.</summary>
        public const int SAVE_FOR_INTEREST_FROM_ROUND = 3;

        // ==================== STATE ====================

        public PlayerData Player { get; private set; }
        public int CurrentRound { get; private set; }
        public int MaxUnits { get; private set; }
        public int RerollCost { get; private set; }

        public int Gold { get; private set; }
        public int ArmySize { get; private set; }
        public int CurrentHealth { get; private set; }
        public int MaxHealth { get; private set; }
        public float HealthPercentage { get; private set; } = 1f;

        public int WinStreak { get; private set; }
        public int LossStreak { get; private set; }
        public int TotalWins { get; private set; }
        public int TotalLosses { get; private set; }

        public bool HasActiveSynergy { get; private set; }

        /// <summary>Ouro guardado para ganhar 1 de juros.</summary>
        public int InterestThreshold { get; private set; } = DEFAULT_INTEREST_THRESHOLD;

        /// <summary>Teto de juros por round.</summary>
        public int MaxInterest { get; private set; } = DEFAULT_MAX_INTEREST;

        // ==================== DERIVED ====================

        public bool HasOpenSlots => ArmySize < MaxUnits;

        public bool IsLowHealth => HealthPercentage <= LOW_HEALTH_THRESHOLD;
        public bool IsCriticalHealth => HealthPercentage <= CRITICAL_HEALTH_THRESHOLD;

        /// <summary>Em boa fase: 2+ vitórias seguidas, ou mais vitórias que derrotas e vida confortável.</summary>
        public bool IsWinning => WinStreak >= 2 || (TotalWins > TotalLosses && !IsLowHealth);

        /// <summary>Em má fase: 2+ derrotas seguidas, ou mais derrotas que vitórias e metade da vida perdida.</summary>
        public bool IsLosing => LossStreak >= 2 || (TotalLosses > TotalWins && HealthPercentage < 0.5f);

        /// <summary>Ouro a partir do qual os juros já estão no teto.</summary>
        public int InterestCapGold => InterestThreshold * MaxInterest;

        // ==================== UPDATE ====================

        public void UpdateFromPlayer(PlayerData player, int currentRound, int maxUnits, int rerollCost)
        {
            Player = player;
            CurrentRound = Mathf.Max(1, currentRound);
            MaxUnits = Mathf.Max(1, maxUnits);
            RerollCost = Mathf.Max(0, rerollCost);

            if (player != null)
            {
                Gold = player.Gold;
                ArmySize = player.ArmySize;
                CurrentHealth = player.CurrentHealth;
                MaxHealth = player.MaxHealth;
                HealthPercentage = player.HealthPercentage;
                WinStreak = player.WinStreak;
                LossStreak = player.LossStreak;
                TotalWins = player.TotalWins;
                TotalLosses = player.TotalLosses;
                HasActiveSynergy = player.HasActiveSynergy();
            }
            else
            {
                Gold = 0;
                ArmySize = 0;
                CurrentHealth = 0;
                MaxHealth = 0;
                HealthPercentage = 1f;
                WinStreak = 0;
                LossStreak = 0;
                TotalWins = 0;
                TotalLosses = 0;
                HasActiveSynergy = false;
            }

            // Regras de juros do lobby (mesmas da renda paga pelo LobbyManager)
            var lobby = LobbyManager.Instance;
            if (lobby != null)
            {
                InterestThreshold = lobby.InterestRateThreshold;
                MaxInterest = lobby.Config != null ? Mathf.Max(0, lobby.Config.MaxInterestGold) : DEFAULT_MAX_INTEREST;
            }
            else
            {
                InterestThreshold = DEFAULT_INTEREST_THRESHOLD;
                MaxInterest = DEFAULT_MAX_INTEREST;
            }
        }

        // ==================== DECISIONS ====================

        /// <summary>
        /// Estado de desespero: vida crítica, exército vazio, ou vida baixa com derrotas seguidas.
        /// Nesse estado a CPU gasta tudo.
        /// </summary>
        public bool IsDesperateState()
        {
            if (Player == null) return false;
            if (ArmySize == 0) return true;
            if (IsCriticalHealth) return true;
            return IsLowHealth && LossStreak >= 2;
        }

        /// <summary>
        /// Vale a pena guardar ouro: juros ativos, fora do início da partida, sem desespero,
        /// exército mínimo montado e ainda sem folga acima do teto de juros
        /// (gastar agora custaria juros no próximo round).
        /// </summary>
        public bool ShouldSaveForInterest()
        {
            if (!CanSaveForInterest()) return false;
            return Gold < InterestCapGold + Mathf.Max(1, RerollCost);
        }

        /// <summary>
        /// Ouro que pode ser gasto agora sem perder o patamar de juros já alcançado.
        /// saveWeight (0..1+) define quanto do patamar a CPU protege.
        /// </summary>
        public int GetSpendableGold(float saveWeight, int cheapestCost)
        {
            if (!CanSaveForInterest()) return Gold;

            // Maior patamar de juros já atingido (ex.: 10, 20... até o teto)
            int breakpoint = Mathf.Min(Gold / InterestThreshold, MaxInterest) * InterestThreshold;
            int reserve = Mathf.RoundToInt(breakpoint * Mathf.Clamp01(saveWeight));

            int spendable = Mathf.Max(0, Gold - reserve);

            // Exército com menos da metade das vagas: libera ao menos a unidade mais barata
            if (spendable < cheapestCost && ArmySize * 2 < MaxUnits && Gold >= cheapestCost)
                spendable = cheapestCost;

            return spendable;
        }

        private bool CanSaveForInterest()
        {
            if (MaxInterest <= 0) return false;
            if (CurrentRound < SAVE_FOR_INTEREST_FROM_ROUND) return false;
            if (IsDesperateState()) return false;
            return ArmySize >= Mathf.Min(2, MaxUnits);
        }

        public override string ToString()
        {
            return $"R{CurrentRound} | Gold {Gold} | HP {CurrentHealth}/{MaxHealth} | Army {ArmySize}/{MaxUnits} | W{WinStreak} L{LossStreak}";
        }
    }
}
