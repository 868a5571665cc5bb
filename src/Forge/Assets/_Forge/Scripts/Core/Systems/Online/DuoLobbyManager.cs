/*
 * Runs the client side of a two-player room over the online service: the host creates a room, the
 * guest joins by code, and a coroutine polls the room and feeds each snapshot to
 * UpdateCurrentRoom. UpdateCurrentRoom turns changes in those snapshots into state changes and
 * events. A host with no guest has a countdown, and when it runs out the room is left and
 * OnRoomExpired fires. When both players are ready, BeginMatch marks the current run as a duo run
 * and asks RankedMatchManager to start the ranked match. CurrentRoom, IsHost and CurrentState are
 * the shared state that every path reads and resets.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Forge.Core.Data.Platform;
using Forge.Core.Localization;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Lobby do Duo 2v2 (ranqueada na fila Duo), sobre o IOnlineService (DuoService ?? Current):
    ///
    /// 1. O host cria a sala e recebe o código (expira em 2 minutos sem parceiro); o convidado entra pelo código.
    /// 2. Cada lado acompanha a sala por polling: entrada/saída do parceiro, prontidão (o convidado fica pronto,
    ///    o host inicia a partida).
    /// 3. Com os dois prontos: a run vira Duo (IsDuoRun, DuoSessionId = sala) e a ranqueada é aberta pelo
    ///    RankedMatchManager, que carrega a cena de gameplay (lá o DuoCombatSyncManager assume a sala).
    /// 4. Cancelar, expirar ou deixar a partida (voltar ao menu, fechar o jogo) sai da sala; na partida, o
    ///    parceiro é avisado (PartnerLeft).
    ///
    /// Singleton persistente (DontDestroyOnLoad).
    /// </summary>
    public class DuoLobbyManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance's Awake and cleared only by that same instance's OnDestroy.
        /// </summary>
        public static DuoLobbyManager Instance { get; private set; }

        [Header("═══ SALA ═══")]
        [SerializeField] private float _roomExpirySeconds = 120f;
        /// <summary>
        /// Measured in real time, so the poll keeps running when timeScale is 0; the time spent
        /// waiting for each service call adds to this interval.
        /// </summary>
        [SerializeField] private float _pollIntervalSeconds = 1f;

        [Header("═══ CENAS ═══")]
        [SerializeField] private string _gameplaySceneName = "Gameplay";

        private const string LOG_PREFIX = "<color=cyan>[DuoLobbyManager]</color>";

        public event Action<DuoRoomData> OnRoomCreated;
        public event Action<DuoRoomData> OnPartnerJoined;
        public event Action<DuoRoomData> OnRoomUpdated;
        public event Action<DuoRoomData> OnPartnerLeft;
        public event Action<DuoRoomData> OnBothReady;
        public event Action<string> OnRoomError;
        public event Action OnRoomExpired;
        public event Action<float> OnTimerTick;

        public DuoRoomData CurrentRoom { get; private set; }
        public DuoRoomState CurrentState { get; private set; } = DuoRoomState.Idle;
        public bool IsHost { get; private set; }

        private Coroutine _pollRoutine;
        /// <summary>
        /// Deadline on the Time.unscaledTime clock, checked only while the state is
        /// WaitingForPartner.
        /// </summary>
        private float _expiresAt;

        /// <summary>
        /// Read again on every access, so two uses in one method can see different services if the
        /// locator changes.
        /// </summary>
        private static IOnlineService Service => OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only applies to root GameObjects, so the object is detached from
            // its parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            SceneManager.sceneLoaded += HandleSceneLoaded;
            Application.quitting += HandleApplicationQuitting;
        }

        private void OnDestroy()
        {
            // A destroyed duplicate never subscribed, so returning here keeps the live instance's
            // handlers and Instance intact.
            if (Instance != this) return;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            Application.quitting -= HandleApplicationQuitting;
            Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // SALA
        // ═══════════════════════════════════════════════════════════

        public async Task<bool> CreateRoomAsync()
        {
            // Starting a new room while in another one leaves the old room first;
            // LeaveOrCancelRoomAsync always ends in Idle.
            if (CurrentState != DuoRoomState.Idle) await LeaveOrCancelRoomAsync();
            CurrentState = DuoRoomState.CreatingRoom;

            // EnsureServiceAsync returns null when there is no service or anonymous sign-in fails;
            // room then stays null and the method reports false.
            var service = await EnsureServiceAsync();
            DuoRoomData room = service != null ? await service.CreateDuoRoomAsync() : null;
            if (room == null)
            {
                CurrentState = DuoRoomState.Idle;
                return false;
            }

            IsHost = true;
            CurrentRoom = room;
            CurrentState = DuoRoomState.WaitingForPartner;
            _expiresAt = Time.unscaledTime + _roomExpirySeconds;
            Debug.Log($"{LOG_PREFIX} Sala {room.RoomCode} criada. Aguardando parceiro...");
            OnRoomCreated?.Invoke(room);
            // Polling starts only after the lobby state is set, because the poll loop exits at
            // once outside WaitingForPartner and PartnerJoined.
            StartPolling();
            return true;
        }

        public async Task<bool> JoinRoomAsync(string roomCode)
        {
            if (CurrentState != DuoRoomState.Idle) await LeaveOrCancelRoomAsync();
            CurrentState = DuoRoomState.CreatingRoom;

            var service = await EnsureServiceAsync();
            DuoRoomData room = service != null ? await service.JoinDuoRoomAsync(roomCode) : null;
            if (room == null)
            {
                CurrentState = DuoRoomState.Idle;
                return false;
            }

            IsHost = false;
            CurrentRoom = room;
            // The guest starts in PartnerJoined, so it never runs the expiry countdown, which
            // ticks only in WaitingForPartner.
            CurrentState = DuoRoomState.PartnerJoined;
            Debug.Log($"{LOG_PREFIX} Entrou na sala {room.RoomCode} de {room.HostDisplayName}.");
            OnPartnerJoined?.Invoke(room);
            StartPolling();
            return true;
        }

        /// <summary>Convidado: pronto para jogar (o host inicia a partida).</summary>
        public Task ReadyUpAsync()
        {
            if (CurrentRoom == null || IsHost || Service == null) return Task.CompletedTask;
            // The local copy is marked ready before the remote write; the next poll replaces
            // CurrentRoom with whatever the service holds.
            CurrentRoom.GuestIsReady = true;
            return Service.SetDuoReadyStateAsync(CurrentRoom.RoomId, true, false, false);
        }

        /// <summary>Host: com o convidado pronto, confirma e abre a partida dos dois.</summary>
        public async Task StartMatchAsHostAsync()
        {
            var room = CurrentRoom;
            // The host can start only if the last snapshot it saw shows the guest as ready.
            if (room == null || !IsHost || !room.GuestIsReady || Service == null) return;

            await Service.SetDuoReadyStateAsync(room.RoomId, true, false, true);
            room.HostIsReady = true;
            // BeginMatch stops polling and returns early once the state is Ready or InGame, so
            // this call and a later poll reporting BothReady do not both start the match.
            BeginMatch(room);
        }

        public async Task LeaveOrCancelRoomAsync()
        {
            // Local state is cleared before the await, so the poll loop and UpdateCurrentRoom see
            // no room while the remote leave is pending; wasHost is kept because IsHost is reset
            // here.
            StopPolling();
            var room = CurrentRoom;
            bool wasHost = IsHost;
            CurrentRoom = null;
            IsHost = false;
            // The state is Cancelled while the leave request runs and becomes Idle afterwards,
            // even when there was no room to leave.
            CurrentState = DuoRoomState.Cancelled;

            if (room != null && Service != null)
            {
                await Service.LeaveDuoRoomAsync(room.RoomId, wasHost);
                Debug.Log($"{LOG_PREFIX} Saiu da sala {room.RoomCode}.");
            }
            CurrentState = DuoRoomState.Idle;
        }

        /// <summary>Convite pela plataforma (overlay da Steam); fora da Steam o código é compartilhado à mão.</summary>
        public void RequestPlatformInvite()
        {
            // Without a room there is no code to share; outside Steam the code is only written to
            // the log.
            if (CurrentRoom == null) return;
            if (!PlatformConfigSO.IsSteam)
            {
                Debug.LogWarning($"{LOG_PREFIX} Convite de plataforma indisponível: compartilhe o código {CurrentRoom.RoomCode}.");
                return;
            }
            Debug.Log($"{LOG_PREFIX} Convite da plataforma solicitado para a sala {CurrentRoom.RoomCode}.");
        }

        /// <summary>
        /// Estado da sala lido do serviço (polling do lobby ou do DuoCombatSyncManager na partida): parceiro que
        /// entrou ou saiu, os dois prontos, ou uma atualização qualquer.
        /// </summary>
        public void UpdateCurrentRoom(DuoRoomData room)
        {
            // Null snapshots are ignored here; the poll loop treats a null result as a closed
            // room.
            if (room == null) return;
            var previous = CurrentRoom;
            CurrentRoom = room;

            // Fora do lobby (na partida): só repassa a sala sincronizada
            if (CurrentState != DuoRoomState.WaitingForPartner && CurrentState != DuoRoomState.PartnerJoined)
            {
                // Outside the two lobby states (for example InGame), a snapshot only replaces
                // CurrentRoom and raises OnRoomUpdated; it never changes the state or starts a
                // match.
                OnRoomUpdated?.Invoke(room);
                return;
            }

            // The host sees its guest vanish, goes back to waiting and gets a full new countdown.
            // For example, a guest leaving with 30 s left restarts the timer at 120 s.
            if (IsHost && !room.HasGuest && previous != null && previous.HasGuest)
            {
                CurrentState = DuoRoomState.WaitingForPartner;
                _expiresAt = Time.unscaledTime + _roomExpirySeconds;
                Debug.Log($"{LOG_PREFIX} O parceiro saiu da sala {room.RoomCode}.");
                OnPartnerLeft?.Invoke(room);
                return;
            }

            // Moving to PartnerJoined stops the countdown, since only WaitingForPartner ticks it.
            if (IsHost && room.HasGuest && (previous == null || !previous.HasGuest))
            {
                CurrentState = DuoRoomState.PartnerJoined;
                Debug.Log($"{LOG_PREFIX} {room.GuestDisplayName} entrou na sala {room.RoomCode}.");
                OnPartnerJoined?.Invoke(room);
                return;
            }

            // The join and leave checks run first, so a snapshot that shows a new guest and both
            // players ready raises only OnPartnerJoined; the start waits for the next poll. This
            // branch lets the guest start when the host marks itself ready.
            if (room.BothReady)
            {
                BeginMatch(room);
                return;
            }

            OnRoomUpdated?.Invoke(room);
        }

        // ═══════════════════════════════════════════════════════════
        // POLLING
        // ═══════════════════════════════════════════════════════════

        private void StartPolling()
        {
            // Stopping first keeps at most one poll coroutine running.
            StopPolling();
            _pollRoutine = StartCoroutine(PollRoomRoutine());
        }

        private void StopPolling()
        {
            if (_pollRoutine == null) return;
            StopCoroutine(_pollRoutine);
            _pollRoutine = null;
        }

        private IEnumerator PollRoomRoutine()
        {
            // The wait object is created once and reused on every cycle.
            var wait = new WaitForSecondsRealtime(_pollIntervalSeconds);
            // Rechecked each cycle: the loop ends when the room is cleared or the state leaves the
            // lobby, for example Ready from BeginMatch or Cancelled from a leave.
            while (CurrentRoom != null && (CurrentState == DuoRoomState.WaitingForPartner || CurrentState == DuoRoomState.PartnerJoined))
            {
                if (CurrentState == DuoRoomState.WaitingForPartner)
                {
                    // Clamped at zero; with a 1 s interval the remaining time is sent about once a
                    // second.
                    float remaining = Mathf.Max(0f, _expiresAt - Time.unscaledTime);
                    OnTimerTick?.Invoke(remaining);
                    if (remaining <= 0f)
                    {
                        // The handle is cleared first so that StopPolling inside ExpireRoom's
                        // leave call does not stop this coroutine while it is still running.
                        _pollRoutine = null;
                        ExpireRoom();
                        yield break;
                    }
                }

                var service = Service;
                // With no service the cycle skips the fetch and just waits; otherwise the loop
                // yields one frame at a time until the task completes.
                var task = service != null ? service.GetDuoRoomStateAsync(CurrentRoom.RoomId) : null;
                while (task != null && !task.IsCompleted) yield return null;

                // Faulted or cancelled fetches are ignored and retried after the next wait.
                if (task != null && task.Status == TaskStatus.RanToCompletion)
                {
                    // A null result means the room no longer exists; local state is reset directly
                    // without a leave request.
                    if (task.Result == null)
                    {
                        // A sala sumiu: o host a fechou (ou expirou)
                        _pollRoutine = null;
                        Debug.LogWarning($"{LOG_PREFIX} A sala {CurrentRoom.RoomCode} foi fechada.");
                        CurrentRoom = null;
                        IsHost = false;
                        CurrentState = DuoRoomState.Idle;
                        OnRoomError?.Invoke("ui_duo_room_closed".Loc());
                        yield break;
                    }
                    // UpdateCurrentRoom may change the state, which ends the loop at the next
                    // condition check.
                    UpdateCurrentRoom(task.Result);
                }

                yield return wait;
            }
            _pollRoutine = null;
        }

        private async void ExpireRoom()
        {
            Debug.Log($"{LOG_PREFIX} A sala {CurrentRoom?.RoomCode} expirou sem parceiro.");
            await LeaveOrCancelRoomAsync();
            // The state is already Idle after the leave; it is set to Expired only while
            // OnRoomExpired runs, so handlers can read it there.
            CurrentState = DuoRoomState.Expired;
            OnRoomExpired?.Invoke();
            CurrentState = DuoRoomState.Idle;
        }

        // ═══════════════════════════════════════════════════════════
        // PARTIDA
        // ═══════════════════════════════════════════════════════════

        private async void BeginMatch(DuoRoomData room)
        {
            // Guards against a second start from the host's direct call and from a poll.
            if (CurrentState == DuoRoomState.Ready || CurrentState == DuoRoomState.InGame) return;
            StopPolling();
            CurrentState = DuoRoomState.Ready;
            Debug.Log($"{LOG_PREFIX} Os dois parceiros estão prontos na sala {room.RoomCode}. Iniciando a ranqueada Duo...");
            OnBothReady?.Invoke(room);

            // Without a save or a current run the match still starts, only without the duo flags.
            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            if (run != null)
            {
                run.IsDuoRun = true;
                run.DuoSessionId = room.RoomId;
            }

            // Set before the await so a scene load during the start is caught by
            // HandleSceneLoaded, and later snapshots go through UpdateCurrentRoom's pass-through
            // branch.
            CurrentState = DuoRoomState.InGame;
            bool started = RankedMatchManager.Instance != null && await RankedMatchManager.Instance.StartRankedMatchAsync();
            // A missing RankedMatchManager counts as a failure: the flags are undone, the room is
            // left and an error is raised.
            if (!started)
            {
                if (run != null) { run.IsDuoRun = false; run.DuoSessionId = null; }
                await LeaveOrCancelRoomAsync();
                OnRoomError?.Invoke("ui_duo_start_failed".Loc());
            }
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Fim ou abandono da partida Duo (de volta ao menu): sai da sala e o parceiro é avisado
            if (CurrentState == DuoRoomState.InGame && scene.name != _gameplaySceneName)
            {
                // The leave is started without being awaited, because this handler is synchronous.
                _ = LeaveOrCancelRoomAsync();
            }
        }

        private void HandleApplicationQuitting()
        {
            if (CurrentRoom != null) _ = LeaveOrCancelRoomAsync();
        }

        private static async Task<IOnlineService> EnsureServiceAsync()
        {
            OnlineServiceLocator.EnsureInitialized(false);
            var service = Service;
            // Anonymous sign-in runs only when the service is not already authenticated; a failure
            // is logged and null is returned.
            if (service != null && !service.IsAuthenticated)
            {
                var auth = await service.AuthenticateAnonymousAsync();
                if (!auth.Success)
                {
                    Debug.LogError($"{LOG_PREFIX} Falha na autenticação: {auth.ErrorMessage}");
                    return null;
                }
            }
            return service;
        }
    }
}
