/*
 * Drives one card view as either a shop offer or a hand card, backed by either a unit definition
 * or a non-unit card definition. One of the four setup methods picks the mode. It fills a reused
 * CardData and RarityProfile pair, passes them to the renderer, and sets whether the interaction
 * component allows dragging. In the shop, gold change events from the currency singleton re-check
 * affordability and fade the CanvasGroup alpha, and clicks send a guarded purchase request to the
 * shop manager, which calls FinalizePurchase on success. In the hand, the same alpha dimming marks
 * a card locked for the turn until ClearLock is called.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Audio;
using Forge.Core.Systems;
using Forge.Core.Enums;
using Forge.View.Animation;
using DG.Tweening;

namespace Forge.View.UI.Shop
{
    /// <summary>
    /// Adapta CardRenderer para uso na loja.
    /// Configura visuais e conecta eventos de UnitStatsSO.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class ShopCardAdapter : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private CardRenderer _renderer;
        /// <summary>
        /// Filled in Awake from this GameObject when left empty; RequireComponent makes sure a
        /// CardInteraction is present to find.
        /// </summary>
        [SerializeField] private CardInteraction _interaction;

        /// <summary>
        /// Toggled at the end of SetupVisuals: activated and played for shiny units, stopped and
        /// deactivated for all others.
        /// </summary>
        [SerializeField] private Forge.View.UI.Juice.UIJuiceText _shinyTextEffect;
        [SerializeField] private bool _useGrayTintWhenUnaffordable;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _hoverSound;
        [SerializeField] private AudioCueSO _clickSound;
        /// <summary>
        /// Played by PlayCannotAffordFeedback, both for a gold shortage in the shop and for a
        /// locked hand card.
        /// </summary>
        [SerializeField] private AudioCueSO _errorSound;
        /// <summary>
        /// Played in FinalizePurchase just before the card schedules its own destruction.
        /// </summary>
        [SerializeField] private AudioCueSO _purchaseSound;

        /// <summary>
        /// Alpha used for cards the player cannot afford and for locked hand cards; affordable and
        /// unlocked cards go back to alpha 1.
        /// </summary>
        [Header("Affordability Visual")]
        [Range(0.3f, 0.7f)]
        [SerializeField] private float _unaffordableAlpha = 0.5f;
        /// <summary>
        /// Fade time for animated affordability changes only; immediate updates set the alpha
        /// directly and ignore this value.
        /// </summary>
        [Range(0.1f, 0.4f)]
        [SerializeField] private float _affordabilityTransitionDuration = 0.2f;
        [SerializeField] private Color _unaffordableTint = new Color(0.6f, 0.6f, 0.6f, 1f);

        // State
        private UnitStatsSO _unit;
        /// <summary>
        /// The unit setups set this to null and the CardDef setups set _unit to null, so at most
        /// one of the two is non-null. The click handler routes the purchase by which one is set.
        /// </summary>
        private CardDefSO _cardDef; // Non-null when this is a consumable shop card
        private ShopThemeSO _theme;
        /// <summary>
        /// Price checked against gold and written into the card's cost field; both hand setups set
        /// it to 0.
        /// </summary>
        private int _cost;
        /// <summary>
        /// Stays -1 when the caller passes no slot, and is always -1 for hand cards.
        /// </summary>
        private int _slotIndex = -1;
        private bool _isInShop;

        // Memory / Cache
        private CardData _cachedCardData;
        /// <summary>
        /// Created on the first setup and reused by every later setup on this component; both
        /// cached instances are destroyed in OnDestroy.
        /// </summary>
        private RarityProfile _cachedRarity;

        // 🆕 V7.3: Proteção contra Spam Clicks / Autosell Accidents
        private bool _processingPurchase = false;
        /// <summary>
        /// Starts true. UpdateAffordabilityVisual only acts when this flag changes, so a fresh shop
        /// card is dimmed at setup if the player lacks gold, and otherwise keeps its current alpha.
        /// </summary>
        private bool _isAffordable = true;

        // 🆕 POLISH: Shiny state — stored for deferred evolution stat updates
        private bool _isShiny = false;
        /// <summary>
        /// Read by SetupVisuals for the 10% stat bonus, the shader choice and the text effect. The
        /// unit setups overwrite it and the CardDef setups leave it as it was.
        /// </summary>
        public bool IsShiny => _isShiny;

        // Properties
        public UnitStatsSO UnitStats => _unit;
        public CardDefSO CardDef => _cardDef;
        public bool IsInShop => _isInShop;
        public int SlotIndex => _slotIndex;
        public int Cost => _cost;
        public bool IsAffordable => _isAffordable;
        /// <summary>
        /// True only for a card definition whose IsUnit flag is false; unit setups clear _cardDef,
        /// so this is false for them.
        /// </summary>
        public bool IsNonUnitCard => _cardDef != null && !_cardDef.IsUnit;
        public CardInteraction Interaction => _interaction;

        // Variante Sheng: vem do estado salvo da unidade (carta devolvida do tabuleiro)
        public bool IsSheng => UnitState != null && UnitState.IsSheng;
        /// <summary>
        /// Casts the saved integer element to ElementType, and gives None whenever there is no
        /// Sheng state.
        /// </summary>
        public ElementType ShengElement => IsSheng ? (ElementType)UnitState.ShengElement : ElementType.None;

        // 🆕 v5.0.0: Persistência de Estado (Atributos dinâmicos)
        public Forge.Core.Data.SavedUnit UnitState { get; private set; }
        /// <summary>
        /// When true, SetupVisuals takes the evolution stage, absorption bonuses and elemental
        /// points from this saved state instead of the definition.
        /// </summary>
        public bool HasUnitState => UnitState != null;

        // 🆕 v5.0.0: Trava de mão cheia ("NÃO PODE SER USADA ESTE TURNO!")
        public bool IsLockedThisTurn { get; private set; }

        /// <summary>
        /// Found or added in Awake; its alpha carries both the affordability dimming and the lock
        /// dimming.
        /// </summary>
        CanvasGroup _canvasGroup;

        // Affordability state
        private bool _affordabilityInitialized = false;
        /// <summary>
        /// Holds the running fade so that a newer change, a disable or a destroy can kill it before
        /// anything else touches the alpha.
        /// </summary>
        private Tween _affordabilityTween;

        #region Lifecycle

        void Awake()
        {
            // Auto-find components
            if (_renderer == null)
                _renderer = GetComponentInChildren<CardRenderer>();

            if (_interaction == null)
                _interaction = GetComponent<CardInteraction>();

            // CanvasGroup for affordability visual
            _canvasGroup = GetComponent<CanvasGroup>();
            // Added when missing, so the affordability methods, which return early on a null
            // group, always have a group to work on.
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        void OnEnable()
        {
            if (_interaction != null)
            {
                // Removing before adding keeps a single subscription of each handler even if
                // OnEnable runs more than once.
                _interaction.OnCardClicked.RemoveListener(OnCardClicked);
                _interaction.OnHoverStateChanged -= OnHoverStateChangedHandler;
                
                _interaction.OnCardClicked.AddListener(OnCardClicked);
                _interaction.OnHoverStateChanged += OnHoverStateChangedHandler;
            }

            // Subscribe to gold changes
            if (CurrencyManager.Instance != null)
            {
                // Gold changes reach OnGoldChanged, which only acts for shop cards that have been
                // set up.
                CurrencyManager.Instance.OnGoldChanged += OnGoldChanged;
            }

            // Update affordability on enable
            if (_affordabilityInitialized && _isInShop)
            {
                // Catches up on gold changes missed while disabled, since the handler was
                // unsubscribed during that time.
                RefreshAffordability();
            }
        }

        void OnDisable()
        {
            if (_interaction != null)
            {
                _interaction.OnCardClicked.RemoveListener(OnCardClicked);
                _interaction.OnHoverStateChanged -= OnHoverStateChangedHandler;
            }

            // Unsubscribe from gold changes
            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.OnGoldChanged -= OnGoldChanged;
            }

            // A fade left running while disabled would keep changing alpha, so it is stopped here.
            KillAffordabilityTween();
        }

        void OnDestroy()
        {
            KillAffordabilityTween();
            
            // Limpa objetos de dados dinâmicos
            if (_cachedCardData != null) Destroy(_cachedCardData);
            if (_cachedRarity != null) Destroy(_cachedRarity);
        }

        #endregion

        #region Setup

        /// <summary>
        /// Configura a carta para exibição na loja.
        /// </summary>
        public void SetupForShop(
            UnitStatsSO unit,
            ShopThemeSO theme,
            int slotIndex = -1,
            bool isShiny = false,
            bool isDiscounted = false,
            int actualCost = -1)
        {
            // Every mode field is overwritten here, so nothing carries over from an earlier hand
            // or consumable setup on this component.
            _isInShop = true;
            _unit = unit;
            _cardDef = null; // Unit card, not consumable
            _theme = theme;
            // An explicit actualCost of 0 or more wins; otherwise the unit's ShopCost is used if
            // positive, else 3. For example, actualCost -1 with ShopCost 0 gives 3, and actualCost
            // 2 gives 2 whatever ShopCost is.
            _cost = actualCost >= 0 ? actualCost : (unit.ShopCost > 0 ? unit.ShopCost : 3);
            _slotIndex = slotIndex;
            // Clears the click guard so a reused card can be bought again.
            _processingPurchase = false;

            // 🆕 POLISH: Store shiny state for evolution updates
            _isShiny = isShiny;

            // _cost and _isShiny must be assigned before this call, because SetupVisuals reads
            // them for the cost field, the stat bonus and the shader.
            SetupVisuals(unit, theme);
            ApplyElementColors(unit, theme);

            // Shop cards are not draggable
            if (_interaction != null)
            {
                _interaction.SetDraggable(false);
            }

            // Setup affordability visual
            _affordabilityInitialized = true;
            // Immediate, so the card appears at its final alpha with no fade. Only a change from
            // the stored _isAffordable is applied.
            UpdateAffordabilityVisual(true); // immediate
        }

        /// <summary>
        /// Configura uma CardDefSO (consumível/anúncio) como carta visual na loja.
        /// Não usa UnitStatsSO — só CardDefSO.
        /// </summary>
        public void SetupForShopCard(CardDefSO cardDef, ShopThemeSO theme, int slotIndex = -1,
            bool isDiscounted = false, int actualCost = -1)
        {
            _isInShop = true;
            _unit = null;
            _cardDef = cardDef;
            _theme = theme;
            // The definition's EffectiveCost is the fallback when no explicit cost of 0 or more is
            // passed.
            _cost = actualCost >= 0 ? actualCost : cardDef.EffectiveCost;
            _slotIndex = slotIndex;
            _processingPurchase = false;

            // There is no separate element color step here; SetupNonUnitVisuals applies the kind
            // colors to the interaction itself.
            SetupNonUnitVisuals(cardDef, theme);

            if (_interaction != null)
            {
                _interaction.SetDraggable(false);
            }

            _affordabilityInitialized = true;
            UpdateAffordabilityVisual(true);
        }

        /// <summary>
        /// Configura a carta para exibição na mão do jogador (arrastável).
        /// </summary>
        public void SetupForHand(UnitStatsSO unit, ShopThemeSO theme, bool isShiny = false, Forge.Core.Data.SavedUnit unitState = null, bool isLocked = false)
        {
            _isInShop = false;
            _unit = unit;
            _cardDef = null;
            _theme = theme;
            // Hand cards have no price, and cost 0 is also the value the renderer shows for them.
            _cost = 0;
            _slotIndex = -1;
            _isShiny = isShiny;
            // Assigned before SetupVisuals, which reads the saved stage, absorptions and elemental
            // points from it.
            this.UnitState = unitState;
            this.IsLockedThisTurn = isLocked;

            SetupVisuals(unit, theme);
            ApplyElementColors(unit, theme);

            // Hand cards are draggable (if not locked)
            if (_interaction != null)
            {
                // A locked card cannot be dragged; clicking it instead plays the lock feedback in
                // OnCardClicked.
                _interaction.SetDraggable(!isLocked);
            }
            
            // Feedback visual de trava (opacidade reduzida)
            _affordabilityInitialized = true;
            // The lock reuses the affordability flag and dimming, so a locked hand card looks like
            // an unaffordable shop card.
            _isAffordable = !isLocked;
            
            if (isLocked)
            {
                ApplyAffordabilityVisual(canAfford: false, immediate: true);
            }
            else
            {
                // Unlocked hand cards are forced to full alpha, which clears any dimming left on
                // the CanvasGroup by an earlier setup.
                ResetAffordabilityVisual();
            }
        }

        /// <summary>
        /// Destrava um card paralisado ao fim de um turno.
        /// </summary>
        public void ClearLock()
        {
            // Has no effect on cards that are not locked, so it can be called on every hand card
            // at turn end.
            if (IsLockedThisTurn)
            {
                IsLockedThisTurn = false;
                _isAffordable = true;

                if (_interaction != null)
                {
                    _interaction.SetDraggable(true);
                }
                ResetAffordabilityVisual();
            }
        }

        /// <summary>
        /// Configura uma CardDefSO como carta arrastável na mão do jogador.
        /// </summary>
        public void SetupForHandCard(CardDefSO cardDef, ShopThemeSO theme)
        {
            _isInShop = false;
            _unit = null;
            _cardDef = cardDef;
            _theme = theme;
            _cost = 0;
            _slotIndex = -1;

            SetupNonUnitVisuals(cardDef, theme);

            if (_interaction != null)
            {
                _interaction.SetDraggable(true);
            }

            _affordabilityInitialized = true;
            _isAffordable = true;
            ResetAffordabilityVisual();
        }

        /// <summary>
        /// Aplica cores de elemento ao CardInteraction para floating text e sell feedback.
        /// </summary>
        void ApplyElementColors(UnitStatsSO unit, ShopThemeSO theme)
        {
            // Leaves the interaction's colors untouched when the theme, interaction or unit is
            // null, or when the theme has no profile for the element.
            if (theme == null || _interaction == null || unit == null) return;

            ElementVisualProfile elementProfile = theme.GetElementProfile(unit.Element);
            if (elementProfile == null) return;

            // Tinta o contorno e o fundo da carta com a cor do elemento
            _interaction.ApplyElementColors(elementProfile.CardBackground, elementProfile.FrameTint);
        }

        /// <summary>
        /// Builds the renderer's card data for a unit: name, art, cost and description, element
        /// colors, and a frame chosen by evolution stage. It also computes HP and ATK scaled by
        /// stage, shiny and absorption bonuses, adds an optional elemental points stat, and sets
        /// the illustration material.
        /// </summary>
        void SetupVisuals(UnitStatsSO unit, ShopThemeSO theme)
        {
            if (_renderer == null) return;

            // Recicla objetos de memória em vez de criar novos
            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            if (_cachedRarity == null) _cachedRarity = ScriptableObject.CreateInstance<RarityProfile>();

            var card = _cachedCardData;
            var rarity = _cachedRarity;

            // The explicit cast converts the unit's name value to the string field CardData
            // expects.
            card.cardName = (string)unit.UnitName;
            card.illustration = unit.UnitSprite;
            card.cost = _cost;
            // A unit with no special ability gets an empty description.
            card.description = unit.SpecialAbility?.DynamicDescription ?? "";

            // 🆕 POLISH: Aplica cor de fundo da carta pelo elemento
            ElementVisualProfile elementProfile = theme?.GetElementProfile(unit.Element);
            if (elementProfile != null)
            {
                card.backgroundColor = elementProfile.CardBackground;
                card.gemColor = elementProfile.GemColor;
                card.gemIcon = elementProfile.GemIcon;
                rarity.backgroundTint = elementProfile.CardBackground;
                rarity.frameTint = elementProfile.FrameTint;
                rarity.backgroundOverride = elementProfile.BackgroundSprite;
            }
            else
            {
                // Without an element profile, both colors come from the element's default UI color
                // and the frame tint falls back to white.
                card.backgroundColor = ElementTypeUIExtensions.GetColor(unit.Element);
                card.gemColor = ElementTypeUIExtensions.GetColor(unit.Element);
                rarity.backgroundTint = card.backgroundColor;
                rarity.frameTint = Color.white;
            }

            // 🆕 V6.0: Stage-based frame from ShopThemeSO (replaces RarityDefinition)
            // Usa EvolutionStage do SavedUnit se disponível, senão o estágio da unidade
            EvolutionStage stage = unit.EvolutionStage;
            // The saved stage overrides the definition's stage, so a unit returned from the board
            // shows the stage it reached there.
            if (HasUnitState && UnitState != null)
            {
                stage = (EvolutionStage)UnitState.EvolutionStage;
            }
            
            // A stage profile drives the frame, the art offset and the holo look; without one, the
            // theme's plain frame-by-stage lookup is used.
            StageFrameProfile stageProfile = theme?.GetStageProfile(stage);
            if (stageProfile != null)
            {
                card.baseFrame = stageProfile.FrameSprite;

                // Override Rarity for per-stage visual effects
                rarity.frameOverride = stageProfile.FrameSprite;
                _renderer.DynamicYOffset = stageProfile.ArtPositionYOffset;

                // A per-stage RarityOverride supplies the frame tint, an optional frame sprite and
                // the full holo settings; without it, holo is just switched on for Adult and later
                // stages.
                if (stageProfile.RarityOverride != null)
                {
                    RarityProfile source = stageProfile.RarityOverride;
                    rarity.frameTint = source.frameTint;
                    if (source.frameOverride != null)
                        rarity.frameOverride = source.frameOverride;
                    CopyHoloSettings(source, rarity);
                }
                else
                {
                    rarity.isHolographic = stage >= EvolutionStage.Adult;
                }
            }
            else
            {
                card.baseFrame = theme?.GetFrameByStage(stage);
                rarity.frameOverride = card.baseFrame;
                // The art offset is reset to zero so that an offset from an earlier stage profile
                // does not linger.
                _renderer.DynamicYOffset = 0f;
                rarity.isHolographic = stage >= EvolutionStage.Adult;
            }
            
            card.rarity = rarity;
            card.useRarityTintColor = true;

            // Populate Stats cleanly
            card.stats.Clear();
            
            // 🆕 POLISH: Shiny stat bonus (+10%)
            float shinyMultiplier = _isShiny ? 1.10f : 1f;

            // Stage and shiny multipliers combine by product, for example a stage multiplier of
            // 1.2 on a shiny card gives 1.32.
            float baseStatMultiplier = stage.GetStatMultiplier();
            float totalStatMultiplier = baseStatMultiplier * shinyMultiplier;

            // Bonuses from Absorption
            float hpBonusPercent = 0f;
            float atkBonusPercent = 0f;
            if (HasUnitState && UnitState != null)
            {
                // Cada absorção concede +5% a 8% conforme a Crônica
                int totalAbs = UnityEngine.Mathf.Min(UnitState.TotalAbsorptions, 10); // Cap em 10 para simplificar
                // Absorptions are capped at 10, so HP gains at most 80% and ATK at most 50%.
                // Example: 3 absorptions, stage multiplier 1.0 and shiny give an HP factor of 1.1
                // × 1.24 = 1.364, so 100 MaxHealth shows 136, and an ATK factor of 1.1 × 1.15 =
                // 1.265, so 20 damage shows 25.
                hpBonusPercent = totalAbs * 0.08f;
                atkBonusPercent = totalAbs * 0.05f;
            }

            float finalHpMult = totalStatMultiplier * (1f + hpBonusPercent);
            float finalAtkMult = totalStatMultiplier * (1f + atkBonusPercent);
            
            var stats = card.stats;
            stats.Add(new CraftCards.CardStat { statName = "HP", value = Mathf.RoundToInt(unit.MaxHealth * finalHpMult), icon = theme?.GetStatIcon("HP") });
            stats.Add(new CraftCards.CardStat { statName = "ATK", value = Mathf.RoundToInt(unit.AttackDamage * finalAtkMult), icon = theme?.GetStatIcon("ATK") });
            
            // Stats Elementais
            if (unit.Element != ElementType.None)
            {
                // Tenta buscar o EvolvedState (runtime) primeiro, para mostrar os pontos atuais (ex: 36), se for suportado
                int points = unit.InitialElementalPoints.GetElement(unit.Element);
                // Saved points replace the initial points only for the five listed elements; any
                // other element keeps the definition's value.
                if (HasUnitState && UnitState != null)
                {
                    switch(unit.Element)
                    {
                        case ElementType.Fire: points = UnitState.PointsFire; break;
                        case ElementType.Water: points = UnitState.PointsWater; break;
                        case ElementType.Wood: points = UnitState.PointsWood; break;
                        case ElementType.Metal: points = UnitState.PointsMetal; break;
                        case ElementType.Earth: points = UnitState.PointsEarth; break;
                    }
                }

                // Zero or negative points add no stat, so such a card shows only HP and ATK.
                if (points > 0)
                {
                    string kanji = unit.Element.GetKanji();
                    // The stat label is the element's kanji, and the icon is null when no element
                    // profile was found.
                    stats.Add(new CraftCards.CardStat { statName = kanji, value = points, icon = elementProfile?.GemIcon });
                }
            }

            // Initialize runs after every card field and stat has been filled; the illustration
            // material is set afterwards on the image the renderer exposes.
            _renderer.Initialize(card);

            // POLISH: Apply boss shader to unit illustration if IsBoss
            if (_renderer.IllustrationImage != null)
            {
                // The boss shader takes precedence over the shiny one, and a shiny boss gets the
                // shiny configuration on its boss material. If Shader.Find returns null, the
                // current material is left as it is.
                if (unit.IsBoss)
                {
                    Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                    if (bossShader != null)
                    {
                        Material matBoss = new Material(bossShader);
                        // POLISH: Shiny boss material setup
                        if (_isShiny)
                        {
                            ShinyVisualsUtility.ConfigureShinyMaterial(matBoss, unit);
                        }
                        _renderer.IllustrationImage.material = matBoss;
                    }
                }
                else if (_isShiny)
                {
                    Shader shinyShader = Shader.Find("UI/ProceduralShinyUI");
                    if (shinyShader != null)
                    {
                        Material matShiny = new Material(shinyShader);

                        // Configura cores do shader pelo elemento da unidade
                        ShinyVisualsUtility.ConfigureShinyMaterial(matShiny, unit);

                        _renderer.IllustrationImage.material = matShiny;
                    }
                }
                else
                {
                    // Clearing the material removes a boss or shiny material left by an earlier
                    // setup of this component.
                    _renderer.IllustrationImage.material = null;
                }
            }

            // Activa ou desativa efeito de texto (TEXTURE ANIMATION V2)
            if (_shinyTextEffect != null)
            {
                if (_isShiny)
                {
                    _shinyTextEffect.gameObject.SetActive(true);
                    _shinyTextEffect.enabled = true;
                    _shinyTextEffect.Play();
                }
                else
                {
                    _shinyTextEffect.Stop();
                    _shinyTextEffect.enabled = false;
                    _shinyTextEffect.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Copies the values rather than using the source profile as-is, so the cached profile
        /// keeps its element background tint and override while taking the stage's holo look.
        /// </summary>
        void CopyHoloSettings(RarityProfile source, RarityProfile target)
        {
            if (source == null || target == null) return;

            target.isHolographic = source.isHolographic;
            target.holoTexture = source.holoTexture;
            target.blendMode = source.blendMode;
            target.animationType = source.animationType;
            target.speed = source.speed;
            target.tiling = source.tiling;
            target.rainbowMode = source.rainbowMode;
            target.minAlpha = source.minAlpha;
            target.maxAlpha = source.maxAlpha;
            target.brightness = source.brightness;

            target.enableScanlines = source.enableScanlines;
            target.scanlineDensity = source.scanlineDensity;
            target.scanlineSpeed = source.scanlineSpeed;
            target.enableRimLight = source.enableRimLight;
            target.rimStrength = source.rimStrength;
            target.distortionAmount = source.distortionAmount;
        }

        #endregion

        #region Non-Unit Visuals (CardDefSO consumables)

        /// <summary>
        /// Configura visuais para cartas não-unidade (consumíveis, armadilhas, etc).
        /// Usa CardDefSO em vez de UnitStatsSO.
        /// </summary>
        void SetupNonUnitVisuals(CardDefSO cardDef, ShopThemeSO theme)
        {
            // Mirrors SetupVisuals for non-unit cards, keyed by CardKind instead of element and
            // stage, and writes into the same cached objects.
            if (_renderer == null) return;

            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            if (_cachedRarity == null) _cachedRarity = ScriptableObject.CreateInstance<RarityProfile>();

            var card = _cachedCardData;
            var rarity = _cachedRarity;

            // Basic card data from CardDefSO
            card.cardName = cardDef.EffectiveDisplayName;
            card.illustration = cardDef.EffectiveIcon;
            card.cost = _cost;
            card.description = cardDef.DynamicDescription;

            // Kind-based visual profile
            CardKindVisualProfile kindProfile = theme?.GetCardKindProfile(cardDef.Kind);
            if (kindProfile != null)
            {
                card.backgroundColor = kindProfile.CardBackground;
                card.gemColor = kindProfile.GemColor;
                card.gemIcon = kindProfile.TypeIcon;
                rarity.backgroundTint = kindProfile.CardBackground;
                rarity.frameTint = kindProfile.FrameTint;
                rarity.backgroundOverride = kindProfile.BackgroundSprite;
                _renderer.DynamicYOffset = kindProfile.ArtPositionYOffset;
            }
            else
            {
                // Fallback: color by kind
                Color fallbackColor = GetKindFallbackColor(cardDef.Kind);
                card.backgroundColor = fallbackColor;
                card.gemColor = fallbackColor;
                card.gemIcon = null;
                rarity.backgroundTint = fallbackColor;
                rarity.frameTint = Color.white;
                rarity.backgroundOverride = null;
                _renderer.DynamicYOffset = 0f;
            }

            // Use consumable frame
            card.baseFrame = kindProfile != null ? kindProfile.FrameSprite : null;
            rarity.frameOverride = kindProfile != null ? kindProfile.FrameSprite : null;
            // Non-unit cards are never holographic, which also clears holo left from an earlier
            // unit setup.
            rarity.isHolographic = false;

            card.rarity = rarity;
            card.useRarityTintColor = true;

            // Stats mapping from CardDefSO
            card.stats.Clear();
            // For consumables, show bonus elemental points or utility stats
            if (cardDef.BonusPoints.Total > 0)
            {
                card.stats.Add(new CardStat { statName = "ELM", value = cardDef.BonusPoints.Total });
            }
            if (cardDef.Charges > 0)
            {
                card.stats.Add(new CardStat { statName = "USO", value = cardDef.Charges });
            }
            if (cardDef.Lifetime > 0)
            {
                card.stats.Add(new CardStat { statName = "DUR", value = cardDef.Lifetime });
            }

            _renderer.Initialize(card);

            // Apply element colors if available
            if (_interaction != null && kindProfile != null)
            {
                _interaction.ApplyElementColors(kindProfile.CardBackground, kindProfile.FrameTint);
            }
        }

        /// <summary>
        /// Cor de fallback quando não há CardKindVisualProfile no theme.
        /// </summary>
        Color GetKindFallbackColor(CardKind kind)
        {
            // Each known kind has a fixed color, and any other kind gets mid grey.
            return kind switch
            {
                CardKind.Consumable => new Color(0.2f, 0.8f, 0.4f),   // Green
                CardKind.Building => new Color(0.6f, 0.4f, 0.2f),      // Brown
                CardKind.Trap => new Color(0.8f, 0.2f, 0.3f),          // Red
                CardKind.Enchantment => new Color(0.5f, 0.3f, 0.8f),   // Purple
                CardKind.Summon => new Color(0.3f, 0.6f, 0.9f),        // Blue
                _ => new Color(0.5f, 0.5f, 0.5f),
            };
        }

        #endregion

        #region Affordability

        /// <summary>
        /// The new gold amount is not used; affordability is re-read through CanAffordPurchase, and
        /// the change fades rather than snaps.
        /// </summary>
        void OnGoldChanged(int newGold)
        {
            if (!_isInShop || !_affordabilityInitialized) return;
            UpdateAffordabilityVisual(false); // animated
        }

        void UpdateAffordabilityVisual(bool immediate = false)
        {
            // Hand cards are skipped, so their lock dimming is never overwritten by gold changes.
            if (!_isInShop) return;

            bool canAfford = CanAffordPurchase();
            if (canAfford == _isAffordable) return; // no change

            _isAffordable = canAfford;
            ApplyAffordabilityVisual(canAfford, immediate);
        }

        bool CanAffordPurchase()
        {
            // With no currency manager every cost counts as affordable.
            if (CurrencyManager.Instance == null) return true; // Debug fallback
            return CurrencyManager.Instance.HasEnough(_cost);
        }

        void ApplyAffordabilityVisual(bool canAfford, bool immediate)
        {
            if (_canvasGroup == null) return;

            // Any running fade is killed first, so two fades never fight over the alpha.
            KillAffordabilityTween();

            float targetAlpha = canAfford ? 1f : _unaffordableAlpha;
            float duration = immediate ? 0f : _affordabilityTransitionDuration;

            if (immediate || duration <= 0f)
            {
                _canvasGroup.alpha = targetAlpha;
            }
            else
            {
                // SetTarget ties the tween to this component as its target, and the handle is
                // stored so it can be killed later.
                _affordabilityTween = _canvasGroup
                    .DOFade(targetAlpha, duration)
                    .SetEase(Ease.OutQuad)
                    .SetTarget(this);
            }

            // Always keep interactable so hover/tooltip still works
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Full alpha with input enabled is the state for affordable or unlocked cards, with any
        /// fade stopped first.
        /// </summary>
        void ResetAffordabilityVisual()
        {
            if (_canvasGroup == null) return;
            KillAffordabilityTween();
            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        void KillAffordabilityTween()
        {
            _affordabilityTween?.Kill();
            _affordabilityTween = null;
        }

        #endregion

        #region Interaction

        /// <summary>
        /// Only the start of a hover plays a sound; leaving the card is silent.
        /// </summary>
        void OnHoverStateChangedHandler(bool isHovering)
        {
            if (isHovering && _hoverSound != null)
            {
                AudioManager.Instance?.PlayUI(_hoverSound);
            }
        }

        void OnCardClicked(CardInteraction card)
        {
            // Clicks do nothing while the game is paused, in both shop and hand.
            if (PauseState.IsPaused) return;
            // In the hand, only a locked card reacts to a click, with error feedback; unlocked
            // hand cards ignore clicks.
            if (!_isInShop)
            {
                // In hand, cards are not clickable for purchasing, they are dragged
                if (IsLockedThisTurn)
                {
                    PlayCannotAffordFeedback("NÃO PODE SER USADA ESTE TURNO!");
                }
                return;
            }

            // Proteção Global V7.3
            if (_processingPurchase) return;

            // Pre-flight affordability check — not purchasable, just shake + error
            if (!_isAffordable)
            {
                // Uses the cached flag kept current by gold change events, rather than querying
                // gold again.
                PlayCannotAffordFeedback("<color=red>Ouro insuficiente!</color>");
                return;
            }

            // Set before the purchase call so clicks arriving while it is pending are ignored. It
            // is cleared only on failure, because a successful purchase ends in the card's
            // destruction.
            _processingPurchase = true;

            // Play click sound
            if (_clickSound != null)
                AudioManager.Instance?.PlayUI(_clickSound);

            bool purchaseSuccess = false;

            // Delega o processamento pura e simples para o ShopManager
            if (ShopManager.Instance != null)
            {
                if (_unit != null)
                {
                    purchaseSuccess = ShopManager.Instance.TryPurchaseUnit(_unit, this);
                }
                else if (_cardDef != null)
                {
                    // Consumable card purchase
                    purchaseSuccess = ShopManager.Instance.TryPurchaseUnit(null, this);
                }
            }

            // With no shop manager, purchaseSuccess stays false, so the guard is released and the
            // card can be clicked again.
            if (!purchaseSuccess)
            {
                // The ShopManager failed to process it, ex. not enough slots
                _processingPurchase = false;
            }
            // Se sucesso: O ShopManager chama FinalizePurchase() neste mesmo script.
        }

        void PlayCannotAffordFeedback(string message = "<color=red>Ouro insuficiente!</color>")
        {
            // Trigger error sound
            if (_errorSound != null)
                AudioManager.Instance?.PlayUI(_errorSound);

            // Shake feedback on the card visual
            if (_interaction == null) return;

            Transform target = _interaction.VisualTarget;
            if (target != null)
            {
                // Killing earlier tweens on the target first keeps repeated shakes from stacking
                // position offsets.
                target.DOKill();
                // Shakes for 0.3 seconds, horizontally only with strength 10 and vibrato 10, no
                // randomness, no snapping, fading out at the end.
                target.DOShakePosition(0.3f, new Vector3(10f, 0f, 0f), 10, 0, false, true)
                      .SetTarget(this);
            }

            // Show "not enough gold" feedback
            if (_isInShop)
            {
                // Shop messages go through the shop manager; hand messages spawn floating text one
                // unit above the card instead.
                ShopManager.Instance?.TriggerPurchaseResult(message);
            }
            else if (FloatingTextManager.Instance != null && target != null)
            {
                FloatingTextManager.Instance.SpawnMergeFailText(
                    target.position + Vector3.up * 1.0f, message);
            }
        }

        /// <summary>
        /// Finaliza a aquisição após confirmação do ShopManager. Toca o som de sucesso e destrói a carta.
        /// </summary>
        public void FinalizePurchase()
        {
            if (_purchaseSound != null)
                AudioManager.Instance?.PlayUI(_purchaseSound);

            KillAffordabilityTween();
            
            // Destruction is delayed by 0.1 seconds, so the object still exists for the rest of
            // this frame and a little after.
            Destroy(gameObject, 0.1f);
        }

        /// <summary>
        /// Force refresh affordability state (usado quando carta é spawnada).
        /// </summary>
        public void RefreshAffordability()
        {
            // Unlike UpdateAffordabilityVisual, this applies the visual even when the state has
            // not changed, and always without a fade.
            if (!_isInShop) return;
            bool canAfford = CanAffordPurchase();
            _isAffordable = canAfford;
            ApplyAffordabilityVisual(canAfford, true);
        }

        #endregion
    }
}
