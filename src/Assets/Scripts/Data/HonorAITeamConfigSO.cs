/*
 * Builds the AI opponent for each Honor mode round from editor-tuned settings. GenerateOpponent
 * resolves a difficulty profile and one team-wide hat, then asks GetSpecialWaveForRound whether
 * the round is the victory wave or a derived boss or horde wave. If it is, GenerateSpecialTeam
 * builds that wave; otherwise GenerateAlgorithmicTeam buys units against a power budget weighted
 * by a seeded archetype. Both builders evolve units through SimulateEvolution, place them in role
 * rows with GetZPositionForRole and CalculateXPosition, and write the finished list into the
 * opponent's private army field by reflection. Most random choices derive from the run seed and
 * wave number, so a run rebuilds the same opponents; the special-wave shiny rolls and the fallback
 * advisor draw use Unity's global random instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.Online;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Data.GameMode;
using Forge.Core.Data.Cosmetics;
using Forge.Core.Enums;
using Forge.Core.Localization;


namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "HonorAITeamConfig", menuName = "Forge/Honor Mode/AI Team Config")]
    public class HonorAITeamConfigSO : ScriptableObject
    {
        /// <summary>
        /// Rounds between special waves, doubled while the relic manager exists and is either at
        /// its cap or has no relics left to offer; the default of 5 becomes 10.
        /// GetSpecialWaveForRound reads it on every call, so the special-wave schedule moves when
        /// relic state changes.
        /// </summary>
        public int CurrentSpecialWaveInterval 
        {
            get 
            {
                if (RelicManager.Instance != null)
                {
                    if (RelicManager.Instance.IsAtCap || !RelicManager.Instance.HasAvailableRelics())
                    {
                        return SpecialWaveInterval * 2;
                    }
                }
                return SpecialWaveInterval;
            }
        }

        /// <summary>
        /// Unit pool for algorithmic teams, and the fallback source of special-wave units when the
        /// creature database yields none.
        /// </summary>
        [Header("References")]
        [SerializeField] private ShopRosterSO _shopRoster; 
        /// <summary>
        /// Supplies the difficulty profile by the current run's difficulty index whenever ranked
        /// mode does not provide one.
        /// </summary>
        [SerializeField] private HonorDifficultyDatabaseSO _difficultyDatabase;
        
        [Header("Special Waves Settings")]
        [Tooltip("A cada X rounds, spawna um Boss ou Horde.")]
        public int SpecialWaveInterval = 5;
        
        /// <summary>
        /// The boss stat multiplier is further scaled by the profile's BossStatMultiplierMod; the
        /// scale multiplier is applied unchanged.
        /// </summary>
        [Header("Universal Boss Modifiers")]
        public float BossStatMultiplier = 3.0f;
        public float BossScaleMultiplier = 1.5f;
        
        /// <summary>
        /// Horde units get HordeStatMultiplier times the profile's HordeStatMultiplierMod;
        /// HordeSpawnCount is the number of horde units, one fewer when a boss shares the wave.
        /// </summary>
        [Header("Universal Horde Modifiers")]
        public float HordeStatMultiplier = 0.75f;
        public int HordeSpawnCount = 6;

        [Header("Special Waves (Bosses & Hordes)")]
        [Header("Global Unit Database")]
        [Tooltip("Banco de dados com todas as criaturas, usado para Boss/Horde aleatorios")]
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;
        /// <summary>
        /// Its OracleWaveInterval marks rounds that carry no special wave and pushes a colliding
        /// special wave one round later.
        /// </summary>
        [Tooltip("Configuracao do Modo Jogo (para saber rounds do Oraculo)")]
        public HonorRunConfigSO RunConfig;
        public CosmeticDatabaseSO CosmeticDatabase;

        /// <summary>
        /// Shiny and hat chances are compared to a roll with &lt;=, so a value of 1 makes every
        /// roll pass.
        /// </summary>
        [Header("Shiny Modifiers")]
        [Range(0f, 1f)] 
        public float EnemyShinyChance = 0.05f; 

        [Header("Cosmetic Modifiers")]
        [Range(0f, 1f)] 
        public float EnemyCosmeticChance = 0.25f;

        [Header("Archetypes (Power Budget System)")]
        [Tooltip("Lista de arquetipos possiveis para sortear em rounds normais.")]
        [SerializeField] private List<HonorArchetypeSO> _archetypes = new List<HonorArchetypeSO>();

        /// <summary>
        /// The budget per round is _basePowerBudget plus _powerBudgetPerWave times the wave, then
        /// scaled by the profile's compounding and budget multipliers in GenerateAlgorithmicTeam.
        /// </summary>
        [Header("Power Budget Scaling")]
        [SerializeField] private int _basePowerBudget = 10;
        [Tooltip("Poder extra ganho por round.")]
        [SerializeField] private int _powerBudgetPerWave = 3;

        /// <summary>
        /// Team size starts at _baseTeamSize and grows by one every _roundsPerSizeIncrease rounds
        /// up to _maxTeamSize; the profile's TeamSizeBonus is added to both the size and the cap.
        /// </summary>
        [Header("Board Scaling")]
        [SerializeField] private int _baseTeamSize = 3;
        [SerializeField] private int _maxTeamSize = 8;
        [Tooltip("A cada X rounds, o limite de pecas no campo aumenta em 1.")]
        [SerializeField] private int _roundsPerSizeIncrease = 2;

        /// <summary>
        /// Returned as is for its RoundNumber, ahead of the Oracle and interval rules;
        /// IsVictoryWave additionally requires its IsVictoryCondition flag.
        /// </summary>
        [Header("Victory Wave")]
        [Tooltip("Wave fixa de vitoria, sempre configurada manualmente")]
        public HonorSpecialWave VictoryWave;

        public PlayerData GenerateOpponent(int currentWave, int runSeed)
        {
            // Index 0 is used when there is no save manager or no current run.
            int currentDifficultyIndex = 0;
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
            {
                currentDifficultyIndex = SaveManager.Instance.CurrentRun.CurrentDifficultyIndex;
            }

            // Ranked mode takes the ranked config's difficulty; otherwise the database entry for
            // the run's index is used, and if neither yields a profile a fresh instance with
            // default field values is created, so the multiplier reads below never see null.
            HonorDifficultyConfigSO profile = null;
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsRankedMode && RankedMatchManager.Instance != null && RankedMatchManager.Instance.Config != null && RankedMatchManager.Instance.Config.RankedDifficulty != null)
            {
                profile = RankedMatchManager.Instance.Config.RankedDifficulty;
            }
            else if (_difficultyDatabase != null)
            {
                profile = _difficultyDatabase.GetDifficulty(currentDifficultyIndex);
            }
            if (profile == null) profile = ScriptableObject.CreateInstance<HonorDifficultyConfigSO>();

            // The opponent has id -1, is not human, and gets fixed starting gold and health.
            PlayerData aiData = new PlayerData(-1, "Adversario de Honra", isHuman: false, startingGold: 10, startingHealth: 0);

            // The hat is rolled once per opponent, so every unit in the team wears the same one.
            string rolledTeamCosmetic = RollTeamCosmetic(runSeed, currentWave);

            // A special wave without a unit template falls through to the algorithmic team.
            HonorSpecialWave specialWave = GetSpecialWaveForRound(currentWave, runSeed);
            if (specialWave != null && specialWave.UnitTemplate != null)
            {
                return GenerateSpecialTeam(aiData, specialWave, profile, rolledTeamCosmetic);
            }
            else
            {
                return GenerateAlgorithmicTeam(aiData, currentWave, profile, runSeed, rolledTeamCosmetic);
            }
        }

        /// <summary>
        /// Resolve qual special wave sera spawnada nesta round, em tempo real, considerando o
        /// offset do Oraculo.
        /// </summary>
        public HonorSpecialWave GetSpecialWaveForRound(int wave, int seed)
        {
            // The victory wave is checked first, so it wins even on an Oracle round.
            if (VictoryWave != null && wave == VictoryWave.RoundNumber)
            {
                return VictoryWave;
            }

            // Oracle rounds never carry a special wave; wave 0 is excluded because 0 is a multiple
            // of every interval.
            if (RunConfig != null && RunConfig.OracleWaveInterval > 0 && wave > 0)
            {
                if (wave % RunConfig.OracleWaveInterval == 0)
                {
                    return null; 
                }
            }

            int effectiveWave = wave;
            int interval = CurrentSpecialWaveInterval;

            // With an Oracle interval set, a special wave landing on an Oracle round moves one
            // round later: interval 5 and Oracle 10 give special waves at 5, 11 (scheduled 10),
            // 15, 21 and so on, and effectiveWave keeps the scheduled round for pairing and unit
            // draws.
            if (RunConfig != null && RunConfig.OracleWaveInterval > 0)
            {
                bool isStandardBossWave = (effectiveWave % interval == 0);
                if (!isStandardBossWave)
                {
                    int shiftedWave = effectiveWave - 1;
                    bool isShiftedBossWave = (shiftedWave > 0 && shiftedWave % interval == 0 && shiftedWave % RunConfig.OracleWaveInterval == 0);
                    if (isShiftedBossWave)
                    {
                        effectiveWave = shiftedWave;
                    }
                    else
                    {
                        return null; 
                    }
                }
            }
            else if (effectiveWave % interval != 0)
            {
                return null; 
            }

            // A zero seed is replaced by a fresh random value, so with seed 0 the wave contents
            // can differ between calls.
            int safeSeed = seed;
            if (safeSeed == 0) { safeSeed = System.Guid.NewGuid().GetHashCode(); }

            // Special waves are grouped in pairs that share one RNG draw, which makes one of each
            // pair a boss and the other a horde: with interval 5, waves 5 and 10 are bossIndex 1
            // and 2, both in pairStep 0, and if the draw says first, wave 5 is the boss and 10 the
            // horde.
            int bossIndex = effectiveWave / interval;
            int pairStep = (bossIndex - 1) / 2;
            System.Random pairRng = new System.Random(safeSeed + (pairStep * 1337));
            
            bool isFirstOfPair = (pairRng.Next(0, 2) == 0);
            bool isBossInThisPair = ((bossIndex - 1) % 2 == 0) ? isFirstOfPair : !isFirstOfPair;

            // The stage comes from the shop level for the actual wave: bosses take the last
            // unlocked stage, hordes the first, and both stay Baby without a shop progression
            // config.
            EvolutionStage bossEvoStage = EvolutionStage.Baby;
            if (ShopProgressionSystem.Instance != null && ShopProgressionSystem.Instance.Config != null)
            {
                ShopLevelConfig levelConfig = ShopProgressionSystem.Instance.Config.GetLevelForWave(wave);
                if (levelConfig != null && levelConfig.UnlockedStages.Count > 0)
                {
                    if (isBossInThisPair)
                    {
                        bossEvoStage = levelConfig.UnlockedStages[levelConfig.UnlockedStages.Count - 1];
                    }
                    else
                    {
                        bossEvoStage = levelConfig.UnlockedStages[0];
                    }
                }
            }
            
            // The unit is drawn from the creature database's creatures of that stage, or else from
            // the whole shop roster; both draws are seeded from the seed and effectiveWave, so the
            // pick repeats for a given run.
            UnitStatsSO mainVisualUnit = null;
            if (_creatureDatabase != null)
            {
                List<UnitStatsSO> validCreatures = _creatureDatabase.GetCreaturesByStage(bossEvoStage);
                if (validCreatures != null && validCreatures.Count > 0)
                {
                    System.Random randomCreature = new System.Random(safeSeed ^ (effectiveWave * 31337));
                    mainVisualUnit = validCreatures[randomCreature.Next(0, validCreatures.Count)];
                }
            }

            if (mainVisualUnit == null && _shopRoster != null && _shopRoster.AvailableUnits != null && _shopRoster.AvailableUnits.Count > 0)
            {
                System.Random randomCreature = new System.Random(safeSeed ^ (effectiveWave * 31337));
                mainVisualUnit = _shopRoster.AvailableUnits[randomCreature.Next(0, _shopRoster.AvailableUnits.Count)];
            }

            // With no unit from either source the round is treated as a normal round.
            if (mainVisualUnit == null)
            {
                return null;
            }

            // RoundNumber records the actual wave, not effectiveWave; boss and horde stages are
            // set alike, and the name is the localized boss or horde label followed by the unit
            // name.
            HonorSpecialWave dynamicWave = new HonorSpecialWave();
            dynamicWave.RoundNumber = wave; 
            dynamicWave.Type = isBossInThisPair ? HonorSpecialWave.WaveType.Boss : HonorSpecialWave.WaveType.Horde;
            dynamicWave.UnitTemplate = mainVisualUnit;
            dynamicWave.BossEvolutionStage = bossEvoStage;
            dynamicWave.HordeEvolutionStage = bossEvoStage;
            
            if (isBossInThisPair)
            {
                dynamicWave.SpecialName = $"{"ui_timeline_boss".Loc()} {mainVisualUnit.UnitName}";
            }
            else
            {
                dynamicWave.SpecialName = $"{"ui_timeline_horde".Loc()} {mainVisualUnit.UnitName}";
            }
            
            dynamicWave.SpecialPortrait = mainVisualUnit.UnitSprite;

            return dynamicWave;
        }

        /// <summary>
        /// Both helpers rerun GetSpecialWaveForRound, so they follow the current relic state, and
        /// BossAndHorde counts as both boss and horde.
        /// </summary>
        public bool IsBossWave(int wave, int seed)
        {
            HonorSpecialWave w = GetSpecialWaveForRound(wave, seed);
            return w != null && (w.Type == HonorSpecialWave.WaveType.Boss || w.Type == HonorSpecialWave.WaveType.BossAndHorde);
        }

        public bool IsHordeWave(int wave, int seed)
        {
            HonorSpecialWave w = GetSpecialWaveForRound(wave, seed);
            return w != null && (w.Type == HonorSpecialWave.WaveType.Horde || w.Type == HonorSpecialWave.WaveType.BossAndHorde);
        }

        /// <summary>
        /// Unlike GetSpecialWaveForRound, this also requires the victory wave's IsVictoryCondition
        /// flag.
        /// </summary>
        public bool IsVictoryWave(int wave)
        {
            return VictoryWave != null && VictoryWave.RoundNumber == wave && VictoryWave.IsVictoryCondition;
        }

        private PlayerData GenerateSpecialTeam(PlayerData aiData, HonorSpecialWave specialWave, HonorDifficultyConfigSO profile, string teamCosmeticId)
        {
            // PlayerData's private _army field is looked up by reflection and replaced with the
            // built list at the end; if the field is not found the built list is discarded.
            System.Reflection.FieldInfo armyField = typeof(PlayerData).GetField("_army", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            List<PlayerUnitData> builtArmy = new List<PlayerUnitData>();

            string displayPrefix = "";
            if (specialWave.Type == HonorSpecialWave.WaveType.Boss || specialWave.Type == HonorSpecialWave.WaveType.BossAndHorde)
                displayPrefix = "ui_timeline_boss".Loc();
            else
                displayPrefix = "ui_timeline_horde".Loc();
            string specialDisplayName = $"{displayPrefix} {specialWave.UnitTemplate.UnitName}";
            aiData.SetDisplayName(specialDisplayName);

            // The portrait falls back to the template's sprite.
            aiData.ProfileIcon = specialWave.SpecialPortrait != null ? specialWave.SpecialPortrait : specialWave.UnitTemplate.UnitSprite;

            if (specialWave.Type == HonorSpecialWave.WaveType.Boss || specialWave.Type == HonorSpecialWave.WaveType.BossAndHorde)
            {
                // SimulateEvolution may stop short of the requested stage, so Stage, the simulated
                // points and the absorption count are all read from the unit actually returned.
                UnitStatsSO evoBoss = SimulateEvolution(specialWave.UnitTemplate, specialWave.BossEvolutionStage, _creatureDatabase);
                PlayerUnitData bossData = new PlayerUnitData(evoBoss, Vector3.zero);
                bossData.Stage = evoBoss.EvolutionStage;
                bossData.AccumulatedPoints = ElementalPoints.Single(bossData.Element, GetSimulatedPointsForStage(bossData.Stage));
                bossData.AbsorptionCount = GetSimulatedAbsorptionCount(bossData.Stage);

                bossData.CustomScaleMultiplier = BossScaleMultiplier;
                bossData.CustomStatMultiplier = BossStatMultiplier * profile.BossStatMultiplierMod;
                // This shiny roll uses Unity's global random, so it does not repeat with the run
                // seed.
                bossData.IsShiny = (UnityEngine.Random.value <= EnemyShinyChance);
                bossData.IsBoss = true;
                
                // The boss stands alone at x = 0 in its role's row.
                float bossZPosition = GetZPositionForRole(specialWave.UnitTemplate.Role);
                bossData.Position = new Vector3(0f, 0f, bossZPosition);
                if (!string.IsNullOrEmpty(teamCosmeticId)) { bossData.EquippedCosmeticId = teamCosmeticId; }

                builtArmy.Add(bossData);
            }

            if (specialWave.Type == HonorSpecialWave.WaveType.Horde || specialWave.Type == HonorSpecialWave.WaveType.BossAndHorde)
            {
                // In a BossAndHorde wave the boss takes one of the HordeSpawnCount slots.
                int spawnCount = HordeSpawnCount;
                if (specialWave.Type == HonorSpecialWave.WaveType.BossAndHorde) { spawnCount -= 1; }

                Dictionary<float, int> currentZCounts = new Dictionary<float, int>();
                // HordeUnitTemplate overrides the boss template when set, and the same evolved
                // unit is reused for every horde member.
                UnitStatsSO hordeUnitBase = specialWave.HordeUnitTemplate != null ? specialWave.HordeUnitTemplate : specialWave.UnitTemplate;

                UnitStatsSO evoHorde = SimulateEvolution(hordeUnitBase, specialWave.HordeEvolutionStage, _creatureDatabase);

                for (int i = 0; i < spawnCount; i++)
                {
                    PlayerUnitData loopData = new PlayerUnitData(evoHorde, Vector3.zero);
                    loopData.Stage = evoHorde.EvolutionStage;
                    loopData.AccumulatedPoints = ElementalPoints.Single(loopData.Element, GetSimulatedPointsForStage(loopData.Stage));
                    loopData.AbsorptionCount = GetSimulatedAbsorptionCount(loopData.Stage);

                    loopData.CustomScaleMultiplier = 1.0f;
                    loopData.CustomStatMultiplier = HordeStatMultiplier * profile.HordeStatMultiplierMod;
                    loopData.IsShiny = (UnityEngine.Random.value <= EnemyShinyChance);
                    
                    // When horde and boss share a row, that row's count starts at 1 so slot 0 at x
                    // = 0 stays with the boss: five horde units then sit at x 1.5, -1.5, 3, -3,
                    // 4.5.
                    float finalZ = GetZPositionForRole(hordeUnitBase.Role);
                    if (specialWave.Type == HonorSpecialWave.WaveType.BossAndHorde && finalZ == GetZPositionForRole(specialWave.UnitTemplate.Role))
                    {
                        if (!currentZCounts.ContainsKey(finalZ)) { currentZCounts[finalZ] = 1; }
                    }
                    if (!currentZCounts.ContainsKey(finalZ)) { currentZCounts[finalZ] = 0; }
                    
                    int countInLine = currentZCounts[finalZ]++;
                    float finalX = CalculateXPosition(countInLine);

                    loopData.Position = new Vector3(finalX, 0f, finalZ);
                    if (!string.IsNullOrEmpty(teamCosmeticId)) { loopData.EquippedCosmeticId = teamCosmeticId; }
                    builtArmy.Add(loopData);
                }
            }

            if (armyField != null) { armyField.SetValue(aiData, builtArmy); }
            return aiData;
        }

        private PlayerData GenerateAlgorithmicTeam(PlayerData aiData, int currentWave, HonorDifficultyConfigSO profile, int runSeed, string teamCosmeticId)
        {
            System.Reflection.FieldInfo armyField = typeof(PlayerData).GetField("_army", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            List<PlayerUnitData> builtArmy = new List<PlayerUnitData>();

            // A missing roster or archetype list logs an error and returns the opponent with its
            // default name and no built army.
            if (_shopRoster == null || _shopRoster.AvailableUnits == null || _shopRoster.AvailableUnits.Count == 0) { Debug.LogError("<color=red>[HonorAITeamGenerator]</color> ShopRoster nao assinalado ou vazio na Config!"); return aiData; }
            if (_archetypes == null || _archetypes.Count == 0) { Debug.LogError("<color=red>[HonorAITeamGenerator]</color> Nenhum HonorArchetypeSO configurado! A IA nao sabe o que montar."); return aiData; }

            // One seeded generator drives the archetype pick, each weighted unit draw and each
            // shiny roll in that order, so reordering these calls changes the teams a given seed
            // and wave produce.
            System.Random seededRandom = new System.Random(runSeed ^ (currentWave * 7919));

            HonorArchetypeSO selectedArchetype = _archetypes[seededRandom.Next(0, _archetypes.Count)];
            aiData.SetDisplayName(selectedArchetype.ArchetypeName);

            // The archetype's advisor wins; otherwise one is drawn with Unity's global random from
            // what GetRandomAdvisors(10, true) returns, keeping only the Guerreira, Guardia and
            // Estrategista types.
            if (selectedArchetype.ThematicAdvisor != null)
            {
                aiData.SetAdvisor(selectedArchetype.ThematicAdvisor);
            }
            else if (Forge.Core.Systems.Economy.AdvisorManager.Instance != null)
            {
                List<AdvisorSO> combatAdvisors = Forge.Core.Systems.Economy.AdvisorManager.Instance.GetRandomAdvisors(10, true)
                    .Where(a => a.Type == AdvisorType.Guerreira || a.Type == AdvisorType.Guardia || a.Type == AdvisorType.Estrategista)
                    .ToList();
                    
                if (combatAdvisors.Count > 0)
                {
                    aiData.SetAdvisor(combatAdvisors[UnityEngine.Random.Range(0, combatAdvisors.Count)]);
                }
            }

            // Example: base 10, 3 per wave, wave 8, CompoundingRate 0.1 and PowerBudgetMultiplier
            // 1 give (10 + 24) × 1.5 = 51; compounding only starts after wave 3.
            float compoundingMultiplier = 1f + Mathf.Max(0f, (currentWave - 3) * profile.CompoundingRate);
            int powerBudget = Mathf.RoundToInt((_basePowerBudget + (_powerBudgetPerWave * currentWave)) * compoundingMultiplier * profile.PowerBudgetMultiplier);
            
            // Example: base 3, one more every 2 rounds and cap 8 give min(7, 8) = 7 at wave 8; a
            // TeamSizeBonus of 1 then gives min(8, 9) = 8.
            int maxPieces = Mathf.Min(_baseTeamSize + (currentWave / _roundsPerSizeIncrease), _maxTeamSize);
            maxPieces = Mathf.Min(maxPieces + profile.TeamSizeBonus, _maxTeamSize + profile.TeamSizeBonus);

            // The profile's offset delays unlocks: the adjusted wave unlocks Child at 2, Adult at
            // 8, Ultimate at 14 and Mega at 20.
            int adjustedWave = currentWave - profile.EvolutionWaveOffset;
            EvolutionStage maxAllowedStage = EvolutionStage.Baby;
            if (adjustedWave >= 20) maxAllowedStage = EvolutionStage.Mega;
            else if (adjustedWave >= 14) maxAllowedStage = EvolutionStage.Ultimate;
            else if (adjustedWave >= 8) maxAllowedStage = EvolutionStage.Adult;
            else if (adjustedWave >= 2) maxAllowedStage = EvolutionStage.Child;

            // The loop ends when the budget is spent, the team is full, the pool is empty, or
            // after 100 iterations.
            int safetyLoop = 0;
            Dictionary<float, int> currentZCounts = new Dictionary<float, int>();

            // Null roster entries are dropped; the pool then shrinks as unaffordable units are
            // removed.
            List<UnitStatsSO> availablePool = _shopRoster.AvailableUnits.Where(u => u != null).ToList();

            while (powerBudget > 0 && builtArmy.Count < maxPieces && safetyLoop++ < 100)
            {
                if (availablePool.Count == 0) break; 

                float totalWeight = 0f;
                Dictionary<UnitStatsSO, float> scoredUnits = new Dictionary<UnitStatsSO, float>();

                foreach (var unit in availablePool)
                {
                    // Each weight is the archetype score plus the profile's chaos weight, floored
                    // at 1 so every unit keeps some chance; the roulette subtracts weights until
                    // the scaled roll reaches zero or below.
                    float score = Mathf.Max(1f, selectedArchetype.ScoreUnit(unit) + profile.ArchetypeChaosWeight);
                    scoredUnits[unit] = score;
                    totalWeight += score;
                }

                float rng = (float)(seededRandom.NextDouble() * totalWeight);
                UnitStatsSO selectedUnit = null;
                foreach (var kvp in scoredUnits)
                {
                    rng -= kvp.Value;
                    if (rng <= 0) { selectedUnit = kvp.Key; break; }
                }

                // If float rounding leaves the roll above zero after the last weight, no unit is
                // picked and building stops.
                if (selectedUnit == null) break;

                // Each stage costs three times the previous: base cost times 3, 9, 27 or 81.
                int unitBaseCost = Mathf.Max(1, selectedUnit.ShopCost);
                EvolutionStage targetStage = EvolutionStage.Baby;
                int finalCostToSpawn = unitBaseCost;

                // The highest stage is taken whose cost fits the remaining budget, fits a
                // threshold of 2.5 times the budget share per open slot (never below base cost),
                // and is within the stage cap; example: budget 51, 8 open slots, base cost 2 give
                // share 6 and threshold 15, so Adult at 18 is refused and Child at 6 is bought.
                int budgetPerRemainingPiece = powerBudget / Mathf.Max(1, maxPieces - builtArmy.Count);
                int threshold = Mathf.Max(unitBaseCost, Mathf.RoundToInt(budgetPerRemainingPiece * 2.5f));

                if ((int)maxAllowedStage >= (int)EvolutionStage.Mega && (unitBaseCost * 81) <= threshold && powerBudget >= unitBaseCost * 81) { targetStage = EvolutionStage.Mega; finalCostToSpawn = unitBaseCost * 81; }
                else if ((int)maxAllowedStage >= (int)EvolutionStage.Ultimate && (unitBaseCost * 27) <= threshold && powerBudget >= unitBaseCost * 27) { targetStage = EvolutionStage.Ultimate; finalCostToSpawn = unitBaseCost * 27; }
                else if ((int)maxAllowedStage >= (int)EvolutionStage.Adult && (unitBaseCost * 9) <= threshold && powerBudget >= unitBaseCost * 9) { targetStage = EvolutionStage.Adult; finalCostToSpawn = unitBaseCost * 9; }
                else if ((int)maxAllowedStage >= (int)EvolutionStage.Child && (unitBaseCost * 3) <= threshold && powerBudget >= unitBaseCost * 3) { targetStage = EvolutionStage.Child; finalCostToSpawn = unitBaseCost * 3; }

                // Only the Baby cost can exceed the budget here, since higher stages already had
                // to fit it; such a unit is dropped from the pool so it is not drawn again.
                if (powerBudget >= finalCostToSpawn)
                {
                    powerBudget -= finalCostToSpawn;
                    UnitStatsSO evoBaseData = SimulateEvolution(selectedUnit, targetStage, _creatureDatabase);

                    PlayerUnitData loopData = new PlayerUnitData(evoBaseData, Vector3.zero);
                    loopData.Stage = evoBaseData.EvolutionStage;
                    loopData.AccumulatedPoints = ElementalPoints.Single(loopData.Element, GetSimulatedPointsForStage(loopData.Stage));
                    loopData.AbsorptionCount = GetSimulatedAbsorptionCount(loopData.Stage);

                    // Unlike special waves, this shiny roll comes from the seeded generator.
                    loopData.IsShiny = ((float)seededRandom.NextDouble() <= EnemyShinyChance);
                    // The row follows the evolved unit's role, and each row fills outward from the
                    // centre.
                    float finalZPosition = GetZPositionForRole(loopData.Stats.Role);
                    
                    if (!currentZCounts.ContainsKey(finalZPosition)) currentZCounts[finalZPosition] = 0;
                    int countInLine = currentZCounts[finalZPosition]++;
                    float finalXPosition = CalculateXPosition(countInLine);

                    loopData.Position = new Vector3(finalXPosition, 0f, finalZPosition);
                    if (!string.IsNullOrEmpty(teamCosmeticId)) { loopData.EquippedCosmeticId = teamCosmeticId; }
                    builtArmy.Add(loopData);
                }
                else
                {
                    availablePool.Remove(selectedUnit);
                }
            }

            if (armyField != null) { armyField.SetValue(aiData, builtArmy); }
            return aiData;
        }
        
        /// <summary>
        /// Uses a generator seeded by run seed and wave, so the result repeats per round; on a
        /// passing chance roll it picks one non-randomizer hat, otherwise it returns an empty
        /// string, which the team builders treat as no hat.
        /// </summary>
        private string RollTeamCosmetic(int runSeed, int currentWave)
        {
            if (CosmeticDatabase == null || CosmeticDatabase.AllCosmetics == null || CosmeticDatabase.AllCosmetics.Count == 0) return "";
            System.Random cosmeticRng = new System.Random(runSeed ^ (currentWave * 53));
            if ((float)cosmeticRng.NextDouble() <= EnemyCosmeticChance)
            {
                var hats = CosmeticDatabase.AllCosmetics.Where(c => c != null && !c.IsRandomizer && c.Type == CosmeticType.Hat).ToList();
                if (hats.Count > 0) return hats[cosmeticRng.Next(0, hats.Count)].CosmeticId;
            }
            return "";
        }

        /// <summary>
        /// Frontline sits at z 0, Midline and Assassin at 1.5, Backline at 3, and any other role at
        /// 1.5; these values also key the per-row slot counts, so units in one row must get the
        /// same float.
        /// </summary>
        private float GetZPositionForRole(CombatRole role)
        {
            switch (role)
            {
                case CombatRole.Frontline: return 0.0f;
                case CombatRole.Midline: return 1.5f;
                case CombatRole.Assassin: return 1.5f;
                case CombatRole.Backline: return 3.0f;
                default: return 1.5f;
            }
        }

        /// <summary>
        /// Slots alternate right and left of centre 1.5 apart: counts 0, 1, 2, 3, 4 give x 0, 1.5,
        /// -1.5, 3, -3.
        /// </summary>
        private float CalculateXPosition(int countInLine)
        {
            if (countInLine == 0) { return 0f; }
            float sign = (countInLine % 2 == 1) ? 1f : -1f;
            int stepMultiplier = (countInLine + 1) / 2;
            return sign * (stepMultiplier * 1.5f);
        }

        /// <summary>
        /// Points rise threefold per stage, matching the cost multipliers in
        /// GenerateAlgorithmicTeam; Baby and unlisted stages get 0.
        /// </summary>
        private int GetSimulatedPointsForStage(EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Mega: return 81;
                case EvolutionStage.Ultimate: return 27;
                case EvolutionStage.Adult: return 9;
                case EvolutionStage.Child: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Baby and unlisted stages get 0 absorptions.
        /// </summary>
        private int GetSimulatedAbsorptionCount(EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Mega: return 6;      
                case EvolutionStage.Ultimate: return 4;    
                case EvolutionStage.Adult: return 2;     
                case EvolutionStage.Child: return 1;    
                default: return 0;
            }
        }

        /// <summary>
        /// Walks the evolution chain one recipe at a time, asking the creature database for the
        /// best recipe for the current species and stage given points in the base unit's element at
        /// the target stage's amount; it returns the base unchanged without a database or when no
        /// evolution is needed, and the last form reached when no recipe is found.
        /// </summary>
        private UnitStatsSO SimulateEvolution(UnitStatsSO baseStats, EvolutionStage targetStage, CreatureDatabaseSO db)
        {
            if (baseStats == null || db == null || targetStage <= baseStats.EvolutionStage) 
                return baseStats;

            UnitStatsSO currentStats = baseStats;
            ElementalPoints simulatedPoints = ElementalPoints.Single(baseStats.Element, GetSimulatedPointsForStage(targetStage));
            
            EvolutionStage currentStage = baseStats.EvolutionStage;
            string currentSpecies = baseStats.SpeciesId;

            while (currentStage < targetStage)
            {
                EvolutionRecipeSO bestRecipe = db.FindBestRecipe(currentSpecies, currentStage, simulatedPoints);
                if (bestRecipe != null && bestRecipe.ResultStats != null)
                {
                    currentStats = bestRecipe.ResultStats;
                    currentStage = currentStats.EvolutionStage;
                    currentSpecies = currentStats.SpeciesId;
                }
                else
                {
                    break;
                }
            }
            
            return currentStats;
        }
    }
}
