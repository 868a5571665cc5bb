/*
 * Holds the tuning for one AI difficulty as a Unity asset: combat and economy multipliers,
 * decision quality, handicap chances and the rounds at which the AI should reach each evolution
 * stage. Static factories build preset instances in code. Each preset starts from the field
 * defaults and overrides only what differs. At runtime the Should… helpers turn the chance fields
 * into a random roll on each call, and GetInjectionStageForRound maps a round number onto the
 * stage thresholds, capped by MaxInjectionStage.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.AI
{
    /// <summary>
    /// Defines an AI difficulty level with handicaps and behavior modifiers.
    /// 7 levels from Novice (easy) to Ascended (humanly impossible).
    /// </summary>
    [CreateAssetMenu(fileName = "AIDifficulty", menuName = "Forge/AI/Difficulty")]
    public class AIDifficultySO : ScriptableObject
    {
        /// <summary>
        /// Range attributes in this class only limit the Inspector sliders; values assigned in
        /// code, as the factories do, are not clamped.
        /// </summary>
        [Header("═══ IDENTITY ═══")]
        public string DifficultyName = "Challenger";

        [TextArea(2, 4)]
        public string Description = "Dificuldade padrão. IA joga as regras do jogo.";

        [Header("═══ COMBAT ═══")]
        [Range(0.5f, 1.5f)]
        public float CombatStrengthMultiplier = 1.0f;

        [Range(0.8f, 1.3f)]
        public float SurvivorRateMultiplier = 1.0f;

        [Range(0.5f, 1.5f)]
        public float InterestMultiplier = 1.0f;

        [Tooltip("Quantidade de vezes que a IA pode roletar a loja de graça por turno.")]
        [Range(0, 10)]
        public int FreeRerollsPerTurn = 1;

        [Header("═══ DECISION QUALITY ═══")]
        [Tooltip("0.3 = muito ruim | 0.8 = normal | 1.0 = perfeito")]
        [Range(0.3f, 1.0f)]
        public float DecisionQuality = 0.8f;

        public bool AllowAdaptiveStrategy = true;
        public bool AllowSmartReroll = true;

        [Header("═══ EVOLUTION SETTINGS ═══")]
        [Tooltip("Progresso mínimo (%) para a IA forçar rerolls em busca de peças.\n101=Nunca, 75=Normal, 50=Agressivo")]
        [Range(0, 101)]
        public int EvolutionRerollThreshold = 75;

        [Range(0, 5)]
        public int MaxEvolutionRerolls = 2;

        /// <summary>
        /// GetInjectionStageForRound tests these from Mega downward and takes the first threshold
        /// the round has reached, so they should rise in stage order; every factory keeps them
        /// ascending.
        /// </summary>
        [Header("═══ EVOLUTION PACING (RUBBERBAND) ═══")]
        [Tooltip("Round EXATO onde a IA será forçada a ter PELO MENOS 1 unidade deste estágio.")]
        [Range(1, 30)] public int RoundForChild = 5;
        [Range(1, 30)] public int RoundForAdult = 11;
        [Range(1, 30)] public int RoundForUltimate = 17;
        [Range(1, 30)] public int RoundForMega = 23;

        [Header("═══ INJECTION / CHEATS ═══")]
        [Tooltip("A cada N rounds a IA recebe 1 unidade grátis (0 = desativado).")]
        [Range(0, 10)] public int FreeUnitEveryNRounds = 4;
        /// <summary>
        /// Upper bound for GetInjectionStageForRound: a reached stage above this is lowered to it.
        /// </summary>
        public EvolutionStage MaxInjectionStage = EvolutionStage.Adult;

        [Header("═══ ECONOMY ═══")]
        [Range(0, 5)]
        public int BonusGoldPerRound = 0;

        [Range(0, 20)]
        public int BonusStartingGold = 0;

        public bool EvolutionBoostOnInjection = false;

        [Range(0, 3)]
        public int BonusStartingUnits = 0;

        [Range(0, 2)]
        public int BonusShopSlots = 0;

        /// <summary>
        /// The three chance fields below are probabilities read by ShouldSkipTurn,
        /// ShouldMakeBadDecision and ShouldGetFreeUnit; a value of 0 turns that roll off.
        /// </summary>
        [Range(0f, 0.4f)]
        public float SkipTurnChance = 0f;

        [Range(0f, 0.5f)]
        public float BadDecisionChance = 0f;

        [Range(0f, 0.3f)]
        public float FreeUnitChance = 0f;

        [Header("═══ SHOP & HANDICAPS ═══")]
        [Range(0.8f, 1.3f)]
        public float ShopQualityMultiplier = 1.0f;

        // =========================================================
        // 7 FACTORY METHODS
        // =========================================================

        public static AIDifficultySO CreateNovice()
        {
            // CreateInstance applies the field initializers, so any field not set here keeps its
            // default; for example, FreeUnitEveryNRounds stays 4 and ShopQualityMultiplier stays
            // 1.0 in every preset.
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Novice";
            so.Description = "Iniciante. A IA comete erros e evolui bem devagar.";
            so.CombatStrengthMultiplier = 0.8f;
            so.DecisionQuality = 0.5f;
            so.FreeRerollsPerTurn = 0;
            // These rounds are later than the defaults (5/11/17/23), and the Baby injection cap is
            // the lowest, so this preset has the slowest pacing of all the presets.
            so.RoundForChild = 8; so.RoundForAdult = 16; so.RoundForUltimate = 25; so.RoundForMega = 30;
            so.SkipTurnChance = 0.15f;
            so.BadDecisionChance = 0.25f;
            so.MaxInjectionStage = EvolutionStage.Baby;
            so.AllowAdaptiveStrategy = false;
            so.EvolutionRerollThreshold = 101; // Never reroll
            return so;
        }

        public static AIDifficultySO CreateApprentice()
        {
            // Leaves SkipTurnChance and BadDecisionChance at 0, so its runtime rolls never fire;
            // its handicap comes only from the multipliers, decision quality and slower pacing.
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Apprentice";
            so.Description = "Aprendiz. Desafio leve.";
            so.CombatStrengthMultiplier = 0.9f;
            so.DecisionQuality = 0.7f;
            so.FreeRerollsPerTurn = 1;
            so.RoundForChild = 6; so.RoundForAdult = 13; so.RoundForUltimate = 20; so.RoundForMega = 26;
            so.MaxInjectionStage = EvolutionStage.Child;
            so.EvolutionRerollThreshold = 85;
            return so;
        }

        public static AIDifficultySO CreateChallenger()
        {
            // Uses the default pacing and reroll threshold but raises DecisionQuality,
            // FreeRerollsPerTurn and MaxInjectionStage above the field defaults, so an asset
            // created from the menu differs from this preset.
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Challenger";
            so.Description = "Normal. A IA joga com as mesmas regras que você.";
            so.CombatStrengthMultiplier = 1.0f;
            so.DecisionQuality = 0.85f;
            so.FreeRerollsPerTurn = 2;
            so.RoundForChild = 5; so.RoundForAdult = 11; so.RoundForUltimate = 17; so.RoundForMega = 23;
            so.MaxInjectionStage = EvolutionStage.Ultimate;
            so.EvolutionRerollThreshold = 75;
            return so;
        }

        public static AIDifficultySO CreateVeteran()
        {
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Veteran";
            so.Description = "Difícil. A IA tem leve vantagem econômica.";
            so.CombatStrengthMultiplier = 1.1f;
            so.DecisionQuality = 0.95f;
            so.FreeRerollsPerTurn = 3;
            so.BonusGoldPerRound = 1;
            so.BonusStartingGold = 4;
            so.RoundForChild = 4; so.RoundForAdult = 9; so.RoundForUltimate = 14; so.RoundForMega = 19;
            so.MaxInjectionStage = EvolutionStage.Ultimate;
            so.EvolutionRerollThreshold = 65;
            so.EvolutionBoostOnInjection = true;
            return so;
        }

        public static AIDifficultySO CreateMythic()
        {
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Mythic";
            so.Description = "Mítico. IA agressiva, perfeita para veteranos.";
            so.CombatStrengthMultiplier = 1.25f;
            so.DecisionQuality = 1.0f;
            so.FreeRerollsPerTurn = 4;
            so.BonusGoldPerRound = 2;
            so.BonusStartingGold = 8;
            so.RoundForChild = 3; so.RoundForAdult = 7; so.RoundForUltimate = 11; so.RoundForMega = 15;
            so.MaxInjectionStage = EvolutionStage.Mega;
            so.EvolutionRerollThreshold = 55;
            so.EvolutionBoostOnInjection = true;
            return so;
        }

        public static AIDifficultySO CreateAscended()
        {
            // The only preset that sets FreeUnitChance, BonusShopSlots and BonusStartingUnits, so
            // ShouldGetFreeUnit can return true only here or on hand-edited assets.
            var so = CreateInstance<AIDifficultySO>();
            so.DifficultyName = "Ascended";
            so.Description = "Deus da Forja. Injusto e impossível.";
            so.CombatStrengthMultiplier = 1.4f;
            so.DecisionQuality = 1.0f;
            so.FreeRerollsPerTurn = 6;
            so.BonusGoldPerRound = 4;
            so.BonusStartingGold = 15;
            so.RoundForChild = 2; so.RoundForAdult = 5; so.RoundForUltimate = 8; so.RoundForMega = 12;
            so.MaxInjectionStage = EvolutionStage.Mega;
            so.EvolutionRerollThreshold = 40;
            so.EvolutionBoostOnInjection = true;
            so.FreeUnitChance = 0.20f;
            so.BonusShopSlots = 1;
            so.BonusStartingUnits = 1;
            return so;
        }

        // =========================================================
        // RUNTIME HELPERS
        // =========================================================

        public bool ShouldSkipTurn()
        {
            // Short-circuits at zero so no random number is drawn; otherwise a new Random.value is
            // compared on each call, so with 0.15 it returns true on about 15% of calls.
            return SkipTurnChance > 0 && Random.value < SkipTurnChance;
        }

        public bool ShouldMakeBadDecision()
        {
            // Uses the same roll as ShouldSkipTurn; Novice's 0.25 gives true on about a quarter of
            // calls.
            return BadDecisionChance > 0 && Random.value < BadDecisionChance;
        }
        
        public bool ShouldGetFreeUnit()
        {
            // Each call draws again, so two calls in the same turn can disagree.
            return FreeUnitChance > 0 && Random.value < FreeUnitChance;
        }

        public EvolutionStage GetInjectionStageForRound(int round)
        {
            // Baby is the result for any round below RoundForChild, including zero or negative
            // rounds.
            EvolutionStage target = EvolutionStage.Baby;
            // For Challenger, round 12 passes RoundForAdult (11) but not RoundForUltimate (17), so
            // the result is Adult.
            if (round >= RoundForMega) target = EvolutionStage.Mega;
            else if (round >= RoundForUltimate) target = EvolutionStage.Ultimate;
            else if (round >= RoundForAdult) target = EvolutionStage.Adult;
            else if (round >= RoundForChild) target = EvolutionStage.Child;

            // Compares the enum's underlying values. For Novice, round 20 reaches Adult (16) and
            // is lowered to its cap of Baby.
            if (target > MaxInjectionStage) return MaxInjectionStage;
            return target;
        }
    }
}
