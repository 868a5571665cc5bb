using System;
using System.Collections;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Logic.Handlers;
using Forge.Core.Audio;

namespace Forge.Core.Systems
{
    /**
     * GameLoopManager - Central game flow orchestrator
     * Delegates to BattleSequencer (choreography) and RoundOrchestrator (state)
     */
    public class GameLoopManager : MonoBehaviour
    {
        [Header("═══ GAME MODE ═══")]
        [SerializeField] private GameMode _gameMode = GameMode.Lobby;

        [Header("═══ GAME FLOW ═══")]
        [SerializeField] private bool _enableShopPhase = true;
        [SerializeField] private int _startingWave = 1;

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _introDuration = 2.0f;
        [SerializeField] private float _resolutionDelay = 1.0f;

        [Header("═══ SCENE REFERENCES ═══")]
        [SerializeField] private Transform _benchFocusPoint;
        [SerializeField] private Transform _arenaCenterPoint;

        // Core state
        private GamePhase _currentPhase = GamePhase.None;
        private GamePhase _previousPhase = GamePhase.None;
        private int _currentWave = 1;

        [SerializeField] private bool _skipIntro = false;
        public bool SkipBattleIntro { get => _skipIntro; set => _skipIntro = value; }

        public bool FastResolution { get; set; } = false;

        // Battle tracking
        private int _playerUnitsAtBattleStart = 0;
        
        // Coroutine tracking (prevents race conditions)
        private Coroutine _activeRoutine;
        private bool _isTransitioning = false;
        private bool _isSpectating = false;
        
        // Services
        private BattleSequencer _sequencer;
        private RoundOrchestrator _orchestrator;

        public static GameLoopManager Instance { get; private set; }

        // Events
        public event Action<GamePhase> OnPhaseChanged;
        public event Action<int> OnWaveChanged;
        public event Action<GamePhase, GamePhase> OnPhaseTransitionStart;
        public event Action<bool> OnBattleEnded;
        public event Action OnMatchStarted;
        public event Action OnMatchEnded;

        // Properties
        public GamePhase CurrentPhase => _currentPhase;
        public GamePhase PreviousPhase => _previousPhase;
        public int CurrentWave => _currentWave;
        public bool IsTransitioning => _isTransitioning;

        // Game Mode Properties
        public GameMode CurrentGameMode => _gameMode;
        public bool IsLobbyMode => _gameMode == GameMode.Lobby;
        public bool IsSpectating => _isSpectating;

        public bool IsHonorMode => _gameMode == GameMode.Honor;
        public bool IsRankedMode => _gameMode == GameMode.Ranked;
        public bool IsHonorOrRanked => IsHonorMode || IsRankedMode;
        /// <summary>
        /// Duo mode requires Ranked mode and a current run flagged as a duo run.
        /// </summary>
        public bool IsDuoMode => IsRankedMode && SaveManager.Instance?.CurrentRun != null && SaveManager.Instance.CurrentRun.IsDuoRun;

        public void SetGameMode(GameMode mode) => _gameMode = mode;

        // Inspector accessors
        public bool EnableShopPhase => _enableShopPhase;
        public float IntroDuration => _introDuration;
        public float ResolutionDelay => _resolutionDelay;
        public Transform BenchFocusPoint => _benchFocusPoint;
        public Transform ArenaCenterPoint => _arenaCenterPoint;

        // Phase helpers
        public bool HasPlayerUnitsOnField => BattleManager.Instance != null && BattleManager.Instance.GetPlayerUnitCount() > 0;
        public bool IsInPreparationPhase => _currentPhase.IsPreparationPhase();
        public bool IsCombatActive => _currentPhase.IsCombatActive();

        private void Awake()
        {
            // Only one instance survives: a later duplicate destroys its whole GameObject before
            // setting anything.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Run de Honra: o carrossel (HonorLevelCarouselUI.StartSelectedLevel) grava a run ativa antes de carregar
            // esta cena; runs Ranked (IsRankedRun) e de Lobby (LobbyPlayers) seguem o próprio modo
            var savedRun = SaveManager.Instance != null && SaveManager.Instance.HasActiveRun() ? SaveManager.Instance.CurrentRun : null;
            // Honor mode is inferred, not chosen: an active run that is neither Ranked nor carries
            // lobby players is treated as Honor. The Ranked check that follows runs second, so
            // Ranked wins if both could apply.
            if (savedRun != null && !savedRun.IsRankedRun && savedRun.LobbyPlayers.Count == 0) _gameMode = GameMode.Honor;
            // Run Ranked: o modo vale já no Start dos outros sistemas (HonorLevelManager carrega o mapa da ranqueada)
            if (SaveManager.Instance?.CurrentRun != null && SaveManager.Instance.CurrentRun.IsRankedRun) _gameMode = GameMode.Ranked;
            
            // Initialize services
            _sequencer = GetComponent<BattleSequencer>();
            // The sequencer and orchestrator are added at runtime if they are not already on this
            // GameObject.
            if (_sequencer == null) _sequencer = gameObject.AddComponent<BattleSequencer>();
            _orchestrator = GetComponent<RoundOrchestrator>();
            if (_orchestrator == null) _orchestrator = gameObject.AddComponent<RoundOrchestrator>();
        }

        private void Start()
        {
            // Defer initialization briefly to let all managers initialize first
            Invoke(nameof(InitializeGame), 0.1f);
        }

        private void OnDestroy()
        {
            // Stop all coroutines to prevent callbacks on destroyed objects
            StopAllCoroutines();
            
            // A destroyed duplicate must not clear the surviving instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void InitializeGame()
        {
            // PRIORIDADE 1: Se SaveData indica run Ranked, definir modo como Ranked
            // (mesmo se usuário está navegando em Honor/Lobby)
            if (SaveManager.Instance?.CurrentRun != null && 
                SaveManager.Instance.CurrentRun.IsRankedRun)
            {
                _gameMode = GameMode.Ranked;
                Debug.Log("<color=cyan>[GameLoopManager]</color> Modo Ranked detectado via SaveData. GameMode = Ranked.");
                // A Ranked run returns here without restoring a save or starting a new run.
                return;
            }

            // Check for existing save data
            // Se a run foi salva ANTES do primeiro round (fase None),
            // não há vilão — iniciar nova run do zero (abaixo)
            if (SaveManager.Instance != null && SaveManager.Instance.HasActiveRun()
                && SaveManager.Instance.CurrentRun.CurrentPhase != GamePhase.None)
            {
                // Only saves past the first round are restored. A save still in phase None falls
                // through to a fresh start.
                RestoreSavedRun();
                return;
            }

            // Lobby mode: initialize match state (only for new runs)
            if (IsLobbyMode)
            {
                // Lobby match systems are reset only for new runs. Restored runs reset them in
                // RestoreSavedRun.
                LobbyManager.Instance?.InitializeMatch();

                // Reset all match systems for clean state
                EliminationTracker.Instance?.Reset();
                MatchmakingSystem.Instance?.ResetHistory();
            }

            // Default: start new run
            StartNewRun();
        }

        public void TransitionToPhase(GamePhase newPhase)
        {
            // A transition to the current phase, or one requested while another is in progress, is
            // dropped silently. OnPhaseTransitionStart handlers run while the flag is set, so any
            // transition they request is ignored.
            if (_currentPhase == newPhase || _isTransitioning) return;
            
            _isTransitioning = true;
            _previousPhase = _currentPhase;
            OnPhaseTransitionStart?.Invoke(_previousPhase, newPhase);
            
            // The phase is committed before the sequencer configures systems and camera, so
            // anything they query already sees the new phase.
            _currentPhase = newPhase;
            
            _sequencer.ConfigureSystemsForPhase(newPhase);
            _sequencer.ConfigureCameraForPhase(newPhase);

            // The flag is cleared before OnPhaseChanged fires, so its handlers may start a further
            // transition.
            _isTransitioning = false;
            OnPhaseChanged?.Invoke(newPhase);
        }
        
        public void StartNewRun()
        {
            StopActiveRoutine();
            
            _currentWave = _startingWave;
            // Resetting to None keeps the first TransitionToPhase from being rejected as a
            // same-phase call.
            _currentPhase = GamePhase.None;
            _isSpectating = false;
            
            CurrencyManager.Instance?.ResetGold();
            ShopProgressionSystem.Instance?.Reset();
            RelicManager.Instance?.ResetForNewRun();
            OracleManager.Instance?.ResetForNewRun();

            // Generate a unique seed for this run
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
            {
                // A new seed is written only when a run save exists. Otherwise the previous seed,
                // if any, is left unchanged.
                SaveManager.Instance.CurrentRun.RunSeed = System.Guid.NewGuid().GetHashCode();
            }

            OnMatchStarted?.Invoke();

            // Honor and Ranked stop at AdvisorSelection. The round sequence starts from
            // ContinueRunAfterAdvisorSelection.
            if (IsHonorOrRanked)
            {
                TransitionToPhase(GamePhase.AdvisorSelection);
                return;
            }

            // The handle is kept so StopActiveRoutine can cancel this sequence when the phase is
            // driven elsewhere.
            _activeRoutine = _orchestrator.StartRoundSequence();
        }

        public void ContinueRunAfterAdvisorSelection()
        {
            if (IsHonorOrRanked && _currentPhase == GamePhase.AdvisorSelection)
            {
                _activeRoutine = _orchestrator.StartRoundSequence();
            }
        }

        public void AdvanceToSetupPhase()
        {
            if (_currentPhase == GamePhase.Shopping)
            {
                TransitionToPhase(GamePhase.Setup);
                
                // Process pending death penalties at the start of Setup phase
                // This ensures effects wear off after player has seen their full team
                DeathPenaltyHandler.ProcessPendingDeathPenalties();
            }
        }
        
        public void ReturnToShopFromSetup()
        {
            if (_currentPhase == GamePhase.Setup)
            {
                TransitionToPhase(GamePhase.Shopping);
            }
        }

        /// <summary>
        /// Called when player confirms they've read the Oracle message.
        /// Transitions from OracleEvent to Shopping phase.
        /// </summary>
        public void ContinueFromOracle()
        {
            if (_currentPhase == GamePhase.OracleEvent)
            {
                TransitionToPhase(GamePhase.Shopping);
            }
        }

        public void ContinueFromRelicSelection()
        {
            if (_currentPhase == GamePhase.RelicSelection)
            {
                // The wave advances before the next round sequence starts, so that round runs with
                // the new wave number.
                IncrementWave();
                _activeRoutine = _orchestrator.StartRoundSequence();
            }
        }

        // Keep for backward compatibility but redirect to new method
        public void ReturnToShopFromOracle() => ContinueFromOracle();

        public void ConfirmStartBattle()
        {
            if (_currentPhase != GamePhase.Setup) return;
            
            if (!HasPlayerUnitsOnField)
            {
                ShopManager.Instance?.TriggerPurchaseResult("<color=red>Posicione pelo menos uma unidade!</color>");
                return;
            }

            // Duo: pronto/cancelar; o combate começa quando os dois parceiros confirmam (DuoCombatSyncManager)
            if (IsDuoMode)
            {
                // In Duo mode this only toggles readiness, so a second press cancels it.
                Online.DuoCombatSyncManager.EnsureInstance().ToggleCombatReady();
                return;
            }
            ConfirmStartBattleDirect();
        }

        /// <summary>Inicia o combate sem esperar ninguém (no Duo, quando os dois parceiros estão prontos).</summary>
        public void ConfirmStartBattleDirect()
        {
            if (_currentPhase != GamePhase.Setup) return;

            // This snapshot of the unit count is handed to the resolution sequence after combat.
            _playerUnitsAtBattleStart = BattleManager.Instance?.GetPlayerUnitCount() ?? 0;
            
            // Lobby mode: sync army BEFORE intro
            if (IsLobbyMode)
            {
                // The army is synced before the intro so the lobby holds the final placement, not
                // one from an earlier round.
                var playerArmy = UnitResetManager.Instance?.CollectPlayerArmy();
                LobbyManager.Instance?.SyncHumanArmy(playerArmy);
            }
            
            StopActiveRoutine();
            
            // Always play intro sequence
            _activeRoutine = _sequencer.StartIntroSequence();
        }

        public void ReportBattleResult(bool playerWon)
        {
            // Results are accepted only during Combat, so duplicate or late reports are ignored.
            if (_currentPhase != GamePhase.Combat) return;
            
            // Fire event BEFORE resolution so systems that need to preserve
            // the current battle state can do so before the resolution runs.
            OnBattleEnded?.Invoke(playerWon);
            
            // The event fires first, then the running routine is stopped and the resolution
            // sequence replaces it.
            StopActiveRoutine();
            _activeRoutine = _orchestrator.StartResolutionSequence(playerWon, _playerUnitsAtBattleStart);
        }

        /// <summary>
        /// Switch to spectator mode for the current Lobby battle.
        /// </summary>
        public void EnableSpectatorMode()
        {
            _isSpectating = true;
        }

        /// <summary>
        /// Immediately end the current match and move to game over.
        /// </summary>
        public void EndCurrentMatch()
        {
            StopActiveRoutine();
            LobbyManager.Instance?.EndMatch();
            OnMatchEnded?.Invoke();
            // If a transition is already in progress, or the phase is already GameOver, this call
            // does nothing, although OnMatchEnded has still fired.
            TransitionToPhase(GamePhase.GameOver);
        }

        public void InvokeWaveChanged(int wave) => OnWaveChanged?.Invoke(wave);
        public void InvokeMatchEnded() => OnMatchEnded?.Invoke();

        // ═══════════════════════════════════════════════════════════
        // ENCAPSULATED STATE MUTATORS
        // Single-writers for game state — prevents scattered mutation
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Increment wave counter. Single writer for _currentWave.
        /// Callers must invoke OnWaveChanged separately for UI notification.
        /// </summary>
        public void IncrementWave() => _currentWave++;

        private void StopActiveRoutine()
        {
            if (_activeRoutine != null)
            {
                StopCoroutine(_activeRoutine);
                // The handle is cleared so a later stop does not target a finished coroutine.
                _activeRoutine = null;
            }
        }

        /// <summary>
        /// Restart the match from scratch. Clears all state and starts a fresh run.
        /// Used by the "Jogar Novamente" button on the Lobby match end screen.
        /// </summary>
        public void RestartMatch()
        {
            StopActiveRoutine();
            
            // Hide match end screen immediately
            View.UI.Lobby.MatchEndScreen.Instance?.HideImmediate();
            
            // Reset lobby state for new match
            if (IsLobbyMode)
            {
                // The lobby is reset and then initialized again, before StartNewRun clears the run
                // state.
                LobbyManager.Instance?.ResetMatch();
                LobbyManager.Instance?.InitializeMatch();
            }

            // Start fresh run (handles resetting gold, shop, relics, wave counter)
            StartNewRun();
        }

        public IEnumerator WaitPausable(float duration)
        {
            float elapsed = 0f;
            // Elapsed time counts only unpaused frames, using scaled deltaTime. For example, a 1.0
            // s wait with a 0.5 s pause inside takes about 1.5 s of real time. A duration of zero
            // or less ends without waiting a frame.
            while (elapsed < duration)
            {
                // Increment if no PauseManager exists (null = not paused) or the game is not paused
                if (PauseManager.Instance == null || !PauseManager.Instance.IsPaused)
                {
                    elapsed += Time.deltaTime;
                }
                yield return null;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // CONTINUE SYSTEM
        // Restaura run salva ao invés de criar nova
        // ═══════════════════════════════════════════════════════════

        private void RestoreSavedRun()
        {
            StopActiveRoutine();

            var savedData = SaveManager.Instance.CurrentRun;
            _currentWave = savedData.CurrentWave;
            _isSpectating = false;

            // Inicializa o estado do lobby ANTES de disparar os eventos de Match
            if (IsLobbyMode && LobbyManager.Instance != null)
            {
                EliminationTracker.Instance?.Reset();
                MatchmakingSystem.Instance?.ResetHistory();
                
                // Jogador aparece como "Player" (humano)
                LobbyManager.Instance.RestoreMatch(savedData.LobbyPlayers);
            }
            // Honor/Ranked save systems don't require work here

            // Notifica match iniciado
            OnMatchStarted?.Invoke();
            // Restoring sets _currentWave directly, bypassing IncrementWave, so listeners are told
            // the wave here.
            OnWaveChanged?.Invoke(_currentWave);

            // Restaura a run completa
            _activeRoutine = StartCoroutine(RestoreRunSequence(savedData));
        }

        private IEnumerator RestoreRunSequence(Data.RunSaveData savedData)
        {
            // Pequeno delay para UI estar pronta
            yield return null;

            // Restaurar tudo via RunRestoreManager
            if (RunRestoreManager.Instance != null)
            {
                // This waits for the whole restore to finish before any phase transition, so
                // systems configured by the transition see restored data.
                yield return StartCoroutine(RunRestoreManager.Instance.RestoreFullRun(savedData));
            }

            // Honor/Ranked mode: prepare opponent and restore the saved phase
            if (IsHonorOrRanked && savedData.CurrentPhase != GamePhase.None)
            {
                // The opponent must exist before the phase is restored, since Setup and later
                // phases expect one.
                _orchestrator.PrepareOpponent();
                var targetPhase = savedData.CurrentPhase;
                // A battle cannot resume mid-fight. A save taken during Combat or BattleIntro
                // resumes in Setup, so the player starts that battle again.
                if (targetPhase == GamePhase.Combat || targetPhase == GamePhase.BattleIntro)
                    targetPhase = GamePhase.Setup;
                TransitionToPhase(targetPhase);
                yield break;
            }

            // Transicionar para Setup ao invés de iniciar combate diretamente
            // O jogador poderá revisar o tabuleiro restaurado antes de prosseguir
            TransitionToPhase(GamePhase.Setup);
        }
        // ═══════════════════════════════════════════════════════════
        // DEVELOPER TOOLS
        // ═══════════════════════════════════════════════════════════

        public void DevForceBattleResult(bool playerWon)
        {
            if (_currentPhase != GamePhase.Combat) return;
            // FastResolution is set and never cleared here, so later resolutions stay fast until
            // someone resets it.
            FastResolution = true;
            ReportBattleResult(playerWon);
        }

        public void DevSkipPhase()
        {
            if (_currentPhase == GamePhase.Shopping)
            {
                AdvanceToSetupPhase();
            }
            else if (_currentPhase == GamePhase.Setup)
            {
                // The previous skip setting is restored right after the call, so the dev skip does
                // not persist into later battles.
                bool wasSkipping = SkipBattleIntro;
                SkipBattleIntro = true;
                ConfirmStartBattle();
                SkipBattleIntro = wasSkipping;
            }
            else if (_currentPhase == GamePhase.Combat)
            {
                DevForceBattleResult(true);
            }
        }

        public void DevSkipWave()
        {
            if (_currentPhase == GamePhase.Combat || _currentPhase == GamePhase.Resolution || _currentPhase == GamePhase.BattleIntro)
            {
                DevForceBattleResult(true);
                return;
            }

            if (IsHonorOrRanked)
            {
                // Units are counted before the forced Combat transition, because the forced result
                // is accepted only in the Combat phase.
                _playerUnitsAtBattleStart = BattleManager.Instance?.GetPlayerUnitCount() ?? 0;
                TransitionToPhase(GamePhase.Combat);
                DevForceBattleResult(true);
                return;
            }

            // In other modes this skips the battle entirely: units reset, the wave advances, and
            // the next round sequence starts.
            UnitResetManager.Instance?.ResetAllPlayerUnits();
            IncrementWave();
            _orchestrator.StartRoundSequence();
        }
    }
}
