using System;
using UnityEngine;
using Forge.Core.Data.AI;
using Forge.Core.Localization;

namespace Forge.Core.Data.Lobby
{
    /// <summary>
    /// Perfil fixo de um adversário IA.
    /// Define identidade (nome + ícone) e comportamento (personalidade + dificuldade).
    /// Este perfil não muda ao longo do run.
    /// </summary>
    [Serializable]
    public class AIProfileData
    {
        [Header("═══ VISUAL ═══")]
        [Tooltip("Nome exibido do adversário")]
        public LocString Name;

        [Tooltip("Ícone/retrato fixo deste adversário")]
        public Sprite Portrait;

        [Header("═══ BEHAVIOR ═══")]
        [Tooltip("Personalidade (estratégia, pesos de decisão)")]
        public AIPersonalitySO Personality;

        [Tooltip("Dificuldade (força em combate, gold, qualidade de decisões)")]
        public AIDifficultySO Difficulty;

        [Header("═══ FALLBACK ═══")]
        [Tooltip("Se true, usa dificuldade global do LobbyConfig ao invés desta")]
        public bool UseGlobalDifficulty = false;

        public AIProfileData() { }

        public AIProfileData(LocString name, Sprite portrait, AIPersonalitySO personality = null, AIDifficultySO difficulty = null)
        {
            Name = name;
            Portrait = portrait;
            Personality = personality;
            Difficulty = difficulty;
        }

        /// <summary>
        /// Valida se o perfil tem dados mínimos necessários.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty((string)Name) && Portrait != null;
        }

        /// <summary>
        /// Retorna a personalidade efetiva (com fallback se necessário).
        /// </summary>
        public AIPersonalitySO GetEffectivePersonality()
        {
            if (Personality != null)
                return Personality;

            // Fallback: cria personalidade padrão em runtime
            Debug.LogWarning($"[AIProfile] {Name} sem personalidade, usando fallback");
            return CreateDefaultPersonality();
        }

        /// <summary>
        /// Retorna a dificuldade efetiva (com fallback se necessário).
        /// </summary>
        public AIDifficultySO GetEffectiveDifficulty(AIDifficultySO globalDifficulty)
        {
            // Se configurado para usar global, ignora esta
            if (UseGlobalDifficulty && globalDifficulty != null)
                return globalDifficulty;

            // Usa dificuldade individual se existir
            if (Difficulty != null)
                return Difficulty;

            // Fallback: Challenger (Normal)
            Debug.LogWarning($"[AIProfile] {Name} sem dificuldade, usando Challenger (Normal)");
            return AIDifficultySO.CreateChallenger();
        }

        /// <summary>
        /// Cria personalidade padrão balanceada (fallback seguro).
        /// </summary>
        private AIPersonalitySO CreateDefaultPersonality()
        {
            var defaultPersonality = ScriptableObject.CreateInstance<AIPersonalitySO>();
            defaultPersonality.PersonalityName = "Balanced";
            defaultPersonality.AggressionWeight = 0.5f;
            defaultPersonality.EconomyWeight = 0.5f;
            defaultPersonality.SynergyWeight = 0.5f;
            defaultPersonality.EfficiencyMultiplier = 1.0f;
            return defaultPersonality;
        }

        /// <summary>
        /// String representativa para debug.
        /// </summary>
        public override string ToString()
        {
            return $"{Name} | Personality: {Personality?.PersonalityName ?? "None"} | " +
                   $"Difficulty: {(UseGlobalDifficulty ? "Global" : Difficulty?.DifficultyName ?? "None")}";
        }
    }
}
