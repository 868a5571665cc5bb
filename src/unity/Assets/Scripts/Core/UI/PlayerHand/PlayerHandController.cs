using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CraftCards;
using Forge.Core.Audio;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.InputManagement;
using Forge.View.UI.Shop;
using Forge.View.CameraSystems;

namespace Forge.View.UI
{
    /// <summary>
    /// Main controller for the player's card hand.
    /// DRAG SYSTEM: Manager reports only context (Unit/Slot/Invalid),
    /// Cards report drag end, Manager executes the action.
    /// </summary>
    public class PlayerHandController : MonoBehaviour
    {
        #region Singleton

        /// <summary>
        /// Singleton instance of PlayerHandController.
        /// </summary>
        public static PlayerHandController Instance { get; private set; }

        #endregion

        #region Serialized Fields - References

        [Header("References")]
        [SerializeField] private HandManager _handManager;
        [SerializeField] private ShopCardAdapter _cardPrefab;
        [SerializeField] private GameObject _unitTemplatePrefab;
        [SerializeField] private ShopThemeSO _shopTheme;

        [Header("Visibility Controller")]
        [SerializeField] private HandVisibilityController _visibilityController;

        #endregion

        #region Serialized Fields - Settings

        [Header("Settings")]
        [SerializeField] private int _maxHandSize = 7;

        #endregion

        #region Serialized Fields - Raycast

        [Header("Raycast")]
        [SerializeField] private LayerMask _dragRaycastMask = ~0;

        #endregion

        #region Serialized Fields - Audio

        [Header("Audio")]
        [SerializeField] private AudioCueSO _pickupSound;
        [SerializeField] private AudioCueSO _placeSlotSound;
        [SerializeField] private AudioCueSO _absorbSound;
        [SerializeField] private AudioCueSO _errorSound;

        #endregion

        #region Serialized Fields - Debug

        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = true;

        #endregion

        #region Private Fields

        /// <summary>List of cards currently in the hand.</summary>
        private readonly List<ShopCardAdapter> _cardsInHand = new List<ShopCardAdapter>();

        /// <summary>CardInteraction of the card being dragged (for manager reference).</summary>
        private CardInteraction _currentDraggedCard;

        /// <summary>ShopCardAdapter of the card being dragged.</summary>
        private ShopCardAdapter _currentDraggedShopCard;

        /// <summary>Cached main camera reference.</summary>
        private Camera _mainCamera;

        /// <summary>Current game phase.</summary>
        private GamePhase _currentPhase;

        /// <summary>Last reported drag context.</summary>
        private CardDragContext _lastDragContext = CardDragContext.Invalid;

        /// <summary>Slot currently hovered during drag.</summary>
        private SlotCardHoverEffect _currentHoveredSlotEffect;

        /// <summary>Unit currently hovered during drag (for non-unit consumable feedback).</summary>
        private UnitEntity _currentHoveredUnitEntity;

        #endregion

        #region Properties

        /// <summary>Whether a card is currently being dragged.</summary>
        public bool IsDraggingCard => _currentDraggedCard != null;

        /// <summary>Whether the hand is full (reached max capacity).</summary>
        public bool IsHandFull => _cardsInHand.Count >= _maxHandSize;

        /// <summary>Current number of cards in the hand.</summary>
        public int CardCount => _cardsInHand.Count;

        /// <summary>Read-only list of cards currently in the hand.</summary>
        public IReadOnlyList<ShopCardAdapter> CardsInHand => _cardsInHand;

        /// <summary>Maximum number of cards allowed in the hand.</summary>
        public int MaxHandSize => _maxHandSize;

        /// <summary>Number of free slots remaining in the hand.</summary>
        public int RemainingSlots => _maxHandSize - _cardsInHand.Count;

        /// <summary>Event fired when a card is removed from the hand.</summary>
        public event Action OnCardRemoved;

        /// <summary>Event fired when a card is purchased/added.</summary>
        public event Action OnCardAdded;

        /// <summary>Reference to the HandVisibilityController.</summary>
        public HandVisibilityController VisibilityController => _visibilityController;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // A second instance destroys itself and returns before it can replace Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Cached once. A camera swapped in later is not picked up by the drag raycasts.
            _mainCamera = Camera.main;
            SubscribeEvents();
            // The hand starts hidden and appears only when OnPhaseChanged reports Shopping or
            // Setup.
            SetHandVisible(false);

            // Fallback layer mask if not set
            if (_dragRaycastMask == 0)
            {
                // A mask of 0 hits nothing, so an empty mask falls back to these three layers. The
                // serialized default ~0 hits every layer.
                _dragRaycastMask = LayerMask.GetMask("Ground", "Default", "Units");
            }
        }

        private void OnDestroy()
        {
            UnsubscribeEvents();
        }

        private void Update()
        {
            // Update context during drag
            if (_currentDraggedCard != null)
            {
                UpdateDragContext();
            }
        }

        #endregion

        #region Event Subscription

        private void SubscribeEvents()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
                GameLoopManager.Instance.OnWaveChanged += OnWaveChanged;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnUnitPurchased += OnUnitPurchased;
                BattleEventBus.Instance.OnNonUnitCardPurchased += OnNonUnitPurchased;
            }

            if (ShopStateValidator.Instance != null)
            {
                // Lets the shop validator read the live hand count. It is reset to null on
                // unsubscribe, so it never points at a destroyed controller.
                ShopStateValidator.Instance.GetPlayerHandCount = () => CardCount;
            }
        }

        private void UnsubscribeEvents()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
                GameLoopManager.Instance.OnWaveChanged -= OnWaveChanged;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnUnitPurchased -= OnUnitPurchased;
                BattleEventBus.Instance.OnNonUnitCardPurchased -= OnNonUnitPurchased;
            }

            if (ShopStateValidator.Instance != null)
            {
                ShopStateValidator.Instance.GetPlayerHandCount = null;
            }
        }

        private void OnUnitPurchased(UnitStatsSO unit, bool isShiny = false)
        {
            // Add unit card to hand when purchased
            AddCardToHand(unit, isShiny);
            // Fires even when the add was rejected. The reported count is then unchanged.
            BattleEventBus.Instance?.TriggerPlayerHandChanged(CardCount);
        }

        private void OnNonUnitPurchased(CardDefSO card)
        {
            AddNonUnitCardToHand(card);
            BattleEventBus.Instance?.TriggerPlayerHandChanged(CardCount);
        }

        private void OnWaveChanged(int wave)
        {
            // Locks expire every wave
            ClearAllLocks();
        }

        private void ClearAllLocks()
        {
            foreach (var card in _cardsInHand)
            {
                if (card != null)
                {
                    var shopCard = card.GetComponent<ShopCardAdapter>();
                    shopCard?.ClearLock();
                }
            }
        }

        #endregion

        #region Phase Management

        private void OnPhaseChanged(GamePhase phase)
        {
            _currentPhase = phase;
            Log($"Phase: {phase}");

            switch (phase)
            {
                case GamePhase.Shopping:
                    SetHandVisible(true);
                    // In Shopping the hand is visible but cards can be neither dragged nor
                    // clicked.
                    SetCardsDraggable(false);
                    SetCardsClickable(false);
                    break;

                case GamePhase.Setup:
                    SetHandVisible(true);
                    SetCardsClickable(true); // Click ok in Setup
                    SetCardsDraggable(true); // Can drag cards to bench in Setup

                    // Force cards to normal state in Setup phase
                    _visibilityController?.ForceNormalState();
                    break;

                default:
                    SetHandVisible(false);
                    break;
            }
        }

        private void SetHandVisible(bool visible)
        {
            if (_handManager != null)
                _handManager.gameObject.SetActive(visible);
        }

        private void SetCardsDraggable(bool draggable)
        {
            foreach (var card in _cardsInHand)
            {
                var interaction = card?.GetComponent<CardInteraction>();
                var shopCard = card?.GetComponent<ShopCardAdapter>();

                // If card is locked, never allow dragging - it's staying in hand
                if (shopCard != null && shopCard.IsLockedThisTurn)
                {
                    interaction?.SetDraggable(false);
                }
                else
                {
                    interaction?.SetDraggable(draggable);
                }
            }
        }

        private void SetCardsClickable(bool clickable)
        {
            foreach (var card in _cardsInHand)
            {
                var interaction = card?.GetComponent<CardInteraction>();
                interaction?.SetClickable(clickable);
            }

            Log($"Cards clickable: {clickable}");
        }

        #endregion

        #region Card Management - Public API

        /// <summary>Adds a card to the hand from UnitStatsSO.</summary>
        public bool AddCardToHand(UnitStatsSO unitStats, bool isShiny = false, SavedUnit unitState = null, bool isLocked = false,
            bool bypassHandLimit = false, bool isSheng = false, ElementType shengElement = ElementType.None)
        {
            if (unitStats == null)
            {
                LogError($"AddCardToHand: unitStats is null!");
                return false;
            }
            if (_cardPrefab == null || _handManager == null)
            {
                LogError("Prefab ou HandManager não configurado!");
                return false;
            }
            // bypassHandLimit lets the hand grow past _maxHandSize. RemainingSlots then goes
            // negative; with a max of 7 and 8 cards it is -1.
            if (IsHandFull && !bypassHandLimit)
            {
                Log("Hand is full!");
                return false;
            }
            // Sheng variant: the card reads it from the unit state (ShopCardAdapter.IsSheng)
            if (isSheng && unitState != null)
            {
                unitState.IsSheng = true;
                unitState.ShengElement = (int)shengElement;
            }

            // Instantiate the card prefab with shop theme for consistent visuals
            var card = Instantiate(_cardPrefab, _handManager.transform);
            card.SetupForHand(unitStats, _shopTheme, isShiny, unitState, isLocked);

            // Register with HandManager
            var interaction = card.GetComponent<CardInteraction>();
            if (interaction != null)
            {
                // The card is pushed below its spawn position before registration so that it
                // enters the hand from below.
                SetCardOffscreenEntry(interaction);
                _handManager.RegisterCard(interaction);

                // Subscribe to drag events
                interaction.OnCardDragging.AddListener(OnCardDragging);
                interaction.OnCardDragEnded.AddListener(OnCardDragEnded);

                // Cards are draggable in Setup phase (to bench for deployment)
                // Locked cards are never draggable - they stay in hand
                if (!isLocked)
                {
                    // New unit cards can be dragged only in Setup. Locked cards are never
                    // draggable, whatever the phase.
                    interaction.SetDraggable(_currentPhase == GamePhase.Setup);
                }
                else
                {
                    interaction.SetDraggable(false);
                }

                // Cards are clickable in Setup (view details), disabled in Shopping
                if (_currentPhase == GamePhase.Shopping)
                {
                    interaction.SetClickable(false);
                }
                else
                {
                    interaction.SetClickable(true);
                }
            }

            // Track
            _cardsInHand.Add(card);
            Log($"Card added: {unitStats.UnitName} (Total: {_cardsInHand.Count}/{_maxHandSize})");

            // Fire event for quest progress
            OnCardAdded?.Invoke();

            // Notify visibility controller
            NotifyVisibilityOnCardAdded();

            return true;
        }

        /// <summary>Adds a card to the hand from a unit entity (for returning absorbed units).</summary>
        public bool AddUnitEntityToHand(UnitEntity unit)
        {
            if (unit == null || unit.Stats == null) return false;
            if (_cardPrefab == null || _handManager == null) return false;
            // No hand-limit bypass here. On a full hand this returns false and the unit is not
            // turned into a card.
            if (IsHandFull) return false;

            // Create SavedUnit from UnitEntity to restore evolution state
            var savedUnit = new SavedUnit
            {
                UnitStatsId = unit.Stats.name,
                PosX = 0f, PosY = 0f, PosZ = 0f, // Position not needed for hand
                EvolutionStage = (int)unit.CurrentStage,
                ElementType = (int)unit.Element,
                SpeciesId = unit.SpeciesId,
                IsShiny = unit.IsShiny,
                GoldInvested = unit.GoldInvested,
                LastRoundDamageDealt = unit.LastRoundDamageDealt,
                ParticipatedInLastRound = unit.ParticipatedInLastRound
            };

            if (unit.EvolutionData != null)
            {
                var points = unit.EvolutionData.Points;
                savedUnit.PointsFire = points.Fire;
                savedUnit.PointsWater = points.Water;
                savedUnit.PointsWood = points.Wood;
                savedUnit.PointsMetal = points.Metal;
                savedUnit.PointsEarth = points.Earth;
                savedUnit.TotalAbsorptions = unit.EvolutionData.TotalAbsorptions;
                savedUnit.BondLevel = unit.EvolutionData.BondLevel;
                savedUnit.LastBondIncrementWave = unit.EvolutionData.LastBondIncrementWave;
                if (unit.EvolutionData.EvolutionHistoryStatsIds != null)
                {
                    // The history list is copied, so later changes on the unit do not reach the
                    // card's saved state.
                    savedUnit.EvolutionHistoryStatsIds = new System.Collections.Generic.List<string>(unit.EvolutionData.EvolutionHistoryStatsIds);
                }
            }

            // Instantiate the card prefab with shop theme for consistent visuals
            var card = Instantiate(_cardPrefab, _handManager.transform);
            // Units returned from the field come back as locked cards.
            card.SetupForHand(unit.Stats, _shopTheme, unit.IsShiny, savedUnit, isLocked: true);

            // Register with HandManager
            var interaction = card.GetComponent<CardInteraction>();
            if (interaction != null)
            {
                SetCardOffscreenEntry(interaction);
                _handManager.RegisterCard(interaction);

                // Subscribe to drag events
                interaction.OnCardDragging.AddListener(OnCardDragging);
                interaction.OnCardDragEnded.AddListener(OnCardDragEnded);

                // Recalled cards should NOT be draggable - they stay in hand
                interaction.SetDraggable(false);
                // Clickable regardless of the current phase.
                interaction.SetClickable(true);
            }

            // Track
            _cardsInHand.Add(card);
            Log($"Unit returned to hand: {unit.Stats.UnitName} (Stage {unit.CurrentStage})");

            // Fire event for card count refresh
            OnCardAdded?.Invoke();

            // Notify visibility controller
            NotifyVisibilityOnCardAdded();

            return true;
        }

        /// <summary>Adds a non-unit card (consumable, building, trap, enchantment, summon) to the hand.</summary>
        public bool AddNonUnitCardToHand(CardDefSO cardDef)
        {
            if (cardDef == null)
            {
                LogError($"AddNonUnitCardToHand: cardDef is null!");
                return false;
            }
            if (_cardPrefab == null || _handManager == null)
            {
                LogError("Prefab ou HandManager não configurado!");
                return false;
            }
            if (IsHandFull)
            {
                Log("Hand is full!");
                return false;
            }

            // Instantiate the card prefab
            var card = Instantiate(_cardPrefab, _handManager.transform);
            card.SetupForHandCard(cardDef, _shopTheme);

            // Register with HandManager
            var interaction = card.GetComponent<CardInteraction>();
            if (interaction != null)
            {
                SetCardOffscreenEntry(interaction);
                _handManager.RegisterCard(interaction);

                // Subscribe to drag events
                interaction.OnCardDragging.AddListener(OnCardDragging);
                interaction.OnCardDragEnded.AddListener(OnCardDragEnded);

                // Non-unit cards are draggable (only in Setup phase)
                interaction.SetDraggable(_currentPhase == GamePhase.Setup);

                // Cards are clickable in Setup, disabled in Shopping
                if (_currentPhase == GamePhase.Shopping)
                {
                    // Outside Shopping, clickability is left at whatever the prefab sets.
                    interaction.SetClickable(false);
                }
            }

            // Track
            _cardsInHand.Add(card);
            Log($"Non-unit card added: {cardDef.EffectiveDisplayName} (Total: {_cardsInHand.Count}/{_maxHandSize})");

            // Fire event for quest progress
            OnCardAdded?.Invoke();

            // Notify visibility controller
            NotifyVisibilityOnCardAdded();

            return true;
        }

        private void SetCardOffscreenEntry(CardInteraction interaction)
        {
            if (interaction == null)
            {
                return;
            }

            var position = interaction.transform.position;
            // Lowers the card by half the screen height. On a 1080-pixel-tall screen that is 540.
            position.y -= Screen.height * 0.5f;
            interaction.transform.position = position;
        }

        /// <summary>Notifies visibility controller when card added.</summary>
        private void NotifyVisibilityOnCardAdded()
        {
            if (_visibilityController == null) return;

            // In Shopping a new card makes the hand peek. In Setup the hand is reset to normal
            // with a fresh idle timer. Other phases get no visibility change.
            if (_currentPhase == GamePhase.Shopping)
            {
                _visibilityController.PeekForNewCard();
            }
            // In Setup phase, force normal state and reset idle timer for auto-hide
            else if (_currentPhase == GamePhase.Setup)
            {
                _visibilityController.ResetIdleTimer();
                _visibilityController.ForceNormalState();
            }
        }

        /// <summary>Removes a specific card from the hand.</summary>
        public void RemoveCard(ShopCardAdapter card)
        {
            if (card == null) return;

            var interaction = card.GetComponent<CardInteraction>();
            if (interaction != null)
            {
                // Unsubscribe
                interaction.OnCardDragging.RemoveListener(OnCardDragging);
                interaction.OnCardDragEnded.RemoveListener(OnCardDragEnded);

                // Unregister from HandManager
                _handManager?.RemoveCard(interaction);
            }

            // Clear drag state if this card was being dragged
            if (_currentDraggedCard == interaction || _currentDraggedShopCard == card)
            {
                _currentDraggedCard = null;
                _currentDraggedShopCard = null;
                _lastDragContext = CardDragContext.Invalid;
                CursorManager.Instance?.ClearOverride(this);
            }

            // Remove from list and destroy
            _cardsInHand.Remove(card);
            // Destroy is deferred to the end of the frame. The list entry is already gone, so
            // CardCount and IsHandFull update immediately.
            Destroy(card.gameObject);

            Log($"Card removed (Remaining: {_cardsInHand.Count})");

            // Fires once per removed card. ClearHand raises neither OnCardRemoved nor a
            // hand-changed event.
            OnCardRemoved?.Invoke();

            // Force reorganization
            if (_cardsInHand.Count > 0 && _currentPhase == GamePhase.Setup)
            {
                _visibilityController?.ForceNormalState();
            }
        }

        /// <summary>Clears all cards from the hand.</summary>
        public void ClearHand()
        {
            // Clear drag state
            _currentDraggedCard = null;
            _currentDraggedShopCard = null;
            _lastDragContext = CardDragContext.Invalid;
            CursorManager.Instance?.ClearOverride(this);

            // The list is cleared once after the loop, so the indices stay valid while each card
            // is torn down.
            for (int i = _cardsInHand.Count - 1; i >= 0; i--)
            {
                var card = _cardsInHand[i];
                if (card != null)
                {
                    var interaction = card.GetComponent<CardInteraction>();
                    if (interaction != null)
                    {
                        interaction.OnCardDragging.RemoveListener(OnCardDragging);
                        interaction.OnCardDragEnded.RemoveListener(OnCardDragEnded);
                        _handManager?.RemoveCard(interaction);
                    }
                    Destroy(card.gameObject);
                }
            }
            _cardsInHand.Clear();
            Log("Hand cleared");
        }

        #endregion

        #region Drag Handling - Context Reporting

        private void OnCardDragging(CardInteraction interaction)
        {
            // The pickup sound and cursor override happen only when a different card becomes the
            // dragged one. Repeated calls for the same card change neither.
            bool isNewDrag = _currentDraggedCard != interaction;
            if (isNewDrag)
            {
                AudioManager.Instance?.PlayUI(_pickupSound);
                // The override is keyed by this controller. Every path that ends or cancels a drag
                // clears it with ClearOverride(this).
                CursorManager.Instance?.SetOverride(Forge.Core.Infrastructure.Cursor.CursorType.Drag, this, priority: 100);
            }

            _currentDraggedCard = interaction;
            _currentDraggedShopCard = interaction.GetComponent<ShopCardAdapter>();

            // Notify visibility controller
            _visibilityController?.OnCardDragStarted(interaction);
        }

        /// <summary>
        /// Raycast da posição do mouse e vê que tipo de drop é válido (Unit/Slot/Invalid).
        /// </summary>
        private void UpdateDragContext()
        {
            // Cards without a ShopCardAdapter never get a context update and stay at whatever
            // context the card last received.
            if (_currentDraggedCard == null || _currentDraggedShopCard == null)
                return;

            Vector2 screenPos = InputReader.Instance.GetPointerPosition();
            Ray ray = _mainCamera.ScreenPointToRay(screenPos);

            CardDragContext newContext = CardDragContext.Invalid;
            Vector3 worldPos = Vector3.zero;
            BenchSlot currentSlot = null;

            bool isNonUnitCard = _currentDraggedShopCard.IsNonUnitCard;

            // Drop targets are looked for only within 100 units of the camera and only on
            // _dragRaycastMask. The drop raycast in OnCardDragEnded uses the same limits.
            if (Physics.Raycast(ray, out RaycastHit hit, 100f, _dragRaycastMask))
            {
                worldPos = hit.point;

                if (isNonUnitCard)
                {
                    // === NON-UNIT CARD LOGIC ===
                    // First check if hovering a UnitEntity (NonUnit target — consumables, summons, enchantments)
                    var unitEntity = hit.collider.GetComponentInParent<UnitEntity>();
                    if (unitEntity != null && !unitEntity.IsDead)
                    {
                        var def = _currentDraggedShopCard.CardDef;
                        // These kinds must match the unit-target cases in TryApplyNonUnitCard.
                        // Otherwise the hover would show a valid target that the drop rejects, or
                        // the reverse.
                        bool isUnitTarget = def != null &&
                            (def.Kind == CardKind.Consumable ||
                             def.Kind == CardKind.Enchantment ||
                             def.Kind == CardKind.Summon);

                        if (isUnitTarget)
                        {
                            newContext = CardDragContext.NonUnitTarget;
                            if (_currentHoveredUnitEntity != unitEntity)
                            {
                                if (_currentHoveredUnitEntity != null)
                                    _currentHoveredUnitEntity.SetMergeHoverAura(false);
                                _currentHoveredUnitEntity = unitEntity;
                                _currentHoveredUnitEntity.SetMergeHoverAura(true);
                            }
                        }
                    }
                    else if (_currentHoveredUnitEntity != null)
                    {
                        _currentHoveredUnitEntity.SetMergeHoverAura(false);
                        _currentHoveredUnitEntity = null;
                    }

                    // If not a unit target, check for building/trap slot drop
                    if (newContext == CardDragContext.Invalid && BenchManager.Instance != null)
                    {
                        var def = _currentDraggedShopCard.CardDef;
                        // These kinds must match the Trap and Building cases in
                        // TryApplyNonUnitCard.
                        if (def != null && (def.Kind == CardKind.Building || def.Kind == CardKind.Trap))
                        {
                            currentSlot = BenchManager.Instance.GetValidDropSlot(worldPos);
                            // During hover a slot counts as valid only if it is available and has
                            // no non-unit occupant. On drop, TryPlaceBuildingCard checks
                            // slot.IsOccupied instead.
                            if (currentSlot != null && BenchManager.Instance.IsSlotAvailable(currentSlot, null) && !IsSlotOccupiedByNonUnit(currentSlot))
                            {
                                newContext = CardDragContext.Slot;
                            }
                        }
                    }
                }
                else
                {
                    // === UNIT CARD LOGIC ===
                    // 1. Check for UnitEntity (merge target)
                    if (CardMergeController.Instance != null)
                    {
                        CardMergeController.Instance.UpdateCardHover(worldPos, _currentDraggedShopCard.UnitStats);
                        if (CardMergeController.Instance.HasValidMergeTarget())
                        {
                            newContext = CardDragContext.Unit;
                        }
                    }

                    // 2. Check for valid slot
                    if (newContext == CardDragContext.Invalid && BenchManager.Instance != null)
                    {
                        currentSlot = BenchManager.Instance.GetValidDropSlot(worldPos);
                        if (currentSlot != null && BenchManager.Instance.IsSlotAvailable(currentSlot))
                        {
                            newContext = CardDragContext.Slot;
                        }
                    }
                }
            }
            else if (!isNonUnitCard)
            {
                // Nada atingido — clear hover for the card type
                CardMergeController.Instance?.ClearHover();
            }
            else if (_currentHoveredUnitEntity != null)
            {
                _currentHoveredUnitEntity.SetMergeHoverAura(false);
                _currentHoveredUnitEntity = null;
            }

            // Update slot hover visuals
            BenchManager.Instance?.UpdateCardHoverVisuals(currentSlot);

            // Update SlotCardHoverEffect
            UpdateSlotHoverEffect(currentSlot, newContext == CardDragContext.Slot);

            // Só notifica mudança
            if (newContext != _lastDragContext)
            {
                _lastDragContext = newContext;
                _currentDraggedCard.SetDragContext(newContext);
            }
        }

        /// <summary>
        /// Updates the hover effect on bench slots during drag.
        /// </summary>
        private void UpdateSlotHoverEffect(BenchSlot slot, bool isValid)
        {
            // Clear previous slot
            if (_currentHoveredSlotEffect != null)
            {
                // The previous effect is exited only when the slot changes or is lost.
                // OnCardHoverEnter below is still called on every frame the same slot stays
                // hovered.
                if (slot == null || _currentHoveredSlotEffect.GetComponent<BenchSlot>() != slot)
                {
                    _currentHoveredSlotEffect.OnCardHoverExit();
                    _currentHoveredSlotEffect = null;
                }
            }

            // Set new slot
            if (slot != null)
            {
                var hoverEffect = slot.GetComponent<SlotCardHoverEffect>();
                if (hoverEffect != null)
                {
                    hoverEffect.OnCardHoverEnter(isValid);
                    _currentHoveredSlotEffect = hoverEffect;
                }
            }
        }

        #endregion

        #region Drag Ended - Manager Executes Action

        private void OnCardDragEnded(CardInteraction interaction)
        {
            CursorManager.Instance?.ClearOverride(this);

            // Capture the card BEFORE clearing references
            ShopCardAdapter card = _currentDraggedShopCard;

            // Drag state is cleared before any action runs. IsDraggingCard is therefore false
            // during sell, merge or spawn, and RemoveCard's drag-state reset has nothing left to
            // clear.
            _currentDraggedCard = null;
            _currentDraggedShopCard = null;
            _lastDragContext = CardDragContext.Invalid;

            // Clear unit hover aura
            if (_currentHoveredUnitEntity != null)
            {
                _currentHoveredUnitEntity.SetMergeHoverAura(false);
                _currentHoveredUnitEntity = null;
            }

            // Clear slot hover
            if (_currentHoveredSlotEffect != null)
            {
                _currentHoveredSlotEffect.OnCardHoverExit();
                _currentHoveredSlotEffect = null;
            }

            // Notify visibility controller
            _visibilityController?.OnCardDragEnded();

            // Card is null → return to hand
            if (card == null)
            {
                interaction.ForceReturnToHand();
                return;
            }

            BenchManager.Instance?.ResetCardHoverVisuals();

            // Execute action based on position
            Vector2 screenPos = InputReader.Instance.GetPointerPosition();

            // ── SELL ZONE CHECK (top of screen) ──
            // Runs before world raycast: releasing over the UI strip sells the
            // card instead of attempting a place/merge action.
            if (SellZone.Instance != null && SellZone.Instance.IsScreenPointOverZone(screenPos))
            {
                // The name is taken from UnitStats first, then the card definition, then "Card".
                string cardName = card.UnitStats != null ? card.UnitStats.UnitName : card.CardDef?.EffectiveDisplayName ?? "Card";
                Log($"Card sold: {cardName}");
                SellZone.Instance.SellCard(card);
                return;
            }

            Ray ray = _mainCamera.ScreenPointToRay(screenPos);

            if (!Physics.Raycast(ray, out RaycastHit hit, 100f, _dragRaycastMask))
            {
                Log("Drop failed: No raycast hit");

                // Clear merge hover if this was a unit card
                if (!card.IsNonUnitCard)
                {
                    CardMergeController.Instance?.ClearHover();
                }

                interaction.ForceReturnToHand();
                return;
            }

            Vector3 dropPoint = hit.point;

            // ── NON-UNIT CARD LOGIC ──
            if (card.IsNonUnitCard)
            {
                if (TryApplyNonUnitCard(card, hit, dropPoint))
                {
                    return; // Handled by non-unit path
                }

                if (_errorSound != null)
                    AudioManager.Instance?.PlaySFX(_errorSound, dropPoint);
                Log("Non-unit drop failed: No valid target");

                interaction.ForceReturnToHand();
                return;
            }

            // ── UNIT CARD LOGIC ──

            // 1. Try merge with UnitEntity
            if (TryMerge(card, dropPoint, interaction))
            {
                Log($"Merge successful: {card.UnitStats.UnitName}");
                return;
            }

            // 2. Try spawn on slot
            if (TrySlotSpawn(card, dropPoint))
            {
                Log($"Spawn successful: {card.UnitStats.UnitName}");
                return;
            }

            // 3. Drop invalid
            if (_errorSound != null)
                AudioManager.Instance?.PlaySFX(_errorSound, dropPoint);
            Log("Drop failed: No valid target");
            CardMergeController.Instance?.ClearHover();
            interaction.ForceReturnToHand();
        }

        #region Non-Unit Card Drop

        /// <summary>
        /// Routes a non-unit card drop based on CardKind.
        /// Returns true if handled, false if invalid target.
        /// </summary>
        private bool TryApplyNonUnitCard(ShopCardAdapter shopCard, RaycastHit hit, Vector3 dropPoint)
        {
            var cardDef = shopCard.CardDef;
            if (cardDef == null) return false;

            switch (cardDef.Kind)
            {
                case CardKind.Consumable:
                case CardKind.Enchantment:
                case CardKind.Summon:
                    return TryApplyConsumableCard(shopCard, hit, cardDef);

                case CardKind.Trap:
                case CardKind.Building:
                    return TryPlaceBuildingCard(shopCard, dropPoint, cardDef);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Applies bonus points, linked ability, and element feedback to the target unit.
        /// </summary>
        private bool TryApplyConsumableCard(ShopCardAdapter shopCard, RaycastHit hit, CardDefSO cardDef)
            => TryApplyConsumableOnUnit(shopCard, hit.collider.GetComponentInParent<UnitEntity>());

        /// <summary>
        /// Applies a consumable card to the chosen unit (the mouse drop's unit or the GamepadBoardNavigator's target).
        /// </summary>
        public bool TryApplyConsumableOnUnit(ShopCardAdapter shopCard, UnitEntity unitEntity)
        {
            var cardDef = shopCard?.CardDef;
            if (cardDef == null || unitEntity == null || unitEntity.IsDead)
                return false;

            // ── Target validation via LinkedAbility effects ──
            if (cardDef.LinkedAbility != null)
            {
                // Every effect is checked before anything is applied. One invalid effect rejects
                // the whole card, so no points or ability are granted and the card stays in hand.
                var context = Forge.Core.Abilities.AbilityContext.Create(
                    unitEntity, cardDef.LinkedAbility, Forge.Core.Abilities.AbilityTrigger.Passive);
                foreach (var effect in cardDef.LinkedAbility.Effects)
                {
                    if (effect == null) continue;
                    if (!effect.IsValidTarget(context, unitEntity))
                    {
                        FloatingTextManager.Instance?.SpawnText(
                            Forge.Core.Localization.LocalizationExtensions.Loc("ui_combat_invalid_target"),
                            unitEntity.transform.position + Vector3.up * 2.0f,
                            Color.gray, 1.2f);
                        return false;
                    }
                }
            }

            Log($"Applying {cardDef.Kind} '{cardDef.EffectiveDisplayName}' on unit '{unitEntity.Stats.UnitName}'");

            // Apply bonus points directly to EvolutionData
            if (cardDef.BonusPoints.Total > 0 && unitEntity.EvolutionData != null)
            {
                unitEntity.GrantEvolutionPoints(cardDef.BonusPoints);
                Log($"  AbsorbPoints applied: {cardDef.BonusPoints.Total} elemental points");
            }

            // Execute linked ability if present
            if (cardDef.LinkedAbility != null)
            {
                var context = Forge.Core.Abilities.AbilityContext.Create(
                    unitEntity, cardDef.LinkedAbility, Forge.Core.Abilities.AbilityTrigger.Passive);
                cardDef.LinkedAbility.Execute(context);
                Log($"  LinkedAbility '{cardDef.LinkedAbility.name}' executed on '{unitEntity.Stats.UnitName}'");
            }

            // Determine dominant element for visual feedback
            var dominantElement = ElementType.None;
            if (cardDef.BonusPoints.Total > 0)
            {
                // The first positive element in the order Fire, Water, Wood, Metal, Earth wins,
                // not the largest. For example, Fire 1 and Water 5 gives Fire.
                if (cardDef.BonusPoints.Fire > 0) dominantElement = ElementType.Fire;
                else if (cardDef.BonusPoints.Water > 0) dominantElement = ElementType.Water;
                else if (cardDef.BonusPoints.Wood > 0) dominantElement = ElementType.Wood;
                else if (cardDef.BonusPoints.Metal > 0) dominantElement = ElementType.Metal;
                else if (cardDef.BonusPoints.Earth > 0) dominantElement = ElementType.Earth;
            }

            // Play element feedback (VFX)
            unitEntity.PlayConsumableFeedback(dominantElement);

            // Play absorb SFX
            AudioCueSO absorbSound = unitEntity.Stats?.AbsorptionSound != null
                ? unitEntity.Stats.AbsorptionSound
                : _absorbSound;
            if (absorbSound != null)
            {
                AudioManager.Instance?.PlaySFX(absorbSound, unitEntity.transform.position);
            }

            // Remove card from hand
            RemoveCard(shopCard);

            // Trigger camera juice
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(0.08f);
            }

            return true;
        }

        /// <summary>
        /// Instantiates a Building/Trap prefab from CardDef directly
        /// onto a bench slot, wired up with Initialize(cardDef, slot).
        /// Destroys the card on success.
        /// </summary>
        private bool TryPlaceBuildingCard(ShopCardAdapter shopCard, Vector3 dropPoint, CardDefSO cardDef)
        {
            if (BenchManager.Instance == null) return false;

            // Validate card has a prefab
            if (cardDef.BuildingPrefab == null)
            {
                LogError($"Building/Trap '{cardDef.EffectiveDisplayName}' nao tem BuildingPrefab!");
                return false;
            }

            // Get valid empty slot
            var slot = BenchManager.Instance.GetValidDropSlot(dropPoint);
            if (slot == null)
            {
                return false; // Not on ground/slot — return card to hand
            }

            // REJECT drop if slot is already occupied — don't replace, don't consume the card.
            // Player must pick another slot.
            if (slot.IsOccupied)
            {
                Log($"Slot ocupado — drop cancelado");

                // Visual feedback
                if (FloatingTextManager.Instance != null)
                {
                    Vector3 feedbackPos = slot.transform.position + Vector3.up * 1.0f;
                    FloatingTextManager.Instance.SpawnFloatingText(feedbackPos, "OCUPADO!", new Color(1f, 0.3f, 0.3f), 1.2f);
                }

                return false; // Card stays in hand, player chooses another slot
            }

            // Slot is empty — proceed with placement
            GameObject nonUnitGO = Instantiate(cardDef.BuildingPrefab, slot.transform.position, Quaternion.identity);

            // Wire up NonUnitInteractionController
            var controller = nonUnitGO.GetComponent<Forge.Core.Logic.NonUnitInteractionController>();
            if (controller == null)
            {
                controller = nonUnitGO.AddComponent<Forge.Core.Logic.NonUnitInteractionController>();
            }

            // Add Rigidbody if missing (needed for OnMouseDrag)
            if (nonUnitGO.GetComponent<Rigidbody>() == null)
            {
                // Added with default settings, including gravity.
                nonUnitGO.AddComponent<Rigidbody>();
            }

            // Initialize based on card kind
            if (cardDef.Kind == Forge.Core.Enums.CardKind.Building)
            {
                var building = nonUnitGO.GetComponent<Forge.Core.Logic.BuildingEntity>();
                if (building == null) building = nonUnitGO.AddComponent<Forge.Core.Logic.BuildingEntity>();
                building.Initialize(cardDef, slot);
            }
            else if (cardDef.Kind == Forge.Core.Enums.CardKind.Trap)
            {
                var trap = nonUnitGO.GetComponent<Forge.Core.Logic.TrapEntity>();
                if (trap == null) trap = nonUnitGO.AddComponent<Forge.Core.Logic.TrapEntity>();
                trap.Initialize(cardDef, slot);
            }

            // Reserve and occupy slot
            slot.TryOccupyByNonUnit(controller);
            // Runs after the slot is occupied, so the controller starts out tied to a slot that
            // already records it.
            controller.SetInitialSlot(slot);

            Log($"Placed {cardDef.Kind} '{cardDef.EffectiveDisplayName}' on bench slot {slot.SlotId}");

            // Notify slot
            if (slot.GetComponent<SlotCardHoverEffect>() is SlotCardHoverEffect hoverFx)
            {
                hoverFx.OnCardDropped();
            }

            AudioManager.Instance?.PlaySFX(_placeSlotSound, slot.transform.position);

            // Remove card from hand
            RemoveCard(shopCard);

            // Trigger camera juice
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(0.1f);
            }

            return true;
        }

        /// <summary>
        /// Gamepad: builds the card's Building/Trap on the chosen slot (same path as the mouse drop).
        /// </summary>
        public bool TryPlaceBuildingOnSlot(ShopCardAdapter shopCard, BenchSlot slot)
        {
            // The slot is resolved again through GetValidDropSlot from its own position rather
            // than used directly. The gamepad path therefore shares the same validation as the
            // mouse drop.
            if (shopCard?.CardDef == null || slot == null) return false;
            return TryPlaceBuildingCard(shopCard, slot.transform.position, shopCard.CardDef);
        }

        /// <summary>
        /// Checks if a bench slot already has a non-unit occupant.
        /// </summary>
        private bool IsSlotOccupiedByNonUnit(BenchSlot slot)
        {
            if (slot == null) return false;
            return slot.NonUnitOccupant != null;
        }

        #endregion

        #region Merge Handling

        private bool TryMerge(ShopCardAdapter card, Vector3 worldPosition, CardInteraction interaction)
        {
            if (CardMergeController.Instance == null)
                return false;

            // The target comes from the hover state that UpdateDragContext keeps refreshing during
            // the drag, not from a fresh lookup at the drop point. A caller without that hover,
            // such as the gamepad path, must call UpdateCardHover first.
            if (!CardMergeController.Instance.HasValidMergeTarget())
            {
                CardMergeController.Instance.ClearHover();
                return false;
            }

            var targetUnit = CardMergeController.Instance.GetCurrentMergeTarget();
            if (targetUnit == null)
            {
                CardMergeController.Instance.ClearHover();
                return false;
            }

            // Pass SavedUnit so merge preserves gold, XP, points, etc.
            SavedUnit snappedState = card.HasUnitState ? card.UnitState : null;
            // The merge is committed before the card is detached. If TryCardMerge refuses, the
            // card is still registered, still subscribed and still in the list, so the caller can
            // return it to the hand.
            if (!CardMergeController.Instance.TryCardMerge(worldPosition, card.UnitStats, card.IsShiny, snappedState))
            {
                CardMergeController.Instance.ClearHover();
                return false;
            }

            // Captura posição alvo SÓ PARA VISUAL
            Vector3 targetPos = targetUnit.transform.position;

            // Trava o card sob controle externo
            interaction.BeginExternalControl();

            // Desativa blocksRaycasts
            var canvasGroup = interaction.GetCanvasGroup();
            // Stops the animating card from catching pointer events while it is under external
            // control.
            if (canvasGroup != null)
                canvasGroup.blocksRaycasts = false;

            // Unsubscribe events
            interaction.OnCardDragging.RemoveListener(OnCardDragging);
            interaction.OnCardDragEnded.RemoveListener(OnCardDragEnded);

            // Remove da lista SEM destruir ainda
            _handManager?.RemoveCard(interaction);
            // The card leaves the hand list and HandManager here but stays alive for the absorb
            // animation. The callback or DestroyCardFallback destroys it later. Anything that
            // walks _cardsInHand no longer sees this card during the animation.
            _cardsInHand.Remove(card);

            Log($"Card locked for absorption: {card.UnitStats.UnitName}");

            // Play absorb SFX: prefer unit's sound, then controller default
            AudioCueSO absorbSound = targetUnit.Stats?.AbsorptionSound != null
                ? targetUnit.Stats.AbsorptionSound
                : _absorbSound;
            AudioManager.Instance?.PlaySFX(absorbSound, targetPos);

            // Dispara animação customizada
            GameObject cardGameObject = card.gameObject;
            // Both this callback and the fallback coroutine may try to destroy the card. The null
            // check in each passes over an object Unity has already destroyed, so a second Destroy
            // is skipped.
            interaction.PlayAbsorbAnimation(targetPos, () =>
            {
                // Card ainda existe? DESTROI (controlado pelo callback)
                if (cardGameObject != null)
                {
                    // The card reference is captured by the closure. The null-conditional chain
                    // allows for it being destroyed by the time the callback runs.
                    Log($"Destruindo card após absorção: {card?.UnitStats?.UnitName}");
                    Destroy(cardGameObject);
                }
            });

            // Fallback se callback não dispara
            StartCoroutine(DestroyCardFallback(cardGameObject, 2f));

            return true;
        }

        /// <summary>
        /// Gamepad: merges the card into the unit chosen by the GamepadBoardNavigator (same path as the mouse drop,
        /// with the merge hover on the target).
        /// </summary>
        public bool TryMergeCardOnUnit(ShopCardAdapter card, UnitEntity targetUnit)
        {
            if (card == null || targetUnit == null || CardMergeController.Instance == null) return false;
            // Sets the merge hover on the chosen unit so that HasValidMergeTarget and
            // GetCurrentMergeTarget in TryMerge see it, the same way a mouse drag would.
            CardMergeController.Instance.UpdateCardHover(targetUnit.transform.position, card.UnitStats);
            return TryMerge(card, targetUnit.transform.position, card.Interaction);
        }

        private System.Collections.IEnumerator DestroyCardFallback(GameObject cardObj, float delay)
        {
            // Uses realtime, so the fallback still fires after 2 seconds while Time.timeScale is
            // 0.
            yield return new WaitForSecondsRealtime(delay);

            if (cardObj != null)
            {
                Log($"FALLBACK: Destruindo card que não foi destruído pela animação");
                Destroy(cardObj);
            }
        }

        #endregion

        #region Slot Spawn

        private bool TrySlotSpawn(ShopCardAdapter card, Vector3 worldPosition)
        {
            if (BenchManager.Instance == null)
                return false;

            var slot = BenchManager.Instance.GetValidDropSlot(worldPosition);
            if (slot == null)
                return false;

            // This availability check runs before the reservation. TryReserveSlot in
            // SpawnUnitFromCard is the step that actually claims the slot.
            if (!BenchManager.Instance.IsSlotAvailable(slot))
                return false;

            return SpawnUnitFromCard(card, slot);
        }

        /// <summary>
        /// Gamepad: places the unit card on the slot chosen by the GamepadBoardNavigator (same spawn as the mouse drop).
        /// </summary>
        public bool TryPlaceUnitCardOnSlot(ShopCardAdapter card, BenchSlot slot)
        {
            if (card == null || slot == null) return false;
            // Goes through TrySlotSpawn with the slot position, so the drop-slot lookup and
            // availability check apply exactly as they do for the mouse.
            return TrySlotSpawn(card, slot.transform.position);
        }

        private bool SpawnUnitFromCard(ShopCardAdapter card, BenchSlot slot)
        {
            if (card == null || slot == null || _unitTemplatePrefab == null)
                return false;

            // Reserve slot for this card (prevents duplicate processing)
            if (!BenchManager.Instance.TryReserveSlot(slot, card))
            {
                return false;
            }

            // Spawn unit directly on slot
            var unit = BenchManager.Instance.SpawnUnitOnSpecificSlot(
                card.UnitStats,
                _unitTemplatePrefab,
                slot);

            if (unit == null)
            {
                // Releases the reservation with the same card it was taken with.
                BenchManager.Instance.ReleaseReservation(slot, card);
                return false;
            }

            // Apply shiny state to the spawned unit (e.g., from recalled bench unit)
            // Also restore unit history if this card came from bench recall
            if (unit != null && unit.UnitEntity != null)
            {
                var unitEntity = unit.UnitEntity;
                // Shiny is applied to every spawned unit from the card, whether or not the card
                // carries saved state.
                unitEntity.SetShiny(card.IsShiny);

                // Restore full evolution state if card has unit history (returned bench unit)
                if (card.HasUnitState && card.UnitState != null)
                {
                    var savedUnit = card.UnitState;

                    // Reconstruct points from saved state
                    var points = new ElementalPoints
                    {
                        Fire = savedUnit.PointsFire,
                        Water = savedUnit.PointsWater,
                        Wood = savedUnit.PointsWood,
                        Metal = savedUnit.PointsMetal,
                        Earth = savedUnit.PointsEarth
                    };

                    // Subscribe to OnInitialized to apply state after Awake completes
                    Action onInit = null;
                    // The handler removes itself on its first call, so the saved state is applied
                    // once per spawned unit even if OnInitialized is raised again. It captures
                    // savedUnit and points, so those values are the ones read when the card was
                    // dropped.
                    onInit = () =>
                    {
                        unitEntity.OnInitialized -= onInit;

                        // Restore gold
                        if (savedUnit.GoldInvested > 0)
                        {
                            unitEntity.SetGoldInvested(savedUnit.GoldInvested);
                        }

                        // Restore evolution points and absorptions BEFORE
                        // round damage, so the HasCombatRoundStarted guard passes.
                        if (points.Total > 0 || savedUnit.TotalAbsorptions > 0)
                        {
                            unitEntity.RestoreEvolutionState(points, savedUnit.TotalAbsorptions);
                        }

                        // Restore bond level and evolution history AFTER RestoreEvolutionState to avoid overwrite
                        if (unitEntity.EvolutionData != null)
                        {
                            unitEntity.EvolutionData.BondLevel = savedUnit.BondLevel;
                            unitEntity.EvolutionData.LastBondIncrementWave = savedUnit.LastBondIncrementWave;
                            if (savedUnit.EvolutionHistoryStatsIds != null)
                            {
                                unitEntity.EvolutionData.EvolutionHistoryStatsIds = new System.Collections.Generic.List<string>(savedUnit.EvolutionHistoryStatsIds);
                            }
                        }

                        // Restore round damage tracking (XP persistence)
                        unitEntity.RestoreRoundDamage(savedUnit.LastRoundDamageDealt, savedUnit.ParticipatedInLastRound);
                    };

                    unitEntity.OnInitialized += onInit;
                }
            }

            // Notify slot
            if (slot.GetComponent<SlotCardHoverEffect>() is SlotCardHoverEffect hoverFx)
            {
                hoverFx.OnCardDropped();
            }

            AudioManager.Instance?.PlaySFX(_placeSlotSound, slot.transform.position);
            RemoveCard(card);

            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(0.1f);
            }

            return true;
        }

        #endregion

        #endregion

        #region Save/Load Support

        /// <summary>Snapshots all cards currently in hand for saving.</summary>
        public List<Forge.Core.Data.SavedHandCard> GetHandSnapshot()
        {
            var saved = new List<Forge.Core.Data.SavedHandCard>();
            foreach (var card in _cardsInHand)
            {
                // Destroyed or missing entries are skipped, so the snapshot can be shorter than
                // CardCount.
                if (card == null) continue;

                var sc = new Forge.Core.Data.SavedHandCard();
                if (card.IsNonUnitCard && card.CardDef != null)
                {
                    sc.IsNonUnit = true;
                    sc.CardDefId = card.CardDef.name;
                    // Only the ID for the card's own kind is filled in. The other one is an empty
                    // string.
                    sc.UnitStatsId = string.Empty;
                }
                else if (card.UnitStats != null)
                {
                    sc.IsNonUnit = false;
                    sc.UnitStatsId = card.UnitStats.name;
                    sc.CardDefId = string.Empty;
                    sc.IsShiny = card.IsShiny;

                    // Snapshot evolution state if the card carries one
                    if (card.HasUnitState)
                    {
                        sc.HasUnitState = true;
                        // The saved unit state is stored by reference, so the snapshot shares the
                        // card's SavedUnit object.
                        sc.UnitState = card.UnitState;
                    }

                    // The lock flag is saved only for unit cards. Non-unit entries keep the
                    // SavedHandCard default.
                    sc.IsLockedThisTurn = card.IsLockedThisTurn;
                }
                else
                {
                    // Cards with neither a card definition nor unit stats are left out of the
                    // save.
                    continue;
                }

                saved.Add(sc);
            }
            return saved;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Info logs can be turned off with _showDebugLogs. LogError always writes.
        /// </summary>
        private void Log(string msg)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=#00CED1>[PlayerHand]</color> {msg}");
        }

        private void LogError(string msg)
        {
            Debug.LogError($"<color=#00CED1>[PlayerHand]</color> {msg}");
        }

        #endregion
    }
}
