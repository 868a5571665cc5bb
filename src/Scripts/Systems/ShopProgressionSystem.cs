/*
 * Tracks the shop's current level and the evolution stages that level unlocks, and moves up a
 * level when the game loop reports a wave that maps to a higher configured level. Start loads
 * level 1 from the config asset. After that, each wave change goes through CheckForLevelUp into
 * LevelUp, which rebuilds the unlocked-stage set, raises stage, level and config events and then
 * shows overlay, toast and floating-text feedback. Query methods read slots, reroll cost, stage
 * weights, the interest flag and a next-level preview from the current level config, with fixed
 * defaults when none is loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.View.UI;
using Forge.View.UI.Shop;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Sistema de progressão de Shop Levels.
    /// Gerencia level-ups por wave e desbloqueio de evoluções.
    /// </summary>
    public class ShopProgressionSystem : MonoBehaviour
    {
        // ═══════════════════════════════════════════════════════════════════
        // SINGLETON
        // ═══════════════════════════════════════════════════════════════════
        
        public static ShopProgressionSystem Instance { get; private set; }
        
        // ═══════════════════════════════════════════════════════════════════
        // CONFIGURATION
        // ═══════════════════════════════════════════════════════════════════
        
        [Header("Configuration")]
        [SerializeField] private ShopProgressionConfigSO _config;
        
        /// <summary>
        /// When on, InitializeLevel, LevelUp and UpdateInterestSystem write console logs; the flag
        /// changes no game state.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool _logLevelChanges = true;
        
        // ═══════════════════════════════════════════════════════════════════
        // STATE
        // ═══════════════════════════════════════════════════════════════════
        
        private int _currentLevel = 1;
        /// <summary>
        /// Stays null until InitializeLevel succeeds, so the queries return their defaults before
        /// Start or when the config asset is missing.
        /// </summary>
        private ShopLevelConfig _currentLevelConfig;
        /// <summary>
        /// Rebuilt from the current level config on every level change; Baby is always present.
        /// </summary>
        private HashSet<EvolutionStage> _unlockedStages = new HashSet<EvolutionStage>();
        
        // ═══════════════════════════════════════════════════════════════════
        // EVENTS
        // ═══════════════════════════════════════════════════════════════════
        
        public event Action<int, ShopLevelConfig> OnLevelUp;
        public event Action<EvolutionStage> OnStageUnlocked;
        public event Action<ShopLevelConfig> OnConfigChanged;
        
        // ═══════════════════════════════════════════════════════════════════
        // PROPERTIES
        // ═══════════════════════════════════════════════════════════════════
        
        public int CurrentLevel => _currentLevel;
        public ShopLevelConfig CurrentConfig => _currentLevelConfig;
        public ShopProgressionConfigSO Config => _config;
        public IReadOnlyCollection<EvolutionStage> UnlockedStages => _unlockedStages;
        
        // ═══════════════════════════════════════════════════════════════════
        // INITIALIZATION
        // ═══════════════════════════════════════════════════════════════════
        
        private void Awake()
        {
            // A second instance destroys its whole GameObject, not just this component, and
            // returns before it touches Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        /// <summary>
        /// Level 1 is loaded in Start rather than Awake, so listeners that subscribe in their own
        /// Awake or OnEnable still receive the first OnConfigChanged.
        /// </summary>
        private void Start()
        {
            InitializeLevel(1);
        }
        
        /// <summary>
        /// Subscribes only if GameLoopManager.Instance already exists when this component is
        /// enabled; otherwise no wave changes arrive until the next disable and enable.
        /// </summary>
        private void OnEnable()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnWaveChanged += OnWaveChanged;
            }
        }
        
        private void OnDisable()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnWaveChanged -= OnWaveChanged;
            }
        }
        
        /// <summary>
        /// Chamado quando a wave muda.
        /// </summary>
        private void OnWaveChanged(int wave)
        {
            CheckForLevelUp(wave);
        }
        
        // ═══════════════════════════════════════════════════════════════════
        // LEVEL MANAGEMENT
        // ═══════════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Inicializa o level atual.
        /// </summary>
        private void InitializeLevel(int startLevel)
        {
            // Without a config, level and config are left as they are and no event is raised, so
            // every query keeps returning its default.
            if (_config == null)
            {
                Debug.LogError("[ShopProgression] Config not assigned!");
                return;
            }
            
            _currentLevel = startLevel;
            // If the config has no entry for startLevel, the first entry in Levels is used, while
            // _currentLevel still records startLevel.
            _currentLevelConfig = _config.GetLevel(startLevel) ?? _config.Levels[0];
            
            UpdateUnlockedStages();
            // Only OnConfigChanged is raised here, not OnLevelUp or OnStageUnlocked, so Reset back
            // to level 1 announces nothing else.
            OnConfigChanged?.Invoke(_currentLevelConfig);
            
            if (_logLevelChanges)
            {
                LogCurrentLevel();
            }
        }
        
        /// <summary>
        /// Verifica se deve subir de level baseado na wave atual.
        /// </summary>
        private void CheckForLevelUp(int wave)
        {
            if (_config == null)
            {
                return;
            }
            
            // Levels only move up: a wave that maps to no level, or to an equal or lower one, is
            // ignored. For example, at level 2 a wave mapped to level 4 jumps straight to 4 in a
            // single LevelUp.
            var newLevelConfig = _config.GetLevelForWave(wave);
            if (newLevelConfig != null && newLevelConfig.Level > _currentLevel)
            {
                LevelUp(newLevelConfig);
            }
        }
        
        /// <summary>
        /// Sobe para um novo level.
        /// </summary>
        private void LevelUp(ShopLevelConfig newConfig)
        {
            int oldLevel = _currentLevel;
            ShopLevelConfig oldConfig = _currentLevelConfig;
            // The copy is taken before UpdateUnlockedStages clears the set; without it, the
            // comparison below would find no new stages.
            var oldStages = new HashSet<EvolutionStage>(_unlockedStages);
            
            _currentLevel = newConfig.Level;
            _currentLevelConfig = newConfig;
            
            UpdateUnlockedStages();
            
            // Detecta novas evoluções desbloqueadas
            var newStages = new List<EvolutionStage>();
            // Compares the new set against the old one. For example, old {Baby} and new {Baby, X,
            // Y} raise OnStageUnlocked for X and for Y, and both go to the feedback.
            foreach (var stage in _unlockedStages)
            {
                if (!oldStages.Contains(stage))
                {
                    newStages.Add(stage);
                    OnStageUnlocked?.Invoke(stage);
                }
            }
            
            if (_logLevelChanges)
            {
                Debug.Log($"<color=gold>★ SHOP LEVEL UP! {oldLevel} → {_currentLevel} ★</color>\n" +
                          $"<color=white>{newConfig.Name}: {newConfig.Description}</color>");
            }
            
            // UpdateInterestSystem only logs; the interest state is read later from the config
            // through IsInterestEnabled.
            UpdateInterestSystem(newConfig);
            // The order is stage unlocks, then OnLevelUp, then OnConfigChanged, and the on-screen
            // feedback runs only after all events have been raised.
            OnLevelUp?.Invoke(_currentLevel, newConfig);
            OnConfigChanged?.Invoke(_currentLevelConfig);
            
            ShowLevelUpFeedback(newConfig, oldConfig, newStages);
        }
    
        private void UpdateUnlockedStages()
        {
            // The set is cleared first so stages from the previous level don't carry over; a level
            // whose list omits a stage locks it again.
            _unlockedStages.Clear();
            
            if (_currentLevelConfig != null)
            {
                foreach (var stage in _currentLevelConfig.UnlockedStages)
                {
                    // The HashSet drops duplicates, and Baby is added after this loop even when
                    // the config is null or doesn't list it.
                    _unlockedStages.Add(stage);
                }
            }
            
            // Baby sempre está desbloqueado
            _unlockedStages.Add(EvolutionStage.Baby);
        }
        
        private void UpdateInterestSystem(ShopLevelConfig config)
        {
            if (_logLevelChanges)
            {
                bool interestEnabled = config.InterestEnabled;
                Debug.Log($"[ShopProgression] Interest enabled by config: {interestEnabled} (Level {config.Level})");
            }
        }
        
        /// <summary>
        /// Mostra feedback visual do level up.
        /// </summary>
        private void ShowLevelUpFeedback(ShopLevelConfig config, ShopLevelConfig oldConfig, List<EvolutionStage> newStages)
        {
            // Overlay Imersivo Premium
            if (ShopLevelUpOverlay.Instance != null)
            {
                // With ShopManager present, the overlay gets data built from the new config, the
                // old config and the new stages; without it, it gets the new config with null
                // data.
                if (ShopManager.Instance != null)
                {
                    var data = ShopManager.Instance.GetLevelUpData(config, oldConfig, newStages);
                    ShopLevelUpOverlay.Instance.Show(data);
                }
                else
                {
                    // Fallback empty
                    ShopLevelUpOverlay.Instance.Show(config, null);
                }
            }

            // Toast no Shop
            if (ShopManager.Instance != null)
            {
                string message = "ui_shop_levelup_msg".Loc(config.Level, config.Description);
                ShopManager.Instance.TriggerPurchaseResult(message);
            }
            
            // Floating Text no Mundo 3D
            if (FloatingTextManager.Instance != null)
            {
                // Viewport point (0.5, 0.6) at depth 10 centres the text horizontally, 60% of the
                // way up the screen and 10 units in front of the main camera; without a camera it
                // falls back to world position (0, 5, 0).
                Vector3 pos = Camera.main != null ? 
                    Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.6f, 10f)) : 
                    Vector3.up * 5f;
                
                string msg = "ui_shop_levelup_float".Loc(config.Level);
                // The overlay, the toast and the floating text each check their own singleton, so
                // a missing one skips only that channel.
                FloatingTextManager.Instance.SpawnEvolutionText(pos, msg, EvolutionStage.Ultimate);
            }
        }
        
        /// <summary>
        /// Logs the configured stage list, not _unlockedStages, so the always-added Baby appears
        /// only if the config lists it.
        /// </summary>
        private void LogCurrentLevel()
        {
            if (_currentLevelConfig == null)
            {
                return;
            }
            
            var stagesList = string.Join(", ", _currentLevelConfig.UnlockedStages);
            Debug.Log(
                $"<color=cyan>[ShopProgression] Level {_currentLevel}: {_currentLevelConfig.Name}</color>\n" +
                $"  Stages: {stagesList}\n" +
                $"  Slots: {_currentLevelConfig.ShopSlots} | Reroll: {_currentLevelConfig.RerollCost}"
            );
        }
        
        // ═══════════════════════════════════════════════════════════════════
        // QUERY METHODS
        // ═══════════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Verifica se uma stage está desbloqueada no level atual.
        /// </summary>
        public bool IsStageUnlocked(EvolutionStage stage)
        {
            return _unlockedStages.Contains(stage);
        }
        
        /// <summary>
        /// Obtém o peso de uma stage para geração no Shop.
        /// </summary>
        public float GetStageWeight(EvolutionStage stage)
        {
            if (_currentLevelConfig == null)
            {
                return 0f;
            }
            
            // A locked stage weighs 0 even if the level config gives it a weight, so locking
            // overrides the configured value.
            if (!IsStageUnlocked(stage))
            {
                return 0f;
            }
            
            return _currentLevelConfig.GetWeight(stage);
        }
        
        /// <summary>
        /// Obtém o número de slots da Shop no level atual.
        /// </summary>
        public int GetShopSlots()
        {
            // While no level config is loaded, the defaults are 4 slots here and a reroll cost of
            // 2 in GetRerollCost.
            return _currentLevelConfig?.ShopSlots ?? 4;
        }
        
        /// <summary>
        /// Obtém o custo do reroll no level atual.
        /// </summary>
        public int GetRerollCost()
        {
            return _currentLevelConfig?.RerollCost ?? 2;
        }
        
        /// <summary>
        /// Verifica se o sistema de XP/Interest está ativo.
        /// </summary>
        public bool IsInterestEnabled()
        {
            return _currentLevelConfig?.InterestEnabled ?? false;
        }
        
        /// <summary>
        /// Retorna preview do próximo level.
        /// </summary>
        public ProgressionPreview GetPreview(int currentWave)
        {
            var preview = new ProgressionPreview
            {
                CurrentLevel = _currentLevel,
                CurrentLevelName = _currentLevelConfig?.Name ?? (LocString)"Unknown",
                CurrentWave = currentWave,
                NextLevel = null,
                WavesToNextLevel = -1
            };
            
            // Takes the first entry in Levels, in list order, whose Level is higher than the
            // current one. WavesToNextLevel is UnlockAtWave minus currentWave: unlock at 10 with
            // wave 7 gives 3, and the value reaches 0 or below once that wave has passed. If no
            // level is higher, the defaults stay as they are: null and -1.
            foreach (var config in _config.Levels)
            {
                if (config.Level > _currentLevel)
                {
                    preview.NextLevel = config;
                    preview.WavesToNextLevel = config.UnlockAtWave - currentWave;
                    break;
                }
            }
            
            return preview;
        }
        
        // ═══════════════════════════════════════════════════════════════════
        // DEBUG METHODS
        // ═══════════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Reset para level inicial.
        /// </summary>
        public void Reset()
        {
            // Unity's editor also calls a MonoBehaviour method named Reset when the component is
            // added or reset in the Inspector, so this runs there too.
            InitializeLevel(1);
        }
        
        /// <summary>
        /// Força um level up (debug).
        /// </summary>
        public void ForceLevel(int level)
        {
            // Nothing checks that the level is higher, so a lower level also goes through LevelUp
            // and raises OnLevelUp, and the stages it drops raise no event.
            var config = _config?.GetLevel(level);
            if (config != null)
            {
                LevelUp(config);
            }
        }
    }
    
    /// <summary>
    /// Struct para preview de progressão.
    /// </summary>
    public struct ProgressionPreview
    {
        public int CurrentLevel;
        public string CurrentLevelName;
        public int CurrentWave;
        public ShopLevelConfig NextLevel;
        public int WavesToNextLevel;
        
        /// <summary>
        /// IsMaxLevel is only the negation of this check, so it is true whenever GetPreview found
        /// no higher level, including when Levels is empty.
        /// </summary>
        public readonly bool HasNextLevel => NextLevel != null;
        public readonly bool IsMaxLevel => !HasNextLevel;
    }
}
