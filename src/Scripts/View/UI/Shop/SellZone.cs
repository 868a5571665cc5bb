using Forge.Core.Data;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.Interaction;
using Forge.Core.Logic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Audio;

namespace Forge.View.UI.Shop
{
    /// <summary>
    /// Drop zone for selling cards. Handles visual feedback when dragging cards over it.
    /// Calculates sell price based on card cost and triggers animations on successful sale.
    /// </summary>
    public class SellZone : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("References")]
        [SerializeField] private RectTransform _zoneRect;
        [SerializeField] private Image _zoneImage;
        [SerializeField] private Image _sellIcon;
        [SerializeField] private TextMeshProUGUI _sellPriceText;

        [Header("Colors")]
        [SerializeField] private Color _idleColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
        [SerializeField] private Color _hoverColor = new Color(1f, 0.85f, 0.2f, 0.8f);   // Gold tint
        [SerializeField] private Color _activeColor = new Color(0.2f, 0.9f, 0.3f, 0.9f);  // Green flash on sell

        [Header("Animation")]
        [SerializeField] private float _pulseScale = 1.08f;
        [SerializeField] private float _pulseDuration = 0.5f;
        [SerializeField] private float _sellFeedbackDuration = 0.4f;

        [Header("Camera")]
        [SerializeField] private Camera _uiCamera;

        [Header("Audio")]
        [Tooltip("Som reproduzido ao vender com sucesso (ex: som de moedas)")]
        [SerializeField] private AudioCueSO _sellSound;

        public static SellZone Instance { get; private set; }

        private bool _isHighlighted;
        private int _previewPrice;
        private Tween _pulseTween;
        private Tween _colorTween;

        private Canvas _rootCanvas;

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

            _rootCanvas = GetComponentInParent<Canvas>()?.rootCanvas;

            SetIdleState();
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;

            KillTweens();
        }

        // =============================================================================
        // DROP POINT
        // =============================================================================

        /// <summary>
        /// Called when a card is dropped on this zone (by IDropHandler interface).
        /// Validates the dragged object and attempts to sell it.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (eventData.pointerDrag == null)
                return;

            var card = eventData.pointerDrag.GetComponent<ShopCardAdapter>();

            if (card == null)
                return;

            // Only sell cards that are actually in the player's hand (not in the shop buffet)
            if (card.IsInShop)
            {
                return;
            }

            // Lock check — cards locked this turn cannot be sold
            if (card.IsLockedThisTurn)
            {
                return;
            }

            // Check if card is draggable or selectable
            var cardInteraction = card.GetComponent<CraftCards.CardInteraction>();
            if (cardInteraction != null && !cardInteraction.IsDragging)
            {
                return;
            }

            SellCard(card);
        }

        /// <summary>
        /// Calculates the sell price for a card, processes gold, and removes the card.
        /// </summary>
        public void SellCard(ShopCardAdapter card)
        {
            if (card == null)
                return;

            int price;
            string itemName;

            if (card.UnitStats != null)
            {
                price = CalculateAnySellPrice(card);
                itemName = card.UnitStats.UnitName;
            }
            else if (card.CardDef != null)
            {
                price = CalculateNonUnitSellPrice(card.CardDef);
                itemName = card.CardDef.EffectiveDisplayName;
            }
            else
            {
                return;
            }

            // Notify the visibility system of the sale
            PlayerHandController.Instance?.VisibilityController?.NotifySold();

            // Add gold via CurrencyManager
            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.AddGold(price, $"Venda: {itemName}");
            }

            // Clear cursor overrides while instances still exist
            CursorManager.Instance?.ClearOverride(card);
            CursorManager.Instance?.ClearOverride(PlayerHandController.Instance);

            // Remove card from hand
            PlayerHandController.Instance?.RemoveCard(card);

            // Play feedback effects on the zone itself
            PlaySellFeedback(price, itemName);
            
            // Check if transition should be unlocked after selling
            ShopManager.Instance?.NotifyCanCloseShopChanged();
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
        /// Attempts to sell a unit from the board (Battlefield).
        /// </summary>
        public bool TrySellUnit(UnitInteractionController unitController)
        {
            if (unitController == null)
                return false;

            // Clear cursor overrides while instance still exists
            CursorManager.Instance?.ClearOverride(unitController);

            var unitEntity = unitController.UnitEntity;
            if (unitEntity == null)
                return false;

            // Calculate gold value
            int price = UnitValueCalculator.CalculateSellValue(unitEntity);
            if (price <= 0)
                price = 1; // Min fallback

            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.AddGold(price, $"Venda: {unitEntity.Stats?.UnitName ?? "Unit"}");
            }
                
            // Unregister from grid/ battlefield
            BenchManager.Instance?.UnregisterUnit(unitController);

            // Play sell feedback
            string itemName = unitEntity.Stats?.UnitName ?? "Unidade";
            PlaySellFeedback(price, itemName);
            BattleEventBus.Instance?.TriggerUnitSold(unitEntity, price);

            // Cleanup GameObject
            unitController.SetInteractive(false);
            Destroy(unitController.gameObject, 0.1f);
            
            // Check if transition should be unlocked after selling
            ShopManager.Instance?.NotifyCanCloseShopChanged();
            
            return true;
        }

        /// <summary>
        /// Attempts to sell a non-unit card from the battlefield.
        /// </summary>
        public bool TrySellNonUnit(NonUnitInteractionController nonUnit)
        {
            if (nonUnit == null)
                return false;

            // Clear cursor overrides while instance still exists
            CursorManager.Instance?.ClearOverride(nonUnit);

            int price = nonUnit.SellValue;
            if (price <= 0)
                price = 1;

            string itemName = nonUnit.DisplayName;
            
            // Play sell feedback before the entity is sold
            PlaySellFeedback(price, itemName);

            nonUnit.Sell();
            
            // Check if transition should be unlocked after selling
            ShopManager.Instance?.NotifyCanCloseShopChanged();
            
            return true;
        }

        // =============================================================================
        // PRICE CALCULATION
        // =============================================================================

        /// <summary>
        /// Calculates the sell price from UnitStatsSO.
        /// </summary>
        public static int CalculateCardSellPrice(UnitStatsSO stats)
        {
            if (stats == null) return 0;
            int cost = stats.ShopCost > 0 ? stats.ShopCost : 3;
            return Mathf.Max(1, Mathf.CeilToInt(cost * 0.5f));
        }

        /// <summary>
        /// Calculates the sell price from a CardDefSO (for non-unit cards).
        /// </summary>
        public static int CalculateNonUnitSellPrice(CardDefSO cardDef)
        {
            if (cardDef == null) return 0;
            int cost = cardDef.EffectiveCost;
            float refundPct = cardDef.RefundPercent;
            return Mathf.Max(1, Mathf.CeilToInt(cost * refundPct));
        }

        /// <summary>
        /// Calculates the sell price from a ShopCardAdapter (either unit or non-unit).
        /// </summary>
        public static int CalculateAnySellPrice(ShopCardAdapter card)
        {
            if (card == null) return 0;

            if (card.UnitStats != null)
            {
                // Prefer UnitState.GoldInvested (synced with board/combat/placement) over UnitStatsSO.ShopCost
                if (card.HasUnitState && card.UnitState != null)
                {
                    int deployCost = card.UnitStats.ShopCost > 0 ? card.UnitStats.ShopCost : 3;
                    int invested = card.UnitState.GoldInvested > 0 ? card.UnitState.GoldInvested : deployCost;

                    // If unit has performed no absorptions, it is still a fresh Level 1 unit -> 50% refund
                    if (card.UnitState.TotalAbsorptions == 0)
                    {
                        return Mathf.Max(1, Mathf.RoundToInt(invested * 0.5f));
                    }
                    
                    // Trained unit - use the unified 85% market retention formula (on total invested base)
                    return Mathf.Max(1, Mathf.RoundToInt(invested * 0.85f));
                }
                return CalculateCardSellPrice(card.UnitStats);
            }

            if (card.CardDef != null)
            {
                return CalculateNonUnitSellPrice(card.CardDef);
            }

            return 0;
        }

        // =============================================================================
        // VISUAL STATES
        // =============================================================================

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (eventData.pointerDrag != null)
            {
                var card = eventData.pointerDrag.GetComponent<ShopCardAdapter>();
                if (card != null && !card.IsInShop && !card.IsLockedThisTurn)
                {
                    var cardInteraction = card.GetComponent<CraftCards.CardInteraction>();
                    if (cardInteraction != null && !cardInteraction.IsDragging)
                    {
                        return;
                    }
                    ShowPreview(CalculateAnySellPrice(card));
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HidePreview();
        }

        /// <summary>
        /// Shows unit price preview in realtime while dragging over the zone.
        /// </summary>
        public void ShowUnitSellPreview(UnitEntity unit)
        {
            if (unit == null) return;
            int price = UnitValueCalculator.CalculateSellValue(unit);
            ShowPreview(price);
        }

        /// <summary>
        /// Shows non-unit price preview in realtime while dragging over the zone.
        /// </summary>
        public void ShowNonUnitSellPreview(NonUnitInteractionController nonUnit)
        {
            if (nonUnit == null) return;
            ShowPreview(nonUnit.SellValue);
        }

        /// <summary>
        /// Shows the price preview when hovering a draggable card over the zone.
        /// </summary>
        public void ShowPreview(int price)
        {
            _isHighlighted = true;
            _previewPrice = price;

            if (_sellPriceText != null)
            {
                _sellPriceText.gameObject.SetActive(true);
                _sellPriceText.text = "ui_sell_price".Loc(price);
            }

            AnimateColor(_hoverColor);
            StartPulse();
        }

        public void HidePreview()
        {
            _isHighlighted = false;
            _previewPrice = 0;

            if (_sellPriceText != null)
                _sellPriceText.gameObject.SetActive(false);

            AnimateColor(_idleColor);
            StopPulse();
        }

        private void PlaySellFeedback(int goldAmount, string itemName)
        {
            // Play sell sound
            if (_sellSound != null)
            {
                AudioManager.Instance?.PlayUI(_sellSound);
            }

            // Brief green flash on the zone
            _zoneRect.DOKill();
            _zoneRect.DOPunchScale(Vector3.one * 0.15f, _sellFeedbackDuration, 2, 0.5f);
            AnimateColor(_activeColor);

            // Return to idle after feedback
            DOVirtual.DelayedCall(_sellFeedbackDuration, () =>
            {
                if (!_isHighlighted)
                    SetIdleState();
            });

            // Spawn floating gold text
            if (FloatingTextManager.Instance != null)
            {
                // Spawn near the bottom-center of the screen
                Vector3 worldPos = Camera.main != null
                    ? Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.2f, 10f))
                    : Vector3.zero;

                FloatingTextManager.Instance.SpawnFloatingText(
                    worldPos,
                    $"<color=#FFD700>+{goldAmount}G</color>",
                    Color.yellow,
                    1.2f
                );
            }
        }

        private void SetIdleState()
        {
            if (_zoneImage != null)
                _zoneImage.color = _idleColor;

            if (_sellIcon != null)
                _sellIcon.color = _idleColor;

            if (_sellPriceText != null)
                _sellPriceText.gameObject.SetActive(false);
        }

        // =============================================================================
        // TWEENS
        // =============================================================================

        private void AnimateColor(Color target)
        {
            _colorTween?.Kill();
            var seq = DOTween.Sequence();

            if (_zoneImage != null)
                seq.Join(_zoneImage.DOColor(target, 0.2f));
            if (_sellIcon != null)
                seq.Join(_sellIcon.DOColor(target, 0.2f));

            _colorTween = seq;
        }

        private void StartPulse()
        {
            StopPulse();

            if (_sellIcon != null)
            {
                _pulseTween = _sellIcon.rectTransform
                    .DOScale(Vector3.one * _pulseScale, _pulseDuration / 2f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetLink(_sellIcon.gameObject);
            }
        }

        private void StopPulse()
        {
            _pulseTween?.Kill();

            if (_sellIcon != null)
                _sellIcon.rectTransform.localScale = Vector3.one;
        }

        private void KillTweens()
        {
            _pulseTween?.Kill();
            _colorTween?.Kill();
            _zoneRect?.DOKill();
        }
    }
}
