/*
 * Binds one quest and its saved progress to a clickable card. Setup fills in the title, a progress
 * label and a reward icon, tints the background by completion and starts or stops the juice
 * effects. It also locks the card when the demo restriction service rejects the quest. Setup can
 * run many times on the same card: it reuses one material instance and clears any demo overlay
 * before deciding again. Awake must run first so the click listener and juice element are in
 * place, and clicks raise OnCardClickedEvent with the card itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Forge.Core.Data;
using Forge.Core.Data.Quests;
using Forge.Core.Systems.Synergy;
using Forge.Core.Data.GameMode;
using System.Linq;

using Forge.Core.Localization;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Quests
{
    /// <summary>
    /// When this component is added, Unity also adds a Button if there is none, which Awake relies
    /// on when it fetches the Button and attaches the click handler.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class QuestCardAdapter : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI _questNameText;
        [SerializeField] private TextMeshProUGUI _questProgressText;
        [SerializeField] private Image _rewardIcon;

        [SerializeField] private Image _bgPanel;

        [SerializeField] private Sprite _defaultRewardSprite;

        [Header("Visual States")]
        [SerializeField] private Color _completedColor = new Color(0.2f, 0.8f, 0.2f, 0.8f);
        [SerializeField] private Color _activeColor = new Color(0.2f, 0.2f, 0.2f, 0.8f);

        private Button _button;
        private UIJuiceElement _juiceElement;
        /// <summary>
        /// Built from the silhouette shader on the first Setup that finds that shader, then reused
        /// by later Setup calls and destroyed in OnDestroy, because this component owns it.
        /// </summary>
        private Material _dynamicMaterial;

        public QuestSO QuestData { get; private set; }
        public QuestSaveData SaveData { get; private set; }
        public bool IsCompleted { get; private set; }

        public event Action<QuestCardAdapter> OnCardClickedEvent;

        private void Awake()
        {
            _button = GetComponent<Button>();
            _button.onClick.AddListener(OnClicked);

            // May be null when the object has no UIJuiceElement; Setup and OnClicked check it
            // before use.
            _juiceElement = GetComponent<UIJuiceElement>();
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }

            // Clean up dynamic material to prevent memory leaks
            if (_dynamicMaterial != null)
            {
                Destroy(_dynamicMaterial);
            }
        }

        public void Setup(QuestSO quest, QuestSaveData saveData, SynergyDatabaseSO synergyDb = null, Forge.Core.Data.HonorMode.HonorLevelDatabaseSO levelDb = null, Forge.Core.Data.AdvisorDatabaseSO advisorDb = null, Forge.Core.Data.GameMode.HonorDifficultyDatabaseSO difficultyDb = null)
        {
            QuestData = quest;
            SaveData = saveData;
            // A quest with no save record counts as not completed.
            IsCompleted = saveData != null && saveData.IsCompleted;

            if (_questNameText != null)
            {
                _questNameText.text = quest.TitleLocKey.Loc();
            }

            if (_questProgressText != null)
            {
                if (IsCompleted)
                {
                    _questProgressText.text = "ui_quest_completed".Loc();
                }
                else if (saveData != null && quest.Objectives.Count > 0)
                {
                    // Only the first objective and the first progress entry are shown, so
                    // CurrentProgress must hold at least one value whenever Objectives is not
                    // empty; progress 2 against a target of 5 reads "2 / 5".
                    int current = saveData.CurrentProgress[0];
                    int target = quest.Objectives[0].TargetAmount;
                    var objective = quest.Objectives[0];
                    
                    // Honor-level wins put a level name before the count: the default label is
                    // built from TargetValue, and a localized difficulty name replaces it when the
                    // database has a non-empty name for that value.
                    if (objective.ActionType == QuestActionType.WinRunAtHonorLevel)
                    {
                        string levelName = $"Nível {objective.TargetValue}";
                        if (difficultyDb != null)
                        {
                            var diffConfig = difficultyDb.GetDifficulty(objective.TargetValue);
                            if (diffConfig != null && !string.IsNullOrEmpty(diffConfig.DifficultyName))
                            {
                                levelName = diffConfig.DifficultyName.Loc();
                            }
                        }
                        _questProgressText.text = $"{levelName}: {current} / {target}";
                    }
                    else
                    {
                        _questProgressText.text = $"{current} / {target}";
                    }
                }
                else
                {
                    // Reached when there is no save record or the quest has no objectives.
                    _questProgressText.text = "0 / 0";
                }
            }

            if (_rewardIcon != null)
            {
                Sprite iconToUse = null;
                
                // Only the first reward decides the icon; a sprite set directly on the reward wins
                // over any lookup by reward type, and each lookup leaves iconToUse null when its
                // database, manager or entry is missing.
                if (quest.Rewards.Count > 0)
                {
                    var reward = quest.Rewards[0];
                    
                    // Check if reward has direct icon assignment in ScriptableObject
                    if (reward.RewardIcon != null)
                    {
                        iconToUse = reward.RewardIcon;
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockCosmetic)
                    {
                        // The attached cosmetic definition's id is used when there is one,
                        // otherwise the reward's plain RewardId.
                        string cosmeticId = reward.CosmeticReward != null ? reward.CosmeticReward.CosmeticId : reward.RewardId;
                        if (Forge.Core.Systems.Cosmetics.CosmeticManager.Instance != null)
                        {
                            var cosmetic = Forge.Core.Systems.Cosmetics.CosmeticManager.Instance.GetCosmeticById(cosmeticId);
                            if (cosmetic != null)
                            {
                                iconToUse = cosmetic.CosmeticSprite;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockSynergy)
                    {
                        if (synergyDb != null)
                        {
                            var synergyDef = synergyDb.GetById(reward.RewardId);
                            if (synergyDef != null)
                            {
                                iconToUse = synergyDef.Icon;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockAdvisor)
                    {
                        if (advisorDb != null)
                        {
                            var advisor = advisorDb.GetAdvisorById(reward.RewardId);
                            if (advisor != null)
                            {
                                iconToUse = advisor.Portrait;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockLevel)
                    {
                        if (levelDb != null)
                        {
                            // A level matches when either its asset name or its LevelName equals
                            // RewardId ignoring case; the first match in list order wins.
                            var config = levelDb.Levels.FirstOrDefault(l => l != null && (l.name.Equals(reward.RewardId, StringComparison.OrdinalIgnoreCase) || l.LevelName.Equals(reward.RewardId, StringComparison.OrdinalIgnoreCase)));
                            if (config != null)
                            {
                                iconToUse = config.CardArtwork;
                            }
                        }
                    }
                }

                // Fallback to default sprite if no specific icon found
                if (iconToUse == null)
                {
                    iconToUse = _defaultRewardSprite;
                }
                
                _rewardIcon.sprite = iconToUse;
                // The image is hidden only when neither a reward icon nor the default sprite is
                // available.
                _rewardIcon.enabled = iconToUse != null;

                // Apply silhouette shader if not completed and the configured shader is present
                var evolutionNodeShader = Forge.Core.Infrastructure.ShaderKeepAlive.GetShader("UI/EvolutionNode");
                // When the shader is not found, no material is assigned here, so the icon keeps
                // whatever material it already had and shows no silhouette.
                if (evolutionNodeShader != null)
                {
                    if (_dynamicMaterial == null)
                    {
                        _dynamicMaterial = new Material(evolutionNodeShader);
                    }
                    _rewardIcon.material = _dynamicMaterial;

                        // Incomplete quests draw the reward as a fully blended black silhouette; a
                        // completed quest sets the blend to zero so the real sprite shows.
                        if (!IsCompleted)
                        {
                            _dynamicMaterial.SetFloat("_SilhouetteBlend", 1f);
                            _dynamicMaterial.SetColor("_SilhouetteColor", Color.black);
                        }
                        else
                        {
                            _dynamicMaterial.SetFloat("_SilhouetteBlend", 0f);
                        }
                    }
                
                // Reset to white so the sprite and material colors show without an image tint.
                _rewardIcon.color = Color.white;
            }

            if (_bgPanel != null)
            {
                _bgPanel.color = IsCompleted ? _completedColor : _activeColor;
            }

            if (_juiceElement != null)
            {
                // Incomplete cards run their juice effects and completed cards have them stopped,
                // which also matters when Setup reuses a card whose state has changed.
                if (!IsCompleted)
                {
                    _juiceElement.StartAllEffects();
                }
                else
                {
                    _juiceElement.StopAllEffects();
                }
            }

            bool isDemoBlocked = !Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsQuestAllowed(quest);
            var rectTrans = GetComponent<RectTransform>();
            // The overlay is removed first so a card that was blocked before and is allowed now
            // loses its lock.
            Forge.View.UI.Demo.DemoLockOverlay.RemoveFrom(rectTrans);

            if (isDemoBlocked)
            {
                Forge.View.UI.Demo.DemoLockOverlay.ApplyTo(rectTrans);
                // Blocked cards stay visible but cannot be clicked, so neither OnClicked nor
                // OnCardClickedEvent fires for them.
                if (_button != null) _button.interactable = false;
            }
            else
            {
                if (_button != null) _button.interactable = true;
            }
        }

        private void OnClicked()
        {
            if (_juiceElement != null)
            {
                _juiceElement.PlayPunch();
            }

            // Listeners receive the card itself, so they can read its quest, save data and
            // completion state.
            OnCardClickedEvent?.Invoke(this);
        }
    }
}
