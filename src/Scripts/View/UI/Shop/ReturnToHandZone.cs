using Forge.Core.Data;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.Interaction;
using Forge.Core.Logic;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Bench;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Audio;

namespace Forge.View.UI.Shop
{
    /// <summary>
    /// Zone that appears during combat/prep when dragging a unit from the board.
    /// Indicates that dropping the unit here will return it to the player's hand.
    /// Handles drop detection, hand size validation, and smooth fade animations.
    /// </summary>
    public class ReturnToHandZone : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private RectTransform _zoneRect;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TextMeshProUGUI _handCountText;

        [SerializeField] [Range(0f, 1f)] private float _visibleAlpha = 1f;
        [Header("Visibility settings")]
        [SerializeField] [Range(0f, 1f)] private float _hiddenAlpha = 0f;
        [SerializeField] private float _fadeDuration = 0.3f;

        [Header("Camera")]
        [SerializeField] private Camera _uiCamera;

        [Header("Audio")]
        [Tooltip("Som reproduzido ao retornar para a mão")]
        [SerializeField] private AudioCueSO _returnSound;
        [Tooltip("Som de erro quando a mão está cheia")]
        [SerializeField] private AudioCueSO _errorSound;

        public static ReturnToHandZone Instance { get; private set; }

        private Canvas _rootCanvas;
        private Tween _fadeTween;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_zoneRect == null)
                _zoneRect = GetComponent<RectTransform>();

            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();

            _rootCanvas = GetComponentInParent<Canvas>()?.rootCanvas;

            // Start hidden
            if (_canvasGroup != null)
                _canvasGroup.alpha = _hiddenAlpha;

            UpdateHandCountText();
        }

        private void OnEnable()
        {
            if (PlayerHandController.Instance != null)
            {
                PlayerHandController.Instance.OnCardAdded += UpdateHandCountText;
            }
        }

        private void OnDisable()
        {
            if (PlayerHandController.Instance != null)
            {
                PlayerHandController.Instance.OnCardAdded -= UpdateHandCountText;
            }
        }
        
        private void Update()
        {
            if (_canvasGroup != null && _canvasGroup.alpha > 0.01f)
            {
                UpdateHandCountText();
            }
        }

        public void UpdateHandCountText()
        {
            if (_handCountText == null || PlayerHandController.Instance == null)
                return;

            int current = PlayerHandController.Instance.CardCount;
            int max = PlayerHandController.Instance.MaxHandSize;

            _handCountText.text = $"{current} / {max}";

            if (current >= max)
                _handCountText.color = Color.red;
            else
                _handCountText.color = Color.white;
        }

        public void ShowZone()
        {
            if (_canvasGroup == null)
                return;

            _fadeTween?.Kill();
            _fadeTween = _canvasGroup.DOFade(_visibleAlpha, _fadeDuration)
                .SetEase(Ease.OutQuad);

            UpdateHandCountText();
        }

        public void HideZone()
        {
            if (_canvasGroup == null)
                return;

            _fadeTween?.Kill();
            _fadeTween = _canvasGroup.DOFade(_hiddenAlpha, _fadeDuration)
                .SetEase(Ease.InQuad);
        }

        /// <summary>
        /// Checks if a screen point is over this zone's RectTransform.
        /// </summary>
        public bool IsScreenPointOverZone(Vector2 screenPoint)
        {
            if (_zoneRect == null)
                return false;

            Camera cam = null;
            if (_rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = _rootCanvas.worldCamera ?? _uiCamera ?? Camera.main;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(
                _zoneRect,
                screenPoint,
                cam
            );
        }

        /// <summary>
        /// Attempts to return a unit from the board back to the player's hand.
        /// </summary>
        /// <param name="unitController">The UnitInteractionController being dropped.</param>
        /// <returns>True if returned to hand successfully, false if the hand was full or the unit could not be removed from the board.</returns>
        public bool TryReturnUnit(UnitInteractionController unitController)
        {
            if (unitController == null)
                return false;

            var unitEntity = unitController.UnitEntity;
            if (unitEntity == null)
                return false;

            // Check if player has hand capacity
            if (PlayerHandController.Instance == null)
                return false;

            if (PlayerHandController.Instance.IsHandFull)
            {
                unitController.TriggerInvalidMergeShake(0.3f, 0.15f);
                if (_errorSound != null)
                {
                    AudioManager.Instance?.PlayUI(_errorSound);
                }
                return false;
            }

            // Rule: Cannot send the last board unit to the hand when no usable unit cards are in hand
            int poolCount = 0;
            var handCards = PlayerHandController.Instance.CardsInHand;
            foreach (var card in handCards)
            {
                if (card == null)
                    continue;

                var adapter = card.GetComponent<ShopCardAdapter>();
                if (adapter != null && adapter.UnitStats != null && !adapter.IsLockedThisTurn)
                {
                    poolCount++;
                }
            }

            int boardCount = Forge.Core.Systems.Bench.BenchManager.Instance?.GetOccupiedSlotCount() ?? 0;
            if (boardCount <= 1 && poolCount == 0)
            {
                unitController.TriggerInvalidMergeShake(0.3f, 0.15f);
                if (_errorSound != null)
                {
                    AudioManager.Instance?.PlayUI(_errorSound);
                }
                return false;
            }

            // Attempt to add to hand (preserving all custom state and bonuses)
            bool added = PlayerHandController.Instance.AddUnitEntityToHand(unitEntity);
            if (added)
            {
                // Clear cursor feedback immediately
                CursorManager.Instance?.ClearOverride(unitController);

                // Unregister from board/field
                BenchManager.Instance?.UnregisterUnit(unitController);

                // Play return sound
                if (_returnSound != null)
                {
                    AudioManager.Instance?.PlayUI(_returnSound);
                }

                BattleEventBus.Instance?.TriggerUnitReturnedToHand(unitEntity);

                // Disable interaction while destroying
                unitController.SetInteractive(false);

                // Destroy board instance
                Destroy(unitController.gameObject, 0.1f);

                HideZone();
                return true;
            }

            return false;
        }
    }
}
