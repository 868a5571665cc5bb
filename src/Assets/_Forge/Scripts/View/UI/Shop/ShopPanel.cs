/*
 * Drives the shop panel's reroll button, close button and shop-level label from three singletons:
 * ShopManager, CurrencyManager and ShopProgressionSystem. Start wires the buttons, subscribes to
 * their events and fills the texts. Clicks are forwarded straight to ShopManager. Reroll
 * affordability and close permission are recomputed every frame in Update as well as on events.
 * Cost and level texts change only on refresh, income, enable or progression events. The level
 * label plays a punch animation only when the progression config changes.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Localization;

namespace Forge.View.UI.Shop
{
    /// <summary>
    /// ShopPanel - Painel da loja.
    /// Exibe: Botão Reroll (com custo), Botão Fechar, Nível da loja.
    /// </summary>
    public class ShopPanel : MonoBehaviour
    {
        // ======================================================================
        // CONFIGURAÇÕES (SERIALIZED FIELDS)
        // ======================================================================
        [Header("Buttons")]
        [SerializeField] private UnityEngine.UI.Button _rerollButton;
        [SerializeField] private UnityEngine.UI.Button _closeButton;

        [Header("Reroll Display")]
        [SerializeField] private TextMeshProUGUI _rerollCostText;
        [SerializeField] private UnityEngine.UI.Image _rerollButtonImage;

        [Header("Close Button Display")]
        [SerializeField] private UnityEngine.UI.Image _closeButtonImage;

        [Header("Shop Level Info")]
        [SerializeField] private TextMeshProUGUI _shopLevelText;

        [Header("Player Hand (Display Only)")]
        [SerializeField] private GameObject _playerHandContainer;

        /// <summary>
        /// The afford and close colors tint the button images only. The cost text uses fixed white
        /// and red instead.
        /// </summary>
        [SerializeField] private Color _canAffordColor = Color.white;
        [SerializeField] private Color _cannotAffordColor = new Color(0.5f, 0.5f, 0.5f);
        [SerializeField] private Color _canCloseColor = Color.white;
        [SerializeField] private Color _cannotCloseColor = new Color(0.5f, 0.5f, 0.5f);

        // ======================================================================
        // VARIÁVEIS PRIVADAS
        // ======================================================================
        private float _feedbackTimer = 0f;
        private bool _isVisible = false;

        // ======================================================================
        // UNITY CALLBACKS
        // ======================================================================

        private void Start()
        {
            // Order matters. Listeners and subscriptions come first, then one full refresh so the
            // texts are correct before any event fires.
            SetupButtons();
            SubscribeToEvents();
            UpdateAllDisplays();
        }

        /// <summary>
        /// Unsubscribes only from singletons still alive at destroy time; a manager already gone is
        /// skipped.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Polled every frame, so interactable state and tint follow gold and close permission even
        /// when no event arrives.
        /// </summary>
        private void Update()
        {
            UpdateRerollAffordability();
            UpdateCloseButtonState();
        }

        /// <summary>
        /// On the first activation this runs before Start. UpdateAllDisplays then fills whatever
        /// singletons already exist, and Start refreshes again.
        /// </summary>
        private void OnEnable()
        {
            _isVisible = true;
            UpdateAllDisplays();
        }

        private void OnDisable()
        {
            _isVisible = false;
        }

        // ======================================================================
        // SETUP
        // ======================================================================

        private void SetupButtons()
        {
            // A missing button in the Inspector is skipped silently rather than throwing.
            if (_rerollButton != null)
            {
                _rerollButton.onClick.AddListener(OnRerollClicked);
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(OnCloseClicked);
            }
        }

        /// <summary>
        /// Subscribes only to singletons that exist when Start runs. A manager created later is
        /// never subscribed to, and only Update polling keeps those buttons current.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (ShopManager.Instance != null)
            {
                ShopManager.Instance.OnShopRefreshed += OnShopRefreshed;
                ShopManager.Instance.OnCanCloseShopChanged += OnCanCloseShopChanged;
            }

            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.OnGoldChanged += OnGoldChanged;
                // UpdateAllDisplays is attached directly, so income processing refreshes both the
                // reroll cost and the level text without animation.
                CurrencyManager.Instance.OnRoundIncomeProcessed += UpdateAllDisplays;
            }

            if (ShopProgressionSystem.Instance != null)
            {
                ShopProgressionSystem.Instance.OnConfigChanged += OnProgressionChanged;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (ShopManager.Instance != null)
            {
                ShopManager.Instance.OnShopRefreshed -= OnShopRefreshed;
                ShopManager.Instance.OnCanCloseShopChanged -= OnCanCloseShopChanged;
            }

            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.OnGoldChanged -= OnGoldChanged;
                CurrencyManager.Instance.OnRoundIncomeProcessed -= UpdateAllDisplays;
            }

            if (ShopProgressionSystem.Instance != null)
            {
                ShopProgressionSystem.Instance.OnConfigChanged -= OnProgressionChanged;
            }
        }

        // ======================================================================
        // BUTTON CALLBACKS
        // ======================================================================

        private void OnRerollClicked()
        {
            // Does nothing if ShopManager is gone. Any gold check or spending happens inside
            // RerollShop.
            ShopManager.Instance?.RerollShop();
        }

        private void OnCloseClicked()
        {
            ShopManager.Instance?.CloseShopManual();
        }

        // ======================================================================
        // EVENT CALLBACKS
        // ======================================================================

        private void OnShopRefreshed(List<UnitStatsSO> units)
        {
            UpdateAllDisplays();
        }

        /// <summary>
        /// The passed gold value is ignored. Affordability is re-derived from
        /// CurrencyManager.HasEnough against the current reroll cost.
        /// </summary>
        private void OnGoldChanged(int newGold)
        {
            UpdateRerollAffordability();
        }

        /// <summary>
        /// Only a progression change animates the label; other refreshes pass animate false.
        /// </summary>
        private void OnProgressionChanged(ShopLevelConfig config)
        {
            UpdateShopLevelDisplay(animate: true);
        }

        /// <summary>
        /// The bool argument is ignored, and CanCloseShop is queried again inside
        /// UpdateCloseButtonState.
        /// </summary>
        private void OnCanCloseShopChanged(bool canClose)
        {
            UpdateCloseButtonState();
        }

        // ======================================================================
        // DISPLAY UPDATES
        // ======================================================================

        private void UpdateAllDisplays()
        {
            // Updates only the texts. Button interactability and tints are left to Update and the
            // gold and close events.
            UpdateRerollCostDisplay();
            UpdateShopLevelDisplay(animate: false);
        }

        private void UpdateRerollCostDisplay()
        {
            if (_rerollCostText == null || ShopManager.Instance == null)
                return;

            int cost = ShopManager.Instance.GetRerollCost();
            // The cost is passed as the format argument of the localized reroll-cost string.
            _rerollCostText.text = LocalizationExtensions.Loc("ui_shop_reroll_cost", cost);
        }

        private void UpdateRerollAffordability()
        {
            if (ShopManager.Instance == null || CurrencyManager.Instance == null)
                return;

            int cost = ShopManager.Instance.GetRerollCost();
            // For example, with a cost of 2 and 1 gold, HasEnough is false. The button is
            // disabled, its image gets the cannot-afford tint and the cost text turns red.
            bool canAfford = CurrencyManager.Instance.HasEnough(cost);

            // Atualiza botão
            if (_rerollButton != null)
            {
                _rerollButton.interactable = canAfford;
            }

            // Atualiza cor do botão
            if (_rerollButtonImage != null)
            {
                _rerollButtonImage.color = canAfford ? _canAffordColor : _cannotAffordColor;
            }

            // Atualiza texto de custo
            if (_rerollCostText != null)
            {
                _rerollCostText.color = canAfford ? Color.white : Color.red;
            }
        }

        private void UpdateCloseButtonState()
        {
            if (ShopManager.Instance == null)
                return;

            // The close button is enabled and tinted purely from ShopManager's answer. The panel
            // keeps no state of its own about it.
            bool canClose = ShopManager.Instance.CanCloseShop();

            // Atualiza botão
            if (_closeButton != null)
            {
                _closeButton.interactable = canClose;
            }

            // Atualiza cor do botão
            if (_closeButtonImage != null)
            {
                _closeButtonImage.color = canClose ? _canCloseColor : _cannotCloseColor;
            }
        }

        private void UpdateShopLevelDisplay(bool animate = false)
        {
            if (ShopProgressionSystem.Instance == null)
                return;

            var config = ShopProgressionSystem.Instance.CurrentConfig;
            // A null CurrentConfig leaves the previous label text in place.
            if (_shopLevelText != null && config != null)
            {
                _shopLevelText.text = LocalizationExtensions.Loc("ui_shop_level", config.Level);
                
                // Tweens are skipped while the panel is inactive in the hierarchy.
                if (animate && gameObject.activeInHierarchy)
                {
                    // Killing running tweens and resetting scale to one first keeps rapid level
                    // changes from stacking punches or leaving the label at a distorted scale.
                    _shopLevelText.transform.DOKill();
                    _shopLevelText.transform.localScale = Vector3.one;
                    // Punches scale by 0.35 over 0.45 s with 6 vibrations and 0.4 elasticity.
                    // SetUpdate(true) runs it on unscaled time, so it still plays when the game's
                    // time scale is 0.
                    _shopLevelText.transform.DOPunchScale(Vector3.one * 0.35f, 0.45f, 6, 0.4f).SetUpdate(true);
                }
            }
        }
    }
}
