using System;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Data.GameMode;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Systems.Online;

namespace Forge.Core.Systems.Events
{
    /// <summary>
    /// Ponto único de consulta das regras da run de Honra/Ranqueada:
    /// - calendário das waves (Oráculo, Boss, Horda, Vitória) a partir do HonorRunConfigSO do nível
    ///   e do gerador de IA do nível (HonorSystem.AIGenerator) com a semente da run;
    /// - dificuldade corrente (HonorDifficultyConfigSO) e regra de morte/vínculo;
    /// - soma dos efeitos das relíquias ativas (RelicManager) e das bênçãos ativas (OracleManager).
    ///
    /// Fora de Honra/Ranqueada (modo Lobby) ou sem RunConfig, toda consulta responde "nada ativo":
    /// efeitos 0, nenhuma wave especial, sem penalidade de morte, dificuldade nula.
    /// O RunConfig é definido pelo HonorLevelManager ao carregar o nível (SetRunConfig).
    /// </summary>
    public class HonorEventSystem : MonoBehaviour
    {
        public static HonorEventSystem Instance { get; private set; }

        [Header("═══ RUN ═══")]
        [Tooltip("Configuração da run (normalmente definida pelo HonorLevelManager via SetRunConfig)")]
        [SerializeField] private HonorRunConfigSO _runConfig;

        [Header("═══ DIFICULDADE ═══")]
        [Tooltip("Database de dificuldades (índice = RunSaveData.CurrentDifficultyIndex). Se vazio, carrega Resources/" + DIFFICULTY_DATABASE_PATH)]
        [SerializeField] private HonorDifficultyDatabaseSO _difficultyDatabase;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string DIFFICULTY_DATABASE_PATH = "HonorDifficultyDatabase";
        private const string LOG_PREFIX = "<color=#FFB347>[HonorEventSystem]</color>";

        private bool _triedLoadingDatabase;
        private int _sessionSeed;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Configuração da run atual (null até o nível ser carregado).</summary>
        public HonorRunConfigSO RunConfig => _runConfig;

        /// <summary>
        /// As regras de Honra valem: há RunConfig e a partida está em Honra/Ranqueada
        /// (sem GameLoopManager, vale só o RunConfig).
        /// </summary>
        private bool IsActive
        {
            get
            {
                if (_runConfig == null) return false;
                var loop = GameLoopManager.Instance;
                return loop == null || loop.IsHonorOrRanked;
            }
        }

        /// <summary>
        /// Dificuldade da run: na Ranqueada, a do RankedConfigSO (RankedDifficulty ou FixedDifficultyIndex);
        /// na Honra, a do índice salvo na run. Null fora de Honra/Ranqueada.
        /// </summary>
        public HonorDifficultyConfigSO CurrentDifficultyConfig
        {
            get
            {
                if (!IsActive) return null;

                var loop = GameLoopManager.Instance;
                var rankedConfig = RankedMatchManager.Instance != null ? RankedMatchManager.Instance.Config : null;
                if (loop != null && loop.IsRankedMode && rankedConfig != null)
                {
                    if (rankedConfig.RankedDifficulty != null) return rankedConfig.RankedDifficulty;
                    return GetDifficultyFromDatabase(rankedConfig.FixedDifficultyIndex);
                }

                int index = 0;
                if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
                {
                    index = SaveManager.Instance.CurrentRun.CurrentDifficultyIndex;
                }
                return GetDifficultyFromDatabase(index);
            }
        }

        /// <summary>Penalidade de morte e sistema de Vínculo ligados pela dificuldade (implica RunConfig != null).</summary>
        public bool IsDeathPenaltyEnabled
        {
            get
            {
                if (!IsActive) return false;
                var difficulty = CurrentDifficultyConfig;
                return difficulty != null && difficulty.EnableDeathPenalty;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Relíquias e bênçãos vivem ao lado do sistema de eventos da run
            if (RelicManager.Instance == null && GetComponent<RelicManager>() == null)
                gameObject.AddComponent<RelicManager>();
            if (OracleManager.Instance == null && GetComponent<OracleManager>() == null)
                gameObject.AddComponent<OracleManager>();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // CONFIGURAÇÃO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Define a configuração da run (HonorLevelManager.LoadLevel).</summary>
        public void SetRunConfig(HonorRunConfigSO config)
        {
            _runConfig = config;

            if (_showDebugLogs)
            {
                if (config != null)
                    Debug.Log($"{LOG_PREFIX} RunConfig definido: {config.name} (Oráculo a cada {config.OracleWaveInterval} waves, máx. {config.MaxRelicsPerRun} relíquias).");
                else
                    Debug.Log($"{LOG_PREFIX} RunConfig removido: regras de Honra inativas.");
            }
        }

        private HonorDifficultyConfigSO GetDifficultyFromDatabase(int index)
        {
            if (_difficultyDatabase == null && !_triedLoadingDatabase)
            {
                _triedLoadingDatabase = true;
                _difficultyDatabase = Resources.Load<HonorDifficultyDatabaseSO>(DIFFICULTY_DATABASE_PATH);
            }

            if (_difficultyDatabase == null || _difficultyDatabase.Count == 0) return null;

            return _difficultyDatabase.GetDifficulty(Mathf.Clamp(index, 0, _difficultyDatabase.Count - 1));
        }

        // ═══════════════════════════════════════════════════════════
        // CALENDÁRIO DAS WAVES
        // ═══════════════════════════════════════════════════════════

        /// <summary>Intervalo do Oráculo: RunConfig.OracleWaveInterval + OracleWaveIntervalOffset da dificuldade.</summary>
        private int GetOracleInterval()
        {
            int interval = _runConfig.OracleWaveInterval;
            if (interval <= 0) return 0;

            var difficulty = CurrentDifficultyConfig;
            if (difficulty != null) interval += difficulty.OracleWaveIntervalOffset;

            return Mathf.Max(1, interval);
        }

        /// <summary>Wave com encontro do Oráculo (antes da loja).</summary>
        public bool IsOracleWave(int wave)
        {
            if (!IsActive || wave <= 0) return false;
            int interval = GetOracleInterval();
            return interval > 0 && wave % interval == 0;
        }

        /// <summary>Wave de Boss segundo o gerador de IA do nível e a semente da run.</summary>
        public bool IsBossWave(int wave)
        {
            var generator = GetGenerator();
            return generator != null && wave > 0 && generator.IsBossWave(wave, GetRunSeed());
        }

        /// <summary>Wave de Horda segundo o gerador de IA do nível e a semente da run.</summary>
        public bool IsHordeWave(int wave)
        {
            var generator = GetGenerator();
            return generator != null && wave > 0 && generator.IsHordeWave(wave, GetRunSeed());
        }

        /// <summary>Wave final (VictoryWave do gerador marcada como condição de vitória).</summary>
        public bool IsVictoryWave(int wave)
        {
            var generator = GetGenerator();
            return generator != null && generator.IsVictoryWave(wave);
        }

        /// <summary>
        /// Depois de vencer a wave, ela rende oferta de relíquias: wave de Boss/Horda cujo sorteio de drop
        /// (BossRelicDropChance / HordeRelicDropChance × modificador da dificuldade) passou e ainda há
        /// relíquia a ganhar. O sorteio usa a semente da run, então repetir a consulta dá a mesma resposta.
        /// </summary>
        public bool ShouldOfferRelics(int wave)
        {
            if (!IsActive || wave <= 0) return false;

            var relics = RelicManager.Instance;
            if (relics == null || relics.IsAtCap || !relics.HasAvailableRelics()) return false;

            var difficulty = CurrentDifficultyConfig;
            float chance = 0f;
            if (IsBossWave(wave))
            {
                chance = _runConfig.BossRelicDropChance * (difficulty != null ? difficulty.BossRelicDropChanceModifier : 1f);
            }
            else if (IsHordeWave(wave))
            {
                chance = _runConfig.HordeRelicDropChance * (difficulty != null ? difficulty.HordeRelicDropChanceModifier : 1f);
            }

            if (chance <= 0f) return false;
            if (chance >= 1f) return true;

            var rng = new System.Random(GetRunSeed() ^ (wave * 104729));
            return rng.NextDouble() < chance;
        }

        private HonorAITeamConfigSO GetGenerator()
        {
            if (!IsActive) return null;
            return HonorSystem.Instance != null ? HonorSystem.Instance.AIGenerator : null;
        }

        /// <summary>
        /// Semente da run (RunSaveData.RunSeed). Sem save, uma semente fixa desta sessão: o gerador
        /// sorteia uma nova a cada consulta quando recebe 0, e o calendário mudaria a cada pergunta.
        /// </summary>
        private int GetRunSeed()
        {
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null && SaveManager.Instance.CurrentRun.RunSeed != 0)
                return SaveManager.Instance.CurrentRun.RunSeed;

            if (_sessionSeed == 0) _sessionSeed = Guid.NewGuid().GetHashCode() | 1;
            return _sessionSeed;
        }

        // ═══════════════════════════════════════════════════════════
        // EFEITOS DE RELÍQUIAS E BÊNÇÃOS
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Soma de todos os efeitos do tipo nas relíquias ativas (cópias limitadas por MaxStacks,
        /// efeitos condicionais só com a condição atendida) e nas bênçãos ativas. 0 fora de Honra.
        /// </summary>
        public float GetTotalEffectValue(RelicEffectType effectType)
        {
            if (!IsActive) return 0f;
            return SumEffects(effectType, null);
        }

        /// <summary>
        /// Bônus do tipo para uma unidade do jogador: como GetTotalEffectValue, mas só os efeitos sem
        /// elemento alvo (ElementType.None) ou do elemento da unidade. Unidades inimigas recebem 0.
        /// </summary>
        public float GetTotalStatBonus(UnitEntity unit, RelicEffectType effectType)
        {
            if (!IsActive || unit == null || unit.Team != Team.Player) return 0f;
            return SumEffects(effectType, unit);
        }

        /// <summary>
        /// Nome (localizado) da primeira fonte que tem o efeito: relíquia (isCrafting = true) ou bênção
        /// do Oráculo (isCrafting = false). Sem fonte: ("", false).
        /// </summary>
        public (string sourceName, bool isCrafting) GetSourceNameWithEffect(RelicEffectType effectType)
        {
            if (!IsActive) return (string.Empty, false);

            var relics = RelicManager.Instance;
            if (relics != null)
            {
                foreach (var relic in relics.ActiveRelics)
                {
                    if (relic == null || relic.Effects == null) continue;
                    foreach (var effect in relic.Effects)
                    {
                        if (effect != null && effect.Type == effectType && IsEffectActive(relic, effect))
                            return (relic.LocalizedName, true);
                    }
                }
            }

            var oracle = OracleManager.Instance;
            if (oracle != null)
            {
                foreach (var active in oracle.ActiveBlessings)
                {
                    var blessing = active?.Blessing;
                    if (blessing == null || blessing.Effects == null) continue;
                    foreach (var effect in blessing.Effects)
                    {
                        if (effect != null && effect.Type == effectType)
                            return (blessing.LocalizedName, false);
                    }
                }
            }

            return (string.Empty, false);
        }

        private float SumEffects(RelicEffectType effectType, UnitEntity unit)
        {
            float total = 0f;

            var relics = RelicManager.Instance;
            if (relics != null)
            {
                var list = relics.ActiveRelics;
                for (int i = 0; i < list.Count; i++)
                {
                    var relic = list[i];
                    if (relic == null || relic.Effects == null) continue;

                    // Cópias da mesma relíquia até esta (relíquias não únicas podem repetir)
                    int copies = 1;
                    for (int j = 0; j < i; j++)
                    {
                        if (list[j] == relic) copies++;
                    }

                    foreach (var effect in relic.Effects)
                    {
                        if (effect == null || effect.Type != effectType) continue;
                        // MaxStacks 0 = não acumula com cópias da mesma relíquia
                        int maxCopies = effect.MaxStacks <= 0 ? 1 : effect.MaxStacks;
                        if (copies > maxCopies) continue;
                        if (!MatchesUnit(effect, unit)) continue;
                        if (!IsEffectActive(relic, effect)) continue;
                        total += effect.Value;
                    }
                }
            }

            var oracle = OracleManager.Instance;
            if (oracle != null)
            {
                foreach (var active in oracle.ActiveBlessings)
                {
                    var blessing = active?.Blessing;
                    if (blessing == null || blessing.Effects == null) continue;
                    foreach (var effect in blessing.Effects)
                    {
                        if (effect == null || effect.Type != effectType) continue;
                        if (!MatchesUnit(effect, unit)) continue;
                        total += effect.Value;
                    }
                }
            }

            return total;
        }

        private static bool MatchesUnit(RelicEffect effect, UnitEntity unit)
        {
            if (unit == null) return true;
            return effect.TargetElement == ElementType.None || effect.TargetElement == unit.Element;
        }

        private static bool IsEffectActive(HonorRelicSO relic, RelicEffect effect)
        {
            if (effect.Trigger != RelicTrigger.ConditionalPassive) return true;
            return RelicManager.Instance == null || RelicManager.Instance.IsConditionMet(relic);
        }
    }
}
