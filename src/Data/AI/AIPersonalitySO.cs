/*
 * Holds one AI opponent's tuning as an editor-created asset: normalized strategy weights, economy
 * thresholds, a difficulty multiplier, element and formation preferences, and roster-turnover
 * settings. A lobby profile references one of these. When a profile has none, a runtime instance
 * is created that sets only the name, the three main weights and the efficiency multiplier, so
 * every other field keeps the defaults declared here.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.AI
{
    /// <summary>
    /// Define a personalidade de execução de IA (pesos de decisão).
    /// Crie via: Create > Forge > AI > Personality
    /// </summary>
    [CreateAssetMenu(fileName = "AIPersonality", menuName = "Forge/AI/Personality")]
    public class AIPersonalitySO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public string PersonalityName = "Balanced";
        [TextArea] public string Description = "Uma IA equilibrada.";

        /// <summary>
        /// Range only limits the Inspector slider; values assigned from code are not clamped to
        /// 0–1.
        /// </summary>
        [Header("═══ STRATEGY WEIGHTS ═══")]
        [Range(0f, 1f)] public float AggressionWeight = 0.5f;  // 0=Defensive, 1=Aggressive
        [Range(0f, 1f)] public float EconomyWeight = 0.5f;     // 0=Spender, 1=Saver
        [Range(0f, 1f)] public float SynergyWeight = 0.5f;     // 0=Random, 1=Synergy Focus
        [Range(0f, 1f)] public float ElementBias = 0.3f;       // Preferência por elemento do player

        [Header("═══ ECONOMY ═══")]
        [Tooltip("Gold mínimo que a IA tenta manter para interesse")]
        public int MinGoldToSave = 10;
        
        [Range(0f, 1f)] public float RerollChance = 0.3f;
        [Range(0f, 1f)] public float AllInChance = 0.1f;

        /// <summary>
        /// At the default 1.0 an efficiency score passes through unchanged; the 0.3–1.5 range lets
        /// an asset scale it down to 30% or raise it by half.
        /// </summary>
        [Header("═══ DIFFICULTY MODIFIER ═══")]
        [Range(0.3f, 1.5f)] public float EfficiencyMultiplier = 1.0f; // Multiplica score de efficiency

        [Header("═══ ELEMENT PREFERENCE ═══")]
        public ElementType PreferredElement;

        [Header("═══ POSITIONING ═══")]
        public CombatRole PreferredFormation; // Posição preferencial no board

        [Tooltip("Se true, vende Babys para comprar unidades de stage mais alto mesmo sem evolução pendente.")]
        public bool PreferHigherStage = false;

        [Tooltip("Se true, funde unidades mesmo que o campo fique com 1 slot a menos temporariamente (mais agressivo na evolução).")]
        public bool AggressiveEvolve = false;

        /// <summary>
        /// Both integer settings below count rounds and are bounded only by their Inspector ranges.
        /// </summary>
        [Header("═══ ROSTER BEHAVIOR ═══")]
        [Tooltip("Rounds sem mudança no time antes de forçar rotatividade.\nCaótica=1, Agressiva=2, Sinérgica=3, Defensiva=5")]
        [Range(1, 8)] public int RotationThreshold = 3;

        [Tooltip("Força mínima relativa para manter uma unidade.\n0 = nunca vende por fraqueza | 1 = vende qualquer um abaixo da média.\nCaótica=0.6, Agressiva=0.5, Defensiva=0.2")]
        [Range(0f, 1f)] public float SellWeakThreshold = 0.3f;

        [Tooltip("Rounds entre avaliações de upgrade (vender fraco + comprar forte).\n1 = avalia todo round | 4 = avalia a cada 4 rounds")]
        [Range(1, 5)] public int UpgradeEvaluationFrequency = 2;
    }
}
