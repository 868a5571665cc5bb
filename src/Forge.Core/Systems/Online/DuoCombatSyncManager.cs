/*
 * Keeps a two-player cooperative run in step with a partner through an online room service. Phase
 * changes from GameLoopManager drive the work. In Setup or Shopping it clears the ready state,
 * pushes the local advisor and team snapshot, and pulls the partner's advisor and snapshot,
 * repeating every two seconds. In Combat or BattleIntro it switches to a faster loop that trades
 * HP progress for the HUD. ToggleCombatReady marks the local player ready, which starts a
 * one-second poll that waits for the partner's ready flag, applies the partner's final snapshot
 * and starts the battle. The host or guest role decides which half of the shared room record
 * belongs to the partner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Online;
using Forge.View.UI.Lobby;
using Forge.View.UI.GameState;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Singleton component: the first instance to run Awake keeps the slot, and later copies
    /// destroy their own GameObject.
    /// </summary>
    public class DuoCombatSyncManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake or by EnsureInstance when it finds an unregistered component; never
        /// cleared in this class.
        /// </summary>
        public static DuoCombatSyncManager Instance { get; private set; }
        
        /// <summary>
        /// Raised with true when the local player becomes ready, and with false when ready is
        /// cleared or the synchronized combat round starts.
        /// </summary>
        public event Action<bool> OnCombatReadyStateChanged;
        /// <summary>
        /// Raised at most once until HandlePhaseChanged clears _hasWarnedDisconnect on the next
        /// Setup or Shopping phase.
        /// </summary>
        public event Action OnPartnerDisconnected;
        
        /// <summary>
        /// True from a successful toggle to ready until a second toggle, an aborted poll, a
        /// prep-phase reset or the combat start clears it.
        /// </summary>
        public bool IsWaitingForPartner { get; private set; }
        
        /// <summary>
        /// One-shot guard used by NotifyPartnerDisconnected, so repeated failures in the same phase
        /// fire OnPartnerDisconnected only once.
        /// </summary>
        private bool _hasWarnedDisconnect = false;
        /// <summary>
        /// Handle for the ready poll; the periodic and combat handles below follow the same
        /// stop-then-null pattern so each loop has at most one running copy.
        /// </summary>
        private Coroutine _pollingCoroutine;
        private Coroutine _periodicSyncCoroutine;
        private Coroutine _combatSyncCoroutine;
        /// <summary>
        /// Set when both players are ready. It blocks ToggleCombatReady and ends the poll loop
        /// until the next Setup or Shopping phase resets it.
        /// </summary>
        private bool _hasStartedCombatRound = false;
        /// <summary>
        /// Cached room id. EnsureRoomId fills it only while it is empty, and ToggleCombatReady
        /// overwrites it with the saved session id.
        /// </summary>
        private string _roomId = null;
        public string RoomId => _roomId;
        
        /// <summary>
        /// Both OnEnable and Start call EnsureSubscribed, so these flags keep each handler from
        /// being added twice.
        /// </summary>
        private bool _isSubscribed = false;
        private bool _isSlotsSubscribed = false;
        /// <summary>
        /// Pending debounced publish, restarted on every slot change during the prep phases.
        /// </summary>
        private Coroutine _publishDebounceCoroutine;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // This may still leave the id empty if the lobby and the save are not loaded yet.
            // Start and every sync entry point try again.
            EnsureRoomId();
        }

        public void EnsureRoomId()
        {
            // The lobby room takes priority over the saved run's session id. Because the lookup
            // only happens while the id is empty, the first id found stays until ToggleCombatReady
            // replaces it.
            if (string.IsNullOrEmpty(_roomId))
            {
                _roomId = DuoLobbyManager.Instance?.CurrentRoom?.RoomId;
                if (string.IsNullOrEmpty(_roomId))
                    _roomId = SaveManager.Instance?.CurrentRun?.DuoSessionId;
            }
        }

        /// <summary>
        /// Returns the registered instance, adopts a scene instance that has not registered yet, or
        /// else creates a host object kept across scene loads. In that last case the new
        /// component's Awake assigns Instance during AddComponent.
        /// </summary>
        public static DuoCombatSyncManager EnsureInstance()
        {
            if (Instance != null) return Instance;
            // Covers a component already in the scene whose Awake has not run yet, so a second
            // copy is not created.
            var existing = FindFirstObjectByType<DuoCombatSyncManager>();
            if (existing != null)
            {
                Instance = existing;
                return existing;
            }
            var host = new GameObject("[DuoCombatSyncManager]");
            var comp = host.AddComponent<DuoCombatSyncManager>();
            DontDestroyOnLoad(host);
            return comp;
        }

        private void OnEnable()
        {
            // The managers may not exist yet when OnEnable runs. The subscription flags stay
            // false, so Start can retry.
            EnsureSubscribed();
        }

        private void Start()
        {
            // Start runs after the scene's Awake calls, which gives GameLoopManager and
            // SlotManager another chance to be found.
            EnsureRoomId();
            EnsureSubscribed();
            // Dispara sincronização inicial se já estiver em fase de preparação
            if (GameLoopManager.Instance != null)
                HandlePhaseChanged(GameLoopManager.Instance.CurrentPhase);
        }

        private void EnsureSubscribed()
        {
            if (!_isSubscribed && GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
                _isSubscribed = true;
            }

            if (!_isSlotsSubscribed && Bench.SlotManager.Instance != null)
            {
                Bench.SlotManager.Instance.OnSlotsChanged += HandleSlotsChanged;
                _isSlotsSubscribed = true;
            }
        }

        private void OnDisable()
        {
            // Each handler is removed only if the matching flag says it was added. The flags are
            // then cleared, so a later OnEnable subscribes again.
            if (_isSubscribed && GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
                _isSubscribed = false;
            }
            if (_isSlotsSubscribed && Bench.SlotManager.Instance != null)
            {
                Bench.SlotManager.Instance.OnSlotsChanged -= HandleSlotsChanged;
                _isSlotsSubscribed = false;
            }
            // Stops all three sync loops and clears their handles, so the later Start calls begin
            // from a clean state.
            StopPeriodicSync();
            StopCombatSync();
            StopSyncPolling();
        }

        private void HandleSlotsChanged()
        {
            // Publica o snapshot caso durante a montagem/preparação
            var gl = GameLoopManager.Instance;
            if (gl != null)
            {
                // Bench changes are published only during preparation. Slot changes during combat
                // are ignored.
                if (gl.CurrentPhase == GamePhase.Shopping || gl.CurrentPhase == GamePhase.Setup)
                {
                    // Restarting the pending routine merges a burst of slot changes into one
                    // publish.
                    if (_publishDebounceCoroutine != null)
                        StopCoroutine(_publishDebounceCoroutine);

                    // StartCoroutine needs an active object. When the object is inactive, the
                    // snapshot is published immediately instead.
                    if (gameObject.activeInHierarchy)
                        _publishDebounceCoroutine = StartCoroutine(DebouncedPublishSnapshotRoutine());
                    else
                        ForcePublishLocalSnapshot();
                }
            }
        }

        private IEnumerator DebouncedPublishSnapshotRoutine()
        {
            // Waits for the end of the frame and then 0.1 s of real time, which timeScale does not
            // affect. For example, three slot changes in one frame lead to a single publish about
            // 0.1 s later.
            yield return new WaitForEndOfFrame();
            yield return new WaitForSecondsRealtime(0.1f);
            ForcePublishLocalSnapshot();
            _publishDebounceCoroutine = null;
        }

        /// <summary>
        /// Captures the current team and sends it to the room for this player's side. Nothing
        /// happens when no room id or service is available.
        /// </summary>
        public void ForcePublishLocalSnapshot()
        {
            EnsureRoomId();
            string roomId = _roomId;
            // The dedicated duo service is preferred, and the general current service is the
            // fallback. Every method here resolves the service the same way.
            var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
            
            if (!string.IsNullOrEmpty(roomId) && service != null)
            {
                // The player counts as host if the lobby says so, or if the room's HostUid equals
                // the service PlayerId. For example, IsHost false but a matching HostUid still
                // gives host.
                bool isHost = (DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost) ||
                              (DuoLobbyManager.Instance?.CurrentRoom != null && DuoLobbyManager.Instance.CurrentRoom.HostUid == service.PlayerId);

                try
                {
                    var snap = TeamSnapshotSystem.Instance?.CaptureCurrentTeam();
                    if (snap != null)
                    {
                        // The returned task is not awaited, so the surrounding try only covers
                        // errors raised while capturing the team or starting the call.
                        service.SubmitDuoPartnerSnapshotAsync(roomId, snap, isHost);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Routes each phase to one mode: preparation sync, combat progress sync, or no sync at
        /// all.
        /// </summary>
        private void HandlePhaseChanged(GamePhase newPhase)
        {
            EnsureRoomId();
            if (newPhase == GamePhase.Setup || newPhase == GamePhase.Shopping)
            {
                // Resets the round flags so a new ready cycle and a new disconnect warning become
                // possible.
                _hasStartedCombatRound = false;
                _hasWarnedDisconnect = false;
                // If the player was ready, this also stops the ready poll and raises
                // OnCombatReadyStateChanged with false.
                SetLocalReady(false);
                StopCombatSync();
                
                // Resetar estado de Ready silenciosamente
                string roomId = _roomId;
                if (!string.IsNullOrEmpty(roomId))
                {
                    var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
                    if (service != null)
                    {
                        bool isHost = (DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost) ||
                                      (DuoLobbyManager.Instance?.CurrentRoom != null && DuoLobbyManager.Instance.CurrentRoom.HostUid == service.PlayerId);
                                      
                        // Writes not-ready for this player's side to the room without waiting for
                        // the result.
                        service.SetDuoReadyStateAsync(roomId, false, true, isHost);
                    }
                }
                
                // TriggerInitialSetupSync is async void and returns at its first await, so the
                // periodic loop starts right after it rather than after the pull finishes.
                TriggerInitialSetupSync();
                StartPeriodicSync();
            }
            else if (newPhase == GamePhase.Combat || newPhase == GamePhase.BattleIntro)
            {
                // The preparation loop stops so that the faster combat loop takes over the room
                // polling.
                StopPeriodicSync();
                StartCombatSync();
            }
            else
            {
                StopPeriodicSync();
                StopCombatSync();
            }
        }

        /// <summary>
        /// Busca e aplica imediatamente o snapshot e o advisor do parceiro ao entrar em Setup ou Shopping.
        /// </summary>
        public async void TriggerInitialSetupSync()
        {
            // Errors from the awaited room fetch and from applying its result are logged as
            // warnings. The advisor and snapshot submissions before the try are not awaited.
            EnsureRoomId();
            string roomId = _roomId;
            var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;

            if (string.IsNullOrEmpty(roomId) || service == null) return;

            bool isHost = (DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost) ||
                          (DuoLobbyManager.Instance?.CurrentRoom != null && DuoLobbyManager.Instance.CurrentRoom.HostUid == service.PlayerId);

            // 1. Submete advisor local
            if (AdvisorManager.Instance?.CurrentAdvisor != null)
            {
                var adv = AdvisorManager.Instance.CurrentAdvisor;
                // The advisor is sent by its asset name. On the receiving side, the lookup matches
                // either the name or AdvisorId.
                service.SetDuoAdvisorAsync(roomId, adv.name, isHost);
            }

            // 2. Publica snapshot local imediatamente
            ForcePublishLocalSnapshot();

            // 3. Puxa o estado atual da sala para sincronizar advisor e snapshot do parceiro rapidamente
            try
            {
                // This is the only awaited call. On Unity's main-thread synchronization context,
                // the code after it continues on the main thread.
                var room = await service.GetDuoRoomStateAsync(roomId);
                if (room != null)
                {
                    DuoLobbyManager.Instance?.UpdateCurrentRoom(room);

                    // Aplica Advisor do Parceiro
                    string partnerAdvId = isHost ? room.GuestAdvisorId : room.HostAdvisorId;
                    if (!string.IsNullOrEmpty(partnerAdvId) && AdvisorManager.Instance != null)
                    {
                        // Find returns the first advisor in list order that matches any of four
                        // tests: exact name, AdvisorId ignoring case, name ignoring case, or name
                        // ending with the id. For example, id "Fire" would match an advisor named
                        // "Advisor_Fire" through the suffix test.
                        var advisor = AdvisorManager.Instance.GetAllAdvisors()?.Find(a =>
                            a != null && (a.name == partnerAdvId ||
                                         (!string.IsNullOrEmpty(a.AdvisorId) && string.Equals(a.AdvisorId, partnerAdvId, StringComparison.OrdinalIgnoreCase)) ||
                                         string.Equals(a.name, partnerAdvId, StringComparison.OrdinalIgnoreCase) ||
                                         a.name.EndsWith(partnerAdvId, StringComparison.OrdinalIgnoreCase)));
                        
                        if (advisor != null && RankedMatchManager.Instance != null)
                        {
                            RankedMatchManager.Instance.SetPartnerAdvisor(advisor);
                            Forge.View.UI.Lobby.CombatHealthUI.Instance?.RefreshDuoPartnerVisuals();
                            Forge.View.UI.GameState.HonorUI.Instance?.CheckDuoMode();
                        }
                    }

                    // Aplica Snapshot do Parceiro
                    string partnerSnapJson = isHost ? room.GuestSnapshotJson : room.HostSnapshotJson;
                    if (!string.IsNullOrEmpty(partnerSnapJson) && TeamSnapshotSystem.Instance != null)
                    {
                        var teamSnapshot = JsonConvert.DeserializeObject<TeamSnapshot>(partnerSnapJson);
                        // A round of zero or less is treated as no snapshot yet, and nothing is
                        // applied.
                        if (teamSnapshot != null && teamSnapshot.Round > 0)
                        {
                            // Converted with isEnemy set, the same flag every partner conversion
                            // in this class uses.
                            var partnerParsed = TeamSnapshotSystem.Instance.ConvertSnapshotToPlayerData(teamSnapshot, isEnemy: true);
                            if (partnerParsed != null)
                            {
                                var snap = new DuoPartnerSnapshot
                                {
                                    PartnerName = partnerParsed.PlayerName,
                                    PartnerUid = partnerParsed.PlayerId.ToString(),
                                    PartnerAdvisor = partnerParsed.ActiveAdvisor ?? RankedMatchManager.Instance?.PartnerAdvisor,
                                    Army = new List<PlayerUnitData>(partnerParsed.Army ?? new List<PlayerUnitData>()),
                                    Round = teamSnapshot.Round,
                                    SnapshotTime = System.DateTime.UtcNow
                                };

                                // Falls back to wave 1 when there is no game loop.
                                int currentWave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1;
                                // A snapshot counts as fresh if its round is at least the current
                                // wave or if HasUnits is true. For example, at wave 5 a round-4
                                // snapshot counts as fresh only when it has units.
                                bool isFresh = teamSnapshot.Round >= currentWave || snap.HasUnits;
                                DuoCoopSystem.Instance?.UpdatePartnerSnapshot(snap, isFresh);

                                if (RankedMatchManager.Instance != null && GameLoopManager.Instance != null)
                                {
                                    // Matchups are rebuilt for the current wave after each applied
                                    // partner snapshot.
                                    RankedMatchManager.Instance.PrepareDuoMatchups(GameLoopManager.Instance.CurrentWave);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DuoCombatSyncManager] TriggerInitialSetupSync: {e.Message}");
            }
        }

        /// <summary>
        /// Restarts the loop rather than adding a second one. Nothing starts while the object is
        /// inactive.
        /// </summary>
        public void StartPeriodicSync()
        {
            StopPeriodicSync();
            if (gameObject.activeInHierarchy)
                _periodicSyncCoroutine = StartCoroutine(PeriodicDuoSyncRoutine());
        }

        public void StopPeriodicSync()
        {
            if (_periodicSyncCoroutine != null)
            {
                StopCoroutine(_periodicSyncCoroutine);
                _periodicSyncCoroutine = null;
            }
        }

        /// <summary>
        /// Runs every 2 s of real time and exits on its own once the phase leaves Shopping or
        /// Setup. The phase check at the top of each pass makes stopping it externally optional.
        /// </summary>
        private IEnumerator PeriodicDuoSyncRoutine()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(2.0f);
            
            while (true)
            {
                var gl = GameLoopManager.Instance;
                if (gl == null || (gl.CurrentPhase != GamePhase.Shopping && gl.CurrentPhase != GamePhase.Setup))
                    yield break;

                // The fallback order here differs from EnsureRoomId: the save comes before the
                // lobby, and the result is not stored in _roomId.
                string roomId = _roomId;
                if (string.IsNullOrEmpty(roomId))
                    roomId = SaveManager.Instance?.CurrentRun?.DuoSessionId;
                if (string.IsNullOrEmpty(roomId))
                    roomId = DuoLobbyManager.Instance?.CurrentRoom?.RoomId;

                var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
                
                if (!string.IsNullOrEmpty(roomId) && service != null)
                {
                    bool isHost = (DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost) ||
                                  (DuoLobbyManager.Instance?.CurrentRoom != null && DuoLobbyManager.Instance.CurrentRoom.HostUid == service.PlayerId);

                    // 1. Publica nosso snapshot
                    try
                    {
                        var snap = TeamSnapshotSystem.Instance?.CaptureCurrentTeam();
                        if (snap != null)
                        {
                            // Not awaited: the publish runs alongside the room fetch below.
                            service.SubmitDuoPartnerSnapshotAsync(roomId, snap, isHost);
                        }
                    }
                    catch { }

                    // 2. Polling do estado da sala (advisor, snapshot e ready state do parceiro)
                    var task = service.GetDuoRoomStateAsync(roomId);
                    float elapsed = 0f;
                    // Checks the task once per frame for up to 1.8 s of unscaled time. If the task
                    // is still running, this pass skips the room update. The worst case per pass
                    // is about 1.8 s plus the 2 s wait.
                    while (!task.IsCompleted && elapsed < 1.8f)
                    {
                        elapsed += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    // Result is read only after IsCompleted, so the main thread never blocks on
                    // the task.
                    if (task.IsCompleted && !task.IsFaulted && task.Result != null)
                    {
                        var room = task.Result;
                        DuoLobbyManager.Instance?.UpdateCurrentRoom(room);

                        // Extração de Advisor do Parceiro
                        string partnerAdvId = isHost ? room.GuestAdvisorId : room.HostAdvisorId;
                        if (!string.IsNullOrEmpty(partnerAdvId) && AdvisorManager.Instance != null)
                        {
                            var existingAdv = RankedMatchManager.Instance?.PartnerAdvisor;
                            // The lookup is skipped only when the stored advisor's name equals the
                            // id exactly. An advisor matched through AdvisorId or the suffix test
                            // is therefore looked up again on every pass.
                            if (existingAdv == null || existingAdv.name != partnerAdvId)
                            {
                                var advisor = AdvisorManager.Instance.GetAllAdvisors()?.Find(a =>
                                    a != null && (a.name == partnerAdvId ||
                                                 (!string.IsNullOrEmpty(a.AdvisorId) && string.Equals(a.AdvisorId, partnerAdvId, StringComparison.OrdinalIgnoreCase)) ||
                                                 string.Equals(a.name, partnerAdvId, StringComparison.OrdinalIgnoreCase) ||
                                                 a.name.EndsWith(partnerAdvId, StringComparison.OrdinalIgnoreCase)));
                                
                                if (advisor != null && RankedMatchManager.Instance != null)
                                {
                                    RankedMatchManager.Instance.SetPartnerAdvisor(advisor);
                                    Forge.View.UI.Lobby.CombatHealthUI.Instance?.RefreshDuoPartnerVisuals();
                                    Forge.View.UI.GameState.HonorUI.Instance?.CheckDuoMode();
                                }
                            }
                        }

                        // Extração de Snapshot do Parceiro
                        string partnerSnapJson = isHost ? room.GuestSnapshotJson : room.HostSnapshotJson;
                        if (!string.IsNullOrEmpty(partnerSnapJson) && TeamSnapshotSystem.Instance != null)
                        {
                            // Here any exception from parsing or applying the partner snapshot is
                            // ignored without a log, unlike the logged path in
                            // TriggerInitialSetupSync.
                            try
                            {
                                var teamSnapshot = JsonConvert.DeserializeObject<TeamSnapshot>(partnerSnapJson);
                                if (teamSnapshot != null && teamSnapshot.Round > 0)
                                {
                                    var partnerParsed = TeamSnapshotSystem.Instance.ConvertSnapshotToPlayerData(teamSnapshot, isEnemy: true);
                                    if (partnerParsed != null)
                                    {
                                        var snap = new DuoPartnerSnapshot
                                        {
                                            PartnerName = partnerParsed.PlayerName,
                                            PartnerUid = partnerParsed.PlayerId.ToString(),
                                            PartnerAdvisor = partnerParsed.ActiveAdvisor ?? RankedMatchManager.Instance?.PartnerAdvisor,
                                            Army = new List<PlayerUnitData>(partnerParsed.Army ?? new List<PlayerUnitData>()),
                                            Round = teamSnapshot.Round,
                                            SnapshotTime = System.DateTime.UtcNow
                                        };

                                        int currentWave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1;
                                        bool isFresh = teamSnapshot.Round >= currentWave || snap.HasUnits;
                                        DuoCoopSystem.Instance?.UpdatePartnerSnapshot(snap, isFresh);

                                        if (RankedMatchManager.Instance != null && GameLoopManager.Instance != null)
                                        {
                                            RankedMatchManager.Instance.PrepareDuoMatchups(GameLoopManager.Instance.CurrentWave);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                
                yield return wait;
            }
        }

        /// <summary>
        /// Restarts the combat loop rather than stacking copies. Nothing starts while the object is
        /// inactive.
        /// </summary>
        public void StartCombatSync()
        {
            StopCombatSync();
            if (gameObject.activeInHierarchy)
                _combatSyncCoroutine = StartCoroutine(CombatProgressSyncRoutine());
        }

        public void StopCombatSync()
        {
            if (_combatSyncCoroutine != null)
            {
                StopCoroutine(_combatSyncCoroutine);
                _combatSyncCoroutine = null;
            }
        }

        /// <summary>
        /// Publishes local combat HP every 0.8 s and mirrors the partner's progress into the HUD
        /// while the phase is Combat or BattleIntro.
        /// </summary>
        private IEnumerator CombatProgressSyncRoutine()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.8f);
            // The service, room id and role are captured once when the loop starts. The role comes
            // only from the lobby and defaults to guest when there is no lobby manager.
            var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
            EnsureRoomId();
            string roomId = _roomId;
            bool isHost = DuoLobbyManager.Instance != null ? DuoLobbyManager.Instance.IsHost : false;
            
            while (true)
            {
                var gl = GameLoopManager.Instance;
                if (gl == null || (gl.CurrentPhase != GamePhase.Combat && gl.CurrentPhase != GamePhase.BattleIntro))
                    yield break;

                if (!string.IsNullOrEmpty(roomId) && service != null)
                {
                    // Coleta métricas do combate local
                    float myHp = 1f;
                    float enemyHp = 1f;
                    bool finished = false;
                    bool won = false;

                    if (CombatHealthUI.Instance != null)
                    {
                        myHp = CombatHealthUI.Instance.CurrentPlayerHpPercent;
                        enemyHp = CombatHealthUI.Instance.CurrentEnemyHpPercent;
                        finished = CombatHealthUI.Instance.IsLocalCombatEnded;
                        // Counts as a win only when the enemy is at zero and the local side is
                        // above zero. For example, both at 0 means not won.
                        won = enemyHp <= 0f && myHp > 0f;
                    }

                    // 1. Publica o progresso local
                    service.UpdateDuoCombatProgressAsync(roomId, isHost, myHp, enemyHp, finished, won);

                    // 2. Polling do progresso do parceiro
                    var task = service.GetDuoRoomStateAsync(roomId);
                    float elapsed = 0f;
                    // The 0.7 s budget plus the 0.8 s wait keeps each cycle at about 1.5 s at
                    // most.
                    while (!task.IsCompleted && elapsed < 0.7f)
                    {
                        elapsed += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    if (task.IsCompleted && !task.IsFaulted && task.Result != null)
                    {
                        var room = task.Result;
                        
                        // Extrai progresso do parceiro
                        float partnerHp = isHost ? room.GuestCombatHp : room.HostCombatHp;
                        float partnerEnemyHp = isHost ? room.GuestEnemyCombatHp : room.HostEnemyCombatHp;
                        bool partnerFinished = isHost ? room.GuestCombatFinished : room.HostCombatFinished;
                        bool partnerWon = isHost ? room.GuestCombatWon : room.HostCombatWon;

                        // Atualiza barras de HP do parceiro no HUD
                        CombatHealthUI.Instance?.SetDuoLanePartnerProgress(partnerHp, partnerEnemyHp, partnerFinished, partnerWon);
                    }
                }
                
                yield return wait;
            }
        }

        /// <summary>
        /// Raises the event only the first time after a reset. Later calls do nothing until
        /// HandlePhaseChanged clears the flag.
        /// </summary>
        public void NotifyPartnerDisconnected()
        {
            if (!_hasWarnedDisconnect)
            {
                _hasWarnedDisconnect = true;
                OnPartnerDisconnected?.Invoke();
            }
        }


        /// <summary>
        /// Flips the local ready state. Becoming ready first awaits the snapshot upload, so the
        /// partner can read the latest army before seeing the ready flag. The local flag changes
        /// even if both remote calls fail.
        /// </summary>
        public async void ToggleCombatReady()
        {
            // Ignored once the synchronized round has started, until the next prep phase clears
            // the flag.
            if (_hasStartedCombatRound) return;

            string sessionId = SaveManager.Instance?.CurrentRun?.DuoSessionId;
            if (string.IsNullOrEmpty(sessionId))
            {
                Debug.LogError("<color=red>[DuoCombatSyncManager]</color> DuoSessionId vazio. Falha na integridade da sessão Duo.");
                NotifyPartnerDisconnected();
                return;
            }

            // The saved session id overrides any cached room id, so the ready handshake always
            // uses the run's session.
            _roomId = sessionId;
            var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
            
            // A missing or mock service triggers one reinitialization attempt before giving up.
            if (service == null || service is MockOnlineService)
            {
                OnlineServiceLocator.EnsureInitialized(false);
                service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
            }

            if (service == null)
            {
                Debug.LogError("<color=red>[DuoCombatSyncManager]</color> DuoService não configurado. Impossível sincronizar combate com parceiro.");
                NotifyPartnerDisconnected();
                return;
            }

            // The new state is the opposite of the current one, so a second press while waiting
            // withdraws readiness.
            bool newState = !IsWaitingForPartner;
            
            // Null when no lobby manager exists. The nullable value is passed to the service
            // unchanged.
            bool? asHost = DuoLobbyManager.Instance != null ? DuoLobbyManager.Instance.IsHost : (bool?)null;

            if (newState)
            {
                try
                {
                    var snap = TeamSnapshotSystem.Instance?.CaptureCurrentTeam();
                    if (snap != null)
                    {
                        // Awaited so the snapshot write is issued before the ready flag write.
                        await service.SubmitDuoPartnerSnapshotAsync(_roomId, snap, asHost);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"<color=yellow>[DuoCombatSyncManager]</color> Falha ao submeter snapshot de combate: {e.Message}");
                }
            }

            try
            {
                await service.SetDuoReadyStateAsync(_roomId, newState, true, asHost);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"<color=yellow>[DuoCombatSyncManager]</color> Falha ao sinalizar ready: {e.Message}");
            }
            // Runs after both awaits whether they succeeded or not. It starts or stops the ready
            // poll.
            SetLocalReady(newState);
        }

        private void SetLocalReady(bool ready)
        {
            // Returning early on an unchanged value means the event and the poll start or stop
            // only on real transitions.
            if (IsWaitingForPartner == ready) return;
            IsWaitingForPartner = ready;
            OnCombatReadyStateChanged?.Invoke(IsWaitingForPartner);
            
            if (IsWaitingForPartner)
                StartSyncPolling();
            else
                StopSyncPolling();
        }

        private void StartSyncPolling()
        {
            // Any earlier poll is stopped first, so only one ready poll runs at a time.
            if (_pollingCoroutine != null) StopCoroutine(_pollingCoroutine);
            _pollingCoroutine = StartCoroutine(PollCombatSyncRoutine());
        }

        private void StopSyncPolling()
        {
            if (_pollingCoroutine != null)
            {
                StopCoroutine(_pollingCoroutine);
                _pollingCoroutine = null;
            }
        }

        private IEnumerator PollCombatSyncRoutine()
        {
            // This loop uses scaled WaitForSeconds, so its one-second gap follows Time.timeScale.
            // The fetch timeout below counts unscaled time.
            WaitForSeconds wait = new WaitForSeconds(1.0f);
            int consecutiveFailures = 0;
            
            // The loop ends when readiness is withdrawn or the combat round has started.
            while (IsWaitingForPartner && !_hasStartedCombatRound)
            {
                var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
                // Reinitialization is attempted only when a platform is configured.
                if (service == null && Forge.Core.Data.Platform.PlatformConfigSO.ActivePlatform != default)
                {
                    OnlineServiceLocator.EnsureInitialized(false);
                    service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
                }

                // A missing service or room ends the wait: the disconnect event fires and the
                // local ready state is cleared.
                if (service == null || string.IsNullOrEmpty(_roomId))
                {
                    Debug.LogError("<color=red>[DuoCombatSyncManager]</color> DuoService ou Sala indisponível no polling. Abortando sincronização.");
                    NotifyPartnerDisconnected();
                    SetLocalReady(false);
                    yield break;
                }

                var task = service.GetDuoRoomStateAsync(_roomId);
                float elapsed = 0f;
                // Each room fetch gets up to 3.5 s of unscaled time before the pass counts as a
                // failure.
                while (!task.IsCompleted && elapsed < 3.5f)
                {
                    elapsed += Time.unscaledDeltaTime;
                    yield return null;
                }

                // Five failures in a row give up. Five 3.5 s timeouts plus four 1 s waits means
                // about 21.5 s before the disconnect is raised.
                if (!task.IsCompleted || task.IsFaulted || task.Result == null)
                {
                    consecutiveFailures++;
                    Debug.LogWarning($"<color=yellow>[DuoCombatSyncManager]</color> Falha ou timeout no polling ({consecutiveFailures}/{5}).");
                    if (consecutiveFailures >= 5)
                    {
                        Debug.LogError("<color=red>[DuoCombatSyncManager]</color> Máximo de falhas consecutivas de rede. Parceiro inacessível.");
                        NotifyPartnerDisconnected();
                        SetLocalReady(false);
                        yield break;
                    }
                    yield return wait;
                    continue;
                }

                // A single successful fetch resets the failure streak.
                consecutiveFailures = 0;
                var room = task.Result;

                DuoLobbyManager.Instance?.UpdateCurrentRoom(room);

                string uid = service.PlayerId;
                if (string.IsNullOrEmpty(uid))
                {
                    uid = OnlineServiceLocator.PlayerId;
                }

                // Without a lobby manager, the role is decided by comparing the room's HostUid
                // with the player id.
                bool isHost = DuoLobbyManager.Instance != null ? DuoLobbyManager.Instance.IsHost : (room.HostUid == uid);

                string partnerAdvId = isHost ? room.GuestAdvisorId : room.HostAdvisorId;
                if (!string.IsNullOrEmpty(partnerAdvId) && AdvisorManager.Instance != null)
                {
                    var existingAdv = RankedMatchManager.Instance?.PartnerAdvisor;
                    if (existingAdv == null || existingAdv.name != partnerAdvId)
                    {
                        var advisor = AdvisorManager.Instance.GetAllAdvisors()?.Find(a =>
                            a != null && (a.name == partnerAdvId ||
                                         (!string.IsNullOrEmpty(a.AdvisorId) && string.Equals(a.AdvisorId, partnerAdvId, StringComparison.OrdinalIgnoreCase)) ||
                                         string.Equals(a.name, partnerAdvId, StringComparison.OrdinalIgnoreCase) ||
                                         a.name.EndsWith(partnerAdvId, StringComparison.OrdinalIgnoreCase)));
                        
                        if (advisor != null && RankedMatchManager.Instance != null)
                        {
                            RankedMatchManager.Instance.SetPartnerAdvisor(advisor);
                            Forge.View.UI.Lobby.CombatHealthUI.Instance?.RefreshDuoPartnerVisuals();
                            Forge.View.UI.GameState.HonorUI.Instance?.CheckDuoMode();
                        }
                    }
                }

                // A partner who left ends the wait with a disconnect event and clears the local
                // ready state.
                if (room.PartnerLeft)
                {
                    Debug.LogWarning("<color=yellow>[DuoCombatSyncManager]</color> Parceiro desconectou da partida.");
                    NotifyPartnerDisconnected();
                    SetLocalReady(false);
                    yield break;
                }

                // Readiness is read from the partner's half of the room.
                bool partnerReady = isHost ? room.GuestCombatReady : room.HostCombatReady;
                
                if (partnerReady)
                {
                    Debug.Log("<color=cyan>[DuoCombatSyncManager]</color> Ambos os jogadores confirmaram pronto! Sincronizando snapshot e iniciando combate.");
                    
                    string partnerSnapJson = isHost ? room.GuestSnapshotJson : room.HostSnapshotJson;
                    TeamSnapshot partnerSnapshot = null;
                    
                    if (!string.IsNullOrEmpty(partnerSnapJson))
                    {
                        // A parse failure leaves the snapshot null, which triggers the direct
                        // fetch below.
                        try { partnerSnapshot = JsonConvert.DeserializeObject<TeamSnapshot>(partnerSnapJson); } catch { }
                    }

                    if (partnerSnapshot == null)
                    {
                        // The room id comes from _roomId, then the lobby room, then the saved
                        // session.
                        string snapRoomId = string.IsNullOrEmpty(_roomId) 
                            ? (DuoLobbyManager.Instance?.CurrentRoom?.RoomId ?? SaveManager.Instance?.CurrentRun?.DuoSessionId) 
                            : _roomId;
                        var getSnapTask = service.GetDuoPartnerSnapshotAsync(snapRoomId, isHost);
                        float snapElapsed = 0f;
                        // The fallback fetch gets 1.5 s of unscaled time. On timeout or fault the
                        // snapshot stays null, and combat still starts with whatever partner data
                        // was stored earlier.
                        while (!getSnapTask.IsCompleted && snapElapsed < 1.5f)
                        {
                            snapElapsed += Time.unscaledDeltaTime;
                            yield return null;
                        }

                        if (getSnapTask.IsCompleted && !getSnapTask.IsFaulted)
                        {
                            partnerSnapshot = getSnapTask.Result;
                        }
                    }

                    try
                    {
                        if (partnerSnapshot != null && TeamSnapshotSystem.Instance != null)
                        {
                            var partnerParsed = TeamSnapshotSystem.Instance.ConvertSnapshotToPlayerData(partnerSnapshot, isEnemy: true);
                            
                            if (partnerParsed != null)
                            {
                                // The stored snapshot is replaced only when the parsed army has
                                // units or nothing is stored yet, so an empty final snapshot
                                // cannot overwrite a known army.
                                if (partnerParsed.ArmySize > 0 || DuoCoopSystem.Instance?.PartnerSnapshot == null)
                                {
                                    var snap = new DuoPartnerSnapshot
                                    {
                                        PartnerName = partnerParsed.PlayerName,
                                        PartnerUid = partnerParsed.PlayerId.ToString(),
                                        PartnerAdvisor = partnerParsed.ActiveAdvisor ?? RankedMatchManager.Instance?.PartnerAdvisor,
                                        Army = new List<PlayerUnitData>(partnerParsed.Army),
                                        Round = partnerSnapshot.Round,
                                        SnapshotTime = System.DateTime.UtcNow
                                    };

                                    // The final pre-combat snapshot is always marked fresh.
                                    DuoCoopSystem.Instance?.UpdatePartnerSnapshot(snap, true);
                                    
                                    if (partnerParsed.ActiveAdvisor != null && RankedMatchManager.Instance != null)
                                    {
                                        RankedMatchManager.Instance.SetPartnerAdvisor(partnerParsed.ActiveAdvisor);
                                    }
                                    
                                    // Falls back to wave 1 when there is no game loop.
                                    RankedMatchManager.Instance?.PrepareDuoMatchups(GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1);
                                    Forge.View.UI.Lobby.CombatHealthUI.Instance?.RefreshDuoPartnerVisuals();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[DuoCombatSyncManager] Falha ao processar snapshot final do parceiro: {e.Message}");
                    }

                    // The preparation loop stops before the battle starts, so it cannot publish or
                    // apply snapshots during the handoff.
                    StopPeriodicSync();
                    // Combat starts even if processing the partner snapshot failed.
                    StartSynchronizedCombatRound();
                    yield break;
                }

                yield return wait;
            }
        }

        private void StartSynchronizedCombatRound()
        {
            // The flag is set first so the poll loop and ToggleCombatReady stop acting. The
            // waiting flag is then cleared directly, and listeners get false.
            _hasStartedCombatRound = true;
            StopSyncPolling();
            IsWaitingForPartner = false;
            OnCombatReadyStateChanged?.Invoke(false);
            
            // Battle start is handed to the game loop. The round flag stays set until
            // HandlePhaseChanged sees Setup or Shopping again.
            GameLoopManager.Instance?.ConfirmStartBattleDirect();
        }
    }
}
