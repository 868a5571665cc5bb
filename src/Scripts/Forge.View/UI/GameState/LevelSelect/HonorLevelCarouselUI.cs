/*
 * Builds a looping coverflow carousel of level cards, lets the player step, drag or click through
 * it and pick a difficulty, then starts the Gameplay scene. Initialize spawns one slot and card
 * per level and focuses the last unlocked level. UpdateTargetPosition turns the unbounded
 * _virtualIndex into a target scroll x, raises OnLevelSelected and refreshes the difficulty label.
 * Each frame, Update eases the content container toward that target and lays out every slot with
 * wrapped positions, distance-based scale and sort order. StartSelectedLevel checks level and
 * difficulty locks, writes them into the current run save and loads the scene.
 */
using DG.Tweening;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.GameMode;
using Forge.Core.Systems;
using Forge.Core.Systems.GameState;
using Forge.Core.Data.Quests;
using Forge.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Forge.View.UI.GameState.LevelSelect
{
    public class HonorLevelCarouselUI : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        #region FIELDS & PROPERTIES

        [Header("Configuration")]
        [SerializeField] private HonorLevelDatabaseSO _levelDatabase;
        [SerializeField] private HonorDifficultyDatabaseSO _difficultyDatabase;
        [SerializeField] private QuestDatabaseSO _questDatabase;
        [SerializeField] private HonorLevelCardAdapter _cardPrefab;
        [SerializeField] private RectTransform _contentContainer;
        
        [Header("Coverflow Settings")]
        [SerializeField] private float _spacing = 350f;
        [SerializeField] private float _scaleUnselected = 0.75f;
        [SerializeField] private float _scaleSelected = 1.15f;
        [SerializeField] private float _smoothTime = 0.1f;
        [SerializeField] private float _dragThreshold = 50f;
        [SerializeField] private int _baseCanvasSortOrder = 10;
        [SerializeField] private int _maxVisibleCards = 5;
        /// <summary>
        /// The two lists are parallel. Entry i of each belongs to level i of the database, and each
        /// card is a child of its slot, so moving or scaling a slot carries its card along.
        /// </summary>
        private List<HonorLevelCardAdapter> _cards = new List<HonorLevelCardAdapter>();
        private List<RectTransform> _slots = new List<RectTransform>();
        private int _maxUnlockedLevel = 1;

        [Header("Events")]
        public Action<HonorLevelConfigSO, int> OnLevelSelected;
        
        [Header("Difficulty UI")]
        public TextMeshProUGUI DifficultyNameText;
        public DifficultyTooltipTrigger DifficultyTooltip;
        
        /// <summary>
        /// Kept across level changes and clamped into the difficulty database range whenever the
        /// label refreshes.
        /// </summary>
        private int _currentDifficultyIndex = 0;
        /// <summary>
        /// Recomputed by UpdateDifficultyUI as the highest MaxDifficultyUnlocked over every
        /// progression entry in the profile. It stays 0 without a profile, and StartSelectedLevel
        /// refuses any difficulty above it.
        /// </summary>
        private int _maxDifficultyIndexForCurrentMap = 0;

        #endregion

        #region PRIVATE FIELDS (HONOR MODE)
        
        /// <summary>
        /// Unbounded and may be negative or exceed the level count. The target scroll is
        /// -_virtualIndex * _spacing, and GetActualIndex wraps it, so with 4 levels a value of -1
        /// selects level 3.
        /// </summary>
        private int _virtualIndex = 0; 
        private float _targetPositionX = 0f;
        /// <summary>
        /// SmoothDamp's velocity state. It must persist between frames for the easing to stay
        /// continuous.
        /// </summary>
        private float _currentVelocityX = 0f;

        private bool _isDragging = false;
        /// <summary>
        /// Screen x of the pointer when the drag began. Both OnDrag and OnEndDrag measure the drag
        /// from it.
        /// </summary>
        private float _dragStartX;

        #endregion

        #region UNITY EVENT FUNCTIONS

        private void Start()
        {
            // Initialize is also public. Calling it again rebuilds every slot and card from the
            // databases.
            Initialize();
        }
        
        #endregion

        #region HONOR MODE CORE LOGIC

        public void Initialize()
        {
            // Without a save profile, the default of 1 is kept.
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                _maxUnlockedLevel = SaveManager.Instance.CurrentProfile.UnlockedHonorLevels;
            }

            // Clear old cards and slots
            foreach (Transform child in _contentContainer) Destroy(child.gameObject);
            // The lists are cleared together with the container's children so that indices restart
            // at 0 for the new cards.
            _cards.Clear();
            _slots.Clear();

            // Circular mode: pre-spawn all levels into looping slots
            for (int i = 0; i < _levelDatabase.Count; i++)
            {
                // Create Slot container
                GameObject slotGO = new GameObject($"Slot_{i}", typeof(RectTransform));
                RectTransform slotRT = slotGO.GetComponent<RectTransform>();
                slotRT.SetParent(_contentContainer, false);
                _slots.Add(slotRT);

                // Target Parent is now the Slot itself!
                HonorLevelCardAdapter card = Instantiate(_cardPrefab, slotRT);
                
                // Lock state and demo blocking are evaluated once here. Cards keep them until
                // Initialize runs again.
                var unlockResult = EvaluateLevelUnlockCondition(_levelDatabase.Levels[i]);
                bool isDemoBlocked = Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsLevelBlocked(_levelDatabase.Levels[i]);
                
                // Each card gets its index and OnLevelCardSelected, so a click reports which level
                // was pressed.
                card.Setup(_levelDatabase.Levels[i], unlockResult.Unlocked, unlockResult.Requirement, i, OnLevelCardSelected, isDemoBlocked);
                _cards.Add(card);

                // Update CardInteraction to use the Slot as the target hand position so swooshing works perfectly!
                var interaction = card.GetComponent<CraftCards.CardInteraction>();
                if (interaction != null)
                {
                    // Gives the card a starting target at its slot. UpdateCardsCoverflow refreshes
                    // this target every frame.
                    interaction.TargetHandPosition = slotRT.position;
                    interaction.TargetHandRotation = slotRT.rotation;
                }
            }
            // Start by focusing on the highest unlocked level
            int startLevelIndex = 0;
            // Scans from the last level backwards, and the first unlocked level found becomes the
            // start. If none is unlocked, level 0 is kept. Demo blocking is not considered here.
            for (int i = _levelDatabase.Count - 1; i >= 0; i--)
            {
                if (EvaluateLevelUnlockCondition(_levelDatabase.Levels[i]).Unlocked) 
                {
                    startLevelIndex = i;
                    break;
                }
            }
            _virtualIndex = startLevelIndex;
            // Only the target is set, so Update slides the container from its current position to
            // the start level.
            UpdateTargetPosition();
        }

        private void Update()
        {
            // During a drag OnDrag sets the position directly, so the easing is paused to avoid
            // fighting it.
            if (!_isDragging)
            {
                float newX = Mathf.SmoothDamp(_contentContainer.anchoredPosition.x, _targetPositionX, ref _currentVelocityX, _smoothTime);
                _contentContainer.anchoredPosition = new Vector2(newX, _contentContainer.anchoredPosition.y);
            }

            // Layout runs even while dragging, so scale and order follow the finger live.
            UpdateCardsCoverflow();
        }

        private void UpdateCardsCoverflow()
        {
            if (_cards.Count == 0) return;
            // Scroll offset of the view centre in content units. It grows as the container moves
            // left.
            float contWorldX = -_contentContainer.anchoredPosition.x;
            float N = _cards.Count;
            float totalFullWidth = N * _spacing;
            float[] slotDistances = new float[_slots.Count];
            for (int i = 0; i < _slots.Count; i++)
            {
                RectTransform slotRT = _slots[i];
                var cardInteraction = _cards[i].GetComponent<CraftCards.CardInteraction>();
                float rawX = i * _spacing - contWorldX;
                // Wraps the slot's offset from the centre into about ±half the total width. For
                // example, with 5 cards, spacing 350 (total 1750) and offset 0, slot 4 has rawX
                // 1400, Round(0.8) = 1, so baseX = -350: the last card sits just left of the
                // first, closing the loop.
                float baseX = rawX - totalFullWidth * Mathf.Round(rawX / totalFullWidth);
                // Adding the scroll offset back places the slot in container space, so after the
                // container's own offset it appears baseX from the centre.
                float newX = contWorldX + baseX;
                
                float dist = Mathf.Abs(baseX);
                slotDistances[i] = dist;
                float distNorm = dist / _spacing;
                Mathf.Clamp01(distNorm);
                // Unclamped interpolation keeps shrinking past one spacing. With scales 1.15 and
                // 0.75, distNorm 0 gives 1.15, distNorm 1 gives 0.75 and distNorm 2 gives 0.35.
                float scale = Mathf.LerpUnclamped(_scaleSelected, _scaleUnselected, distNorm);
                // _maxVisibleCards / 2 is integer division: 5 gives 2. Beyond 2 spacings, the
                // scale fades toward 0 over the next spacing, so distNorm 2.5 halves it. Up to and
                // including 2 spacings, it is floored at 0.4, so distNorm 2 shows at 0.4 rather
                // than 0.35.
                if (distNorm > _maxVisibleCards / 2)
                {
                    float overflow = distNorm - (_maxVisibleCards / 2);
                    scale = Mathf.Lerp(scale, 0f, Mathf.Clamp01(overflow));
                }
                else
                {
                    scale = Mathf.Max(0.4f, scale);
                }
                
                // The unclamped interpolation can go below zero far from the centre, and this
                // keeps the scale non-negative.
                scale = Mathf.Max(0f, scale);
                slotRT.localScale = new Vector3(scale, scale, 1f);
                float newY = 0f;
                slotRT.anchoredPosition = new Vector2(newX, newY);
                if (cardInteraction != null)
                {
                    // Read after the anchored position is set so that the world position reflects
                    // this frame's layout. The card's interaction then moves toward its slot.
                    cardInteraction.TargetHandPosition = slotRT.position;
                    cardInteraction.TargetHandRotation = slotRT.rotation;
                }
            }
            SortSlotsByDepth(slotDistances);
        }

        private void SortSlotsByDepth(float[] distances)
        {
            // Slots are ordered farthest first and each is moved to last sibling in turn, so the
            // centred slot ends last and draws on top in the hierarchy. OrderByDescending is
            // stable, so slots at equal distance keep their list order.
            var sortedSlots = _slots.Select((slot, index) => new { Slot = slot, Index = index, Distance = distances[index] }).OrderByDescending(x => x.Distance).ToList();
            foreach (var item in sortedSlots)
            {
                item.Slot.SetAsLastSibling();
                var cardInteraction = _cards[item.Index].GetComponent<CraftCards.CardInteraction>();
                if (cardInteraction != null)
                {
                    float distNorm = item.Distance / _spacing;
                    // The cast truncates the product: distNorm 0 gives a bonus of 30 (order 40
                    // with base 10), distNorm 1 gives 20, and distNorm 3.5 gives -5, which
                    // Mathf.Max raises to 0, leaving just the base order.
                    int depthBonus = 30 - (int)(distNorm * 10f); 
                    int sortOrder = _baseCanvasSortOrder + Mathf.Max(0, depthBonus);
                    cardInteraction.SetBaseSortingOrder(sortOrder);
                    Canvas fallbackCanvas = _cards[item.Index].GetComponent<Canvas>();
                    if (fallbackCanvas != null)
                    {
                        // The override makes the card's own sorting order take effect over its
                        // parent canvas order. This only runs for cards that have a
                        // CardInteraction.
                        fallbackCanvas.overrideSorting = true;
                        fallbackCanvas.sortingOrder = sortOrder;
                    }
                }
            }
        }

        private void UpdateTargetPosition()
        {
            // For example, virtual index 3 with spacing 350 gives a target of -1050.
            _targetPositionX = -(_virtualIndex * _spacing);
            
            int actualIndex = GetActualIndex();
            // With an empty or missing level database, only the target changes: no event fires and
            // the difficulty label is not refreshed.
            if (_levelDatabase != null && _levelDatabase.Count > 0)
            {
                OnLevelSelected?.Invoke(_levelDatabase.Levels[actualIndex], actualIndex);
                UpdateDifficultyUI();
            }
        }

        #endregion

        #region DIFFICULTY UI LOGIC

        private void UpdateDifficultyUI()
        {
            // With no difficulty entries, the label and tooltip keep whatever they showed before.
            if (_difficultyDatabase == null || _difficultyDatabase.Count == 0) return;

            // Highest difficulty unlocked across the profile's level progressions
            _maxDifficultyIndexForCurrentMap = 0;
            
            HonorLevelConfigSO currentConfig = GetCurrentSelectedConfig();
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null && currentConfig != null)
            {
                var progression = SaveManager.Instance.CurrentProfile.LevelProgressions;
                // Every progression entry counts, whatever its level, and currentConfig is only
                // checked for being non-null.
                foreach (var p in progression)
                {
                    if (p.MaxDifficultyUnlocked > _maxDifficultyIndexForCurrentMap)
                    {
                        _maxDifficultyIndexForCurrentMap = p.MaxDifficultyUnlocked;
                    }
                }
            }

            // Keep the selected difficulty within the database range
            _currentDifficultyIndex = Mathf.Clamp(_currentDifficultyIndex, 0, _difficultyDatabase.Count - 1);

            HonorDifficultyConfigSO config = _difficultyDatabase.GetDifficulty(_currentDifficultyIndex);
            if (config != null)
            {
                if (DifficultyNameText != null)
                {
                    DifficultyNameText.text = config.DifficultyName.Loc();
                    
                    // A locked difficulty stays selectable and is only greyed out. The lock is
                    // enforced in StartSelectedLevel.
                    bool isLocked = _currentDifficultyIndex > _maxDifficultyIndexForCurrentMap;
                    DifficultyNameText.color = isLocked ? Color.gray : Color.white;
                }

                if (DifficultyTooltip != null)
                {
                    DifficultyTooltip.Setup(config);
                }
            }
        }

        public void NextDifficulty()
        {
            if (_difficultyDatabase == null) return;
            
            // Stops at the last difficulty without wrapping.
            if (_currentDifficultyIndex < _difficultyDatabase.Count - 1)
            {
                _currentDifficultyIndex++;
                UpdateDifficultyUI();
            }
        }

        public void PreviousDifficulty()
        {
            // Stops at 0 without wrapping.
            if (_currentDifficultyIndex > 0)
            {
                _currentDifficultyIndex--;
                UpdateDifficultyUI();
            }
        }
        #endregion

        #region CAROUSEL NAVIGATION

        public void SnapToVirtualIndex(int vIndex)
        {
            _virtualIndex = vIndex;
            // Only the target changes, so the container still glides there through SmoothDamp in
            // Update.
            UpdateTargetPosition();
        }

        public void NextLevel()
        {
            // Neither this nor PreviousLevel bounds the index, and GetActualIndex wraps it, so the
            // carousel loops endlessly.
            _virtualIndex++;
            UpdateTargetPosition();
        }

        public void PreviousLevel()
        {
            _virtualIndex--;
            UpdateTargetPosition();
        }

        private void OnLevelCardSelected(HonorLevelConfigSO config, int index)
        {
            int currentActual = GetActualIndex();
            // Clicking the centred card starts it, and clicking any other card scrolls to it.
            if (currentActual == index)
            {
                StartSelectedLevel();
            }
            else
            {
                int N = _cards.Count;
                int diff = index - currentActual;
                int halfN = N / 2;
                // Takes the shorter way round the loop. With 5 cards, moving from 0 to 4 gives
                // diff 4 > 2, so it becomes -1, one step left. With 4 cards, moving from 0 to 2
                // stays +2 because 2 is not greater than halfN.
                if (diff > halfN) diff -= N;
                if (diff < -halfN) diff += N;

                _virtualIndex += diff;
                UpdateTargetPosition();
            }
        }

        public int GetActualIndex()
        {
            if (_cards.Count == 0) return 0;
            
            // C#'s % keeps the dividend's sign: -1 % 5 is -1, and adding 5 gives 4.
            int actual = _virtualIndex % _cards.Count;
            if (actual < 0) actual += _cards.Count;
            
            return actual;
        }

        #endregion

        #region UNLOCK CONDITION LOGIC

        /// <summary>
        /// Returns whether the level is open and, when it is not, a localized reason, or an empty
        /// string when open. A null config counts as locked, AlwaysUnlocked needs no profile, and
        /// an unhandled condition type falls through to the unknown message.
        /// </summary>
        private (bool Unlocked, string Requirement) EvaluateLevelUnlockCondition(HonorLevelConfigSO config)
        {
            if (config == null) return (false, "");
            if (config.UnlockCondition == LevelUnlockConditionType.AlwaysUnlocked)
                return (true, "");

            if (SaveManager.Instance == null || SaveManager.Instance.CurrentProfile == null)
                return (false, "ui_locked_no_profile".Loc());

            var profile = SaveManager.Instance.CurrentProfile;

            if (config.UnlockCondition == LevelUnlockConditionType.RequireQuestCompleted)
            {
                // A quest condition with no quest id counts as met.
                if (string.IsNullOrEmpty(config.RequiredQuestId))
                    return (true, "");

                if (profile.CompletedProfileQuests.Contains(config.RequiredQuestId))
                    return (true, "");

                // Fetch localized name from database
                string questName = config.RequiredQuestId;
                // The serialized quest database is preferred over the QuestManager's, and the raw
                // quest id is shown when no title is found.
                var qdb = _questDatabase != null ? _questDatabase : QuestManager.Instance?.QuestDatabase;
                if (qdb != null)
                {
                    var quest = qdb.GetQuestById(config.RequiredQuestId);
                    if (quest != null && !string.IsNullOrEmpty(quest.TitleLocKey)) 
                    {
                        questName = quest.TitleLocKey.Loc();
                    }
                }

                // The quest name fills the first placeholder of the localized template.
                return (false, string.Format("ui_locked_req_quest".Loc(), questName));
            }
            else if (config.UnlockCondition == LevelUnlockConditionType.RequirePreviousMapDifficulty)
            {
                if (config.RequiredMap == null)
                    return (true, "");

                // Find the progression for the required map
                var progression = profile.LevelProgressions.FirstOrDefault(p => p.LevelId == config.RequiredMap.LevelName);
                
                // Reaching the required index is enough: a requirement of 2 is met by a
                // progression whose maximum is 2.
                if (progression != null && progression.MaxDifficultyUnlocked >= config.RequiredDifficultyIndex)
                {
                    return (true, "");
                }

                string mapName = config.RequiredMap.LevelName;
                // This literal is shown when the database or its entry for the required index is
                // missing.
                string diffName = "Difficulty";
                if (_difficultyDatabase != null)
                {
                    var diffConfig = _difficultyDatabase.GetDifficulty(config.RequiredDifficultyIndex);
                    if (diffConfig != null) diffName = diffConfig.DifficultyName.Loc();
                }
                
                // The template takes the map name first and the difficulty name second.
                return (false, string.Format("ui_locked_req_map".Loc(), mapName, diffName));
            }

            return (false, "ui_locked_unknown".Loc());
        }

        public bool IsCurrentLevelUnlocked()
        {
            var config = GetCurrentSelectedConfig();
            // Demo blocking is checked before the unlock condition, and either one can lock the
            // level.
            if (Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsLevelBlocked(config)) return false;
            return EvaluateLevelUnlockCondition(config).Unlocked;
        }
        
        /// <summary> Returns the config of the currently visible/selected level in the carousel. </summary>
        public HonorLevelConfigSO GetCurrentSelectedConfig()
        {
            int currentActual = GetActualIndex();
            // Returns null when no level database is set or the wrapped index is outside it.
            if (_levelDatabase != null && currentActual >= 0 && currentActual < _levelDatabase.Count)
            {
                return _levelDatabase.Levels[currentActual];
            }
            return null;
        }
        #endregion

        #region DRAG HANDLERS & START

        public void OnBeginDrag(PointerEventData eventData)
        {
            _isDragging = true;
            // Screen-space pointer x. OnDrag adds the difference straight to the scroll position.
            _dragStartX = eventData.position.x;
        }

        public void OnDrag(PointerEventData eventData)
        {
            float drag = eventData.position.x - _dragStartX;
            // The offset is applied to the target position rather than to where the container was
            // when the drag began.
            _contentContainer.anchoredPosition = new Vector2(_targetPositionX + drag, _contentContainer.anchoredPosition.y);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _isDragging = false;

            float drag = eventData.position.x - _dragStartX;
            // Current scroll expressed in slots: an anchored x of -1225 with spacing 350 gives
            // 3.5.
            float currentRawOffset = -_contentContainer.anchoredPosition.x / _spacing;

            if (Mathf.Abs(drag) > _dragThreshold)
            {
                // A long drag picks the neighbour in its direction. Starting at index 3 (x -1050),
                // a drag of +100 leaves an offset of 2.71, and Floor gives 2, while a drag to the
                // left uses Ceil to move forward. A drag within the threshold rounds back to the
                // nearest slot, so +30 gives 2.91, which rounds to 3.
                if (drag > 0) _virtualIndex = Mathf.FloorToInt(currentRawOffset);
                else _virtualIndex = Mathf.CeilToInt(currentRawOffset);
            }
            else
            {
                _virtualIndex = Mathf.RoundToInt(currentRawOffset);
            }

            UpdateTargetPosition();
        }

        public void StartSelectedLevel()
        {
            // Lock checks happen before anything is saved or loaded.
            if (!IsCurrentLevelUnlocked())
            {
                Debug.Log("<color=yellow>[HonorLevelCarousel]</color> Level is locked!");
                return;
            }

            // Limit difficulty selection
            if (_currentDifficultyIndex > _maxDifficultyIndexForCurrentMap)
            {
                 Debug.Log("<color=yellow>[HonorLevelCarousel]</color> Difficulty is locked for this level!");
                 return;
            }

            int actual = GetActualIndex();

            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
            {
                // The chosen level and difficulty are written into the run save before the scene
                // changes.
                SaveManager.Instance.CurrentRun.CurrentHonorLevelIndex = actual;
                SaveManager.Instance.CurrentRun.CurrentDifficultyIndex = _currentDifficultyIndex;
                SaveManager.Instance.SaveCurrentRun(true);
            }
            if (_levelDatabase != null && actual < _levelDatabase.Count)
            {
                Debug.Log($"<color=green>[HonorLevelCarousel]</color> Starting Level: {_levelDatabase.Levels[actual].LevelName}");
            }
            
            string targetScene = "Gameplay"; 

            // The LoadingManager is used when present, and otherwise the scene loads directly
            // through SceneManager.
            if (LoadingManager.Instance != null)
            {
                LoadingManager.Instance.LoadScene(targetScene, true);
            }
            else
            {
                SceneManager.LoadScene(targetScene);
            }
        }

        #endregion
    }
}
