/*
 * Runs one ranked match at a time from a single persistent object, turning service Tasks into
 * coroutine steps: WaitForTask polls each frame and Succeeded decides whether a Task's Result may
 * be read. Three flags carry the match state. _serverMatchStarted hands an already opened server
 * match from the hub routine to the scene routine. _isMatchActive spans from SetupMatch until the
 * result is submitted. _isEnding blocks a second ending while one is in flight. Callers must go in
 * order: BeginMatchRoutine sets up trophies, seals and the phase subscription before StartNewRun,
 * and round results are counted only while the match is active and not ending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.Lobby;
using Forge.View.UI;
using Forge.View.UI.Online;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Partida Ranqueada assíncrona, de ponta a ponta, sobre o IOnlineService do OnlineServiceLocator
    /// (MockOnlineService ou FirebaseOnlineService):
    ///
    /// 1. StartRankedMatchAsync (hub): autentica, sincroniza a progressão da nuvem, abre a partida no
    ///    servidor, marca a run como ranqueada e carrega a cena de gameplay. O botão do lobby
    ///    (LobbyPanelUI) só marca a run e carrega a cena: o servidor é chamado ao entrar na cena.
    /// 2. Na cena de gameplay (GameLoopManager.InitializeGame põe o modo Ranked e espera): aplica o
    ///    mapa/dificuldade do RankedConfigSO, selos iniciais, troféus zerados, e inicia a run.
    /// 3. A cada round (RoundOrchestrator.PrepareOpponent → PrepareRankedOpponent): oponente = snapshot de
    ///    outro jogador (TeamSnapshotSystem); waves de Boss/Horda, cota diária estourada ou falta de
    ///    snapshot → IA do nível (HonorAITeamConfigSO). No combate, envia o snapshot do próprio time.
    /// 4. Resultado de cada round (OnRoundResultProcessed): troféus (TrophySystem); a partida acaba ao
    ///    atingir TrophiesToWin, perder todos os selos ou chegar a TotalRounds → envia o resultado,
    ///    aplica RP/tier (RankedProgressionSystem), grava o histórico e mostra o RankedResultUI.
    /// 5. Sair da cena ou fechar o jogo no meio da partida = abandono (RankedEndReason.Abandoned).
    ///
    /// Singleton persistente (DontDestroyOnLoad).
    /// </summary>
    public class RankedMatchManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance in Awake; only that instance clears it in OnDestroy.
        /// </summary>
        public static RankedMatchManager Instance { get; private set; }

        [Header("═══ CONFIG ═══")]
        [Tooltip("Regras da ranqueada. Se vazio, carrega Resources/" + RANKED_CONFIG_PATH)]
        [SerializeField] private RankedConfigSO _config;

        /// <summary>
        /// Read only when OnlineServiceLocator.Current is still null in EnsureServiceRoutine; a
        /// service already set in the locator is kept whatever this flag says.
        /// </summary>
        [Header("═══ SERVIÇO ONLINE ═══")]
        [Tooltip("Usa o MockOnlineService (testes offline) em vez do FirebaseOnlineService")]
        [SerializeField] private bool _useMockService = false;

        /// <summary>
        /// Compared by exact name in Start and HandleSceneLoaded to trigger TryBeginMatchInScene,
        /// and loaded after a successful hub start.
        /// </summary>
        [Header("═══ CENAS ═══")]
        [SerializeField] private string _gameplaySceneName = "Gameplay";
        [SerializeField] private string _mainMenuSceneName = "MainMenu";

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string RANKED_CONFIG_PATH = "RankedConfig";
        private const string LOG_PREFIX = "<color=cyan>[RankedMatchManager]</color>";
        /// <summary>
        /// Seconds of unscaled time BeginMatchRoutine polls for GameLoopManager to report ranked
        /// mode before giving up.
        /// </summary>
        private const float GAME_LOOP_WAIT_TIMEOUT = 5f;

        /// <summary>
        /// Makes the Resources fallback run at most once; if it finds nothing, Config stays null
        /// and every caller uses its hardcoded defaults.
        /// </summary>
        private bool _triedLoadingConfig;

        // Estado da partida
        private bool _isMatchActive;
        /// <summary>
        /// True while EndMatchRoutine or an abandon submission is running; it stops scene loads and
        /// quitting from abandoning again and makes OnRoundResultProcessed ignore late rounds.
        /// </summary>
        private bool _isEnding;
        /// <summary>
        /// True only between a hub start that opened the server match and the BeginMatchRoutine
        /// that consumes it, so the scene routine does not call StartMatchAsync a second time.
        /// </summary>
        private bool _serverMatchStarted;
        private string _currentOpponentName;
        private AdvisorSO _partnerAdvisor;
        /// <summary>
        /// Wave whose opponent was last prepared, -1 for none; together with
        /// GhostArmyManager.CurrentOpponent it makes preparation happen once per wave.
        /// </summary>
        private int _preparedWave = -1;
        /// <summary>
        /// Together with _opponentSnapshotId, describes the current wave's opponent and is copied
        /// into that round's RoundResult; both are cleared each time a new wave is prepared.
        /// </summary>
        private bool _opponentFromSnapshot;
        private string _opponentSnapshotId;
        /// <summary>
        /// Written only by QuotaRoutine; while true, opponents are AI and the player's snapshots
        /// are not uploaded.
        /// </summary>
        private bool _quotaExceeded;
        /// <summary>
        /// Team captured at the most recent combat entry; sent as OwnSnapshot in the outcome and
        /// null until the first combat.
        /// </summary>
        private TeamSnapshot _lastOwnSnapshot;
        /// <summary>
        /// One entry per processed round, in order; its count is the number of rounds played, and
        /// it feeds the trophy fallback, the outcome and the history.
        /// </summary>
        private readonly List<RoundResult> _roundResults = new List<RoundResult>();

        /// <summary>
        /// A non-null _startRoutine or _beginRoutine means that start is in progress and blocks
        /// another one; each routine clears its own handle on every exit.
        /// </summary>
        private Coroutine _startRoutine;
        private Coroutine _beginRoutine;
        private Coroutine _opponentRoutine;
        private Coroutine _heartbeatRoutine;
        private Coroutine _quotaRoutine;
        /// <summary>
        /// Remembers which loop holds the OnPhaseChanged handler so it is removed from that same
        /// instance.
        /// </summary>
        private GameLoopManager _subscribedLoop;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        public RankedConfigSO Config
        {
            get
            {
                // Load is attempted only while no config is assigned, and only once.
                if (_config == null && !_triedLoadingConfig)
                {
                    _triedLoadingConfig = true;
                    _config = Resources.Load<RankedConfigSO>(RANKED_CONFIG_PATH);
                }
                return _config;
            }
        }

        public bool UseMockService => _useMockService;

        /// <summary>Há uma partida ranqueada em andamento (da entrada na cena até o envio do resultado).</summary>
        public bool IsMatchActive => _isMatchActive;

        /// <summary>Nome do oponente do round atual.</summary>
        public string CurrentOpponentName => string.IsNullOrEmpty(_currentOpponentName)
            ? "ui_online_opponent".LocOrDefault("Oponente")
            : _currentOpponentName;

        /// <summary>Advisor do parceiro no Duo.</summary>
        public AdvisorSO PartnerAdvisor => _partnerAdvisor;

        /// <summary>
        /// Without a config, the match needs 12 trophies to win and lasts at most 20 rounds.
        /// </summary>
        private int TrophiesToWin => Config != null ? Config.TrophiesToWin : 12;
        private int TotalRounds => Config != null ? Config.TotalRounds : 20;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A second manager destroys itself before subscribing to anything, so OnDestroy finds
            // Instance != this and leaves the first one's handlers intact.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad works only on root objects, so the object is detached from any
            // parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            // Registered once on the surviving instance and removed in OnDestroy; both handlers
            // treat leaving or quitting during an active match as an abandon.
            SceneManager.sceneLoaded += HandleSceneLoaded;
            Application.quitting += HandleApplicationQuitting;
        }

        private void Start()
        {
            // Criado já dentro da cena de gameplay (sem passar pelo menu)
            if (SceneManager.GetActiveScene().name == _gameplaySceneName)
            {
                // A second call from sceneLoaded is harmless because TryBeginMatchInScene returns
                // while _beginRoutine is set or a match is active.
                TryBeginMatchInScene();
            }
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake never subscribed and never owned Instance, so it must
            // not touch them.
            if (Instance != this) return;

            SceneManager.sceneLoaded -= HandleSceneLoaded;
            Application.quitting -= HandleApplicationQuitting;
            UnsubscribeLoop();
            Instance = null;
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Saiu (ou recarregou) a cena no meio da partida = abandono
            if (_isMatchActive && !_isEnding)
            {
                // The abandon runs before the begin check, so reloading the gameplay scene first
                // ends the old match and clears _isMatchActive.
                AbandonMatch();
            }

            if (scene.name == _gameplaySceneName)
            {
                TryBeginMatchInScene();
            }
        }

        private void HandleApplicationQuitting()
        {
            if (_isMatchActive && !_isEnding)
            {
                AbandonMatch();
            }
        }

        // ═══════════════════════════════════════════════════════════
        // DUO
        // ═══════════════════════════════════════════════════════════

        public void SetPartnerAdvisor(AdvisorSO advisor)
        {
            // Skips the log when the advisor is unchanged.
            if (advisor == _partnerAdvisor) return;
            _partnerAdvisor = advisor;
            Log($"Advisor do parceiro: {(advisor != null ? advisor.name : "nenhum")}");
        }

        /// <summary>
        /// Duo: cada parceiro enfrenta o seu oponente da wave. Garante que o oponente da wave atual
        /// esteja preparado (idempotente: não troca um oponente já em campo).
        /// </summary>
        public void PrepareDuoMatchups(int wave)
        {
            var loop = GameLoopManager.Instance;
            // Acts only when the loop is in ranked mode and the caller's wave is the current one;
            // a call for an old or future wave is ignored.
            if (loop == null || !loop.IsRankedMode || loop.CurrentWave != wave) return;
            // Same idempotence check as PrepareRankedOpponent: an opponent already spawned for
            // this wave is kept.
            if (_preparedWave == wave && GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null) return;

            PrepareRankedOpponent();
        }

        // ═══════════════════════════════════════════════════════════
        // INÍCIO DA PARTIDA (HUB)
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Conecta, abre a partida no servidor e carrega a cena de gameplay.
        /// Retorna false se não foi possível (sem perfil, falha de autenticação ou do servidor).
        /// </summary>
        public Task<bool> StartRankedMatchAsync()
        {
            // Bridges the coroutine to a Task for async callers; FinishStart completes it on every
            // path after the routine starts.
            var completion = new TaskCompletionSource<bool>();

            // A match already active or a start in progress returns an already completed false
            // Task, without touching the running one.
            if (_isMatchActive || _startRoutine != null)
            {
                Debug.LogWarning($"{LOG_PREFIX} Já existe uma partida ranqueada em andamento.");
                completion.SetResult(false);
                return completion.Task;
            }

            _startRoutine = StartCoroutine(StartRankedMatchRoutine(completion));
            return completion.Task;
        }

        private IEnumerator StartRankedMatchRoutine(TaskCompletionSource<bool> completion)
        {
            // Every exit of this routine goes through FinishStart, which hides the overlay again.
            RankedMatchmakingOverlayUI.Instance?.Show();

            var save = SaveManager.Instance;
            if (save == null || save.CurrentRun == null)
            {
                Debug.LogError($"{LOG_PREFIX} Nenhum perfil carregado: não é possível iniciar a ranqueada.");
                FinishStart(completion, false);
                yield break;
            }

            bool connected = false;
            // Runs as a nested coroutine; the lambda copies its result into the local before the
            // next step reads it.
            yield return StartCoroutine(EnsureServiceRoutine(result => connected = result));
            if (!connected)
            {
                FinishStart(completion, false);
                yield break;
            }

            var service = OnlineServiceLocator.Current;

            // Progressão da nuvem (RP, tier, colocação)
            var dataTask = service.GetRankedDataAsync();
            // A failed cloud data fetch does not stop the start; the local progression is simply
            // kept.
            yield return WaitForTask(dataTask);
            if (Succeeded(dataTask)) RankedProgressionSystem.Instance?.ApplyServerData(dataTask.Result);

            var startTask = service.StartMatchAsync();
            yield return WaitForTask(startTask);
            // A faulted or canceled Task and a server reply of false are both treated as refusal.
            if (!Succeeded(startTask) || !startTask.Result)
            {
                Debug.LogError($"{LOG_PREFIX} O servidor recusou o início da partida.");
                FinishStart(completion, false);
                yield break;
            }

            // Tells BeginMatchRoutine that the server match is already open.
            _serverMatchStarted = true;
            MarkRunAsRanked(save.CurrentRun);

            Log("Partida aberta no servidor. Carregando gameplay...");
            // The Task completes as true before the scene load begins, so the caller sees success
            // while the scene is still loading.
            FinishStart(completion, true);
            LoadScene(_gameplaySceneName);
        }

        private void FinishStart(TaskCompletionSource<bool> completion, bool result)
        {
            _startRoutine = null;
            RankedMatchmakingOverlayUI.Instance?.Hide();
            completion.TrySetResult(result);
        }

        private void MarkRunAsRanked(RunSaveData run)
        {
            // Resets the phase and trophies and forces the fixed level and difficulty from the
            // config; SetupMatch calls this again, so runs marked through the lobby button get the
            // same values.
            run.IsRankedRun = true;
            run.CurrentPhase = GamePhase.None;
            run.CurrentTrophies = 0;
            if (Config != null)
            {
                run.CurrentHonorLevelIndex = Config.FixedLevelIndex;
                run.CurrentDifficultyIndex = Config.FixedDifficultyIndex;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // INÍCIO DA PARTIDA (CENA DE GAMEPLAY)
        // ═══════════════════════════════════════════════════════════

        private void TryBeginMatchInScene()
        {
            // Prevents a second begin while one is waiting or a match is running.
            if (_beginRoutine != null || _isMatchActive) return;

            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            // Runs that were not marked as ranked start no match.
            if (run == null || !run.IsRankedRun) return;

            _beginRoutine = StartCoroutine(BeginMatchRoutine());
        }

        private IEnumerator BeginMatchRoutine()
        {
            // GameLoopManager põe o modo Ranked (Awake/InitializeGame) e espera por nós; os Start da cena
            // (HonorSystem zera os selos) rodam antes do primeiro frame
            yield return null;
            // Counts unscaled time so a frozen timeScale still reaches the timeout; at 60 frames
            // per second, 5 s is about 300 polls.
            float waited = 0f;
            while ((GameLoopManager.Instance == null || !GameLoopManager.Instance.IsRankedMode) && waited < GAME_LOOP_WAIT_TIMEOUT)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            var loop = GameLoopManager.Instance;
            if (loop == null || !loop.IsRankedMode)
            {
                Debug.LogError($"{LOG_PREFIX} GameLoopManager não entrou no modo Ranked. Partida não iniciada.");
                _beginRoutine = null;
                yield break;
            }

            // Path of the lobby button: the server has not been contacted yet, so authentication
            // and StartMatchAsync happen here.
            if (!_serverMatchStarted)
            {
                RankedMatchmakingOverlayUI.Instance?.Show();
                bool connected = false;
                yield return StartCoroutine(EnsureServiceRoutine(result => connected = result));

                bool started = false;
                if (connected)
                {
                    var startTask = OnlineServiceLocator.Current.StartMatchAsync();
                    yield return WaitForTask(startTask);
                    started = Succeeded(startTask) && startTask.Result;
                }
                RankedMatchmakingOverlayUI.Instance?.Hide();

                if (!started)
                {
                    Debug.LogError($"{LOG_PREFIX} Sem conexão com o serviço ranqueado. Voltando ao menu.");
                    // The run is unmarked so that it does not start a ranked match the next time
                    // the gameplay scene loads.
                    if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
                        SaveManager.Instance.CurrentRun.IsRankedRun = false;
                    _beginRoutine = null;
                    LoadScene(_mainMenuSceneName);
                    yield break;
                }
            }

            // The flag is consumed, so the next match has to open a server match again.
            _serverMatchStarted = false;
            _beginRoutine = null;

            // SetupMatch must run before StartNewRun so the trophies, seals and phase subscription
            // are in place before the first round starts.
            SetupMatch(loop);
            loop.StartNewRun();
        }

        private void SetupMatch(GameLoopManager loop)
        {
            // Clears everything left over from a previous match, including _isEnding from a
            // cut-short end.
            _roundResults.Clear();
            _preparedWave = -1;
            _opponentFromSnapshot = false;
            _opponentSnapshotId = null;
            _currentOpponentName = null;
            _lastOwnSnapshot = null;
            _quotaExceeded = false;
            _isEnding = false;

            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            if (run != null) MarkRunAsRanked(run);

            // The Instance calls that follow have no null checks, so the helper systems are
            // created here first when they are missing.
            EnsureHelperSystems();
            TrophySystem.Instance.SetConfig(Config);
            TrophySystem.Instance.Reset();
            TeamSnapshotSystem.Instance.ResetForNewRun();
            RankedTelemetry.Instance.RecordMatchStarted();

            if (HonorSystem.Instance != null && Config != null)
            {
                // The config's starting seal count becomes both the maximum and the current value.
                HonorSystem.Instance.SetMaxAndCurrentSeals(Config.InitialSeals);
            }

            SubscribeLoop(loop);
            // Set before the coroutines start, because both of their loops end as soon as this
            // flag is false.
            _isMatchActive = true;

            // Stops any leftover routine so that only one heartbeat and one quota loop run.
            if (_heartbeatRoutine != null) StopCoroutine(_heartbeatRoutine);
            _heartbeatRoutine = StartCoroutine(HeartbeatRoutine());
            if (_quotaRoutine != null) StopCoroutine(_quotaRoutine);
            _quotaRoutine = StartCoroutine(QuotaRoutine());

            Log($"Partida ranqueada iniciada — meta {TrophiesToWin} troféus, {TotalRounds} rounds, {(Config != null ? Config.InitialSeals : 0)} selos.");
        }

        /// <summary>Troféus, snapshots e telemetria são conduzidos por este gerenciador.</summary>
        private void EnsureHelperSystems()
        {
            // Added to this persistent object, so these helpers survive scene loads along with the
            // manager.
            if (TrophySystem.Instance == null) gameObject.AddComponent<TrophySystem>();
            if (TeamSnapshotSystem.Instance == null) gameObject.AddComponent<TeamSnapshotSystem>();
            if (RankedTelemetry.Instance == null) gameObject.AddComponent<RankedTelemetry>();
        }

        private void SubscribeLoop(GameLoopManager loop)
        {
            // Calling again with the same loop adds no second handler; a different loop is first
            // unsubscribed from the old one.
            if (loop == _subscribedLoop) return;
            UnsubscribeLoop();
            _subscribedLoop = loop;
            loop.OnPhaseChanged += HandlePhaseChanged;
        }

        private void UnsubscribeLoop()
        {
            if (_subscribedLoop != null)
            {
                _subscribedLoop.OnPhaseChanged -= HandlePhaseChanged;
                _subscribedLoop = null;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // SERVIÇO
        // ═══════════════════════════════════════════════════════════

        private IEnumerator EnsureServiceRoutine(Action<bool> onDone)
        {
            if (OnlineServiceLocator.Current == null)
            {
                // Created once when the locator is empty; after that the same service is reused
                // for the whole session.
                OnlineServiceLocator.Current = _useMockService
                    ? (IOnlineService)new MockOnlineService()
                    : new FirebaseOnlineService();
            }

            var service = OnlineServiceLocator.Current;
            if (!service.IsAuthenticated)
            {
                var authTask = service.AuthenticateAnonymousAsync();
                yield return WaitForTask(authTask);
                if (!Succeeded(authTask) || !authTask.Result.Success)
                {
                    // The message comes from the result when the Task ran to completion, otherwise
                    // from its exception.
                    string error = Succeeded(authTask) ? authTask.Result.ErrorMessage : authTask.Exception?.GetBaseException().Message;
                    Debug.LogError($"{LOG_PREFIX} Falha na autenticação: {error}");
                    onDone(false);
                    yield break;
                }
            }

            // Nome de exibição alterado offline ainda não enviado
            var global = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            // Pushes a display name registered offline; if the call fails, the dirty flag stays
            // set and the push is tried on the next connection.
            if (global != null && global.IsProfileDirty && !string.IsNullOrEmpty(global.GlobalDisplayName))
            {
                var nameTask = service.SetDisplayNameAsync(global.GlobalDisplayName);
                yield return WaitForTask(nameTask);
                if (Succeeded(nameTask))
                {
                    global.IsProfileDirty = false;
                    SaveManager.Instance.SaveGlobalRankedData(global);
                }
            }

            // Reports success even when the name push failed, because only authentication decides
            // whether the service can be used.
            onDone(true);
        }

        private IEnumerator HeartbeatRoutine()
        {
            while (_isMatchActive)
            {
                // Recomputed before each wait: at least 10 s, or 300 s without a config.
                float interval = Config != null ? Mathf.Max(10f, Config.HeartbeatIntervalSeconds) : 300f;
                yield return new WaitForSecondsRealtime(interval);

                // Checked again after the wait, because the match may have ended while it slept.
                if (!_isMatchActive) break;
                var service = OnlineServiceLocator.Current;
                if (service != null && service.IsAuthenticated)
                {
                    // The heartbeat result is not checked; only the wait matters.
                    yield return WaitForTask(service.SendHeartbeatAsync());
                }
            }
            _heartbeatRoutine = null;
        }

        /// <summary>Circuit breaker da cota diária: estourada → oponentes de IA e sem upload de snapshots.</summary>
        private IEnumerator QuotaRoutine()
        {
            while (_isMatchActive)
            {
                var service = OnlineServiceLocator.Current;
                if (service != null && service.IsAuthenticated)
                {
                    // Runs once right away and then every interval; a query that fails or faults
                    // counts as not exceeded.
                    var quotaTask = service.IsQuotaExceededAsync();
                    yield return WaitForTask(quotaTask);
                    bool exceeded = Succeeded(quotaTask) && quotaTask.Result;
                    // Logs only when the state flips, not on every check.
                    if (exceeded != _quotaExceeded)
                    {
                        _quotaExceeded = exceeded;
                        Log(exceeded
                            ? "Cota diária do servidor atingida: oponentes de IA até a próxima verificação."
                            : "Cota diária do servidor normalizada.");
                    }
                }

                // Minutes are turned into seconds with a floor of 1 s; 15 minutes gives 900 s, and
                // 900 s is also the default without a config.
                float interval = Config != null ? Mathf.Max(1f, Config.CircuitBreakerIntervalMinutes * 60f) : 900f;
                yield return new WaitForSecondsRealtime(interval);
            }
            _quotaRoutine = null;
        }

        // ═══════════════════════════════════════════════════════════
        // OPONENTE DO ROUND
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Prepara o oponente da wave atual: snapshot de outro jogador, ou IA do nível em waves de
        /// Boss/Horda, sem conexão, com a cota estourada ou sem snapshot disponível.
        /// </summary>
        public void PrepareRankedOpponent()
        {
            var loop = GameLoopManager.Instance;
            if (loop == null) return;

            int wave = loop.CurrentWave;
            if (_preparedWave == wave && GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null) return;

            // The wave is claimed before any async fetch, so a repeated call in the same wave
            // reaches the early return once the opponent has spawned.
            _preparedWave = wave;
            _opponentFromSnapshot = false;
            _opponentSnapshotId = null;

            var events = HonorEventSystem.Instance;
            // Boss and Horde waves always use the level's AI and are left out of the telemetry on
            // opponent source.
            bool isSpecialWave = events != null && (events.IsBossWave(wave) || events.IsHordeWave(wave));

            bool canFetchSnapshot = !isSpecialWave && !_quotaExceeded && OnlineServiceLocator.IsOnline && TeamSnapshotSystem.Instance != null;
            if (!canFetchSnapshot)
            {
                SpawnAIOpponent(wave);
                if (!isSpecialWave) RankedTelemetry.Instance?.RecordRoundOpponent(true);
                return;
            }

            // Only one fetch runs at a time; a new preparation cancels the previous one.
            if (_opponentRoutine != null) StopCoroutine(_opponentRoutine);
            _opponentRoutine = StartCoroutine(FetchOpponentRoutine(wave));
        }

        private IEnumerator FetchOpponentRoutine(int wave)
        {
            var fetchTask = TeamSnapshotSystem.Instance.FetchOpponentAsPlayerDataAsync(wave);
            yield return WaitForTask(fetchTask);
            _opponentRoutine = null;

            // O round mudou enquanto buscava
            if (GameLoopManager.Instance == null || GameLoopManager.Instance.CurrentWave != wave) yield break;

            // A faulted fetch and a null result both fall back to the AI opponent.
            PlayerData opponent = Succeeded(fetchTask) ? fetchTask.Result : null;
            if (opponent != null)
            {
                _opponentFromSnapshot = true;
                _opponentSnapshotId = TeamSnapshotSystem.Instance != null ? TeamSnapshotSystem.Instance.CurrentOpponentSnapshotId : null;
                SpawnOpponent(opponent, "snapshot");
                RankedTelemetry.Instance?.RecordRoundOpponent(false);
            }
            else
            {
                SpawnAIOpponent(wave);
                RankedTelemetry.Instance?.RecordRoundOpponent(true);
            }
        }

        private void SpawnAIOpponent(int wave)
        {
            var generator = HonorSystem.Instance != null ? HonorSystem.Instance.AIGenerator : null;
            if (generator == null)
            {
                Debug.LogError($"{LOG_PREFIX} HonorSystem AIGenerator não está configurado: sem oponente na wave {wave}.");
                return;
            }

            // The AI takes its seed from the current run, or 0 when there is no run.
            int seed = SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null ? SaveManager.Instance.CurrentRun.RunSeed : 0;
            SpawnOpponent(generator.GenerateOpponent(wave, seed), "IA");
        }

        private void SpawnOpponent(PlayerData opponent, string source)
        {
            // With no opponent, nothing spawns and the previous name is kept.
            if (opponent == null) return;

            _currentOpponentName = opponent.PlayerName;
            GhostArmyManager.Instance?.SpawnGhostArmy(opponent);
            Log($"Oponente da wave {_preparedWave} ({source}): {_currentOpponentName}");
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Only entry into Combat matters; other phases and phases outside a match are ignored.
            if (!_isMatchActive || phase != GamePhase.Combat) return;

            // O time como entrou em combate vira oponente de outros jogadores
            var snapshots = TeamSnapshotSystem.Instance;
            if (snapshots == null) return;

            TeamSnapshot snapshot = snapshots.CaptureCurrentTeam();
            if (snapshot == null) return;
            // Stored even when it is not uploaded, so the outcome can still carry the latest team.
            _lastOwnSnapshot = snapshot;

            // Uploads only teams with units, while online and while the quota allows it.
            if (!_quotaExceeded && OnlineServiceLocator.IsOnline && snapshot.Units != null && snapshot.Units.Count > 0)
            {
                snapshots.ScheduleBatchUpload(snapshot);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // RESULTADO DO ROUND / FIM DA PARTIDA
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Registra o round (troféus) e decide se a partida acabou: troféus suficientes, selos
        /// esgotados ou último round. Retorna true quando a partida terminou (o envio do resultado
        /// e a tela final seguem daqui).
        /// </summary>
        public bool OnRoundResultProcessed(bool playerWon, int wave)
        {
            // Rounds reported after the end or during an abandon are not counted.
            if (!_isMatchActive || _isEnding) return false;

            var events = HonorEventSystem.Instance;
            _roundResults.Add(new RoundResult
            {
                Wave = wave,
                PlayerWon = playerWon,
                IsBossWave = events != null && events.IsBossWave(wave),
                IsHordeWave = events != null && events.IsHordeWave(wave),
                OpponentSnapshotId = _opponentFromSnapshot ? _opponentSnapshotId : null
            });

            // TrophySystem is updated before GetTrophies reads the total, and the run's trophy
            // count is kept in step with it.
            TrophySystem.Instance?.ProcessRoundResult(playerWon, wave);
            int trophies = GetTrophies();

            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            if (run != null) run.CurrentTrophies = trophies;

            bool sealsLost = HonorSystem.Instance != null && HonorSystem.Instance.CurrentSeals <= 0;

            RankedEndReason reason;
            // Reasons are checked in order: reaching 12 of 12 trophies in round 20 with no seals
            // left ends as TrophiesReached, not SealsLost or RoundsExpired.
            if (trophies >= TrophiesToWin) reason = RankedEndReason.TrophiesReached;
            else if (sealsLost) reason = RankedEndReason.SealsLost;
            else if (wave >= TotalRounds) reason = RankedEndReason.RoundsExpired;
            else
            {
                Log($"Round {wave}: {(playerWon ? "vitória" : "derrota")} — {trophies}/{TrophiesToWin} troféus.");
                return false;
            }

            // Returns true at once while submission and the result screen continue in the
            // coroutine.
            StartCoroutine(EndMatchRoutine(reason));
            return true;
        }

        private int GetTrophies()
        {
            // The fallback sums the same rule from the recorded rounds: with no config, wins in
            // two normal waves and one Boss wave give 1 + 1 + 2 = 4.
            if (TrophySystem.Instance != null && TrophySystem.Instance.Config != null)
                return TrophySystem.Instance.CurrentTrophies;

            // Sem TrophySystem configurado: mesma regra (vitória normal / Boss ou Horda)
            int trophies = 0;
            foreach (var round in _roundResults)
            {
                if (!round.PlayerWon) continue;
                bool special = round.IsBossWave || round.IsHordeWave;
                trophies += Config != null ? (special ? Config.TrophiesPerBossWin : Config.TrophiesPerWin) : (special ? 2 : 1);
            }
            return trophies;
        }

        private IEnumerator EndMatchRoutine(RankedEndReason reason)
        {
            // Set before anything else, so a scene load during submission does not count as an
            // abandon.
            _isEnding = true;
            StopMatchRoutines();
            UnsubscribeLoop();

            int trophies = GetTrophies();
            // Victory depends only on trophies, whatever the end reason.
            bool won = trophies >= TrophiesToWin;

            var loop = GameLoopManager.Instance;
            // The handler was removed first, so this phase change reaches no ranked handling here.
            loop?.TransitionToPhase(GamePhase.GameOver);
            HonorRunStats.Instance?.StopTimer();

            Log($"Fim da partida ({reason}) — {trophies}/{TrophiesToWin} troféus em {_roundResults.Count} round(s). Enviando resultado...");

            RankedMatchServerResult result = default;
            bool submitted = false;
            var service = OnlineServiceLocator.Current;
            if (service != null && service.IsAuthenticated)
            {
                var submitTask = service.SubmitMatchResultAsync(BuildOutcome(reason, trophies));
                yield return WaitForTask(submitTask);
                if (Succeeded(submitTask) && submitTask.Result.Success)
                {
                    result = submitTask.Result;
                    submitted = true;
                }
            }

            // An unconfirmed result leaves RP and tier as they were.
            if (!submitted)
            {
                Debug.LogWarning($"{LOG_PREFIX} Resultado não confirmado pelo servidor: RP inalterado.");
                result = BuildUnchangedResult();
            }

            RankedProgressionSystem.Instance?.ApplyMatchResult(result, won);
            RecordMatchHistory(result, won, trophies);
            RankedTelemetry.Instance?.RecordMatchEnded(trophies, won, result.RPDelta);

            // The run is deleted only after the progression and the history have been updated.
            SaveManager.Instance?.DeleteCurrentRun();

            // Both flags are cleared before the result screen, so a new match can start from the
            // menu.
            _isMatchActive = false;
            _isEnding = false;

            if (RankedResultUI.Instance != null)
            {
                // The result screen calls ReturnToMainMenu when its sequence ends; without it, the
                // menu loads after 1.5 s of real time.
                RankedResultUI.Instance.PlaySequence(result, trophies, TrophiesToWin, reason, ReturnToMainMenu);
            }
            else
            {
                yield return new WaitForSecondsRealtime(1.5f);
                ReturnToMainMenu();
            }
        }

        /// <summary>Abandono (saiu da cena ou fechou o jogo): envia Abandoned e encerra a partida.</summary>
        private void AbandonMatch()
        {
            // The abandon is handled right away instead of in a coroutine, because it can run
            // during a scene change or while the game quits.
            _isEnding = true;
            StopMatchRoutines();
            UnsubscribeLoop();

            int trophies = GetTrophies();
            Debug.LogWarning($"{LOG_PREFIX} Partida ranqueada abandonada no round {_roundResults.Count}.");
            RankedTelemetry.Instance?.RecordAbandoned();

            // Built before the run is deleted, with the seal count as it stands at the moment of
            // the abandon.
            var outcome = BuildOutcome(RankedEndReason.Abandoned, trophies);
            SaveManager.Instance?.DeleteCurrentRun();
            _isMatchActive = false;

            var service = OnlineServiceLocator.Current;
            if (service != null && service.IsAuthenticated)
            {
                // The submission starts now; the coroutine only waits for it, and _isEnding stays
                // true until it finishes.
                StartCoroutine(FinishAbandonRoutine(service.SubmitMatchResultAsync(outcome), trophies));
            }
            else
            {
                // Without an authenticated service, the unchanged result is applied, no history
                // entry is written, and the end flag is cleared at once.
                RankedProgressionSystem.Instance?.ApplyMatchResult(BuildUnchangedResult(), false);
                _isEnding = false;
            }
        }

        private IEnumerator FinishAbandonRoutine(Task<RankedMatchServerResult> submitTask, int trophies)
        {
            yield return WaitForTask(submitTask);

            RankedMatchServerResult result = Succeeded(submitTask) && submitTask.Result.Success
                ? submitTask.Result
                : BuildUnchangedResult();

            RankedProgressionSystem.Instance?.ApplyMatchResult(result, false);
            RecordMatchHistory(result, false, trophies);
            _isEnding = false;
        }

        /// <summary>
        /// The opponent fetch is also stopped, so no opponent spawns after the match ends.
        /// </summary>
        private void StopMatchRoutines()
        {
            if (_heartbeatRoutine != null) { StopCoroutine(_heartbeatRoutine); _heartbeatRoutine = null; }
            if (_quotaRoutine != null) { StopCoroutine(_quotaRoutine); _quotaRoutine = null; }
            if (_opponentRoutine != null) { StopCoroutine(_opponentRoutine); _opponentRoutine = null; }
        }

        private RankedMatchOutcome BuildOutcome(RankedEndReason reason, int trophies)
        {
            return new RankedMatchOutcome
            {
                SeasonId = RankedProgressionSystem.Instance != null
                    ? RankedProgressionSystem.Instance.CurrentSeasonId
                    : (Config != null ? Config.CurrentSeasonId : "S1"),
                TrophiesClaimedByClient = trophies,
                LostAllSeals = HonorSystem.Instance != null && HonorSystem.Instance.CurrentSeals <= 0,
                EndReason = reason,
                OwnSnapshot = _lastOwnSnapshot,
                RoundResults = new List<RoundResult>(_roundResults)
            };
        }

        /// <summary>
        /// Mirrors the current RP and tier with a delta of 0 and Success false, so that applying it
        /// changes nothing.
        /// </summary>
        private static RankedMatchServerResult BuildUnchangedResult()
        {
            var progression = RankedProgressionSystem.Instance;
            int rp = progression != null ? progression.CurrentRP : 0;
            RankTier tier = progression != null ? progression.CurrentTier : RankTier.Unranked;
            return new RankedMatchServerResult
            {
                Success = false,
                RPDelta = 0,
                PreviousRP = rp,
                PreviousTier = tier,
                NewRP = rp,
                NewTier = tier,
                ErrorMessage = "Resultado não confirmado pelo servidor"
            };
        }

        /// <summary>
        /// Histórico da ranqueada (RankedGlobalSaveData.RankedMatchHistory, mais recente primeiro) e moedas
        /// ranqueadas: cada troféu conquistado vale uma moeda (o "ouro" da run no cálculo do servidor).
        /// </summary>
        private void RecordMatchHistory(RankedMatchServerResult result, bool won, int trophies)
        {
            var save = SaveManager.Instance;
            var global = save != null ? save.LoadGlobalRankedData() : null;
            if (global == null) return;

            int roundsWon = 0;
            foreach (var round in _roundResults) if (round.PlayerWon) roundsWon++;

            var stats = HonorRunStats.Instance;
            var entry = new MatchHistoryEntry
            {
                IsVictory = won,
                IsRanked = true,
                AdvisorId = AdvisorManager.Instance != null && AdvisorManager.Instance.CurrentAdvisor != null
                    ? AdvisorManager.Instance.CurrentAdvisor.name
                    : string.Empty,
                HonorLevelIndex = Config != null ? Config.FixedLevelIndex : 0,
                DifficultyIndex = Config != null ? Config.FixedDifficultyIndex : 0,
                WavesPlayed = _roundResults.Count,
                TotalKills = stats != null ? stats.TotalKills : 0,
                PlayTime = stats != null ? stats.PlayTime : 0f,
                RoundsWon = roundsWon,
                RoundsLost = _roundResults.Count - roundsWon,
                TotalDamage = stats != null ? stats.TotalDamageDealt : 0f,
                RankedRPDelta = result.RPDelta,
                RankedTierAfter = (int)result.NewTier,
                TimestampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Units = CollectHistoryUnits(stats)
            };

            // The newest entry is inserted first and the oldest are trimmed from the end until the
            // list fits MaxMatchHistoryPerMode.
            if (global.RankedMatchHistory == null) global.RankedMatchHistory = new List<MatchHistoryEntry>();
            global.RankedMatchHistory.Insert(0, entry);
            while (global.RankedMatchHistory.Count > ProfileSaveData.MaxMatchHistoryPerMode)
            {
                global.RankedMatchHistory.RemoveAt(global.RankedMatchHistory.Count - 1);
            }

            // Each trophy adds one coin; a negative total adds nothing, and 9 trophies add 9
            // coins.
            global.RankedCoins += Mathf.Max(0, trophies);
            save.SaveGlobalRankedData(global);
        }

        private static List<HistoryUnitEntry> CollectHistoryUnits(HonorRunStats stats)
        {
            var units = new List<HistoryUnitEntry>();
            if (SlotManager.Instance == null) return units;

            // Item1 of the MVP tuple is the unit that is compared by reference below.
            UnitEntity mvp = stats != null ? stats.GetMVP().Item1 : null;
            foreach (var controller in SlotManager.Instance.GetAllUnits())
            {
                UnitEntity unit = controller != null ? controller.UnitEntity : null;
                // Keeps only Player-team units that have stats; empty slots and other teams are
                // skipped.
                if (unit == null || unit.Stats == null || unit.Team != Team.Player) continue;

                units.Add(new HistoryUnitEntry
                {
                    UnitStatsId = unit.Stats.name,
                    SpeciesId = unit.SpeciesId,
                    EvolutionStage = (int)unit.CurrentStage,
                    IsShiny = unit.IsShiny,
                    IsMVP = unit == mvp,
                    DamageDealt = stats != null ? stats.GetUnitTotalDamage(unit) : 0f,
                    EquippedCosmeticId = unit.EquippedCosmeticId
                });
            }
            return units;
        }

        // ═══════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════

        private void ReturnToMainMenu()
        {
            // Restores timeScale and clears the pause, so the menu does not open with time frozen.
            Time.timeScale = 1f;
            PauseManager.Instance?.ForceResume();
            LoadScene(_mainMenuSceneName);
        }

        private void LoadScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Debug.LogError($"{LOG_PREFIX} Nome de cena vazio no Inspector!");
                return;
            }

            // LoadingManager is preferred when present; otherwise the scene loads directly.
            if (LoadingManager.Instance != null)
                LoadingManager.Instance.LoadScene(sceneName);
            else
                SceneManager.LoadScene(sceneName);
        }

        /// <summary>
        /// Polls once per frame until the Task finishes in any state; a null Task ends at once, and
        /// Succeeded reports false for it.
        /// </summary>
        private static IEnumerator WaitForTask(Task task)
        {
            if (task == null) yield break;
            while (!task.IsCompleted) yield return null;
        }

        /// <summary>
        /// Only RanToCompletion counts as success, so Result is read only when it will not throw;
        /// faulted and canceled Tasks are failures.
        /// </summary>
        private static bool Succeeded(Task task) => task != null && task.Status == TaskStatus.RanToCompletion;

        private void Log(string message)
        {
            // Warnings and errors elsewhere are logged regardless of this flag.
            if (_showDebugLogs) Debug.Log($"{LOG_PREFIX} {message}");
        }
    }
}
