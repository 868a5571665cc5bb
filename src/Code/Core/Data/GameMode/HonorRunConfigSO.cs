/*
 * Holds Honor Mode tuning. A difficulty profile struct offers Easy, Normal and Hard presets. A run
 * config asset covers economy, oracle cadence, relic offers and drop chances, rarity weights,
 * proclamations, seal damage on a lost round, and death penalties by growth stage. The asset's
 * only logic reads the four rarity weights, either summing them or returning one by rarity. A
 * default-constructed profile has every field at zero, so its multipliers differ from Normal's
 * 1.0.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.Data.GameMode
{
    /// <summary>
    /// Perfil de dificuldade para progressão de IA.
    /// Cada dificuldade define como a IA evolui e compounda ao longo dos rounds.
    /// </summary>
    public struct HonorDifficultyProfile
    {
        /// <summary>Multiplicador base do budget de poder por round</summary>
        public float PowerBudgetMultiplier;
        /// <summary>Taxa de crescimento do budget por round (quanto maior, mais rápido piora)</summary>
        public float CompoundingRate;
        /// <summary>Offset nos thresholds de evolução (hard=-2, significa evolui 2 rounds antes)</summary>
        public int EvolutionWaveOffset;
        /// <summary>Preferência de chaos vs focus na geração de boss (hard=3, easy=25)</summary>
        public float ArchetypeChaosWeight;
        /// <summary>Bônus de tamanho do time de boss (hard=+1)</summary>
        public int TeamSizeBonus;
        /// <summary>Modificador para power score de unidades de boss</summary>
        public float BossStatMultiplierMod;
        /// <summary>Modificador para power score de unidades de horda</summary>
        public float HordeStatMultiplierMod;

        /// <summary>
        /// Easy sits below Normal on every axis: budget ×0.75, growth rate 0.10, evolution 2 waves
        /// later, boss and horde stat mods of 0.80, and a chaos weight of 25 against Normal's 10.
        /// </summary>
        public static HonorDifficultyProfile CreateEasy() => new HonorDifficultyProfile
        {
            PowerBudgetMultiplier = 0.75f,
            CompoundingRate = 0.10f,
            EvolutionWaveOffset = 2,
            BossStatMultiplierMod = 0.80f,
            HordeStatMultiplierMod = 0.80f,
            ArchetypeChaosWeight = 25f,
            TeamSizeBonus = 0
        };

        /// <summary>
        /// Normal is the baseline: multipliers at 1.0, offset 0, no team size bonus and a growth
        /// rate of 0.15.
        /// </summary>
        public static HonorDifficultyProfile CreateNormal() => new HonorDifficultyProfile
        {
            PowerBudgetMultiplier = 1.0f,
            CompoundingRate = 0.15f,
            EvolutionWaveOffset = 0,
            BossStatMultiplierMod = 1.0f,
            HordeStatMultiplierMod = 1.0f,
            ArchetypeChaosWeight = 10f,
            TeamSizeBonus = 0
        };

        /// <summary>
        /// Hard evolves 2 waves earlier, adds one unit to boss teams, raises the budget to 1.30 and
        /// the stat mods to 1.25, and drops the chaos weight to 3.
        /// </summary>
        public static HonorDifficultyProfile CreateHard() => new HonorDifficultyProfile
        {
            PowerBudgetMultiplier = 1.30f,
            CompoundingRate = 0.20f,
            EvolutionWaveOffset = -2,
            BossStatMultiplierMod = 1.25f,
            HordeStatMultiplierMod = 1.25f,
            ArchetypeChaosWeight = 3f,
            TeamSizeBonus = 1
        };
    }

    /// <summary>
    /// Configuração centralizada do Honor Mode (Tribulation).
    /// Define economia, waves, penalidades, relíquias e parâmetros de balanceamento.
    /// </summary>
    [CreateAssetMenu(fileName = "HonorRunConfig", menuName = "Forge/Honor Mode/Run Config")]
    public class HonorRunConfigSO : ScriptableObject
    {
        [Header("═══ ECONOMY ═══")]
        [Tooltip("Ouro inicial concedido na Wave 1 (sem contar a renda da rodada)")]
        public int StartingGold = 5;

        [Header("═══ ORACLE EVENTS ═══")]
        [Tooltip("A cada X rounds, spawna um Oráculo (ANTES do Shop)")]
        public int OracleWaveInterval = 3;
        [Tooltip("Quantidade base de choices por oracle (pode ser aumentada com relic)")]
        [Range(2, 4)]
        public int BaseOracleChoiceCount = 3;

        [Tooltip("Máximo de relíquias que o jogador pode ter por run")]
        [Range(10, 40)]
        public int MaxRelicsPerRun = 25;

        [Tooltip("Quantas relíquias oferecer por seleção (boss/oracle)")]
        [Range(2, 5)]
        public int RelicOfferCount = 3;

        public List<Forge.Core.Data.Events.HonorOracleEventSO> AvailableOracles;

        [Header("═══ BOSS WAVES ═══")]
        [Tooltip("Chance de drop de relíquia após boss (1.0 = 100%)")]
        [Range(0f, 1f)]
        public float BossRelicDropChance = 1.0f;

        [Header("═══ HORDE WAVES ═══")]
        [Tooltip("Chance de drop de relíquia após horda (1.0 = 100%)")]
        [Range(0f, 1f)]
        public float HordeRelicDropChance = 1.0f;

        /// <summary>
        /// With the defaults, the weights sum to 100 (55+30+12+3), so each weight over the total
        /// gives its share, for example Legendary 3 of 100. Each weight is set independently, so
        /// the sum can range from 0 to 400.
        /// </summary>
        [Header("═══ RELIC RARITY WEIGHTS ═══")]
        [Tooltip("Peso de drop para cada raridade em boss waves")]
        [Range(0, 100)]
        public int CommonWeight = 55;
        [Range(0, 100)]
        public int UncommonWeight = 30;
        [Range(0, 100)]
        public int RareWeight = 12;
        [Range(0, 100)]
        public int LegendaryWeight = 3;

        [Header("═══ RELICS ═══")]
        public List<Forge.Core.Data.Events.HonorRelicSO> AvailableRelics;

        /// <summary>
        /// The Range allows 0, which makes removal cost no Seals.
        /// </summary>
        [Header("═══ CURSED RELIC REMOVAL ═══")]
        [Tooltip("Custo em Seals para remover relic cursed via Oracle")]
        [Range(0, 3)]
        public int CursedRemovalSealCost = 1;

        [Header("═══ PROCLAMATIONS ═══")]
        public bool EnableProclamations = true;
        [Range(0, 100)]
        public int ProclamationChancePerWave = 25;

        [Header("═══ COMBAT PENALTIES (SEALS) ═══")]
        [Tooltip("Dano base ao perder um round no Honor Mode")]
        [Range(0, 5)]
        public float BaseSealDamage = 2f;
        
        /// <summary>
        /// Per its tooltip, this rate covers adult, ultimate and mega survivors alike, and by
        /// default it is double the child rate (1 against 0.5).
        /// </summary>
        [Tooltip("Dano extra por inimigo adulto/ultimate/mega sobrevivente")]
        [Range(0f, 3f)]
        public float AdultSurvivingPenalty = 1f;

        [Tooltip("Dano extra por inimigo criança (child) sobrevivente")]
        [Range(0f, 3f)]
        public float ChildSurvivingPenalty = 0.5f;

        [Tooltip("Dano mínimo (X) e máximo (Y) que o jogador pode tomar em um round")]
        public Vector2Int MinMaxSealDamage = new Vector2Int(2, 5);

        /// <summary>
        /// Returns 0 when all four weights are set to 0, leaving a roll against this total nothing
        /// to pick from.
        /// </summary>
        public int GetTotalRarityWeight()
        {
            return CommonWeight + UncommonWeight + RareWeight + LegendaryWeight;
        }

        /// <summary>
        /// Cursed, and any other rarity not listed, falls to 0 and so has no share of the total.
        /// </summary>
        public int GetRarityWeight(Forge.Core.Data.Events.RelicRarity rarity)
        {
            return rarity switch
            {
                Forge.Core.Data.Events.RelicRarity.Common => CommonWeight,
                Forge.Core.Data.Events.RelicRarity.Uncommon => UncommonWeight,
                Forge.Core.Data.Events.RelicRarity.Rare => RareWeight,
                Forge.Core.Data.Events.RelicRarity.Legendary => LegendaryWeight,
                _ => 0
            };
        }

        /// <summary>
        /// MaxBondLevel has no Range, so any integer set in the asset passes through.
        /// </summary>
        [Header("═══ BOND & DEATH PENALTY ═══")]
        [Tooltip("Nível máximo de vínculo que uma unidade pode alcançar")]
        public int MaxBondLevel = 5;

        /// <summary>
        /// Penalties triple at each stage, 1, 3, 9, 27 and 81 for Baby through Mega, so a Mega
        /// death costs 81 times a Baby's.
        /// </summary>
        [Tooltip("Penalidade base para morte de uma unidade Baby")]
        public int BabyDeathPenalty = 1;

        [Tooltip("Penalidade base para morte de uma unidade Child")]
        public int ChildDeathPenalty = 3;

        [Tooltip("Penalidade base para morte de uma unidade Adult")]
        public int AdultDeathPenalty = 9;

        [Tooltip("Penalidade base para morte de uma unidade Ultimate")]
        public int UltimateDeathPenalty = 27;

        [Tooltip("Penalidade base para morte de uma unidade Mega")]
        public int MegaDeathPenalty = 81;
    }
}
