/*
 * Queues quests reported by the quest manager's completion event and shows them one at a time in a
 * popup. HandleQuestCompleted enqueues each quest and starts ProcessQueueCoroutine only when no
 * drain is running; that coroutine runs DisplayQuestCoroutine for each queued quest in turn, with
 * a short gap between them. Each display fills in the title, description and an icon taken from
 * the first reward, animates in through the scroll effect or a fade-and-slide, holds, then
 * animates out. Awake must run first, because it captures the resting position that every slide
 * starts from or returns to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.Data;
using Forge.Core.Data.Quests;
using Forge.Core.Localization;
using Forge.Core.Systems.GameState;
using Forge.View.UI.Juice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Quests
{
    /// <summary>
    /// Quest completion notification popup that slides in from the top.
    /// Shows quest title, description and reward icon with animations and audio.
    /// </summary>
    public class QuestNotificationUI : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// Inspector references take precedence; Awake fills this from the same GameObject only
        /// when it is left empty.
        /// </summary>
        [SerializeField] private RectTransform _panelRect;
        [SerializeField] private TextMeshProUGUI _questNameText;
        [SerializeField] private TextMeshProUGUI _questObjectiveText;
        [SerializeField] private Image _questIcon;
        [SerializeField] private UIJuiceElement _juiceElement;
        [SerializeField] private UIScrollUnrollEffect _scrollEffect;

        [Header("Databases for Auto Icons")]
        [SerializeField] private Forge.Core.Systems.Synergy.SynergyDatabaseSO _synergyDatabase;
        [SerializeField] private Forge.Core.Data.HonorMode.HonorLevelDatabaseSO _levelDatabase;
        [SerializeField] private Forge.Core.Data.AdvisorDatabaseSO _advisorDatabase;

        [Header("Animation Settings")]
        [SerializeField] private float _displayDuration = 3.5f;
        [SerializeField] private float _animationDuration = 0.4f;
        [SerializeField] private Vector2 _slideOffset = new Vector2(0, 150f);

        [Header("Audio")]
        [SerializeField] private AudioCueSO _notificationSound;

        /// <summary>
        /// Guards against a second drain coroutine; it is true from the first step of
        /// ProcessQueueCoroutine until the queue empties or the component is disabled.
        /// </summary>
        private bool _isDisplaying = false;
        /// <summary>
        /// Resting anchored position captured once in Awake; slide-in starts offset from it and
        /// ends on it.
        /// </summary>
        private Vector2 _originalPosition;
        /// <summary>
        /// Holds the latest show sequence so it can be killed before the next show starts or on
        /// disable; the hide sequence is not stored here.
        /// </summary>
        private Tween? _currentTween;
        /// <summary>
        /// FIFO of completed quests waiting to be shown; entries survive disable, so leftovers
        /// appear after the next completion restarts the drain.
        /// </summary>
        private Queue<QuestSO> _questQueue = new Queue<QuestSO>();

        private void Awake()
        {
            if (_panelRect == null)
            {
                _panelRect = GetComponent<RectTransform>();
            }

            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            // Read before any animation moves the panel, so later slides return to the designed
            // layout position.
            _originalPosition = _panelRect.anchoredPosition;

            // Start hidden
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
        }

        private void OnEnable()
        {
            // Subscribe to quest completion events
            if (Forge.Core.Systems.GameState.QuestManager.Instance != null)
            {
                // Subscribes only if the manager instance already exists at enable time; nothing
                // in this class attaches the handler later.
                Forge.Core.Systems.GameState.QuestManager.Instance.OnQuestCompleted += HandleQuestCompleted;
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from quest events
            if (Forge.Core.Systems.GameState.QuestManager.Instance != null)
            {
                Forge.Core.Systems.GameState.QuestManager.Instance.OnQuestCompleted -= HandleQuestCompleted;
            }

            // Resetting the flag lets the next completion start a fresh drain instead of assuming
            // one is still running.
            _currentTween?.Kill();
            _isDisplaying = false;
            _canvasGroup.alpha = 0f;
        }

        /// <summary>
        /// Handle quest completion event by adding to the queue.
        /// </summary>
        private void HandleQuestCompleted(QuestSaveData saveData, QuestSO questData)
        {
            // Null quests are dropped so the display code can dereference quest without checks.
            if (questData == null)
            {
                return;
            }

            _questQueue.Enqueue(questData);

            // StartCoroutine runs the coroutine synchronously up to its first yield, so
            // _isDisplaying is already true on return; three completions in one frame therefore
            // start one drain and queue the other two.
            if (!_isDisplaying)
            {
                StartCoroutine(ProcessQueueCoroutine());
            }
        }

        /// <summary>
        /// Coroutine to process the queued notifications.
        /// </summary>
        private IEnumerator ProcessQueueCoroutine()
        {
            _isDisplaying = true;

            while (_questQueue.Count > 0)
            {
                var nextQuest = _questQueue.Dequeue();
                // Waits for the whole show, hold and hide of one notification before dequeuing the
                // next.
                yield return StartCoroutine(DisplayQuestCoroutine(nextQuest));
                // 0.2 s pause so consecutive popups read as separate notifications.
                yield return new WaitForSeconds(0.2f); // Gap between notifications
            }

            _isDisplaying = false;
        }

        /// <summary>
        /// Coroutine to handle the display and hiding of a single notification.
        /// </summary>
        private IEnumerator DisplayQuestCoroutine(QuestSO quest)
        {
            // Update UI content
            if (_questNameText != null)
            {
                _questNameText.text = quest.TitleLocKey.Loc();
            }

            if (_questObjectiveText != null)
            {
                _questObjectiveText.text = GetSmartDescription(quest);
            }

            if (_questIcon != null)
            {
                // Only the first reward decides the icon: an explicit RewardIcon wins; otherwise
                // the reward type picks a database or manager lookup, and any failed lookup leaves
                // the icon null.
                Sprite? displayIcon = null;
                if (quest.Rewards.Count > 0)
                {
                    var reward = quest.Rewards[0];

                    if (reward.RewardIcon != null)
                    {
                        displayIcon = reward.RewardIcon;
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockCosmetic)
                    {
                        // Prefers the id on the attached cosmetic reward and falls back to the
                        // generic RewardId.
                        string cosmeticId = reward.CosmeticReward != null
                            ? reward.CosmeticReward.CosmeticId
                            : reward.RewardId;

                        if (Forge.Core.Systems.Cosmetics.CosmeticManager.Instance != null)
                        {
                            var cosmetic = Forge.Core.Systems.Cosmetics.CosmeticManager.Instance.GetCosmeticById(cosmeticId);
                            if (cosmetic != null)
                            {
                                displayIcon = cosmetic.CosmeticSprite;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockSynergy)
                    {
                        if (_synergyDatabase != null)
                        {
                            var synergyDef = _synergyDatabase.GetById(reward.RewardId);
                            if (synergyDef != null)
                            {
                                displayIcon = synergyDef.Icon;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockAdvisor)
                    {
                        if (_advisorDatabase != null)
                        {
                            var advisor = _advisorDatabase.GetAdvisorById(reward.RewardId);
                            if (advisor != null)
                            {
                                displayIcon = advisor.Portrait;
                            }
                        }
                    }
                    else if (reward.RewardType == QuestRewardType.UnlockLevel)
                    {
                        if (_levelDatabase != null)
                        {
                            // Match the reward's target level by asset name or level name
                            var lvlDef = System.Linq.Enumerable.FirstOrDefault(_levelDatabase.Levels, l =>
                                l != null && (l.name.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase) ||
                                              l.LevelName.Equals(reward.RewardId, System.StringComparison.OrdinalIgnoreCase)));

                            if (lvlDef != null)
                            {
                                displayIcon = lvlDef.CardArtwork;
                            }
                        }
                    }
                }

                _questIcon.sprite = displayIcon;
                // Hiding the Image when no sprite was found stops Unity from drawing a plain white
                // rectangle.
                _questIcon.enabled = displayIcon != null;
            }

            // Cancel any existing animation
            _currentTween?.Kill();

            var sequence = DOTween.Sequence();
            _currentTween = sequence;

            // Scroll path: 0.1 s fade-in, then OpenScroll, then wait its open duration. Slide
            // path: jump to original + offset, e.g. (0,150) above rest, then fade and move back
            // together over 0.4 s with an OutBack overshoot.
            if (_scrollEffect != null)
            {
                sequence.Append(_canvasGroup.DOFade(1f, 0.1f))
                        .AppendCallback(() => _scrollEffect.OpenScroll())
                        .AppendInterval(_scrollEffect.GetOpenDuration());
            }
            else
            {
                _panelRect.anchoredPosition = _originalPosition + _slideOffset;
                _canvasGroup.alpha = 0f;
                sequence.Join(_canvasGroup.DOFade(1f, _animationDuration));
                sequence.Join(_panelRect.DOAnchorPos(_originalPosition, _animationDuration).SetEase(Ease.OutBack));
            }

            // Linking kills the sequence if this GameObject is destroyed, so it never touches
            // destroyed components.
            sequence.SetLink(gameObject);

            if (_notificationSound != null)
            {
                // Both branches give a zero delay, so the sound plays as the entrance begins.
                DOVirtual.DelayedCall(_scrollEffect != null ? 0f : 0f, () =>
                {
                    AudioManager.Instance?.PlayUI(_notificationSound);
                }).SetLink(gameObject);
            }

            if (_juiceElement != null)
            {
                // Punch lands as the entrance settles: after the scroll's open duration, or at 80%
                // of the slide, 0.4 × 0.8 = 0.32 s.
                DOVirtual.DelayedCall(_scrollEffect != null ? _scrollEffect.GetOpenDuration() : _animationDuration * 0.8f, () =>
                {
                    _juiceElement.PlayPunch();
                }).SetLink(gameObject);
            }

            // Wait for the slide-in to complete, then stay visible
            yield return sequence.WaitForCompletion();

            // Wait for display duration
            yield return new WaitForSeconds(_displayDuration);

            // Animate out
            var hideSequence = DOTween.Sequence();

            // Exit mirrors entry: close the scroll and wait its duration, then a 0.1 s fade-out;
            // or fade while sliding away.
            if (_scrollEffect != null)
            {
                hideSequence.AppendCallback(() => _scrollEffect.CloseScroll())
                            .AppendInterval(_scrollEffect.GetCloseDuration())
                            .Append(_canvasGroup.DOFade(0f, 0.1f));
            }
            else
            {
                hideSequence.Join(_canvasGroup.DOFade(0f, _animationDuration));
                // Moves half the offset the opposite way, e.g. original − (0,75), with InBack, so
                // the popup leaves past its rest point.
                hideSequence.Join(_panelRect.DOAnchorPos(_originalPosition - _slideOffset * 0.5f, _animationDuration).SetEase(Ease.InBack));
            }

            // Linked like the show sequence so destroying the object stops the hide animation too.
            hideSequence.SetLink(gameObject);

            yield return hideSequence.WaitForCompletion();

            // Reset to original position for the next display if we moved it
            if (_scrollEffect == null)
            {
                // Only the slide path moves the panel, so only it needs resetting before the next
                // notification.
                _panelRect.anchoredPosition = _originalPosition;
            }
        }

        /// <summary>
        /// Returns the quest's formatted description.
        /// </summary>
        private string GetSmartDescription(QuestSO quest)
        {
            // A null quest yields an empty string; otherwise the quest formats its own
            // description, passed null.
            if (quest == null) return string.Empty;
            return quest.FormatDescription(null);
        }

    }
}
