/*
 * Turns gameplay events from the battle event bus into quest progress stored in the save manager's
 * current profile and run, and grants rewards when a quest's objectives are all met. Awake claims
 * the singleton slot and fills an id-to-definition cache, which StartQuest and ProcessSingleQuest
 * both rely on to resolve saved quest ids. Start and later scene loads or bus initializations
 * (re)wire the bus handlers, and each handler forwards a normalized action (type, amount, target
 * value, id, element) to ProcessQuests. ProcessQuests updates every active profile and run quest,
 * moves finished profile quests to the completed list, and saves each store once if it changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Quests;
using Forge.Core.Infrastructure.Demo;
using Forge.Core.Enums;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Cosmetics;
using Forge.Core.Logic;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Systems.Bench;

namespace Forge.Core.Systems.GameState
{
    public class QuestManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later copies destroy themselves, and OnDestroy clears
        /// it only when the destroyed object is this instance.
        /// </summary>
        public static QuestManager Instance { get; private set; }

        [Header("Configuration")]
        [Tooltip("Database containing all available quests in the game.")]
        [SerializeField] private QuestDatabaseSO _questDatabase;
        
        /// <summary>
        /// May be null, in which case both Initialize methods return without starting anything.
        /// </summary>
        public QuestDatabaseSO QuestDatabase => _questDatabase;
        /// <summary>
        /// The bus whose events are currently wired, used to skip re-subscribing to the same bus
        /// and to know which bus to detach from.
        /// </summary>
        private Systems.Events.BattleEventBus _subscribedBus;

        // Optimized dictionary mapping questId to definition for O(1) lookups
        private Dictionary<string, QuestSO> _questCache = new Dictionary<string, QuestSO>();

        /// <summary>
        /// Raised whenever an active quest gains progress on at least one objective, before the
        /// completion check, so listeners see the progress already applied.
        /// </summary>
        public event Action<QuestSaveData, QuestSO> OnQuestProgressUpdated;
        /// <summary>
        /// Raised after IsCompleted is set and GrantRewards has run, so IsRewardClaimed is already
        /// true for listeners.
        /// </summary>
        public event Action<QuestSaveData, QuestSO> OnQuestCompleted;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only works on root GameObjects, so the object is detached from any
            // parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            
            // A static event, so it must be removed in OnDestroy, and it lets a bus created after
            // this manager trigger a fresh subscription.
            Systems.Events.BattleEventBus.OnBusInitialized += OnBusInitializedHandler;

            // Filled here rather than in Start because Start calls InitializeProfileQuests, whose
            // StartQuest calls need the cache, and Awake always runs first.
            PopulateQuestCache();
        }

        private void Start()
        {
            // Wiring happens in Start because by then the Awake of other objects loaded alongside
            // has run, so bus and save manager singletons can already be set.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            SubscribeToEvents();

            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.OnProfileLoaded += InitializeProfileQuests;
                // A profile loaded before this subscription will not raise OnProfileLoaded again,
                // so quests are started directly; StartQuest skips already active or completed
                // ones, so a later event repeats nothing.
                if (SaveManager.Instance.CurrentProfile != null)
                {
                    InitializeProfileQuests();
                }
            }
        }

        private void OnDestroy()
        {
            Systems.Events.BattleEventBus.OnBusInitialized -= OnBusInitializedHandler;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnsubscribeFromEvents();
            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.OnProfileLoaded -= InitializeProfileQuests;
            }
            // A duplicate destroyed in Awake also reaches OnDestroy, and this check keeps it from
            // clearing the real singleton.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnBusInitializedHandler()
        {
            SubscribeToEvents();
        }

        /// <summary>
        /// A new scene may bring a new bus, which SubscribeToEvents swaps to; run quests are then
        /// started if a run is active, with existing ones skipped by StartQuest.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            SubscribeToEvents();
            if (SaveManager.Instance != null && SaveManager.Instance.HasActiveRun())
            {
                InitializeRunQuests();
            }
        }

        private void SubscribeToEvents()
        {
            // The static instance is preferred, with a scene search as fallback when it is not yet
            // assigned.
            var bus = BattleEventBus.Instance;
            if (bus == null)
            {
                bus = UnityEngine.Object.FindFirstObjectByType<BattleEventBus>();
            }
            if (bus == null) return;

            // Attaching twice to the same bus would run each handler twice per event and double
            // every progress increment.
            if (_subscribedBus == bus)
            {
                return;
            }

            // Detaches from any previous bus, including the OnMatchStarted handler, before
            // attaching to the new one.
            UnsubscribeFromEvents();
            _subscribedBus = bus;
            
            _subscribedBus.OnEvolutionComplete += HandleEvolutionComplete;
            _subscribedBus.OnUnitPurchased += HandleUnitPurchased;
            _subscribedBus.OnUnitDiscovered += HandleUnitDiscovered;
            _subscribedBus.OnShinyDiscovered += HandleShinyDiscovered;
            _subscribedBus.OnRunWon += HandleRunWon;
            _subscribedBus.OnBossDefeated += HandleBossDefeated;
            _subscribedBus.OnHonorLevelUnlocked += HandleHonorLevelUnlocked;
            _subscribedBus.OnEntityKilled += HandleEntityKilled;
            _subscribedBus.OnDamageDealt += HandleDamageDealt;
            _subscribedBus.OnHealReceived += HandleHealReceived;
            _subscribedBus.OnGoldChanged += HandleGoldChanged;
            _subscribedBus.OnWaveCleared += HandleWaveCleared;

            // OnMatchStarted is attached only here, when the bus changes, and removed together
            // with the bus handlers in UnsubscribeFromEvents.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnMatchStarted += InitializeRunQuests;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (_subscribedBus == null) return;

            _subscribedBus.OnEvolutionComplete -= HandleEvolutionComplete;
            _subscribedBus.OnUnitPurchased -= HandleUnitPurchased;
            _subscribedBus.OnUnitDiscovered -= HandleUnitDiscovered;
            _subscribedBus.OnShinyDiscovered -= HandleShinyDiscovered;
            _subscribedBus.OnRunWon -= HandleRunWon;
            _subscribedBus.OnBossDefeated -= HandleBossDefeated;
            _subscribedBus.OnHonorLevelUnlocked -= HandleHonorLevelUnlocked;
            _subscribedBus.OnEntityKilled -= HandleEntityKilled;
            _subscribedBus.OnDamageDealt -= HandleDamageDealt;
            _subscribedBus.OnHealReceived -= HandleHealReceived;
            _subscribedBus.OnGoldChanged -= HandleGoldChanged;
            _subscribedBus.OnWaveCleared -= HandleWaveCleared;

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnMatchStarted -= InitializeRunQuests;
            }
            // Cleared so the next SubscribeToEvents does not return early on the identity check.
            _subscribedBus = null;
        }

        private void PopulateQuestCache()
        {
            // A non-empty cache counts as filled, so the repeated calls from ProcessQuests cost
            // nothing; if nothing valid was added, each call scans the database again.
            if (_questCache.Count > 0) return;

            if (_questDatabase != null && _questDatabase.AllQuests != null)
            {
                foreach (var q in _questDatabase.AllQuests)
                {
                    if (q != null && !string.IsNullOrEmpty(q.QuestId))
                    {
                        // Entries with null or empty ids are skipped and so can never be started;
                        // for duplicate ids the later entry overwrites the earlier.
                        _questCache[q.QuestId] = q;
                    }
                }
            }
        }

        // --- Initialization ---

        public void InitializeProfileQuests()
        {
            // Only Profile-scope quests are started here; StartQuest itself filters out completed
            // and already active ones.
            if (_questDatabase == null || _questDatabase.AllQuests == null) return;

            foreach (var quest in _questDatabase.AllQuests)
            {
                if (quest != null && quest.Scope == QuestScope.Profile)
                {
                    StartQuest(quest.QuestId);
                }
            }
        }

        public void InitializeRunQuests()
        {
            // Run quests are stored on the current run, so without an active run there is nowhere
            // to keep them.
            if (SaveManager.Instance == null || SaveManager.Instance.CurrentRun == null || !SaveManager.Instance.CurrentRun.IsRunActive)
            {
                return;
            }

            if (_questDatabase == null || _questDatabase.AllQuests == null) return;

            foreach (var quest in _questDatabase.AllQuests)
            {
                if (quest != null && quest.Scope == QuestScope.Run)
                {
                    StartQuest(quest.QuestId);
                }
            }
        }

        /// <summary>
        /// Adds a fresh save entry with one progress slot per objective to the profile or run list,
        /// depending on the quest's scope, and saves that store right away.
        /// </summary>
        public void StartQuest(string questId)
        {
            if (!_questCache.TryGetValue(questId, out var questDef))
            {
                Debug.LogWarning($"[QuestManager] Attempted to start unknown quest: {questId}");
                return;
            }

            var saveManager = SaveManager.Instance;
            if (saveManager == null) return;

            QuestSaveData qData;
            if (questDef.Scope == QuestScope.Profile)
            {
                if (saveManager.CurrentProfile == null) return;
                // Profile quests finish once; their ids in CompletedProfileQuests block any
                // restart.
                if (saveManager.CurrentProfile.CompletedProfileQuests.Contains(questId)) return;
                if (saveManager.CurrentProfile.ActiveProfileQuests.Exists(q => q.QuestId == questId)) return;

                qData = new QuestSaveData(questId, questDef.Objectives.Count);
                saveManager.CurrentProfile.ActiveProfileQuests.Add(qData);
                saveManager.SaveProfile(false);
            }
            else
            {
                if (saveManager.CurrentRun == null || !saveManager.CurrentRun.IsRunActive) return;
                // Only the active list is checked, because completed run quests stay in it, as
                // noted in ProcessQuests.
                if (saveManager.CurrentRun.ActiveRunQuests.Exists(q => q.QuestId == questId)) return;

                qData = new QuestSaveData(questId, questDef.Objectives.Count);
                saveManager.CurrentRun.ActiveRunQuests.Add(qData);
                saveManager.SaveCurrentRun(false);
            }
        }

        // --- Event Handlers ---

        private void HandleEvolutionComplete(EvolutionEventData data)
        {
            // Only forward evolution counts; equal or lower target stages are ignored, and the
            // dominant element is passed for element-filtered objectives.
            if (data.ToStage <= data.FromStage) return;
            ProcessQuests(QuestActionType.PerformFusion, 1, 0, string.Empty, data.DominantElement);
        }

        private void HandleUnitPurchased(UnitStatsSO stats, bool isShiny)
        {
            ProcessQuests(QuestActionType.PurchaseElement, 1, 0, stats.SpeciesId, stats.Element);
        }

        private void HandleUnitDiscovered(string speciesId)
        {
            ProcessQuests(QuestActionType.DiscoverUnit, 1, 0, speciesId, ElementType.None);
        }

        private void HandleShinyDiscovered(string speciesId)
        {
            ProcessQuests(QuestActionType.DiscoverShiny, 1, 0, speciesId, ElementType.None);
        }

        /// <summary>
        /// The honor level goes in as targetValue, so an objective with TargetValue 3 counts a win
        /// at level 5 but not at level 2.
        /// </summary>
        private void HandleRunWon(int honorLevel)
        {
            ProcessQuests(QuestActionType.WinRunAtHonorLevel, 1, honorLevel, string.Empty, ElementType.None);
        }

        private void HandleBossDefeated(string bossId)
        {
            ProcessQuests(QuestActionType.DefeatBoss, 1, 0, bossId, ElementType.None);
        }

        private void HandleHonorLevelUnlocked(int levelIndex)
        {
            ProcessQuests(QuestActionType.UnlockHonorLevel, 1, levelIndex, string.Empty, ElementType.None);
        }

        private void HandleEntityKilled(GameObject killer, GameObject victim)
        {
            // Only kills whose killer carries a player-team UnitEntity count; the victim is
            // checked only for null.
            if (killer == null || victim == null) return;
            var unitEntity = killer.GetComponent<Logic.UnitEntity>();
            if (unitEntity != null && unitEntity.Team == Team.Player)
            {
                ProcessQuests(QuestActionType.KillEnemies, 1, 0, string.Empty, ElementType.None);
            }
        }

        private void HandleDamageDealt(DamageEventData data)
        {
            if (data.Attacker == null) return;
            var unitEntity = data.Attacker.GetComponent<Logic.UnitEntity>();
            if (unitEntity != null && unitEntity.Team == Team.Player)
            {
                // Damage is rounded to whole units, e.g. 12.6 becomes 13 progress toward a
                // DealDamage objective.
                ProcessQuests(QuestActionType.DealDamage, Mathf.RoundToInt(data.Damage), 0, string.Empty, ElementType.None);
            }
        }

        private void HandleHealReceived(GameObject entity, float amount)
        {
            if (entity == null) return;
            var unitEntity = entity.GetComponent<Logic.UnitEntity>();
            if (unitEntity != null && unitEntity.Team == Team.Player)
            {
                ProcessQuests(QuestActionType.HealAmount, Mathf.RoundToInt(amount), 0, string.Empty, ElementType.None);
            }
        }

        private void HandleGoldChanged(int oldGold, int newGold)
        {
            // Only decreases count as spending: going from 100 to 70 adds 30, while gains add
            // nothing.
            if (newGold < oldGold)
            {
                int spent = oldGold - newGold;
                ProcessQuests(QuestActionType.SpendGold, spent, 0, string.Empty, ElementType.None);
            }
        }

        private void HandleWaveCleared(int waveIndex)
        {
            // The wave index goes in as targetValue, so objectives with a TargetValue need a wave
            // at least that high.
            ProcessQuests(QuestActionType.ClearWave, 1, waveIndex, string.Empty, ElementType.None);
        }

        // --- Core Processing ---

        private void ProcessQuests(QuestActionType actionType, int amount, int targetValue, string targetId, ElementType element)
        {
            var saveManager = SaveManager.Instance;
            if (saveManager == null) return;

            PopulateQuestCache();

            // A profile with no active and no completed quests has never been initialized, so its
            // quests are started here before progress is applied.
            if (saveManager.CurrentProfile != null && saveManager.CurrentProfile.ActiveProfileQuests.Count == 0 && saveManager.CurrentProfile.CompletedProfileQuests.Count == 0)
            {
                InitializeProfileQuests();
            }

            // Likewise starts run quests for an active run whose list is still empty.
            if (saveManager.CurrentRun != null && saveManager.CurrentRun.IsRunActive && saveManager.CurrentRun.ActiveRunQuests.Count == 0)
            {
                InitializeRunQuests();
            }

            bool profileModified = false;
            bool runModified = false;

            if (saveManager.CurrentProfile != null)
            {
                for (int i = 0; i < saveManager.CurrentProfile.ActiveProfileQuests.Count; i++)
                {
                    // ProcessSingleQuest may already mark a quest completed and grant its rewards;
                    // the lists are only rearranged afterwards.
                    if (ProcessSingleQuest(saveManager.CurrentProfile.ActiveProfileQuests[i], actionType, amount, targetValue, targetId, element))
                    {
                        profileModified = true;
                    }
                }

                if (profileModified)
                {
                    // Walking backwards lets RemoveAt drop entries without skipping the next
                    // unvisited one; moved ids land in CompletedProfileQuests, which StartQuest
                    // checks.
                    for (int i = saveManager.CurrentProfile.ActiveProfileQuests.Count - 1; i >= 0; i--)
                    {
                        if (saveManager.CurrentProfile.ActiveProfileQuests[i].IsCompleted)
                        {
                            saveManager.CurrentProfile.CompletedProfileQuests.Add(saveManager.CurrentProfile.ActiveProfileQuests[i].QuestId);
                            saveManager.CurrentProfile.ActiveProfileQuests.RemoveAt(i);
                        }
                    }
                }
            }

            if (saveManager.CurrentRun != null && saveManager.CurrentRun.IsRunActive)
            {
                for (int i = 0; i < saveManager.CurrentRun.ActiveRunQuests.Count; i++)
                {
                    if (ProcessSingleQuest(saveManager.CurrentRun.ActiveRunQuests[i], actionType, amount, targetValue, targetId, element))
                    {
                        runModified = true;
                    }
                }

                // Completed run quests stay in the list so StartQuest does not restart them this run.
            }

            // Each store is saved at most once per event, after all quests are processed;
            // GrantRewards may already have saved the profile for unlock rewards.
            if (profileModified)
            {
                saveManager.SaveProfile(false);
            }
            if (runModified)
            {
                saveManager.SaveCurrentRun(false);
            }
        }

        /// <summary>
        /// Applies one action to one saved quest and returns true only if some objective's progress
        /// grew.
        /// </summary>
        private bool ProcessSingleQuest(QuestSaveData qData, QuestActionType actionType, int amount, int targetValue, string targetId, ElementType element)
        {
            // Completed quests take no further progress, which keeps run quests left in their list
            // frozen.
            if (qData == null || qData.IsCompleted) return false;

            if (!_questCache.TryGetValue(qData.QuestId, out var questDef))
            {
                return false;
            }

            // Quests rejected by the demo restriction stay active but gain no progress.
            if (!Infrastructure.Demo.DemoRestrictionService.IsQuestAllowed(questDef))
            {
                return false;
            }

            bool changed = false;
            bool isComplete = true;

            for (int i = 0; i < questDef.Objectives.Count; i++)
            {
                QuestObjective req = questDef.Objectives[i];
                
                // When the saved progress array is shorter than the objective list, processing
                // stops at the array's end.
                if (i >= qData.CurrentProgress.Length) break;

                if (qData.CurrentProgress[i] < req.TargetAmount)
                {
                    isComplete = false;
                    
                    if (req.ActionType == actionType)
                    {
                        // Each filter is skipped when unset: None element, empty TargetId, zero
                        // TargetValue or zero difficulty index match any event.
                        if (req.TargetElement != ElementType.None && req.TargetElement != element) continue;
                        if (!string.IsNullOrEmpty(req.TargetId) && req.TargetId != targetId) continue;
                        if (req.TargetValue > 0 && targetValue < req.TargetValue) continue;
                        // A difficulty requirement can only be met during an active run whose
                        // difficulty index is at least the required one.
                        if (req.RequiredDifficultyIndex > 0 && (SaveManager.Instance == null || SaveManager.Instance.CurrentRun == null || !SaveManager.Instance.CurrentRun.IsRunActive || SaveManager.Instance.CurrentRun.CurrentDifficultyIndex < req.RequiredDifficultyIndex)) continue;

                        qData.CurrentProgress[i] += amount;
                        changed = true;

                        // Progress is capped at the target, e.g. 8 plus 5 toward 10 is stored as
                        // 10.
                        if (qData.CurrentProgress[i] >= req.TargetAmount)
                        {
                            qData.CurrentProgress[i] = req.TargetAmount;
                        }
                    }
                }
            }

            if (changed)
            {
                OnQuestProgressUpdated?.Invoke(qData, questDef);

                // Completion is recomputed over all objectives after the updates; objectives
                // without a progress slot count as met.
                isComplete = true;
                for (int i = 0; i < questDef.Objectives.Count; i++)
                {
                    if (i < qData.CurrentProgress.Length && qData.CurrentProgress[i] < questDef.Objectives[i].TargetAmount)
                    {
                        isComplete = false;
                        break;
                    }
                }

                if (isComplete)
                {
                    qData.IsCompleted = true;
                    GrantRewards(questDef, qData);
                    OnQuestCompleted?.Invoke(qData, questDef);
                }
            }

            return changed;
        }

        private void GrantRewards(QuestSO questDef, QuestSaveData qData)
        {
            // Guards against granting rewards twice for the same save entry; the flag is set
            // before any reward is handed out.
            if (qData.IsRewardClaimed) return;
            qData.IsRewardClaimed = true;

            foreach (var reward in questDef.Rewards)
            {
                switch (reward.RewardType)
                {
                    case QuestRewardType.PersistentGold:
                        // When the relevant manager or profile is missing, that reward is skipped,
                        // and the flag set above keeps it from being granted later.
                        SaveManager.Instance?.AddPersistentGold(reward.Amount);
                        break;
                    case QuestRewardType.RunGold:
                        if (CurrencyManager.Instance != null)
                        {
                            CurrencyManager.Instance.AddGold(reward.Amount, "Quest Completion");
                        }
                        break;
                    case QuestRewardType.UnlockSpecificShiny:
                        SaveManager.Instance?.CurrentProfile?.UnlockShiny(reward.RewardId);
                        break;
                    case QuestRewardType.SpecificRelic:
                        if (RelicManager.Instance != null && !string.IsNullOrEmpty(reward.RewardId))
                        {
                            RelicManager.Instance.AddRelicById(reward.RewardId);
                        }
                        break;
                    case QuestRewardType.IncreaseBenchSlot:
                        var slotManager = SlotManager.Instance;
                        if (slotManager != null)
                        {
                            // Grows the bench by one, e.g. 4 unlocked slots becomes the first 5.
                            slotManager.UnlockFirstNSlots(slotManager.UnlockedSlotCount + 1, animate: true);
                        }
                        break;
                    case QuestRewardType.UnlockCosmetic:
                        // The id from a linked cosmetic reward takes precedence over RewardId.
                        string cosmeticId = reward.CosmeticReward != null ? reward.CosmeticReward.CosmeticId : reward.RewardId;
                        if (CosmeticManager.Instance != null && !string.IsNullOrEmpty(cosmeticId))
                        {
                            CosmeticManager.Instance.UnlockCosmetic(cosmeticId);
                        }
                        break;
                    case QuestRewardType.UnlockSynergy:
                        if (!string.IsNullOrEmpty(reward.RewardId))
                        {
                            var profile = SaveManager.Instance?.CurrentProfile;
                            // Unlocks are added once and saved immediately, separately from the
                            // save in ProcessQuests.
                            if (profile != null && !profile.UnlockedSynergyIds.Contains(reward.RewardId))
                            {
                                profile.UnlockedSynergyIds.Add(reward.RewardId);
                                SaveManager.Instance.SaveProfile(false);
                            }
                        }
                        break;
                    case QuestRewardType.UnlockAdvisor:
                        if (!string.IsNullOrEmpty(reward.RewardId))
                        {
                            // Same duplicate check and immediate profile save as for synergies,
                            // applied to the advisor list.
                            var profile = SaveManager.Instance?.CurrentProfile;
                            if (profile != null && !profile.UnlockedAdvisorIds.Contains(reward.RewardId))
                            {
                                profile.UnlockedAdvisorIds.Add(reward.RewardId);
                                SaveManager.Instance.SaveProfile(false);
                            }
                        }
                        break;
                }
            }

            Debug.Log($"[QuestManager] Quest {questDef.QuestId} ({questDef.Scope}) completed and rewards granted.");
        }
    }
}
