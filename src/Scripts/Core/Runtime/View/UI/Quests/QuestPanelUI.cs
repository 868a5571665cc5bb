/*
 * Quest log screen that builds one card per quest in the database, pairs each card with saved
 * progress, and shows the selected card's details in a left panel. OnEnable fades in, rebuilds the
 * grid, then selects the first card or clears the details. Profile-scoped quests are looked up in
 * the profile's active quests and then its completed IDs; other quests are looked up in the
 * current run's active quests. Quests with no saved record get fresh save data. Selecting a card
 * animates the left panel and resolves the reward icon, drawn as a black silhouette through a
 * material owned by this panel while the quest is unfinished. It then writes the title,
 * description, per-objective progress and reward lines.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;

using Forge.Core.Systems;
using Forge.Core.Systems.Synergy;
using Forge.Core.Systems.Cosmetics;
using Forge.Core.Infrastructure;
using Forge.Core.Data.Quests;
using Forge.Core.Localization;
using Forge.View.UI.Juice;
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.GameMode;

namespace Forge.View.UI.Quests
{
    public class QuestPanelUI : MonoBehaviour
    {
        [Header("Data References")]
        [Tooltip("Database containing all QuestSOs")]
        [SerializeField] private QuestDatabaseSO _questDatabase;
        /// <summary>
        /// Holds the cards created by the last PopulateGrid, in database order. The first one is
        /// auto-selected on enable.
        /// </summary>
        private List<QuestCardAdapter> _spawnedCards = new List<QuestCardAdapter>();

        [Header("Databases for Auto Icons")]
        [SerializeField] private SynergyDatabaseSO _synergyDatabase;
        /// <summary>
        /// These databases are passed to each card and used for reward icon and name lookups. Any
        /// of them may be null, in which case its lookups are skipped.
        /// </summary>
        [SerializeField] private HonorLevelDatabaseSO _levelDatabase;
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase;
        [SerializeField] private HonorDifficultyDatabaseSO _difficultyDatabase;

        [Header("Prefabs & Containers")]
        [SerializeField] private QuestCardAdapter _cardPrefab;
        [SerializeField] private RectTransform _gridContainer;

        [Header("Left Panel UI (Details)")]
        [SerializeField] private RectTransform _leftPanelRect;
        [SerializeField] private TextMeshProUGUI _questNameText;
        [SerializeField] private TextMeshProUGUI _questDescText;
        [SerializeField] private TextMeshProUGUI _questProgressText;
        [SerializeField] private TextMeshProUGUI _questRewardText;
        
        [SerializeField] private Image _largeRewardIcon;
        [SerializeField] private UIJuiceElement _rewardIconJuice;

        [Header("Juice Options")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;

        private QuestCardAdapter _currentSelectedCard;
        /// <summary>
        /// Created lazily on the first selection and reused for every later one, so silhouette
        /// changes never touch the shader's other users.
        /// </summary>
        private Material _largeRewardIconMaterial;

        private void OnDestroy()
        {
            // The material was made with new and belongs to no asset, so it has to be destroyed by
            // hand.
            if (_largeRewardIconMaterial != null) Object.Destroy(_largeRewardIconMaterial);
        }

        private void OnEnable()
        {
            if (_mainCanvasGroup != null)
            {
                // Alpha is reset on every enable so the fade always plays from 0, whatever state
                // the panel was left in.
                _mainCanvasGroup.alpha = 0f;
                _mainCanvasGroup.DOFade(1f, 0.3f);
            }

            // The grid is rebuilt on every enable, so the cards show the save data as it is when
            // the panel opens.
            PopulateGrid();
            
            if (_spawnedCards.Count > 0)
            {
                OnCardSelected(_spawnedCards[0]);
            }
            else
            {
                ClearDetails();
            }
        }

        private void PopulateGrid()
        {
            // Destroy is deferred to the end of the frame, so old children still sit in the
            // container during this call. Clearing the list makes sure only the new cards are
            // referenced.
            foreach (Transform child in _gridContainer)
            {
                Destroy(child.gameObject);
            }
            _spawnedCards.Clear();

            // With an empty or missing database, the grid stays empty and OnEnable clears the
            // details.
            if (_questDatabase == null || _questDatabase.AllQuests == null || _questDatabase.AllQuests.Count == 0) return;

            var saveManager = SaveManager.Instance;
            if (saveManager == null || saveManager.CurrentProfile == null) return;

            var activeQuests = saveManager.CurrentProfile.ActiveProfileQuests;
            var completedQuests = saveManager.CurrentProfile.CompletedProfileQuests;
            // Without a current run, every run-scoped quest falls through to fresh, unstarted save
            // data.
            var activeRunQuests = saveManager.CurrentRun != null ? saveManager.CurrentRun.ActiveRunQuests : new List<QuestSaveData>();

            foreach (var quest in _questDatabase.AllQuests)
            {
                if (quest == null) continue;

                QuestSaveData saveData = null;

                if (quest.Scope == QuestScope.Profile)
                {
                    saveData = activeQuests.FirstOrDefault(q => q.QuestId == quest.QuestId);
                    
                    // The completed list holds only IDs, so a completed quest gets a new record
                    // sized by its objective count and flagged as completed.
                    if (saveData == null && completedQuests.Contains(quest.QuestId))
                    {
                        saveData = new QuestSaveData(quest.QuestId, quest.Objectives.Count);
                        saveData.IsCompleted = true;
                    }
                }
                else
                {
                    // Run-scoped quests have no completed lookup, so one missing from the active
                    // list shows as not started.
                    saveData = activeRunQuests.FirstOrDefault(q => q.QuestId == quest.QuestId);
                }

                if (saveData == null)
                {
                    saveData = new QuestSaveData(quest.QuestId, quest.Objectives.Count);
                }

                QuestCardAdapter card = Instantiate(_cardPrefab, _gridContainer);
                card.Setup(quest, saveData, _synergyDatabase, _levelDatabase, _advisorDatabase, _difficultyDatabase);
                card.OnCardClickedEvent += OnCardSelected;
                _spawnedCards.Add(card);
            }
        }

        private void OnCardSelected(QuestCardAdapter card)
        {
            _currentSelectedCard = card;
            QuestSO quest = card.QuestData;
            QuestSaveData save = card.SaveData;

            if (_leftPanelRect != null)
            {
                // Killing the running tween makes rapid clicks restart the slide from 50 units
                // left instead of stacking tweens. It then eases to 0 over 0.3 s.
                _leftPanelRect.DOKill();
                _leftPanelRect.anchoredPosition = new Vector2(-50f, _leftPanelRect.anchoredPosition.y);
                _leftPanelRect.DOAnchorPosX(0f, 0.3f).SetEase(Ease.OutCubic);
            }

            if (_largeRewardIcon != null)
            {
                Sprite icon = null;
                
                // Only the first reward decides the large icon.
                if (quest.Rewards.Count > 0)
                {
                    var reward = quest.Rewards[0];
                    
                    // An explicit RewardIcon wins over the lookup by reward type.
                    if (reward.RewardIcon != null)
                    {
                        icon = reward.RewardIcon;
                    }
                    else
                    {
                        if (reward.RewardType == QuestRewardType.UnlockCosmetic)
                        {
                            // The cosmetic ID comes from CosmeticReward when it is assigned,
                            // otherwise from RewardId.
                            string itemId = reward.CosmeticReward != null ? 
                                reward.CosmeticReward.CosmeticId : reward.RewardId;
                            if (CosmeticManager.Instance != null)
                            {
                                var cos = CosmeticManager.Instance.GetCosmeticById(itemId);
                                if (cos != null) icon = cos.CosmeticSprite;
                            }
                        }
                        else if (reward.RewardType == QuestRewardType.UnlockSynergy)
                        {
                            if (_synergyDatabase != null)
                            {
                                var synSO = _synergyDatabase.GetById(reward.RewardId);
                                if (synSO != null) icon = synSO.Icon;
                            }
                        }
                        else if (reward.RewardType == QuestRewardType.UnlockAdvisor)
                        {
                            if (_advisorDatabase != null)
                            {
                                var advSO = _advisorDatabase.GetAdvisorById(reward.RewardId);
                                if (advSO != null) icon = advSO.Portrait;
                            }
                        }
                        else if (reward.RewardType == QuestRewardType.UnlockLevel)
                        {
                            if (_levelDatabase != null)
                            {
                                // A level matches, case-insensitively, by asset name or by
                                // LevelName, and the first match wins.
                                var levelConfig = _levelDatabase.Levels.FirstOrDefault(l => l != null && (l.name.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase) || l.LevelName.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase)));
                                if (levelConfig != null) icon = levelConfig.CardArtwork;
                            }
                        }
                    }
                }

                _largeRewardIcon.sprite = icon;
                // The Image is hidden when no icon was resolved.
                _largeRewardIcon.enabled = icon != null;

                // If the shader is not found, the Image keeps its current material and no
                // silhouette is applied.
                Shader s = ShaderKeepAlive.GetShader("UI/EvolutionNode");
                if (s != null)
                {
                    if (_largeRewardIconMaterial == null)
                    {
                        _largeRewardIconMaterial = new Material(s);
                    }
                    _largeRewardIcon.material = _largeRewardIconMaterial;
                    
                    // An unfinished quest gets a full black silhouette blend. A completed one gets
                    // a blend of 0 and shows the real art.
                    if (card != null && !card.IsCompleted)
                    {
                        _largeRewardIconMaterial.SetFloat("_SilhouetteBlend", 1f);
                        _largeRewardIconMaterial.SetColor("_SilhouetteColor", Color.black);
                    }
                    else
                    {
                        _largeRewardIconMaterial.SetFloat("_SilhouetteBlend", 0f);
                    }
                }
                
                _largeRewardIcon.color = Color.white;
                _largeRewardIcon.transform.DOKill();
                // The icon pops from 0.8 scale to 1 with an OutBack overshoot, after any earlier
                // pop is killed.
                _largeRewardIcon.transform.localScale = Vector3.one * 0.8f;
                _largeRewardIcon.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            }

            if (_rewardIconJuice != null)
            {
                _rewardIconJuice.StopAllEffects();
                // Effects are always stopped first, then restarted only for unfinished quests.
                if (!card.IsCompleted)
                {
                    _rewardIconJuice.StartAllEffects();
                }
            }

            if (_questNameText != null)
                _questNameText.text = quest.TitleLocKey.Loc();
            
            if (_questDescText != null)
                _questDescText.text = GetSmartDescription(quest);

            if (_questProgressText != null)
            {
                if (card.IsCompleted)
                {
                    _questProgressText.text = "ui_quest_completed".Loc();
                }
                else
                {
                    string progressStr = "";
                    // One line is written per objective. CurrentProgress is indexed by objective
                    // position, so the save data needs at least as many entries as the quest has
                    // objectives. For example, progress 3 toward a target of 10 gives "- <action>:
                    // 3 / 10".
                    for (int i = 0; i < quest.Objectives.Count; i++)
                    {
                        int current = save.CurrentProgress[i];
                        int target = quest.Objectives[i].TargetAmount;
                        
                        // The key is built from the lowercased enum name. When the manager is
                        // missing or the key is absent, the raw enum name is shown instead.
                        string actionLocKey = "quest_action_" + quest.Objectives[i].ActionType.ToString().ToLower();
                        string actionName = LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(actionLocKey)
                            ? actionLocKey.Loc() 
                            : quest.Objectives[i].ActionType.ToString();

                        progressStr += $"- {actionName}: {current} / {target}\n";
                    }
                    _questProgressText.text = progressStr;
                }
            }
            
            if (_questRewardText != null)
            {
                if (quest.Rewards.Count > 0)
                {
                    string rewStr = "";
                    // Every reward gets its own line, unlike the icon, which only uses the first
                    // reward.
                    foreach (var rew in quest.Rewards)
                    {
                        rewStr += $"- {GetRewardText(rew)}\n";
                    }
                    _questRewardText.text = rewStr;
                }
                else
                {
                    _questRewardText.text = "ui_quest_no_reward".Loc();
                }
            }
        }

        private string GetSmartDescription(QuestSO quest)
        {
            if (quest == null) return string.Empty;
            return quest.FormatDescription(_difficultyDatabase);
        }

        /// <summary>
        /// Builds "prefix: name", where the name defaults to RewardId and is replaced by a
        /// looked-up display name when one is found. Gold rewards return early with their amount.
        /// Other rewards get " (xN)" appended when Amount is above 1, so an advisor reward of 3
        /// gives "&lt;prefix&gt;: &lt;name&gt; (x3)".
        /// </summary>
        private string GetRewardText(QuestReward reward)
        {
            string prefix = "";
            string name = reward.RewardId;

            if (reward.RewardType == QuestRewardType.UnlockCosmetic)
            {
                prefix = "ui_reward_cosmetic".Loc();
                string itemId = reward.CosmeticReward != null ? reward.CosmeticReward.CosmeticId : reward.RewardId;
                if (CosmeticManager.Instance != null)
                {
                    var cos = CosmeticManager.Instance.GetCosmeticById(itemId);
                    if (cos != null) name = cos.CosmeticNameLocKey.Loc();
                }
            }
            else if (reward.RewardType == QuestRewardType.UnlockSynergy)
            {
                prefix = "ui_reward_synergy".Loc();
                if (_synergyDatabase != null)
                {
                    var synSO = _synergyDatabase.GetById(reward.RewardId);
                    if (synSO != null) name = (string)synSO.SynergyName;
                }
            }
            else if (reward.RewardType == QuestRewardType.UnlockAdvisor)
            {
                prefix = "ui_reward_advisor".Loc();
                if (_advisorDatabase != null)
                {
                    var advSO = _advisorDatabase.GetAdvisorById(reward.RewardId);
                    if (advSO != null) name = advSO.LocalizedName;
                }
            }
            else if (reward.RewardType == QuestRewardType.UnlockLevel)
            {
                prefix = "ui_reward_level".Loc();
                if (_levelDatabase != null)
                {
                    var levelConfig = _levelDatabase.Levels.FirstOrDefault(l => l != null && (l.name.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase) || l.LevelName.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase)));
                    if (levelConfig != null)
                    {
                        // The level's localization key is tried with LevelName as the fallback
                        // value. When there is no manager or no key, the raw LevelName is used.
                        name = LocalizationManager.Instance != null && !string.IsNullOrEmpty(levelConfig.LevelNameLocKey) 
                            ? LocalizationManager.Instance.Get(levelConfig.LevelNameLocKey, levelConfig.LevelName) 
                            : levelConfig.LevelName;
                    }
                }
            }
            else if (reward.RewardType == QuestRewardType.RunGold)
            {
                prefix = "ui_reward_run_gold".Loc();
                // Returning early here keeps the amount from also appearing as an "(xN)" suffix.
                name = reward.Amount.ToString();
                return $"{prefix}: {name}";
            }
            else if (reward.RewardType == QuestRewardType.PersistentGold)
            {
                prefix = "ui_reward_persistent_gold".Loc();
                name = reward.Amount.ToString();
                return $"{prefix}: {name}";
            }
            else
            {
                // Unrecognized reward types use the enum name as the prefix and RewardId as the
                // name.
                prefix = reward.RewardType.ToString();
            }

            if (reward.Amount > 1)
            {
                return $"{prefix}: {name} (x{reward.Amount})";
            }
            
            return $"{prefix}: {name}";
        }

        private void ClearDetails()
        {
            // Only the texts are cleared; the large reward icon keeps its last sprite.
            if (_questNameText != null) _questNameText.text = "";
            if (_questDescText != null) _questDescText.text = "";
            if (_questProgressText != null) _questProgressText.text = "";
            if (_questRewardText != null) _questRewardText.text = "";
            
            if (_rewardIconJuice != null) _rewardIconJuice.StopAllEffects();
        }

        public void ClosePanel()
        {
            if (_mainCanvasGroup != null)
            {
                // The panel deactivates only once the 0.2 s fade finishes. Without a canvas group
                // it deactivates immediately.
                _mainCanvasGroup.DOFade(0f, 0.2f).OnComplete(() => gameObject.SetActive(false));
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
