/*
 * Per-difficulty tuning asset for Honor Mode that holds values only and has no logic of its own.
 * The integer modifiers default to 0 and most float multipliers default to 1.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.GameMode
{
    [CreateAssetMenu(fileName = "HonorDifficultyConfig", menuName = "Forge/Honor Mode/Difficulty Config")]
    public class HonorDifficultyConfigSO : ScriptableObject
    {
        [Header("General")]
        public string DifficultyName;
        /// <summary>
        /// Nothing checks this value against the asset's position in
        /// HonorDifficultyDatabaseSO.Difficulties. GetDifficulty looks assets up by that position,
        /// not by this field.
        /// </summary>
        public int DifficultyIndex = 0;
        [TextArea(3, 10)]
        public string TooltipDescription;

        [Header("Run Modifiers")]
        [Tooltip("Ativa o sistema de Vínculo e as penalidades de Morte em Combate")]
        public bool EnableDeathPenalty = false;
        
        [Header("Pre-Run Config")]
        public PreRunMode PreRunMode;
        public int EvolutionWaveOffset = 0;
        public int TeamSizeBonus = 0;
        [Tooltip("Modificador pro StartingGold. Ex: -2 tira 2 de ouro inicial.")]
        public int StartingGoldModifier = 0;
        [Tooltip("Altera o intervalo de spawn do Oracle. Ex: +1 significa que demora mais 1 round.")]
        public int OracleWaveIntervalOffset = 0;
        [Tooltip("Max synergies allowed to be drafted when using DraftSelection mode.")]
        public int MaxSynergiesAllowed = 5;

        [Header("AI Modifiers")]
        public float PowerBudgetMultiplier = 1f;
        public float CompoundingRate = 0.15f;
        public float BossStatMultiplierMod = 1f;
        public float HordeStatMultiplierMod = 1f;
        public float ArchetypeChaosWeight = 10f;

        [Header("Gameplay Rule Modifiers")]
        [Tooltip("Multiplicador do dano de Seals que o jogador toma (BaseSealDamage).")]
        public float SealDamageMultiplier = 1f;
        [Tooltip("Se os Bosses sempre dropam relic, podemos diminuir aqui. 1.0 = normal drop chance.")]
        public float BossRelicDropChanceModifier = 1f;
        [Tooltip("Drop de horda")]
        public float HordeRelicDropChanceModifier = 1f;
    }
}
