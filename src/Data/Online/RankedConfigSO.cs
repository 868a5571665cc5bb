/*
 * Holds the tunable numbers for the ranked mode as a Unity asset, and turns a finished run into a
 * signed RP change. CalculateRPDelta reads the trophy, seal, bonus, placement and tier fields
 * below in a fixed order. An abandoned run returns at once. Otherwise the trophy share picks a
 * base amount, bonuses are added only when that amount is positive, Master and Grandmaster results
 * are scaled, and placement matches are adjusted last. SeasonRewardEntry is a serializable row
 * that links a rank tier to cosmetic ids in the SeasonRewards list.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Systems.Online;
using Forge.Core.Data.GameMode;
using Forge.Core.Data.HonorMode;

namespace Forge.Core.Data.Online
{
    /// <summary>
    /// ScriptableObject que armazena todas as configurações de balanceamento dinâmico do Modo Ranqueado.
    /// </summary>
    [CreateAssetMenu(fileName = "RankedConfig", menuName = "Forge/Ranked/Ranked Config")]
    public class RankedConfigSO : ScriptableObject
    {
        [Header("Estrutura da Partida")]
        [Tooltip("Total de rounds na run ranked.")]
        public int TotalRounds = 20;

        /// <summary>
        /// CalculateRPDelta also uses this as the full seal count for the health bonus. Values
        /// below 1 are treated as 1.
        /// </summary>
        [Tooltip("Quantidade inicial e máxima de Vidas (Seals) no modo Ranked.")]
        public int InitialSeals = 10;

        /// <summary>
        /// Denominator of the trophy ratio that picks the RP bracket. Values below 1 are treated as
        /// 1, so the ratio never divides by zero.
        /// </summary>
        [Tooltip("Numero de trofeus necessarios para vencer a run.")]
        public int TrophiesToWin = 12;

        [Tooltip("Trofeus ganhos por vencer um round normal.")]
        public int TrophiesPerWin = 1;

        [Tooltip("Trofeus ganhos por vencer uma Boss Wave.")]
        public int TrophiesPerBossWin = 2;

        [Header("Economia de RP (Auto-Chess Style)")]
        [Tooltip("RP ganho ao atingir a meta total de trofeus (Vitoria Completa).")]
        public int RPWinFull = 15;

        [Tooltip("RP ganho em runs profundas (75% a 99% da meta de trofeus - Quase Venceu).")]
        public int RPWinNear = 8;

        [Tooltip("RP ganho em runs boas (50% a 74% da meta de trofeus - Bom Desempenho).")]
        public int RPWinGood = 4;

        [Tooltip("RP em runs medianas (25% a 49% da meta de trofeus - Neutro).")]
        public int RPNeutral = 0;

        [Tooltip("Perda em derrotas parciais (10% a 24% da meta de trofeus).")]
        public int RPLossMinor = -3;

        [Tooltip("Perda maxima para derrotas muito precoces / wipe inicial (< 10% da meta).")]
        public int RPLossStomp = -6;

        /// <summary>
        /// Returned unchanged for a non-placement abandon. It skips the bonuses and the elite-tier
        /// scaling.
        /// </summary>
        [Tooltip("Penalidade por abandono voluntario (Rage Quit).")]
        public int RPAbandon = -10;

        [Header("Bonus Opcionais de Vitoria")]
        [Tooltip("Bonus de RP por trofeu extra alem da meta de vitoria.")]
        public int RPBonusExtraTrophy = 1;

        /// <summary>
        /// The threshold is RoundToInt(maxSeals * 0.7). With 10 seals you need 7 left. With 3
        /// seals, 2.1 rounds to 2.
        /// </summary>
        [Tooltip("Bonus de RP se terminou com 70% ou mais das vidas restantes.")]
        public int RPBonusFlawlessHealth = 2;

        [Header("Protecao contra Rebaixamento")]
        [Tooltip("Modo de protecao contra rebaixamento de rank.")]
        public DemotionProtectionMode DemotionMode;

        [Header("Placements e Calibracao")]
        [Tooltip("Numero de partidas de calibracao iniciais.")]
        public int PlacementMatchCount = 3;

        /// <summary>
        /// Added after the elite-tier scaling, so this bonus is never halved.
        /// </summary>
        [Tooltip("RP adicional ganho em vitorias durante placements.")]
        public int PlacementWinBonus = 10;

        [Tooltip("Partidas de protecao caso DemotionMode esteja em MatchShield.")]
        public int DemotionProtectionMatches = 3;

        [Header("Dificuldade e Mapa")]
        [Tooltip("Index da dificuldade fixa no HonorDifficultyDatabaseSO (0 = Normal).")]
        public int FixedDifficultyIndex = 0;

        [Tooltip("Perfil de Dificuldade SO exclusivo para o modo Ranked (se atribuido, substitui o FixedDifficultyIndex).")]
        public HonorDifficultyConfigSO RankedDifficulty;

        [Tooltip("Configuração de mapa (Bosses, Hordas) exclusivo para Ranked.")]
        public HonorLevelConfigSO RankedLevel;

        [Tooltip("Legacy: Index do mapa fixo no HonorLevelDatabaseSO.")]
        public int FixedLevelIndex = 0;

        [Header("Apex Tiers")]
        [Tooltip("RP minimo para o Tier Master (inicio da ladder sem divisao fixa).")]
        public int MasterMinRP = 1500;

        [Tooltip("RP minimo para o Tier Grandmaster (topo competitivo global).")]
        public int GrandmasterMinRP = 2000;

        [Header("Temporada")]
        public string CurrentSeasonId = "S1";
        public string CurrentSeasonName = "Season 1: Dawn of Honor";
        public float SeasonDurationDays = 30f;
        /// <summary>
        /// Limits the inspector value to a fraction between 0 and 1.
        /// </summary>
        [Range(0f, 1f)]
        [Tooltip("Porcentagem de compressao de RP no soft reset ao fim da season.")]
        public float SoftResetCompressionPercent = 0.35f;

        [Header("Matchmaking e Rede")]
        [Tooltip("Diferenca maxima de tier para matchmaking normal.")]
        public int MaxTierDifference = 1;

        [Tooltip("Segundos aguardando matchmaking antes de relaxar os criterios.")]
        public float MatchmakingTimeoutSeconds = 5f;

        [Tooltip("Segundos de grace period para distinguir crash de rage quit.")]
        public float GracePeriodSeconds = 90f;

        [Tooltip("Intervalo em segundos entre heartbeats enviados ao servidor.")]
        public float HeartbeatIntervalSeconds = 300f;

        [Tooltip("Intervalo em minutos para verificacao do circuit breaker de quota.")]
        public float CircuitBreakerIntervalMinutes = 15f;

        [Header("Recompensas de Temporada")]
        public List<SeasonRewardEntry> SeasonRewards = new List<SeasonRewardEntry>();

        // ══════════════════════════════════════════════════════════════════
        //  RP CALCULATION — Auto-Chess Style
        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Calcula o delta de RP (positivo ou negativo) baseado em quantos
        /// trofeus o jogador conquistou na run, estilo auto-chess: quanto mais
        /// trofeus, maior o ganho.
        /// </summary>
        public int CalculateRPDelta(
            int trophiesClaimed,
            int roundsPlayed,
            int remainingSeals,
            RankedEndReason endReason,
            bool isPlacementMatch,
            RankTier currentTier)
        {
            // Clamped so the float division below always has a non-zero divisor.
            int maxTrophies = Mathf.Max(1, TrophiesToWin);
            int maxSeals = Mathf.Max(1, InitialSeals);

            // ── ABANDONO ──────────────────────────────────────────────────
            if (endReason == RankedEndReason.Abandoned)
            {
                // An abandoned placement match costs a fixed 3 RP whatever RPAbandon is set to.
                // Other placement losses are later zeroed instead.
                if (!isPlacementMatch)
                    return RPAbandon; // Penalidade configurada para rage quit
                return -3; // Leniente em placement
            }

            int delta = 0;

            // ── RP BASE por trofeus conquistados ──────────────────────────
            float trophyRatio = (float)trophiesClaimed / maxTrophies;
            // An end reason of TrophiesReached counts as a full win even if the trophy count is
            // short of the goal. Otherwise the ratio picks the first band it reaches. For example,
            // with a goal of 12, 9 trophies gives 0.75 and RPWinNear, while 1 trophy gives about
            // 0.083 and RPLossStomp.
            if (trophiesClaimed >= maxTrophies || endReason == RankedEndReason.TrophiesReached)
                delta = RPWinFull;
            else if (trophyRatio >= 0.75f)
                delta = RPWinNear;
            else if (trophyRatio >= 0.5f)
                delta = RPWinGood;
            else if (trophyRatio >= 0.25f)
                delta = RPNeutral;
            else if (trophyRatio >= 0.1f)
                delta = RPLossMinor;
            else
                delta = RPLossStomp; // Wipe inicial (pior penalidade)

            // ── BÔNUS OPCIONAIS (apenas sobre delta positivo) ─────────────
            if (delta > 0)
            {
                // Bonus por trofeu extra alem da meta
                int extraTrophies = Mathf.Max(0, trophiesClaimed - maxTrophies);
                // Only a full win can have trophies over the goal. With a goal of 12, claiming 14
                // adds 2 * RPBonusExtraTrophy.
                delta += extraTrophies * RPBonusExtraTrophy;

                // 70%+ das vidas restantes = bonus
                if (remainingSeals >= Mathf.RoundToInt(maxSeals * 0.7f))
                    delta += RPBonusFlawlessHealth;
            }

            // Dampening nas tiers elites: ganhos -50%, perdas +50%
            if (currentTier == RankTier.Master || currentTier == RankTier.Grandmaster)
            {
                // Mathf.RoundToInt rounds halves to the even integer. A 15 + 2 = 17 win becomes
                // 8.5 and then 8. A -3 loss becomes -4.5 and then -4, and -6 becomes -9. A delta
                // of 0 is left alone.
                if (delta > 0) delta = Mathf.RoundToInt(delta * 0.5f);
                else if (delta < 0) delta = Mathf.RoundToInt(delta * 1.5f);
            }

            // Placement multiplier
            if (isPlacementMatch)
            {
                // A positive result gets the flat bonus, for example 4 becomes 14. Zero or
                // negative results become 0, so placements never lower RP except by abandoning.
                if (delta > 0) delta += PlacementWinBonus;
                else delta = 0; // Leniente: em placement, derrotas não punem o rank
            }

            // The result can be negative. With the defaults it ranges from RPAbandon up to the
            // full win plus the bonuses, or that total plus the placement bonus during placements.
            return delta;
        }
    }

    /// <summary>
    /// Serializable so each entry can be edited inline in the SeasonRewards list of the asset.
    /// </summary>
    [System.Serializable]
    public class SeasonRewardEntry
    {
        /// <summary>
        /// Tier that this entry's cosmetic and border ids are tied to.
        /// </summary>
        public RankTier RequiredTier;
        public string CosmeticId;
        public string BorderId;
    }
}
