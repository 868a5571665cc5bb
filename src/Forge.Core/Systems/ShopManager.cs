/*
 * Runs the between-battle shop. When the game enters the Shopping phase it rolls a row of slots
 * from a cache of units grouped by evolution stage plus non-unit cards, spawns one card view per
 * filled slot into the shop hand, and then handles buying, rerolling and closing. The cache comes
 * from the deck manager when it reports a valid deck and from the roster asset otherwise, and it
 * is rebuilt before every roll and every restore. _shopSlots is the shared state: RefreshShop and
 * RestoreFromSave fill it, purchases and the safety net empty single slots, and the cost,
 * close-permission and snapshot queries read it. Gold, hand size, phase, progression and synergy
 * values come from other singletons, each treated as optional with fallbacks, and results reach
 * the UI through events and purchase-result messages.
 */
using UnityEngine;
using CraftCards;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Synergy;
using Forge.View.UI;
using Forge.View.UI.Shop;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Scene singleton that owns the shop slots and their card views. Most public entry points
    /// first check that the game loop is in the Shopping phase.
    /// </summary>
    public class ShopManager : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this from the first instance. Any later instance destroys its own GameObject
        /// and leaves this pointing at the first one.
        /// </summary>
        public static ShopManager Instance { get; private set; }
        
        [Header("Shop Display")]
        [SerializeField] private HandManager _shopHandManager;
        /// <summary>
        /// Instantiated under the shop hand once for each non-empty slot. Each instance is stored
        /// in its slot's Card field so purchases, rerolls and the safety net can find and remove
        /// it.
        /// </summary>
        [SerializeField] private ShopCardAdapter _cardPrefab;
        [SerializeField] private ShopThemeSO _shopTheme;
        
        /// <summary>
        /// The roster is the fallback source of units and non-unit cards when no valid deck exists.
        /// It also supplies the base shiny chance and the last-resort reroll cost.
        /// </summary>
        [Header("Unit Pool")]
        [SerializeField] private ShopRosterSO _roster;
        
        /// <summary>
        /// Units grouped by EvolutionStage. BuildShopCache rebuilds it, and the weighted pool, the
        /// level-up overlay data and save restore read it.
        /// </summary>
        private Dictionary<EvolutionStage, List<UnitStatsSO>> _unitsByStage = new Dictionary<EvolutionStage, List<UnitStatsSO>>();
        /// <summary>
        /// Non-unit cards eligible for the shop, before RefreshShop filters them by ShopMinLevel
        /// against the current shop level.
        /// </summary>
        private List<CardDefSO> _nonUnitCards = new List<CardDefSO>();
        /// <summary>
        /// Holds one entry per rolled slot, in slot order. A bought slot stays in the list with
        /// Unit and CardDef cleared, so IsEmpty marks it as sold instead of removing it.
        /// </summary>
        private List<ShopSlotData> _shopSlots = new List<ShopSlotData>();
        
        /// <summary>
        /// Number of slots RefreshShop rolls. It is read from the progression system on Start, on a
        /// config change and on a fresh open, with 4 as the fallback, and only takes effect on the
        /// next roll.
        /// </summary>
        private int _currentShopSlots = 4;
        private bool _isShopVisible = false;
        public bool IsShopVisible => _isShopVisible;
        /// <summary>
        /// Limits the free-card safety net to one grant until something rearms it: a fresh open, a
        /// reopen, or any hand change during shopping.
        /// </summary>
        private bool _safetyNetUsed = false;
        /// <summary>
        /// Counts the rerolls taken from the per-round free allowance. Only OpenShopFresh resets
        /// it, so reopening from Setup keeps the count.
        /// </summary>
        private int _freeRerollsUsedThisRound = 0;
        
        // Dev flag: when set, every unit slot rolls shiny.
        public bool DevForceShiny { get; set; }

        /// <summary>
        /// Carries only the units in the current slots. Non-unit cards and sold slots are left out.
        /// </summary>
        public event Action<List<UnitStatsSO>> OnShopRefreshed;
        public event Action<string> OnPurchaseResult;
        public event Action OnShopOpened;
        public event Action OnShopClosed;
        /// <summary>
        /// Raised with the current CanCloseShop result after each open, purchase, reroll,
        /// safety-net grant and hand change.
        /// </summary>
        public event Action<bool> OnCanCloseShopChanged;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // The cache is built here so the level-up and restore queries have data before the
            // first shop opens. It is rebuilt on every roll as well.
            BuildShopCache();
        }

        private void Start()
        {
            // The shop hand stays hidden until the game loop enters Shopping.
            SetShopVisible(false);
            UpdateShopSettings();
        }

        private void OnEnable()
        {
            // Each subscription is made only if that singleton exists when this component is
            // enabled. A singleton created later is not subscribed to.
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            if (ShopProgressionSystem.Instance != null)
                ShopProgressionSystem.Instance.OnConfigChanged += OnProgressionChanged;
            if (BattleEventBus.Instance != null)
                BattleEventBus.Instance.OnPlayerHandChanged += OnHandCardRemoved;
        }
        
        private void OnDisable()
        {
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            if (ShopProgressionSystem.Instance != null)
                ShopProgressionSystem.Instance.OnConfigChanged -= OnProgressionChanged;
            if (BattleEventBus.Instance != null)
                BattleEventBus.Instance.OnPlayerHandChanged -= OnHandCardRemoved;
        }
        
        private void BuildShopCache()
        {
            _unitsByStage.Clear();
            _nonUnitCards.Clear();
            
            // Takes the deck's units when DeckManager reports a valid deck, passing 99 as the
            // count. Otherwise it takes the roster's units with null entries dropped, or an empty
            // list if the roster or its list is missing.
            var allUnits = (DeckManager.Instance != null && DeckManager.Instance.HasValidDeck)
                ? DeckManager.Instance.GetAvailableUnits(99)
                : (_roster?.AvailableUnits?.Where(u => u != null).ToList() ?? new List<UnitStatsSO>());
            
            foreach (var u in allUnits)
            {
                // Groups units by stage and creates each stage's list the first time that stage is
                // seen. Stages with no units get no key, so later TryGetValue lookups simply find
                // nothing.
                if (!_unitsByStage.ContainsKey(u.EvolutionStage)) 
                    _unitsByStage[u.EvolutionStage] = new List<UnitStatsSO>();
                _unitsByStage[u.EvolutionStage].Add(u);
            }
            
            // Non-unit cards use the same source choice. If there is neither a valid deck nor a
            // roster card list, _nonUnitCards stays the empty list cleared above.
            if (DeckManager.Instance != null && DeckManager.Instance.HasValidDeck)
            {
                _nonUnitCards = DeckManager.Instance.GetAvailableNonUnitCards(99);
            }
            else if (_roster?.AvailableCards != null)
            {
                _nonUnitCards = _roster.AvailableCards.Where(c => c != null).ToList();
            }
        }
        
        private void UpdateShopSettings()
        {
            _currentShopSlots = ShopProgressionSystem.Instance?.GetShopSlots() ?? 4;
        }
        
        private void OnPhaseChanged(GamePhase phase)
        {
            // Entering Shopping straight from Setup reopens the existing slots without rerolling.
            // Entering it from any other phase rolls a new shop, and every non-Shopping phase
            // closes it.
            if (phase == GamePhase.Shopping)
            {
                if (GameLoopManager.Instance?.PreviousPhase == GamePhase.Setup)
                    ReopenShop();
                else
                    OpenShopFresh();
            }
            else
            {
                CloseShop();
            }
        }
        
        private void OnProgressionChanged(ShopLevelConfig config) => UpdateShopSettings();
        
        /// <summary>
        /// Starts a shopping round. The counters are reset and the slot count is read before
        /// rolling, because RefreshShop uses _currentShopSlots and the safety-net check then reads
        /// the newly rolled slots.
        /// </summary>
        private void OpenShopFresh()
        {
            _safetyNetUsed = false;
            _freeRerollsUsedThisRound = 0;  // Reset free rerolls
            UpdateShopSettings();
            SetShopVisible(true);
            RefreshShop();
            OnShopOpened?.Invoke();
            NotifyCanCloseShopChanged();
            CheckSafetyNetDelayed();
        }
        
        /// <summary>
        /// Shows the slots left from earlier in the round unchanged and rearms the safety net. The
        /// free-reroll count is kept.
        /// </summary>
        public void ReopenShop()
        {
            SetShopVisible(true);
            OnShopOpened?.Invoke();
            NotifyCanCloseShopChanged();
            _safetyNetUsed = false;
            CheckSafetyNetDelayed();
        }
        
        public void CloseShop()
        {
            // This guard means repeated phase changes raise OnShopClosed only once per visible
            // period.
            if (!_isShopVisible) return;
            SetShopVisible(false);
            OnShopClosed?.Invoke();
        }
        
        private void SetShopVisible(bool visible)
        {
            _isShopVisible = visible;
            if (_shopHandManager != null)
                _shopHandManager.gameObject.SetActive(visible);
        }
        
        /// <summary>
        /// Throws away every slot and card view, then rolls _currentShopSlots new slots. A fresh
        /// open, a paid or free reroll, and the cleared-shop bonus all come through here, and no
        /// gold is charged inside this method.
        /// </summary>
        public void RefreshShop()
        {
            ClearShopCards();
            _shopSlots.Clear();
            
            // Rebuild cache before rolling the new shop.
            BuildShopCache();
            var pool = BuildWeightedPool();
            // The sum of all unit weights, which is the upper bound for WeightedRandom's roll. It
            // is 0 when no stage is unlocked with a positive weight.
            float totalWeight = pool.Count > 0 ? pool.Sum(x => x.Weight) : 0;
            
            // Check Non-Unit card chance
            float nonUnitChance = ShopProgressionSystem.Instance?.CurrentConfig?.NonUnitCardChance ?? 0f;
            // Without the progression system the level defaults to 1, which disables non-unit
            // slots below, since those need level 2 or higher.
            int shopLevel = ShopProgressionSystem.Instance?.CurrentLevel ?? 1;
            // Only show non-unit cards if shop has reached the required level AND the card's minimum shop level
            var availableNonUnits = _nonUnitCards.Where(c => c.ShopMinLevel <= shopLevel).ToList();

            // Team synergy bonuses
            float shinyBonus = TeamSynergySystem.Instance != null
                ? TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.ShinyChance) : 0f;
            // The discount bonus works as a per-slot probability. At 0.25, each slot independently
            // has a one-in-four chance of being discounted, which takes 1 gold off its cost.
            float discountBonus = TeamSynergySystem.Instance != null
                ? TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.ShopDiscount) : 0f;

            for (int i = 0; i < _currentShopSlots; i++)
            {
                // Each slot first rolls for a non-unit card. That needs shop level 2 or above, at
                // least one eligible card and a positive chance; with a chance of 0.3, about 30%
                // of slots get a non-unit card.
                bool isNonUnitCard = shopLevel >= 2 && availableNonUnits.Count > 0 && nonUnitChance > 0 && UnityEngine.Random.value < nonUnitChance;
                ShopSlotData slotData;
                bool isDiscounted = discountBonus > 0 && UnityEngine.Random.value < discountBonus;

                if (isNonUnitCard)
                {
                    slotData = new ShopSlotData { SlotIndex = i, CardDef = availableNonUnits[UnityEngine.Random.Range(0, availableNonUnits.Count)], IsDiscounted = isDiscounted };
                }
                else if (pool.Count > 0)
                {
                    // The slot is shiny if the dev flag forces it, otherwise it is rolled against
                    // the roster chance plus the synergy bonus. Without a roster the slot is never
                    // shiny, and non-unit slots never roll shiny at all.
                    bool shiny = DevForceShiny || (_roster != null && UnityEngine.Random.value < _roster.ShinyChance + shinyBonus);
                    slotData = new ShopSlotData
                    {
                        SlotIndex = i,
                        Unit = WeightedRandom(pool, totalWeight),
                        IsShiny = shiny,
                        IsDiscounted = isDiscounted
                    };
                }
                else
                {
                    // Fallback: unit pool empty → sort os não-units de volta, eqv. ao caminho acima.
                    slotData = new ShopSlotData { SlotIndex = i, CardDef = availableNonUnits.Count > 0 ? availableNonUnits[UnityEngine.Random.Range(0, availableNonUnits.Count)] : null, IsDiscounted = isDiscounted };
                }

                // When both the unit pool and the non-unit list are empty, the fallback slot has
                // no content. It is still added so the slot count stays fixed, but CreateShopCard
                // skips it and it counts as already sold.
                _shopSlots.Add(slotData);
                CreateShopCard(slotData);
            }
            
            OnShopRefreshed?.Invoke(_shopSlots.Where(s => s.Unit != null).Select(s => s.Unit).ToList());
        }
        
        private void CreateShopCard(ShopSlotData slotData)
        {
            // Empty slots get no card view.
            if (slotData.IsEmpty) return;
            
            // Activates the shop hand if it is inactive, so calling this also shows the shop
            // without updating _isShopVisible.
            if (!_shopHandManager.gameObject.activeInHierarchy)
                _shopHandManager.gameObject.SetActive(true);
            
            var card = Instantiate(_cardPrefab, _shopHandManager.transform);
            
            if (slotData.IsUnit)
            {
                card.SetupForShop(slotData.Unit, _shopTheme, slotData.SlotIndex, slotData.IsShiny, slotData.IsDiscounted, slotData.SlotCost);
            }
            else if (slotData.CardDef != null)
            {
                card.SetupForShopCard(slotData.CardDef, _shopTheme, slotData.SlotIndex, slotData.IsDiscounted, slotData.SlotCost);
            }
            
            var interaction = card.GetComponent<CardInteraction>();
            // Registering the card lets the hand manager track it alongside the other shop cards.
            // RemoveShopCard undoes this.
            if (interaction != null) _shopHandManager.RegisterCard(interaction);
            
            // The slot keeps its card view so that purchases, removal and the safety net can match
            // a card to its slot.
            slotData.Card = card;
        }

        /// <summary>
        /// Remove um card de loja da UI sem finalizar a compra (reroll / refresh).
        /// Setar `s.Unit = null; s.CardDef = null;` no slot; caller faz isso.
        /// </summary>
        private void RemoveShopCard(ShopCardAdapter card, bool destroyImmediate = true)
        {
            // Detaches the view from the hand and from whichever slot owns it. With
            // destroyImmediate set to false the GameObject stays alive so the caller can still run
            // FinalizePurchase on it.
            if (card == null) return;
            var interaction = card.GetComponent<CardInteraction>();
            if (interaction != null) _shopHandManager?.RemoveCard(interaction);

            var slot = _shopSlots.FirstOrDefault(s => s.Card == card);
            if (slot != null) slot.Card = null;

            if (destroyImmediate) Destroy(card.gameObject);
        }

        private void ClearShopCards()
        {
            // Limpa todos os cards visuais dos slots.
            foreach (var s in _shopSlots)
            {
                // Only the views are removed here; slot contents are left as they are, and callers
                // clear _shopSlots right afterwards.
                if (s.Card != null) RemoveShopCard(s.Card, destroyImmediate: true);
            }
        }
        
        /// <summary>
        /// For a unit, it first looks for the slot holding both that unit and that card view, then
        /// for any slot with that unit, so the purchase still finds a matching copy when the view
        /// does not match. With no unit, the slot is matched by card view alone.
        /// </summary>
        public bool TryPurchaseUnit(UnitStatsSO unit, ShopCardAdapter shopCard)
            => TryPurchaseShopItem(unit != null
                ? (_shopSlots.FirstOrDefault(s => s.Unit == unit && s.Card == shopCard) ?? _shopSlots.FirstOrDefault(s => s.Unit == unit))
                : _shopSlots.FirstOrDefault(s => s.Card == shopCard), shopCard);

        /// <summary>
        /// Caminho unificado de purchase — cobre cards Unit E Non-Unit (Tool/Spell) usando o mesmo fluxo:
        /// check loja aberta → check mão cheia → check ouro → spend → evento correspondente
        /// (TriggerUnitPurchased ou TriggerNonUnitCardPurchased) → UI feedback → cleanup.
        /// </summary>
        public bool TryPurchaseShopItem(ShopSlotData slot, ShopCardAdapter shopCard)
        {
            // Sold or missing slots are rejected before any message is sent.
            if (slot == null || slot.IsEmpty) return false;

            // Cost and name are read before the slot is cleared below. SlotCost already includes
            // any discount.
            int finalCost = slot.SlotCost;
            string itemName = slot.IsUnit ? slot.Unit.UnitName : slot.CardDef.EffectiveDisplayName;

            // Checks run in this order: phase, hand space, gold. The first failure sends its red
            // message and returns false without spending anything.
            if (GameLoopManager.Instance?.CurrentPhase != GamePhase.Shopping)
            {
                TriggerPurchaseResult("<color=red>Loja fechada!</color>");
                return false;
            }

            if (PlayerHandController.Instance != null && PlayerHandController.Instance.IsHandFull)
            {
                TriggerPurchaseResult("<color=red>Mão cheia!</color>");
                return false;
            }

            // A missing CurrencyManager counts as not enough gold.
            if (CurrencyManager.Instance == null || !CurrencyManager.Instance.HasEnough(finalCost))
            {
                TriggerPurchaseResult("<color=red>Ouro insuficiente!</color>");
                return false;
            }

            // Gold is spent before the purchase events fire.
            CurrencyManager.Instance.SpendGold(finalCost, itemName);

            if (slot.IsUnit)
            {
                BattleEventBus.Instance?.TriggerUnitPurchased(slot.Unit, slot.IsShiny);

                // Persistência por tipo (espécie shiny != espécie normal). Save só dispara se algo novo foi descoberto.
                if (SaveManager.Instance?.CurrentProfile != null)
                {
                    // Discovery events fire on every purchase while a profile is loaded, but a
                    // save is written only when UnlockUnit or UnlockShiny reports something new.
                    // So buying a shiny of an already known species still saves if the shiny
                    // itself is new.
                    bool shouldSave = false;
                    BattleEventBus.Instance?.TriggerUnitDiscovered(slot.Unit.SpeciesId);
                    if (SaveManager.Instance.CurrentProfile.UnlockUnit(slot.Unit.SpeciesId)) shouldSave = true;
                    if (slot.IsShiny)
                    {
                        BattleEventBus.Instance?.TriggerShinyDiscovered(slot.Unit.SpeciesId);
                        if (SaveManager.Instance.CurrentProfile.UnlockShiny(slot.Unit.SpeciesId)) shouldSave = true;
                    }
                    if (shouldSave) SaveManager.Instance.SaveProfile(false);
                }
            }
            else
            {
                BattleEventBus.Instance?.TriggerNonUnitCardPurchased(slot.CardDef);
            }

            // Remove o card visual antes de finalizar a compra.
            slot.Unit = null;
            slot.CardDef = null;
            // The slot's content is cleared first, so the view is unlinked from an already-sold
            // slot.
            RemoveShopCard(shopCard, destroyImmediate: false);

            TriggerPurchaseResult($"<color=#FFD700>{itemName}</color> comprado!");
            // FinalizePurchase runs on the view that is still alive. The null check covers
            // purchases made without a card view.
            shopCard?.FinalizePurchase();

            NotifyCanCloseShopChanged();

            // Se esvaziou a loja, libera reroll grátis para tentar ver mais opções
            if (_shopSlots.All(s => s.IsEmpty))
            {
                // Buying the last item triggers a reroll that costs nothing and leaves the
                // free-reroll counter untouched. The new roll replaces the now-empty slots.
                TriggerPurchaseResult("<color=#00FFFF>Loja Limpa! Reroll Grátis!</color>");
                RefreshShop();
            }

            return true;
        }
        
        /// <summary>
        /// Steps run in this order: phase check, free-reroll decision, validation, payment, then
        /// the roll. The free-reroll decision is made before any state changes, so rerollCost and
        /// usingFreeReroll agree.
        /// </summary>
        public void RerollShop()
        {
            if (GameLoopManager.Instance?.CurrentPhase != GamePhase.Shopping)
            {
                TriggerPurchaseResult("<color=red>Loja fechada!</color>");
                return;
            }
            
            // Check free rerolls from Ranked equipped relics/souls
            int freePerRound = 0;
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked &&
                HonorEventSystem.Instance != null)
            {
                // Free rerolls exist only in honor or ranked games. The summed relic effect is
                // rounded, so 1.6 gives 2 free rerolls per round.
                freePerRound = Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.FreeRerollPerRound));
            }
            
            bool usingFreeReroll = _freeRerollsUsedThisRound < freePerRound;
            // Returns 0 while a free reroll is available, and the result message then shows the
            // reroll as free.
            int rerollCost = GetRerollCost();
            
            // Validate reroll via ShopStateValidator (skip if free)
            if (ShopStateValidator.Instance != null && !usingFreeReroll)
            {
                // The validator compares current gold (0 without a CurrencyManager) against the
                // cost. Without a validator this step is skipped and SpendReroll below is the only
                // gold check.
                var validationResult = ShopStateValidator.Instance.CanReroll(CurrencyManager.Instance?.CurrentGold ?? 0, rerollCost);
                if (!validationResult.IsValid)
                {
                    TriggerPurchaseResult($"<color=red>{validationResult.Message}</color>");
                    return;
                }
            }
            
            // Spend gold or consume free reroll
            if (!usingFreeReroll && CurrencyManager.Instance != null)
            {
                // SpendReroll is given no amount from here. A false result stops the reroll before
                // anything has changed.
                if (!CurrencyManager.Instance.SpendReroll())
                {
                    TriggerPurchaseResult("<color=red>Sem ouro!</color>");
                    return;
                }
            }
            
            if (usingFreeReroll)
            {
                // The counter rises only after the payment checks pass, so a failed reroll does
                // not use up a free one.
                _freeRerollsUsedThisRound++;
            }
            
            RefreshShop();
            TriggerPurchaseResult($"<color=orange>Reroll ({(rerollCost == 0 ? "Grátis" : $"-{rerollCost}g")})</color>");
            NotifyCanCloseShopChanged();
            // The safety net is checked after each reroll, because the new prices can change
            // whether the player is stuck.
            CheckSafetyNetDelayed();
        }
        
        /// <summary>
        /// A manual close requires CanCloseShop to pass. On success it hands control to the game
        /// loop's Setup phase instead of hiding the shop directly.
        /// </summary>
        public void CloseShopManual()
        {
            if (GameLoopManager.Instance?.CurrentPhase != GamePhase.Shopping) return;
            if (!CanCloseShop())
            {
                TriggerPurchaseResult("<color=red>Compre pelo menos 1 card!</color>");
                return;
            }
            TriggerPurchaseResult("<color=white>Loja encerrada</color>");
            GameLoopManager.Instance?.AdvanceToSetupPhase();
        }
        
        /// <summary>
        /// Returns true if player can close the shop.
        /// Delegates validation to ShopStateValidator for testable logic.
        /// </summary>
        public bool CanCloseShop()
        {
            if (ShopStateValidator.Instance == null) return true; // Fallback: allow
            
            bool hasBoard = GameLoopManager.Instance?.HasPlayerUnitsOnField ?? false;
            // This is 0 when every slot is sold.
            int cheapestCost = GetCheapestCardCostInShop();
            int currentGold = CurrencyManager.Instance?.CurrentGold ?? 0;
            
            var result = ShopStateValidator.Instance.CanCloseShop(currentGold, cheapestCost, hasBoard);
            return result.IsValid;
        }
        
        public void NotifyCanCloseShopChanged()
            => OnCanCloseShopChanged?.Invoke(CanCloseShop());
        
        /// <summary>
        /// Runs whenever the event bus reports a new hand count during shopping. It rearms the
        /// safety net so it can grant again, then re-evaluates the safety net and the close
        /// permission.
        /// </summary>
        private void OnHandCardRemoved(int newHandCount)
        {
            if (GameLoopManager.Instance?.CurrentPhase != GamePhase.Shopping) return;
            _safetyNetUsed = false;
            CheckSafetyNetDelayed();
            NotifyCanCloseShopChanged();
        }
        
        private async void CheckSafetyNetDelayed()
        {
            // Yielding lets the current call finish before gold, board and prices are read.
            // Because the method is async void, nothing awaits it or observes its exceptions.
            await Task.Yield();
            bool hasBoard = GameLoopManager.Instance?.HasPlayerUnitsOnField ?? false;
            int currentGold = CurrencyManager.Instance?.CurrentGold ?? 0;
            
            // The validator decides whether the player is stuck from gold, the cheapest remaining
            // price and whether units are on the field. Only then is a free card granted.
            if (ShopStateValidator.Instance != null && ShopStateValidator.Instance.IsPlayerStuck(currentGold, GetCheapestCardCostInShop(), hasBoard))
            {
                GrantFreeLowestCostCard();
            }
        }

        private void GrantFreeLowestCostCard()
        {
            // The flag is set before the slot search, so an attempt that finds no purchasable slot
            // still uses up the safety net until it is rearmed.
            if (_safetyNetUsed) return;
            _safetyNetUsed = true;

            // Picks the lowest SlotCost among unsold slots that still have a card view. Ties go to
            // the earliest slot because OrderBy is stable.
            var cheapestSlot = _shopSlots.Where(s => !s.IsEmpty && s.Card != null).OrderBy(s => s.SlotCost).FirstOrDefault();
            if (cheapestSlot == null) return;

            var card = cheapestSlot.Card;
            if (cheapestSlot.IsUnit)
            {
                // Fires the same events as a paid purchase, but no gold is spent and no discovery
                // or save step runs.
                BattleEventBus.Instance?.TriggerUnitPurchased(cheapestSlot.Unit, cheapestSlot.IsShiny);
            }
            else
            {
                BattleEventBus.Instance?.TriggerNonUnitCardPurchased(cheapestSlot.CardDef);
            }

            cheapestSlot.Unit = null; cheapestSlot.CardDef = null;
            RemoveShopCard(card, destroyImmediate: false);
            card?.FinalizePurchase();
            TriggerPurchaseResult("<color=#90EE90>★ Card grátis! (Safety Net)</color>");
            NotifyCanCloseShopChanged();
        }
        
        public int GetCheapestCardCostInShop()
            => _shopSlots.Where(s => !s.IsEmpty).Select(s => s.SlotCost).DefaultIfEmpty(0).Min();
        
        /// <summary>
        /// While free rerolls remain this round the cost is 0. Otherwise the cost comes from the
        /// first source that exists: CurrencyManager, then ShopProgressionSystem, then the roster,
        /// then 2.
        /// </summary>
        public int GetRerollCost()
        {
            int freePerRound = 0;
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked &&
                HonorEventSystem.Instance != null)
            {
                freePerRound = Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.FreeRerollPerRound));
            }
            
            if (_freeRerollsUsedThisRound < freePerRound) return 0;
            return CurrencyManager.Instance?.GetRerollCost() ?? ShopProgressionSystem.Instance?.GetRerollCost() ?? _roster?.RerollCost ?? 2;
        }
        
        /// <summary>
        /// The same unit list that OnShopRefreshed carries, computed on demand. Sold slots are left
        /// out.
        /// </summary>
        public List<UnitStatsSO> GetCurrentShop() => _shopSlots.Where(s => s.Unit != null).Select(s => s.Unit).ToList();
        
        public void TriggerPurchaseResult(string message) => OnPurchaseResult?.Invoke(message);
        
        // Collects unlocked sprites for the level-up overlay.
        public List<Sprite> GetNewUnlockedSprites(List<EvolutionStage> newStages, int newShopLevel, int maxDisplayCount = 12)
        {
            // Units of the newly unlocked stages come first, then non-unit cards whose
            // ShopMinLevel equals the new level exactly. The list is not deduplicated and is cut
            // to the first maxDisplayCount entries, so when there are many units the cards can be
            // cut off.
            var sprites = new List<Sprite>();
            
            if (newStages != null)
            {
                foreach (var stage in newStages)
                {
                    if (_unitsByStage.TryGetValue(stage, out var units))
                    {
                        foreach (var unit in units)
                        {
                            if (unit?.UnitSprite != null)
                            {
                                sprites.Add(unit.UnitSprite);
                            }
                        }
                    }
                }
            }
            
            foreach (var card in _nonUnitCards)
            {
                if (card != null && card.ShopMinLevel == newShopLevel && card.EffectiveIcon != null)
                {
                    sprites.Add(card.EffectiveIcon);
                }
            }
            
            if (sprites.Count > maxDisplayCount)
            {
                sprites = sprites.GetRange(0, maxDisplayCount);
            }
            
            return sprites;
        }
        
        // Builds the ShopLevelUpData shown by the level-up overlay.
        public ShopLevelUpData GetLevelUpData(ShopLevelConfig newConfig, ShopLevelConfig oldConfig, List<EvolutionStage> newStages, int maxFeaturedCards = 24)
        {
            // Without a new config the data falls back to a generic title, an empty description
            // and level 1.
            string levelTitle = newConfig != null 
                ? newConfig.GetLocalizedName() 
                : "Shop Level Up";
            string description = newConfig != null 
                ? newConfig.GetLocalizedDescription() 
                : string.Empty;
                
            var data = new ShopLevelUpData
            {
                Level = newConfig != null ? newConfig.Level : 1,
                LevelTitle = levelTitle,
                Description = description
            };
            
            // Construir perks gerais
            if (newStages != null && newStages.Count > 0)
            {
                foreach (var stage in newStages)
                {
                    string stageName;
                    // Baby has no named case and gets the default label, though it still gets its
                    // own colour below.
                    switch (stage)
                    {
                        case EvolutionStage.Child: stageName = "Estágio Child (★★)"; break;
                        case EvolutionStage.Adult: stageName = "Estágio Adulto (★★★)"; break;
                        case EvolutionStage.Ultimate: stageName = "Estágio Ultimate (★★★★)"; break;
                        case EvolutionStage.Mega: stageName = "Estágio Mega (★★★★★)"; break;
                        default: stageName = $"Estágio {stage}"; break;
                    }
                    
                    // The featured items further down use the same stage colours.
                    Color stageColor;
                    switch (stage)
                    {
                        case EvolutionStage.Baby: stageColor = new Color(0.70f, 0.70f, 0.70f); break;
                        case EvolutionStage.Child: stageColor = new Color(0.35f, 0.85f, 0.35f); break;
                        case EvolutionStage.Adult: stageColor = new Color(0.25f, 0.65f, 1.00f); break;
                        case EvolutionStage.Ultimate: stageColor = new Color(0.75f, 0.35f, 1.00f); break;
                        case EvolutionStage.Mega: stageColor = new Color(1.00f, 0.80f, 0.15f); break;
                        default: stageColor = Color.white; break;
                    }
                    
                    data.Perks.Add(new ShopUnlockPerk("★", stageName, "Novas criaturas no catálogo da loja", stageColor));
                }
            }
            
            if (oldConfig != null && newConfig != null)
            {
                // Slot and reroll perks appear only when the value improved. A lower slot count or
                // a higher reroll cost adds nothing.
                if (newConfig.ShopSlots > oldConfig.ShopSlots)
                {
                    int diff = newConfig.ShopSlots - oldConfig.ShopSlots;
                    data.Perks.Add(new ShopUnlockPerk("🛒", $"+{diff} Slot na Loja", $"Total de {newConfig.ShopSlots} slots por rodada", new Color(0.4f, 1f, 0.6f)));
                }
                
                if (newConfig.RerollCost < oldConfig.RerollCost)
                {
                    data.Perks.Add(new ShopUnlockPerk("🎲", $"Reroll Reduzido ({newConfig.RerollCost} Ouro)", "Atualizações mais baratas", new Color(0.3f, 0.9f, 1f)));
                }
                
                // Interest adds at most one perk: the unlock perk when interest turns on,
                // otherwise a raised-cap perk while it stays on.
                if (newConfig.InterestEnabled && !oldConfig.InterestEnabled)
                {
                    data.Perks.Add(new ShopUnlockPerk("💰", $"Interesse Habilitado (Máx +{newConfig.MaxInterest}g)", "Ganhe ouro bônus poupando", new Color(1f, 0.85f, 0.2f)));
                }
                else if (newConfig.InterestEnabled && newConfig.MaxInterest > oldConfig.MaxInterest)
                {
                    data.Perks.Add(new ShopUnlockPerk("💰", $"Interesse Máximo (+{newConfig.MaxInterest}g)", "Maior rendimento por rodada", new Color(1f, 0.85f, 0.2f)));
                }
                
                // The support-card perk appears only at the level where the chance goes from
                // exactly 0 to a positive value.
                if (newConfig.NonUnitCardChance > 0f && oldConfig.NonUnitCardChance == 0f)
                {
                    data.Perks.Add(new ShopUnlockPerk("📜", "Magias & Equipamentos", "Cartas de suporte agora na loja", new Color(1f, 0.55f, 0.2f)));
                }
            }
            
            // Construir lista de featured items (criaturas dos novos estágios + cartas do novo nível)
            var featured = new List<ShopUnlockItem>();
            // This shared sprite set deduplicates across both units and cards, so entries with the
            // same sprite appear once and the first one wins.
            var addedSprites = new HashSet<Sprite>();
            
            if (newStages != null)
            {
                foreach (var stage in newStages)
                {
                    if (_unitsByStage.TryGetValue(stage, out var stageUnits))
                    {
                        Color themeColor;
                        switch (stage)
                        {
                            case EvolutionStage.Baby: themeColor = new Color(0.70f, 0.70f, 0.70f); break;
                            case EvolutionStage.Child: themeColor = new Color(0.35f, 0.85f, 0.35f); break;
                            case EvolutionStage.Adult: themeColor = new Color(0.25f, 0.65f, 1.00f); break;
                            case EvolutionStage.Ultimate: themeColor = new Color(0.75f, 0.35f, 1.00f); break;
                            case EvolutionStage.Mega: themeColor = new Color(1.00f, 0.80f, 0.15f); break;
                            default: themeColor = Color.white; break;
                        }

                        foreach (var u in stageUnits)
                        {
                            if (u != null && u.UnitSprite != null && addedSprites.Add(u.UnitSprite))
                            {
                                featured.Add(new ShopUnlockItem(
                                    u.UnitName,
                                    u.UnitSprite,
                                    u.EvolutionStage,
                                    isUnit: true,
                                    cost: u.ShopCost,
                                    stageColor: themeColor
                                ));
                            }
                        }
                    }
                }
            }
            
            if (newConfig != null)
            {
                foreach (var c in _nonUnitCards)
                {
                    // Cards are featured only at the level equal to their ShopMinLevel, which
                    // matches GetNewUnlockedSprites.
                    if (c != null && c.ShopMinLevel == newConfig.Level && c.EffectiveIcon != null && addedSprites.Add(c.EffectiveIcon))
                    {
                        featured.Add(new ShopUnlockItem(
                            c.DisplayName,
                            c.EffectiveIcon,
                            stage: EvolutionStage.Baby, // Fallback position for non-units in sorting pool
                            isUnit: false,
                            cost: c.EffectiveCost,
                            stageColor: new Color(1f, 0.65f, 0.2f)
                        ));
                    }
                }
            }
            
            // The total counts every deduplicated unlock, before the sampling below trims what is
            // shown.
            data.TotalUnlocksCount = featured.Count;
            
            // Seleciona subset distribuído (se a lista for maior que o maxFeaturedCards pedido)
            if (featured.Count <= maxFeaturedCards)
            {
                data.FeaturedItems.AddRange(featured);
            }
            else
            {
                for (int i = 0; i < maxFeaturedCards; i++)
                {
                    // Evenly spaced sampling with integer division. With 50 items and 24 places it
                    // picks indices 0, 2, 4, …, 22, 25, 27, …, 47. Index 0 is always included, and
                    // no index repeats because the list is longer than maxFeaturedCards.
                    int idx = i * featured.Count / maxFeaturedCards;
                    data.FeaturedItems.Add(featured[idx]);
                }
            }
            
            return data;
        }

        /// <summary>
        /// Builds one save entry per slot, sold ones included, storing content as the asset name.
        /// Neither the discount nor the card view is saved.
        /// </summary>
        public List<SavedShopSlot> GetShopSlotSnapshot()
        {
            var snapshot = new List<SavedShopSlot>();

            foreach (var s in _shopSlots)
            {
                var slot = new SavedShopSlot
                {
                    SlotIndex = s.SlotIndex,
                    IsEmpty = s.IsEmpty,
                    IsNonUnit = s.IsNonUnit
                };

                // The shiny flag is stored only for unit slots.
                if (s.IsUnit)
                {
                    slot.IsShiny = s.IsShiny;
                }

                if (s.IsUnit && s.Unit != null)
                {
                    // Use asset name as unique identifier for SOs
                    slot.UnitStatsId = s.Unit.name;
                }
                else if (s.IsNonUnit && s.CardDef != null)
                {
                    slot.CardDefId = s.CardDef.name;
                }

                snapshot.Add(slot);
            }

            return snapshot;
        }

        /// <summary>
        /// Rebuilds the shop from a snapshot without rolling, and a null or empty list leaves the
        /// current shop untouched. Names are looked up in the freshly rebuilt cache, so an asset
        /// that is no longer there comes back as an empty slot with no card view.
        /// </summary>
        public void RestoreFromSave(List<SavedShopSlot> savedSlots)
        {
            if (savedSlots == null || savedSlots.Count == 0) return;

            ClearShopCards();
            _shopSlots.Clear();
            BuildShopCache();

            foreach (var saved in savedSlots)
            {
                if (saved.IsEmpty)
                {
                    _shopSlots.Add(new ShopSlotData { SlotIndex = saved.SlotIndex });
                    continue;
                }

                ShopSlotData slotData;

                // Non-unit entries are matched by CardDefId against _nonUnitCards. Restored slots
                // are never discounted, because IsDiscounted is not part of the snapshot.
                if (saved.IsNonUnit && !string.IsNullOrEmpty(saved.CardDefId))
                {
                    var cardDef = _nonUnitCards.FirstOrDefault(c => c != null && c.name == saved.CardDefId);
                    slotData = new ShopSlotData
                    {
                        SlotIndex = saved.SlotIndex,
                        CardDef = cardDef
                    };
                }
                else if (!string.IsNullOrEmpty(saved.UnitStatsId))
                {
                    // Units are searched across all stages, whether or not the stage is unlocked,
                    // and the first asset with the saved name wins.
                    var unit = _unitsByStage
                        .SelectMany(kvp => kvp.Value)
                        .FirstOrDefault(u => u != null && u.name == saved.UnitStatsId);

                    slotData = new ShopSlotData
                    {
                        SlotIndex = saved.SlotIndex,
                        Unit = unit,
                        IsShiny = saved.IsShiny
                    };
                }
                else
                {
                    slotData = new ShopSlotData { SlotIndex = saved.SlotIndex };
                }

                _shopSlots.Add(slotData);
                if (!slotData.IsEmpty) CreateShopCard(slotData);
            }
            SetShopVisible(_isShopVisible); // CreateShopCard mostra a loja; restaurada, ela fica como estava

            OnShopRefreshed?.Invoke(_shopSlots.Where(s => s.Unit != null).Select(s => s.Unit).ToList());
        }
        
        /// <summary>
        /// Every unit in an unlocked stage gets its stage's full weight, so a stage's share grows
        /// with its unit count. Baby with 5 units at weight 50 totals 250 while Child with 2 units
        /// at 30 totals 60, which gives Baby about 81%.
        /// </summary>
        private List<(UnitStatsSO Unit, float Weight)> BuildWeightedPool()
        {
            var pool = new List<(UnitStatsSO, float)>();
            foreach (var kvp in _unitsByStage)
            {
                // Only include stages that have been unlocked by shop level
                if (ShopProgressionSystem.Instance != null && !ShopProgressionSystem.Instance.IsStageUnlocked(kvp.Key))
                    continue;
                    
                // Without the progression system every stage is included at weight 50, which makes
                // all units equally likely.
                float weight = ShopProgressionSystem.Instance?.GetStageWeight(kvp.Key) ?? 50f;
                // Include stages with weight > 0; skip stages with 0 weight
                if (weight <= 0f) continue;
                
                foreach (var unit in kvp.Value) pool.Add((unit, weight));
            }
            return pool;
        }
        
        /// <summary>
        /// Rolls in [0, totalWeight] and walks the cumulative sum. With weights 50, 50, 30 and a
        /// roll of 70, the sum passes 50, then reaches 100 and returns the second unit.
        /// </summary>
        private UnitStatsSO WeightedRandom(List<(UnitStatsSO Unit, float Weight)> pool, float totalWeight)
        {
            float roll = UnityEngine.Random.Range(0f, totalWeight);
            float cumulative = 0f;
            foreach (var (unit, weight) in pool)
            {
                cumulative += weight;
                if (roll <= cumulative) return unit;
            }
            // Reached only if float rounding leaves the roll above the final sum. RefreshShop
            // calls this only when the pool is non-empty.
            return pool[pool.Count - 1].Unit;
        }
        
        /// <summary>
        /// A mutable record for one slot. A slot holds either a unit or a card definition, and
        /// clearing both marks it as sold while keeping its SlotIndex.
        /// </summary>
        public class ShopSlotData
        {
            public UnitStatsSO Unit;
            public CardDefSO CardDef;
            /// <summary>
            /// The card view currently showing this slot, or null once it is sold or removed, or if
            /// no view was ever created.
            /// </summary>
            public ShopCardAdapter Card;
            public int SlotIndex;
            public bool IsShiny;
            public bool IsDiscounted;
            
            public bool IsUnit => Unit != null;
            /// <summary>
            /// IsNonUnit also requires that the card definition is not flagged as a unit. Snapshots
            /// store a CardDefId only when this is true.
            /// </summary>
            public bool IsNonUnit => CardDef != null && !CardDef.IsUnit;
            public bool IsEmpty => Unit == null && CardDef == null;

            // Original tier cost before any discounts
            public int OriginalSlotCost
            {
                get
                {
                    // Units with no positive ShopCost are priced at 3. SlotCost then takes 1 off
                    // when the slot is discounted, never going below 0, so 3 becomes 2 and a
                    // 0-cost card stays at 0.
                    if (IsUnit) return Unit.ShopCost > 0 ? Unit.ShopCost : 3;
                    if (CardDef != null) return CardDef.EffectiveCost;
                    return 0;
                }
            }

            // Final cost with synergy discount applied
            public int SlotCost => IsDiscounted ? Mathf.Max(0, OriginalSlotCost - 1) : OriginalSlotCost;
        }
    }
}
