/*
 * Gathers lobby-wide tuning into one editor asset: player count and health, per-round gold, win
 * and loss streak bonuses, the AI roster and a shared AI difficulty. The helpers turn a streak
 * count into gold by indexing the streak arrays with the count clamped to their last entry, and
 * decide when a loss streak heals. They also filter the AI profiles down to those with a name and
 * portrait, to check that they cover every non-human seat. The remaining fields are plain data
 * with no logic in this class.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Data.AI;

namespace Forge.Core.Data.Lobby
{
    /// <summary>
    /// Configuração centralizada do sistema de lobby.
    /// Economia, dano, players — tudo em um só lugar.
    /// Crie via: Assets > Create > Forge > Lobby > Lobby Config
    /// </summary>
    [CreateAssetMenu(fileName = "LobbyConfig", menuName = "Forge/Lobby/Lobby Config")]
    public class LobbyConfigSO : ScriptableObject
    {
        [Header("═══ PLAYERS ═══")]
        [Tooltip("Número total de players (incluindo humano)")]
        [Range(2, 8)]
        public int TotalPlayers = 6;

        [Tooltip("Vida inicial de cada player")]
        [Range(3, 150)]
        public int StartingHealth = 100;

        [Tooltip("Vida máxima")]
        [Range(3, 150)]
        public int MaxHealth = 100;

        [Header("═══ ECONOMY (GERAL) ═══")]
        [Tooltip("Gold inicial (Round 1)")]
        public int StartingGold = 10;
        
        [Tooltip("Salário: Gold ganho por round")]
        public int BaseGoldPerRound = 5;
        
        [Tooltip("Juros: Limite máximo que pode ganhar guardando ouro")]
        public int MaxInterestGold = 5;

        [Tooltip("Recompensa base por vencer o combate")]
        public int BaseVictoryGold = 1;

        [Tooltip("A cada X rounds, a recompensa de vitória aumenta em 1")]
        public int WavesBetweenVictoryBonus = 4;

        [Header("═══ LOSS STREAK (Derrotas Consecutivas) ═══")]
        [Tooltip("Ativar sistema de loss streak")]
        public bool EnableLossStreak = true;
        
        /// <summary>
        /// GetLossStreakBonus never reads index 0, because zero losses return early; the last entry
        /// covers every longer streak.
        /// </summary>
        [Tooltip("Gold extra ganho. Index = qtde de derrotas (Ex: Element 3 = 3 Derrotas)")]
        public int[] LossStreakGold = new int[] { 0, 0, 1, 2, 2, 3 };
        
        /// <summary>
        /// Compared with &gt;=, so with 4 the heal condition holds at the fourth loss and at every
        /// later loss of the same streak.
        /// </summary>
        [Tooltip("Cura vida após X derrotas seguidas (Coloque 0 para desativar)")]
        public int HealAfterLosses = 4; 
        
        [Tooltip("Quantidade de vida curada ao atingir o limite de derrotas")]
        public int LossStreakHeal = 1;

        [Header("═══ WIN STREAK (Vitórias Consecutivas) ═══")]
        [Tooltip("Gold extra ganho. Index = qtde de vitórias (Ex: Element 3 = 3 Vitórias)")]
        public int[] WinStreakGold = new int[] { 0, 0, 1, 2, 3, 3 };

        [Header("═══ AI PROFILES ═══")]
        [Tooltip("Perfis de IA com nome + ícone fixo")]
        public List<AIProfileData> AIProfiles = new List<AIProfileData>();
        
        [Header("═══ FALLBACK (Nomes Aleatórios) ═══")]
        [Tooltip("Usados se a lista de Perfis de IA acima estiver vazia")]
        public List<string> AIPlayerNames = new List<string>()
        {
            "Dragão Vermelho",
            "Fênix Dourada", 
            "Tigre Branco",
            "Tartaruga Negra",
            "Serpente Jade",
            "Qilin Celestial",
            "Garça Prateada"
        };

        [Header("═══ SISTEMA ═══")]
        [Tooltip("Permitir assistir a partida após ser eliminado")]
        public bool AllowSpectating = true;

        /// <summary>
        /// AIProfileData returns this for profiles with UseGlobalDifficulty set, but only when it
        /// is not null; otherwise the profile's own difficulty or the Challenger fallback is used.
        /// </summary>
        [Tooltip("Dificuldade aplicada a todas IAs que usam 'UseGlobalDifficulty=true'")]
        public AIDifficultySO GlobalAIDifficulty;

        [Tooltip("Força todas IAs a usarem dificuldade global ignorando o perfil individual")]
        public bool ForceGlobalDifficulty = false;

        // ═══════════════════════════════════════════════════
        // HELPER METHODS
        // ═══════════════════════════════════════════════════

        /// <summary>
        /// Retorna o bonus de gold para determinada quantidade de derrotas consecutivas.
        /// </summary>
        public int GetLossStreakBonus(int losses)
        {
            if (!EnableLossStreak || losses <= 0) return 0;
            
            // Clamping to the last index makes long streaks reuse the final bonus: with the
            // default array, 3 losses read index 3 and give 2 gold, while 9 losses read index 5
            // and give 3. The array needs at least one element, or the index becomes -1.
            int index = Mathf.Min(losses, LossStreakGold.Length - 1);
            return LossStreakGold[index];
        }

        /// <summary>
        /// Retorna o bonus de gold para determinada quantidade de vitórias consecutivas.
        /// </summary>
        public int GetWinStreakBonus(int wins)
        {
            // Unlike the loss streak there is no enable flag here; only a non-positive count
            // returns 0.
            if (wins <= 0) return 0;
            
            // Same clamping as the loss streak: 2 wins give 1 gold, and 10 wins read index 5 and
            // give 3.
            int index = Mathf.Min(wins, WinStreakGold.Length - 1);
            return WinStreakGold[index];
        }

        /// <summary>
        /// Checa se deve aplicar a cura de Loss Streak.
        /// </summary>
        public bool ShouldHealFromLossStreak(int losses)
        {
            return EnableLossStreak && HealAfterLosses > 0 && losses >= HealAfterLosses;
        }

        /// <summary>
        /// Retorna lista de perfis válidos.
        /// </summary>
        public List<AIProfileData> GetValidProfiles()
        {
            // A new list is built on every call, so callers may change it without touching
            // AIProfiles; a null AIProfiles yields an empty list.
            var validProfiles = new List<AIProfileData>();
            if (AIProfiles != null)
            {
                foreach (var profile in AIProfiles)
                {
                    // Skips null entries and profiles that fail IsValid, meaning an empty name or
                    // a missing portrait.
                    if (profile != null && profile.IsValid())
                        validProfiles.Add(profile);
                }
            }
            return validProfiles;
        }

        /// <summary>
        /// Verifica se o número de perfis é suficiente.
        /// </summary>
        public bool HasEnoughProfiles()
        {
            // With the default 6 players, 5 valid profiles are needed; the filtered list is
            // rebuilt on each check.
            int requiredAIs = TotalPlayers - 1; // -1 porque o humano não entra no AIProfiles
            return GetValidProfiles().Count >= requiredAIs;
        }
    }
}
