using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Interfaces;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Lobby;
using Forge.Core.Logic.Handlers;
using Forge.Core.Systems.Effects;
using Forge.Core.Abilities;
using Forge.Core.Audio;
using Forge.Core.Interaction;
using Forge.View.Animation;

namespace Forge.Core.Logic
{
    /// <summary>
    /// Unified MonoBehaviour for all combat units in the game.
    /// Combines functionality of BattleUnit and CardUnit while maintaining proper
    /// encapsulation through extracted handler classes.
    /// 
    /// This class serves as the single source of truth for all unit behavior,
    /// eliminating code duplication and providing consistent combat mechanics.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class UnitEntity : MonoBehaviour, IDamageable, IEvolvable
    {
        #region Serialized Fields

        [Header("Configuration")]
        [SerializeField] private UnitStatsSO _stats;
        [SerializeField] private Team _team = Team.Player;

        [Header("Movement Settings")]
        [SerializeField] private float _separationRadius = 0.8f;
        [SerializeField] private float _separationForce = 2f;
        [SerializeField] private float _moveThreshold = 0.001f;

        [Header("Shiny Feedback")]
        [SerializeField] private ParticleSystem _shinyPlacementParticlesPrefab;
        [SerializeField] private AudioCueSO _shinyPlacementAudio;
        [SerializeField] private Vector3 _shinyParticleOffset = new Vector3(0f, 0.5f, 0f);

        [Header("Vínculo & VFX")]
        [Tooltip("Prefab de partículas de coração disparado no benefício de Vínculo (configurável no Inspector)")]
        [SerializeField] private GameObject _heartVFXPrefab;

        /// <summary>Heart particle prefab fired on the bond benefit.</summary>
        public GameObject HeartVFXPrefab
        {
            get => _heartVFXPrefab;
            set => _heartVFXPrefab = value;
        }

        [Header("References")]
        [SerializeField] private UnitInteractionController _dragController;
        
        // Components
        private Rigidbody _rigidbody;

        private UnitHealthHandler _healthHandler;
        private UnitCombatHandler _combatHandler;
        private UnitMovementHandler _movementHandler;
        private UnitEvolutionHandler _evolutionHandler;
        private UnitAbilityHandler _abilityHandler;
        private UnitCombatBrain _combatBrain;

        // Death processing flag to prevent double processing
        private bool _hasProcessedDeath = false;
        /// <summary>
        /// Set only by DestroyByAbsorption and cleared by Initialize. Revive leaves it as is and
        /// refuses to act when it is set.
        /// </summary>
        private bool _wasAbsorbed = false;
        private float _knockbackCooldownTimer = 0f;
        #endregion

        #region Events

        /// <summary>Fired when this unit performs an attack.</summary>
        public event System.Action OnAttack;
        /// <summary>Fired when this unit takes damage. First arg is damage amount, second is attacker, third indicates if the damage was effective.</summary>
        public event System.Action<float, GameObject, bool> OnTakeDamage;
        /// <summary>Fired when this unit is healed. Arg is heal amount.</summary>
        public event System.Action<float> OnHeal;
        /// <summary>Fired when this unit dies.</summary>
        public event System.Action OnDeath;
        /// <summary>Fired when this unit casts an ability.</summary>
        public event System.Action OnAbilityCast;
        /// <summary>Fired when this unit absorbs another unit. Arg is the absorbed unit.</summary>
        public event System.Action<UnitEntity> OnAbsorption;
        /// <summary>Fired when this unit evolves. Arg is the new evolution stage.</summary>
        public event System.Action<EvolutionStage> OnEvolution;
        /// <summary>Fired when this unit scores a critical hit. Arg indicates if it was a critical hit.</summary>
        public event System.Action<bool> OnCriticalHit;
        /// <summary>Fired when the absorption count changes. Arg is the new count.</summary>
        public event System.Action<int> OnAbsorptionCountChanged;
        /// <summary>Fired when this unit is revived.</summary>
        public event System.Action OnRevive;
        /// <summary>Fired when this unit is initialized or reset.</summary>
        public event System.Action OnInitialized;
        /// <summary>Fired when current health is set directly.</summary>
        public event System.Action OnHealthSetDirectly;

        #endregion

        #region Public Properties

        /// <summary>Team affiliation determines friend/foe relations.</summary>
        public Team Team => _team;

        /// <summary>True if unit is dead. Checks both processed death and health handler state.</summary>
        public bool IsDead => _hasProcessedDeath || (_healthHandler?.IsDead ?? true);

        /// <summary>True if unit was absorbed (hidden defeat) rather than battle-killed (loss).</summary>
        public bool WasAbsorbed => _wasAbsorbed;

        /// <summary>Total gold invested in this unit (for liquidation refunds).</summary>
        public int GoldInvested { get; private set; }

        /// <summary>True if this unit is a Shiny variant (collection rarity).</summary>
        public bool IsShiny { get; private set; }

        /// <summary>True if this unit is a Sheng variant (its points shifted along the WuXing generation cycle).</summary>
        public bool IsSheng { get; private set; }

        /// <summary>Element generated by the Sheng variant (None when not Sheng).</summary>
        public ElementType ShengElement { get; private set; }

        /// <summary>True if this unit is a Boss variant (relevant for visual scale and tinting).</summary>
        public bool IsBossRuntime { get; private set; }

        /// <summary>Equipped cosmetic skin identifier. Null or empty if no skin equipped.</summary>
        public string EquippedCosmeticId { get; private set; }

        /// <summary>True if this unit can be targeted.</summary>
        public bool IsTargetable { get; set; } = true;

        /// <summary>Custom multiplier applied to combat stats.</summary>
        public float CustomStatMultiplier { get; set; } = 1f;

        /// <summary>Custom multiplier applied to visual scale.</summary>
        public float CustomScaleMultiplier { get; set; } = 1f;

        /// <summary>Currently targeted enemy unit (via CombatBrain or CombatHandler fallback).</summary>
        public UnitEntity CurrentTarget => _combatBrain?.CurrentTarget ?? _combatHandler?.CurrentTarget;

        /// <summary>Unit statistics and configuration.</summary>
        public UnitStatsSO Stats => _stats;

        /// <summary>Current health points.</summary>
        public float CurrentHealth => _healthHandler?.CurrentHealth ?? 0f;

        /// <summary>Maximum health points (calculated).</summary>
        public float MaxHealth => GetCalculatedStat(StatType.Health);

        /// <summary>Current evolution stage.</summary>
        public EvolutionStage CurrentStage => _evolutionHandler?.CurrentStage ?? EvolutionStage.Baby;

        /// <summary>Elemental affinity of this unit.</summary>
        public ElementType Element => _stats?.Element ?? ElementType.None;

        /// <summary>Total number of units absorbed for evolution.</summary>
        public int TotalAbsorptions => _evolutionHandler?.EvolutionData?.TotalAbsorptions ?? 0;

        /// <summary>Evolution progress as percentage (0-1).</summary>
        public float EvolutionProgress => _evolutionHandler?.GetEvolutionProgress() ?? 0f;

        /// <summary>Species identifier for absorption tracking.</summary>
        public string SpeciesId => _stats?.SpeciesId ?? string.Empty;

        /// <summary>Evolution data tracking absorption points and progress.</summary>
        public UnitEvolutionData EvolutionData => _evolutionHandler?.EvolutionData;

        /// <summary>Evolution handler for managing unit progression.</summary>
        public UnitEvolutionHandler EvolutionHandler => _evolutionHandler;

        /// <summary>Drag and drop interaction controller for this unit.</summary>
        public UnitInteractionController DragController => _dragController;



        /// <summary>
        /// Gets the ability handler for this unit.
        /// </summary>
        /// <returns>The UnitAbilityHandler instance managing this unit's abilities.</returns>
        public UnitAbilityHandler GetAbilityHandler()
        {
            return _abilityHandler;
        }

        /// <summary>Combat handler managing attack execution.</summary>
        public UnitCombatHandler CombatHandler => _combatHandler;

        /// <summary>True if unit is currently moving (not stationary).</summary>
        public bool IsMoving => _movementHandler?.IsMoving == true;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // RequireComponent ensures the Rigidbody exists, and it must be fetched before the
            // movement handler is built.
            _rigidbody = GetComponent<Rigidbody>();

            if (_dragController == null)
            {
                _dragController = GetComponent<UnitInteractionController>();
            }

            CreateHandlers();
        }

        private void Start()
        {
            if (_stats != null)
            {
                // Start initializes only if health is still zero. A unit that a spawner already
                // initialized before Start keeps its state instead of being reset.
                if (_healthHandler.CurrentHealth <= 0f)
                {
                    Initialize();
                }
                LoadVisuals();
            }

            // Subscribe to combat end
            if (CombatOrchestrator.Instance != null)
            {
                // Subscription happens once, in Start. If no orchestrator exists yet, this unit
                // never receives combat-end round tracking.
                CombatOrchestrator.Instance.OnCombatEnded += HandleCombatEnded;
            }
        }

        private void OnDestroy()
        {
            if (CombatOrchestrator.Instance != null)
                CombatOrchestrator.Instance.OnCombatEnded -= HandleCombatEnded;

            // The unit is unregistered here so BattleManager drops destroyed units. Units that are
            // only deactivated stay registered.
            if (BattleManager.Instance != null)
                BattleManager.Instance.UnregisterUnit(this);

            _abilityHandler?.Dispose();
        }

        private void Update()
        {
            if (_knockbackCooldownTimer > 0f)
            {
                // The timer may go slightly negative; checks treat anything at or below zero as
                // expired.
                _knockbackCooldownTimer -= Time.deltaTime;
            }
        }

        #endregion

        #region Handler Management

        /// <summary>
        /// Creates handler components for modular unit systems.
        /// This separation of concerns allows for cleaner testing and maintenance.
        /// </summary>
        private void CreateHandlers()
        {
            // The ability handler is built first because the health and combat handlers take it as
            // a dependency.
            _abilityHandler = new UnitAbilityHandler(
                this,
                transform,
                () => _stats);

            _healthHandler = new UnitHealthHandler(
                this,
                transform,
                _abilityHandler);

            _combatHandler = new UnitCombatHandler(
                this,
                transform,
                _abilityHandler);

            // The separation radius, force and threshold are copied as floats here. Inspector
            // edits made after Awake do not reach the handler.
            _movementHandler = new UnitMovementHandler(
                this,
                transform,
                _rigidbody,
                _separationRadius,
                _separationForce,
                _moveThreshold);

            // The stats getter is a lambda, so the handler always sees the current _stats,
            // including after an evolution swap.
            _evolutionHandler = new UnitEvolutionHandler(
                this,
                transform,
                () => _stats,
                (newStats) => 
                { 
                    // Swapping _stats here also changes what the ability handler's stats getter
                    // returns, because both lambdas read the field at call time.
                    _stats = newStats;
                    LoadVisuals();
                });

            // A brain is added when none exists, so after Awake the brain is present unless it is
            // later destroyed or disabled.
            _combatBrain = GetComponent<UnitCombatBrain>();
            if (_combatBrain == null)
            {
                _combatBrain = gameObject.AddComponent<UnitCombatBrain>();
            }

            SubscribeToHandlerEvents();
        }

        /// <summary>
        /// Wires up event forwarding from handlers to UnitEntity's public events.
        /// </summary>
        private void SubscribeToHandlerEvents()
        {
            // Health events
            _healthHandler.OnDamageTaken += (dmg, atk, isEff) => OnTakeDamage?.Invoke(dmg, atk, isEff);
            // A dodge reaches listeners as OnCriticalHit(false), and the other case as
            // OnCriticalHit(true). Crit listeners receive both combat crits and these defensive
            // results.
            _healthHandler.OnDodgeOrBlock += (dodged) => OnCriticalHit?.Invoke(!dodged);

            // Combat events
            _combatHandler.OnAttackPerformed += () => OnAttack?.Invoke();
            _combatHandler.OnCriticalHit += (crit) => OnCriticalHit?.Invoke(crit);

            // Evolution events
            _evolutionHandler.OnAbsorption += (unit) => OnAbsorption?.Invoke(unit);
            _evolutionHandler.OnAbsorptionCountChanged += (count) => OnAbsorptionCountChanged?.Invoke(count);
            _evolutionHandler.OnEvolution += (stage) =>
            {
                // An evolution reinitializes abilities and combat from _stats, refills health to
                // the new maximum, and only then raises OnEvolution and renames the object.
                _abilityHandler.Initialize(_stats);
                _combatHandler.Initialize(_stats);
                // Recalculate evolved stats on HP
                _healthHandler.SetToMax(MaxHealth);
                OnEvolution?.Invoke(stage);
                UpdateName();

                // Track discovery & Mega Shiny achievement for player units only
                if (Team == Team.Player)
                {
                    // Profile unlocks are checked only for player units with a loaded profile, and
                    // the profile is saved once only if either unlock reported a change.
                    if (Core.Systems.SaveManager.Instance?.CurrentProfile != null && _stats != null)
                    {
                        bool changed = false;
                        
                        // Track discovery on Mega evolution
                        if (Core.Systems.SaveManager.Instance.CurrentProfile.UnlockUnit(_stats.SpeciesId))
                        {
                            changed = true;
                            Systems.Events.BattleEventBus.Instance?.TriggerUnitDiscovered(_stats.SpeciesId);
                        }

                        // Check for Mega Shiny discovery!
                        if (IsShiny && Core.Systems.SaveManager.Instance.CurrentProfile.UnlockShiny(_stats.SpeciesId))
                        {
                            changed = true;
                            Systems.Events.BattleEventBus.Instance?.TriggerShinyDiscovered(_stats.SpeciesId);
                        }

                        // Single unified save after both checks
                        if (changed)
                        {
                            Core.Systems.SaveManager.Instance.SaveProfile(false);
                        }
                    }
                }
            };

            // Ability events
            _abilityHandler.OnAbilityTriggered += (_) => OnAbilityCast?.Invoke();

            // Combat handler events (brain is notified of target death)
            _combatHandler.OnTargetDied += () => _combatBrain?.NotifyTargetDied();

            // Health events that need forwarding
            _healthHandler.OnHealed += (amt) => OnHeal?.Invoke(amt);
            _healthHandler.OnDeath += HandleDeath;
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the unit with stats and resets all handler states.
        /// Called for cards thrown into battle or manual reinitialization.
        /// </summary>
        public void Initialize(UnitStatsSO statsOverride = null)
        {
            if (statsOverride != null)
            {
                _stats = statsOverride;
            }

            if (_stats == null)
            {
                return;
            }

            // Initialize gold invested to base cost if not already set by a previous discount fusion
            if (GoldInvested == 0)
            {
                GoldInvested = _stats.ShopCost;
            }

            // Both flags are cleared before the handlers reset, so IsDead then depends only on the
            // health handler.
            _hasProcessedDeath = false; // Reset death processing flag on initialization
            _wasAbsorbed = false;

            _abilityHandler.Initialize(_stats);
            _evolutionHandler.Initialize(
                _stats.EvolutionStage,
                _stats.SpeciesId,
                _stats.InitialElementalPoints);

            // Health is initialized after the evolution handler is reset, so MaxHealth is computed
            // against the reset evolution state.
            _healthHandler.Initialize(MaxHealth);
            _combatHandler.Initialize(_stats);
            _movementHandler.Reset();

            _combatBrain?.Initialize(this);

            // Registration happens on every Initialize. Unregistration happens only in OnDestroy.
            BattleManager.Instance?.RegisterUnit(this);

            UpdateName();

            // Reset shiny spawn flag so rarity effects play fresh on each battle
            UnitVisualController visualCtrl = GetComponentInChildren<UnitVisualController>();
            if (visualCtrl != null)
            {
                visualCtrl.ResetShinySpawnFlag();
            }

            // Load visuals after initialization
            LoadVisuals();

            // Entity Spawned
            Core.Systems.Events.BattleEventBus.Instance?.TriggerEntitySpawned(this.gameObject);

            // Listeners run before the multiplier-based health pass below, so they may see health
            // from the first initialization.
            OnInitialized?.Invoke();

            // Recalculate health if stat multipliers were set before Initialize (e.g., Shiny rarity)
            if (CustomStatMultiplier != 1f)
            {
                // This second pass only runs when a multiplier is set, for example 1.1 after
                // SetShiny(true).
                _healthHandler.Initialize(MaxHealth);
            }

            // Track discovery for player units only
            if (Team == Team.Player)
            {
                if (Core.Systems.SaveManager.Instance?.CurrentProfile != null && _stats != null)
                {
                    bool changed = false;
                    
                    // Track species discovery
                    if (Core.Systems.SaveManager.Instance.CurrentProfile.UnlockUnit(_stats.SpeciesId))
                    {
                        changed = true;
                        Systems.Events.BattleEventBus.Instance?.TriggerUnitDiscovered(_stats.SpeciesId);
                    }

                    // Track Shiny discovery for collection rarity
                    if (IsShiny && Core.Systems.SaveManager.Instance.CurrentProfile.UnlockShiny(_stats.SpeciesId))
                    {
                        changed = true;
                        Systems.Events.BattleEventBus.Instance?.TriggerShinyDiscovered(_stats.SpeciesId);
                    }

                    // Single unified save after both checks
                    if (changed)
                    {
                        Core.Systems.SaveManager.Instance.SaveProfile(false);
                    }
                }
            }
        }

        private void UpdateName()
        {
            // The instance id keeps names distinct between units of the same species and stage.
            // The name is rebuilt on each Initialize and each evolution.
            gameObject.name = $"{_stats.UnitName}_{CurrentStage}_{GetInstanceID()}";
        }

        /// <summary>
        /// Loads donut and icon visuals from the current stats and stage.
        /// </summary>
        private void LoadVisuals()
        {
            UnitVisualController visualCtrl = GetComponentInChildren<UnitVisualController>();
            if (visualCtrl != null && _stats != null)
            {
                visualCtrl.LoadVisualsFromStats(_stats);
                // Apply Boss tint after base visuals load
                if (_stats.IsBoss || IsBossRuntime)
                {
                    visualCtrl.ApplyBossVisuals(_stats, IsShiny);
                }
                // Apply Shiny visuals on top as the final priority layer
                else if (IsShiny && !string.IsNullOrEmpty(_stats.SpeciesId))
                {
                    visualCtrl.ApplyShinyVisuals(_stats);
                }
            }
        }

        /// <summary>
        /// Sets the shiny status of this unit and applies stat scaling + visual/audio feedback.
        /// </summary>
        public void SetShiny(bool isShiny)
        {
            // Without this guard, repeated SetShiny(true) calls would compound the multiplier:
            // 1.1, then 1.21, and so on.
            if (IsShiny == isShiny) return;
            
            IsShiny = isShiny;

            // Apply temporary stat boost for shiny rarity
            if (IsShiny)
            {
                // The bonus multiplies whatever is already set. A multiplier of 2 becomes 2.2, and
                // clearing shiny divides it back.
                CustomStatMultiplier *= 1.1f; // +10% combat stats

                // Always trigger shiny entrance in battle (reset flag so animation plays fully)
                UnitVisualController visualCtrl = GetComponentInChildren<UnitVisualController>();
                if (visualCtrl != null)
                {
                    visualCtrl.ResetShinySpawnFlag();
                }
            }
            else
            {
                CustomStatMultiplier /= 1.1f;
            }

            // Recalculate Health for multiplier update
            if (_healthHandler != null)
            {
                // MaxHealth depends on the multiplier, so the health handler is re-initialized
                // with the new maximum.
                _healthHandler.Initialize(MaxHealth);
            }

            // Update visuals to display shiny effects in-game
            LoadVisuals();
        }

        /// <summary>Traits (genetics) carried by this unit.</summary>
        public UnitTraitHandler TraitHandler { get; } = new UnitTraitHandler();

        /// <summary>Replaces this unit's traits with the ones registered under these ids (UnitTraitDatabaseSO).</summary>
        public void SetTraitsById(System.Collections.Generic.List<string> traitIds)
        {
            TraitHandler.SetTraitsById(traitIds);
        }

        /// <summary>
        /// Sets the boss status of this unit and updates visual tinting (GDD-compliant expression).
        /// </summary>
        public void SetBoss(bool isBoss)
        {
            // Visuals reload only on an actual change. SetCosmeticId reloads on every call.
            if (IsBossRuntime == isBoss) return;
            IsBossRuntime = isBoss;

            // Update visuals to show boss tint in-game
            LoadVisuals();
        }

        /// <summary>
        /// Sets the equipped cosmetic skin ID for this unit and updates visuals.
        /// </summary>
        public void SetCosmeticId(string cosmeticId)
        {
            EquippedCosmeticId = cosmeticId;
            LoadVisuals();
        }

        /// <summary>
        /// Plays a physical arrival feedback (particles and audio cue) when a shiny unit is placed on the board.
        /// </summary>
        public void PlayShinyPlacementFeedback(Vector3 position)
        {
            if (_shinyPlacementParticlesPrefab != null)
            {
                // Particles spawn unparented at the given position plus the offset, so they
                // outlive the unit.
                Instantiate(_shinyPlacementParticlesPrefab, position + _shinyParticleOffset, Quaternion.identity);
            }

            if (_shinyPlacementAudio != null && Forge.Core.Audio.AudioManager.Instance != null)
            {
                Forge.Core.Audio.AudioManager.Instance.PlaySFX(_shinyPlacementAudio, position);
            }
        }

        #endregion

        #region Round Tracking

        /// <summary>Damage dealt during the most recently completed battle round.</summary>
        public float LastRoundDamageDealt { get; private set; }

        /// <summary>Damage dealt during the currently active battle round.</summary>
        public float CurrentRoundDamageDealt { get; private set; }

        /// <summary>True if this unit participated in the last battle round.</summary>
        public bool ParticipatedInLastRound { get; private set; }

        /// <summary>True if this unit is participating in the currently active battle round.</summary>
        public bool ParticipatingInCurrentRound { get; private set; }

        private void OnEnable()
        {
            if (BattleEventBus.Instance != null)
            {
                // If the bus does not exist yet when the unit is enabled, this enable adds no
                // subscription and damage is not counted until the next OnEnable.
                BattleEventBus.Instance.OnDamageDealt += HandleDamageDealtGlobal;
            }
        }

        private void OnDisable()
        {
            if (BattleEventBus.Instance != null)
            {
                // A unit deactivated on death (sparring, Honor or Ranked) stops counting damage
                // until it is re-enabled by Revive.
                BattleEventBus.Instance.OnDamageDealt -= HandleDamageDealtGlobal;
            }
        }

        private void HandleDamageDealtGlobal(DamageEventData data)
        {
            // The attacker matches when it or any of its parents carries this UnitEntity, so child
            // objects' damage is credited here.
            if (data.Attacker != null && data.Attacker.GetComponentInParent<UnitEntity>() == this)
            {
                CurrentRoundDamageDealt += data.Damage;
            }
        }

        private void HandleCombatEnded(bool playerWon)
        {
            // Only units marked by OnBattleStart keep their damage. A unit sitting out the round
            // records 0 and no participation.
            if (ParticipatingInCurrentRound)
            {
                LastRoundDamageDealt = CurrentRoundDamageDealt;
                ParticipatedInLastRound = true;
            }
            else
            {
                LastRoundDamageDealt = 0f;
                ParticipatedInLastRound = false;
            }
            // The mark is cleared so that a later combat end without OnBattleStart records nothing
            // for this unit.
            ParticipatingInCurrentRound = false;
        }

        /// <summary>
        /// Restores the last round damage and participation status from a saved state.
        /// </summary>
        public void RestoreRoundDamage(float lastRoundDamage, bool participatedInLastRound)
        {
            // Only the last-round values are restored. Current-round damage and participation are
            // left as they are.
            LastRoundDamageDealt = lastRoundDamage;
            ParticipatedInLastRound = participatedInLastRound;
        }

        #endregion

        #region Combat System

        /// <summary>
        /// Called by a CombatOrchestrator when the battle begins.
        /// Resets combat state and notifies all handlers.
        /// </summary>
        public void OnBattleStart()
        {
            // Current-round damage is cleared at battle start, not at combat end, so it still
            // holds the total after the round finishes.
            ParticipatingInCurrentRound = true;
            CurrentRoundDamageDealt = 0f;

            // Initialize combat handler with empowered bonus
            _combatHandler.OnBattleStart(_stats, Element, _team);

            // Reset movement
            _movementHandler.OnBattleStart();

            // Notify abilities of battle start
            _abilityHandler.NotifyBattleStart();
        }

        /// <summary>
        /// Called every frame by the active CombatOrchestrator.
        /// Processes combat movement and ability updates.
        /// </summary>
        public void OnUpdate()
        {
            // Dead or paused units skip everything, including cooldown ticks.
            if (IsDead || (Core.Systems.PauseManager.Instance != null && Core.Systems.PauseManager.Instance.IsPaused)) return;

            // Only execute combat AI when battle is actually active
            CombatOrchestrator orchestrator = Forge.Core.Systems.Combat.CombatOrchestrator.Instance;
            bool isCombatActive = orchestrator != null && orchestrator.IsCombatActive;
            
            // The game loop phase is used when there is no orchestrator or when it reports combat
            // as inactive.
            if (!isCombatActive && GameLoopManager.Instance != null)
            {
                isCombatActive = GameLoopManager.Instance.CurrentPhase.IsCombatActive();
            }
            
            if (!isCombatActive)
            {
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();
                return;
            }

            // Read crowd control flags in a single pass
            bool isStunned = false;
            bool isRooted = false;
            // A stun ends the scan immediately. A root is recorded only if seen before the stun,
            // and roots are ignored while stunned anyway.
            if (StatusEffectSystem.Instance != null)
            {
                var effects = StatusEffectSystem.Instance.GetEffects(this);
                if (effects != null)
                {
                    foreach (var e in effects)
                    {
                        if (e is Forge.Core.StatusEffects.CrowdControlStatusEffect cc)
                        {
                            if (cc.Type == Forge.Core.StatusEffects.CCType.Stun)
                            {
                                isStunned = true;
                                break; // Stun is highest priority
                            }
                            else if (cc.Type == Forge.Core.StatusEffects.CCType.Root)
                            {
                                isRooted = true;
                            }
                        }
                        else if (e is Forge.Core.StatusEffects.StateOverrideStatusEffect so)
                        {
                            if (so.State == Forge.Core.StatusEffects.OverrideState.Stun)
                            {
                                isStunned = true;
                                break; // Stun is highest priority
                            }
                        }
                    }
                }
            }

            // Update cooldowns and sticky timers regardless of state
            _abilityHandler.Update(Time.deltaTime);
            // Ability and attack cooldowns keep ticking while stunned or rooted, but not while
            // paused or out of combat.
            _combatHandler.UpdateCooldown(Time.deltaTime);

            if (isStunned)
            {
                // Cannot move or attack while stunned
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();
                // The lock is broken for 0.1 s on every stunned frame, so it stays broken for as
                // long as the stun lasts.
                _combatBrain?.BreakLockForDisplacement(0.1f);
            }
            else
            {
                _combatBrain?.UpdateBrain(Time.deltaTime);
                // Respect root: no movement, but can still attack if in range
                ProcessCombatBehavior(isRooted);
            }

            // Flush movement state to BattleEventBus for VFX systems
            _movementHandler.UpdateMovementState();

            // Apply arena clamping
            if (ArenaBoundsManager.Instance != null)
            {
                // Clamping runs after all movement this frame, including while stunned, so
                // knockback cannot push a unit out of the arena.
                transform.position = ArenaBoundsManager.Instance.ClampPosition(transform.position);
            }
        }

        /// <summary>
        /// Processes combat decision-making for this frame.
        /// Uses UnitCombatBrain for advanced AI if available, otherwise falls back to old behavior.
        /// </summary>
        /// <param name="isRooted">If true, unit cannot move but can still attack.</param>
        private void ProcessCombatBehavior(bool isRooted = false)
        {
            // Use new CombatBrain AI if available, otherwise fall back to legacy behavior
            if (_combatBrain != null && _combatBrain.enabled)
            {
                // A disabled brain component sends the unit down the legacy path.
                ProcessCombatBrainBehavior(isRooted);
            }
            else
            {
                ProcessLegacyCombatBehavior();
            }
        }

        /// <summary>
        /// Processes combat behavior using the new UnitCombatBrain AI system.
        /// Cannot move when rooted, but can still attack if in range.
        /// </summary>
        /// <param name="isRooted">If true, unit is rooted and cannot move.</param>
        private void ProcessCombatBrainBehavior(bool isRooted = false)
        {
            // Don't process movement during displacement
            if (_combatBrain.IsBeingDisplaced)
            {
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();
                return;
            }

            UnitEntity target = _combatBrain.CurrentTarget;

            // Sync target to combat handler
            if (target != null)
            {
                // A null brain target leaves the combat handler's previous target in place.
                _combatHandler.SetTarget(target);
            }

            // If rooted, can only stay in place and attack
            if (isRooted)
            {
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();

                // Still attack if target is in range
                if (target != null && _combatHandler.IsInAttackRange(_stats.AttackRange) && !_combatHandler.IsAttacking)
                {
                    _combatHandler.TryPerformAttack(_stats);
                }
                return;
            }

            switch (_combatBrain.MovementState)
            {
                case UnitMovementState.LockedIn:
                    // Unit is locked in combat - stay in place and attack
                    _movementHandler.SetNotMoving();
                    _movementHandler.StopMovement();
                    if (target != null)
                    {
                        _movementHandler.RotateTowards(target.transform);
                        if (!_combatHandler.IsAttacking)
                        {
                            _combatHandler.TryPerformAttack(_stats);
                        }
                    }
                    break;

                case UnitMovementState.Approaching:
                    // Move toward target
                    if (target != null && !_combatHandler.IsAttacking)
                    {
                        _movementHandler.MoveTowards(target.transform, _stats, CurrentStage, _team);
                    }
                    else
                    {
                        _movementHandler.SetNotMoving();
                    }
                    break;

                case UnitMovementState.Retreating:
                {
                    // Move away from nearest threat
                    UnitEntity threat = BattleManager.Instance?.GetNearestEnemy(this);
                    if (threat != null)
                    {
                        _movementHandler.MoveAwayFrom(threat.transform, _stats, CurrentStage, _team);
                    }
                    break;
                }

                case UnitMovementState.Disengaging:
                    // Prepare to move away from current target
                    // This state is handled during transition
                    _movementHandler.SetNotMoving();
                    _movementHandler.StopMovement();
                    break;

                // Idle falls through to the default branch.
                case UnitMovementState.Idle:

                default:
                    _movementHandler.SetNotMoving();
                    break;
            }
        }

        /// <summary>
        /// Processes combat behavior using the legacy system (backward compatibility).
        /// </summary>
        private void ProcessLegacyCombatBehavior()
        {
            // Find target if needed
            _combatHandler.FindTarget();
            UnitEntity target = _combatHandler.CurrentTarget;

            if (target == null)
            {
                _movementHandler.SetNotMoving();
                return;
            }

            // Don't move while attacking
            if (_combatHandler.IsAttacking)
            {
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();
                return;
            }

            // Check range and attack or move
            if (_combatHandler.GetDistanceToTarget() <= _stats.AttackRange)
            {
                _movementHandler.SetNotMoving();
                _movementHandler.StopMovement();
                _combatHandler.TryPerformAttack(_stats);
            }
            else
            {
                _movementHandler.MoveTowards(target.transform, _stats, CurrentStage, _team);
            }
        }

        /// <summary>
        /// Resets the unit to its initial state. Used before each battle phase.
        /// </summary>
        public void ResetStats()
        {
            // Only combat state is reset. Evolution progress, gold invested, shiny state and the
            // absorbed flag are kept.
            if (_stats == null)
                return;

            // Reset death processing flag
            _hasProcessedDeath = false;

            _healthHandler.Reset(MaxHealth);
            _combatHandler.Reset(_stats);
            _movementHandler.Reset();
            _abilityHandler.Reset();

            _combatBrain?.Reset();

            // Clear all active status effects
            if (StatusEffectSystem.Instance != null)
            {
                StatusEffectSystem.Instance.ClearAllEffects(this);
            }

            // Reset color tint
            var visual = GetComponentInChildren<UnitVisualController>();
            if (visual != null)
            {
                visual.ResetColorTint();
            }
        }

        /// <summary>
        /// Performs a clean revive: resets stats to max, clears handler states,
        /// and reactivates the GameObject if it was previously deactivated.
        /// Absorbed units (evolution fuel) are never revived.
        /// </summary>
        public void Revive()
        {
            // Absorbed units are never revived.
            if (_wasAbsorbed)
            {
                return;
            }

            // Reset death processing flag before full reset
            _hasProcessedDeath = false;

            // The object is re-enabled before ResetStats, so OnEnable re-subscribes to damage
            // events and the handlers reset on an active object.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            ResetStats();
            OnRevive?.Invoke();
        }

        #endregion

        #region Health System

        /// <summary>
        /// Inflicts damage from an optional source. Works in both battle and card contexts.
        /// </summary>
        public bool TakeDamage(float amount, GameObject attackerSource = null, bool isCrit = false)
        {
            bool didTakeDamage = _healthHandler.TakeDamage(amount, attackerSource, _stats, isCrit);

            // Knockback applies only when the health handler reports the damage landed, the unit
            // survived, a source exists to push away from, and the immunity window has run out.
            if (didTakeDamage && !IsDead && attackerSource != null && _knockbackCooldownTimer <= 0f)
            {
                _movementHandler.ApplyKnockback(
                    attackerSource.transform.position,
                    amount,
                    _stats.KnockbackResistance,
                    _stats.Mass);
                _combatBrain?.BreakLockForDisplacement(0.15f);

                // Knockback immunity after a hit scales with stage: Adult 0.5 s, Mega 1.0 s, and
                // every other stage 0.25 s. A Mega hit five times in 0.9 s is pushed only by the
                // first hit.
                _knockbackCooldownTimer = CurrentStage switch
                {
                    EvolutionStage.Adult => 0.5f,
                    EvolutionStage.Mega => 1.0f,
                    _ => 0.25f
                };
            }

            return didTakeDamage;
        }

        /// <summary>
        /// Directly sets the current HP, triggering death if it drops below or equals zero.
        /// Used by the Consumable Pool feedback system (negative potions).
        /// </summary>
        /// <param name="targetHP">The target current HP value.</param>
        public void SetCurrentHealthDirect(float targetHP)
        {
            _healthHandler?.SetCurrentHealthDirect(targetHP);
            // The event fires even when there is no health handler to apply the value.
            OnHealthSetDirectly?.Invoke();

            // HandleDeath is guarded. If the health handler already raised OnDeath while setting
            // the value, this call returns without a second pass.
            if (_healthHandler != null && _healthHandler.CurrentHealth <= 0f)
            {
                HandleDeath();
            }
        }


        /// <summary>
        /// Heals the unit by specified amount, capped by max health.
        /// </summary>
        public void Heal(float amount)
        {
            // Healing is capped at the current calculated maximum, which includes multipliers.
            _healthHandler.Heal(amount, MaxHealth);
        }

        /// <summary>
        /// Calculates remaining health as a percentage between 0 and 1.
        /// </summary>
        public float GetHealthPercentage()
        {
            return _healthHandler?.GetHealthPercentage(MaxHealth) ?? 0f;
        }

        #endregion

        #region Evolution System

        /// <summary>
        /// Adds gold to this unit's cumulative investment (used during merge fusion)
        /// </summary>
        public void AddGoldInvested(int amount)
        {
            GoldInvested += amount;
        }

        /// <summary>
        /// Sets the total gold invested on this unit directly.
        /// </summary>
        public void SetGoldInvested(int amount)
        {
            GoldInvested = amount;
        }

        /// <summary>
        /// Sets the team affiliation for this unit (used when placing enemy cards on bench).
        /// </summary>
        public void SetTeam(Team newTeam)
        {
            // Combat handlers receive the team at OnBattleStart, so a change takes effect in
            // combat only from the next battle start. CanAbsorb reads it at call time.
            _team = newTeam;
        }

        /// <summary>
        /// Checks if this unit can absorb another.
        /// </summary>
        public bool CanAbsorb(IEvolvable other)
        {
            // Only UnitEntity instances can be absorbed; any other IEvolvable returns false.
            if (other is not UnitEntity unit)
                return false;

            return _evolutionHandler.CanAbsorb(unit, _team);
        }

        /// <summary>
        /// Absorbs another evolvable unit.
        /// </summary>
        public void Absorb(IEvolvable sacrifice)
        {
            if (CanAbsorb(sacrifice))
            {
                // The cast cannot fail, because CanAbsorb returned false for anything that is not
                // a UnitEntity.
                _evolutionHandler.AbsorbUnit((UnitEntity)sacrifice, null);
            }
        }

        /// <summary>
        /// Absorbs a card from external source (detection systems).
        /// </summary>
        public void AbsorbCard(UnitStatsSO cardStats, SavedUnit cardState = null)
        {
            // No CanAbsorb check is made here; the card goes straight to the evolution handler.
            _evolutionHandler.AbsorbCard(cardStats, null, cardState);
        }

        /// <summary>
        /// Grants bonus evolution points from consumable buffs immediately.
        /// Triggers evolution check.
        /// </summary>
        public void GrantEvolutionPoints(ElementalPoints points)
        {
            _evolutionHandler?.GrantBonusPoints(points);
        }

        /// <summary>
        /// Restores evolution state loaded from save.
        /// Called after Initialize() to apply saved absorption points and progress.
        /// </summary>
        public void RestoreEvolutionState(ElementalPoints points, int totalAbsorptions)
        {
            // This must run after Initialize, which resets the evolution handler and would erase
            // the restored points.
            _evolutionHandler?.RestoreState(points, totalAbsorptions);

            // Refresh visual scale to match restored evolution progress
            var visual = GetComponentInChildren<UnitVisualController>();
            if (visual != null)
            {
                visual.RefreshVisualScaleImmediate();
            }
        }

        /// <summary>
        /// Sets hover aura feedback when an evolution box item is dragged near this unit.
        /// </summary>
        public void SetMergeHoverAura(bool active, bool isValid = true)
        {
            var visual = GetComponentInChildren<UnitVisualController>();
            if (visual != null)
            {
                visual.SetHoverAura(active, isValid);
            }
        }

        /// <summary>
        /// Plays the elemental consumable effect feedback on this unit.
        /// </summary>
        /// <param name="element">The consumed elemental type defining the buff color.</param>
        public void PlayConsumableFeedback(ElementType element)
        {
            var visual = GetComponentInChildren<UnitVisualController>();
            if (visual != null)
            {
                visual.PlayConsumableEffect(element);
            }
        }

        #endregion

        #region Statistical Calculations

        /// <summary>
        /// Calculates effective stats including stage multiplier.
        /// </summary>
        public float GetCalculatedStat(StatType statType)
        {
            // Stat types not listed here return 0.
            return statType switch
            {
                StatType.Attack => StatModifierCalculator.GetTotalAttackDamage(this),
                StatType.Health => StatModifierCalculator.GetTotalMaxHealth(this),
                StatType.Speed => StatModifierCalculator.GetTotalMoveSpeed(this),
                StatType.CritChance => StatModifierCalculator.GetTotalCritChance(this),
                StatType.CritDamage => StatModifierCalculator.GetTotalCritMultiplier(this),
                StatType.DodgeChance => StatModifierCalculator.GetTotalDodgeChance(this),
                StatType.ArmorPenetration => StatModifierCalculator.GetArmorPenetration(this),
                StatType.Defense => StatModifierCalculator.GetTotalDefense(this),
                _ => 0f
            };
        }

        #endregion

        #region Factor Management & Death

        /// <summary>
        /// Processes unit death with appropriate cleanup and cleanup sequence.
        /// </summary>
        private void HandleDeath()
        {
            // Prevent double processing of death
            if (_hasProcessedDeath)
                return;

            // The flag is set before any notification. A listener that deals damage or calls
            // ForceDeath from inside OnDeath therefore returns at the guard instead of paying gold
            // or destroying twice.
            _hasProcessedDeath = true;

            // Notify handlers
            _abilityHandler?.NotifyDeath();

            // Notify listeners
            OnDeath?.Invoke();

            // Only player units record a pending death penalty, and only if evolution data exists.
            if (Team == Team.Player && EvolutionData != null)
            {
                EvolutionData.HasPendingDeathPenalty = true;
            }

            // Give gold reward on kill
            bool isFriendlySparring = LobbyManager.Instance != null && LobbyManager.Instance.IsMatchActive;
            bool isHonorOrRanked = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked;

            // Only enemy deaths pay gold, and never in Honor or Ranked. Friendly sparring still
            // pays; it only changes deactivate versus destroy below.
            if (_team == Team.Enemy && CurrencyManager.Instance != null && !isHonorOrRanked)
            {
                    CurrencyManager.Instance.AddGold(_stats.GoldDrop, $"Abate: {_stats.UnitName}");
            }

            // Fire event to track the kill in progress stats
            GameObject attacker = _healthHandler?.LastAttacker;
            Systems.Events.BattleEventBus.Instance?.TriggerEntityKilled(attacker, this.gameObject);
            BattleManager.Instance?.NotifyUnitDeath(this);

            // In lobby sparring and Honor or Ranked matches the object is only deactivated, so
            // Revive can bring it back. Otherwise it is destroyed, and OnDestroy unregisters it
            // from BattleManager.
            if (isFriendlySparring || isHonorOrRanked)
            {
                gameObject.SetActive(false);
            }
            else
            {
                // Destroy takes effect at the end of the frame, after which OnDestroy unsubscribes
                // and unregisters the unit.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Destroys unit by absorption (evolution fuel). Sets wasAbsorbed flag to indicate hidden defeat.
        /// </summary>
        public void DestroyByAbsorption()
        {
            // Mark as absorbed, not combat-killed
            _wasAbsorbed = true;
            // Absorption marks the death as processed, so a later HandleDeath or ForceDeath
            // returns early. Absorption never sets the death penalty and never grants gold.
            _hasProcessedDeath = true;

            _abilityHandler?.NotifyDeath();
            OnDeath?.Invoke();

            // Absorption reports the kill with no attacker.
            Forge.Core.Systems.Events.BattleEventBus.Instance?.TriggerEntityKilled(null, this.gameObject);

            BattleManager.Instance?.NotifyUnitDeath(this);

            Forge.Core.Systems.Lobby.UnitResetManager.Instance?.NotifyUnitAbsorbed(this);

            if (_dragController != null)
            {
                // The unit is removed from bench slots before it is destroyed, so no slot keeps
                // pointing at it.
                Forge.Core.Systems.Bench.SlotManager.Instance?.UnregisterUnit(_dragController);
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Externally forces unit death.
        /// </summary>
        public void ForceDeath()
        {
            // This goes through the same guard as a normal death, so a unit already dead or
            // absorbed is left untouched.
            HandleDeath();
        }

        #endregion
    }
}
