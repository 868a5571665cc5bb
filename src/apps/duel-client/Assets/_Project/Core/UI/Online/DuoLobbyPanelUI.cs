/*
 * Runs a duo lobby panel with four states: choosing an action, waiting for a partner, partner
 * joined, and starting. Each state is shown by switching on its own container. Button clicks call
 * async methods on DuoLobbyManager, which does the actual room work. While a request runs, the
 * panel shows a "Starting" container. If the request fails, the panel returns to the action screen
 * with a localized error. Success is reported back through manager events. Those events are
 * subscribed in OnEnable and removed in OnDisable, and the panel then rebuilds itself from the
 * manager's current state, so reopening it in the middle of a room shows the right screen. Awake
 * keeps one panel as the static Instance and fills in the rank config and icon database used by
 * the partner card.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Forge.Core.Systems.Online;
using Forge.Core.Data;
using Forge.Core.Data.Platform;
using Forge.View.UI.Juice;
using Forge.Core.Localization;
using Forge.Core.Data.Online;
using DG.Tweening;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Orquestrador visual isolado do Duo 2v2 Lobby.
    /// Responsável exclusivamente pela apresentação visual e interatividade local,
    /// delegando integralmente a geração e monitoramento do estado remoto para
    /// DuoLobbyManager, soberanamente.
    /// </summary>
    public class DuoLobbyPanelUI : MonoBehaviour
    {
        [Header("Containers de Estado")]
        [SerializeField] private TextMeshProUGUI _txtTitle;
        /// <summary>
        /// Only one of these four containers is active at a time: SwitchState turns each one on
        /// exactly when _state matches its PanelState.
        /// </summary>
        [SerializeField] private GameObject _containerSelectAction; // Containter 1
        [SerializeField] private GameObject _containerWaiting;      // Containter 2
        [SerializeField] private GameObject _containerPartnerJoined; // Containter 3
        [SerializeField] private GameObject _containerStarting;     // Containter 4 (Ready List)
        /// <summary>
        /// This field may be left empty in the Inspector. Before writing to it, several methods
        /// look up the first TextMeshProUGUI under _containerStarting (inactive children included)
        /// and keep the result here.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _txtStarting;      // Label dinâmica: Criando... Ingressando... Iniciando...

        [Header("State 1: Select Action")]
        [SerializeField] private UIJuiceButton _btnCreateRoom;
        [SerializeField] private UIJuiceButton _btnOpenJoinInput;
        /// <summary>
        /// The Join button toggles this row. ResetToSelectAction hides it again, so it never stays
        /// open after leaving the action screen.
        /// </summary>
        [SerializeField] private GameObject _joinInputRow;
        [SerializeField] private TMP_InputField _inputRoomCode;
        [SerializeField] private UIJuiceButton _btnConfirmJoin;

        [Header("State 2: Waiting for Partner")]
        [SerializeField] private TextMeshProUGUI _txtRoomCode;
        [SerializeField] private UIJuiceButton _btnCopyCode;
        /// <summary>
        /// The copy and invite buttons share this label. The invite handler replaces its text, and
        /// the copied text comes back only when ApplyLocalization runs again.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _txtCopyFeedback;
        [SerializeField] private UIJuiceButton _btnSteamInvite;
        [SerializeField] private TextMeshProUGUI _txtTimerCountdown;
        [SerializeField] private UIJuiceButton _btnCancelWaiting;

        [Header("State 3: Partner Joined")]
        [SerializeField] private DuoRoomPartnerCardUI _partnerCardUI;
        [SerializeField] private UIJuiceButton _btnPlayReady;
        [SerializeField] private UIJuiceButton _btnCancelReady;

        [Header("Feedback / Error")]
        [SerializeField] private TextMeshProUGUI _txtErrorFeedback;

        // P50: Injecção da soberania de patentes e recursos de fallback
        [SerializeField] private RankSystemConfigSO _rankSystemConfig;
        /// <summary>
        /// This field and the rank config above are passed to every SetPartner call. Awake loads or
        /// fetches either one if it was left empty in the Inspector.
        /// </summary>
        [SerializeField] private ProfileIconDatabaseSO _profileIconDatabase;

        /// <summary>
        /// This is the panel's own view state, separate from the manager's DuoRoomState.
        /// SyncVisualStateWithLobby maps both Ready and InGame to Starting.
        /// </summary>
        private enum PanelState
        {
            SelectAction,
            WaitingForPartner,
            PartnerJoined,
            Starting
        }

        public static DuoLobbyPanelUI Instance { get; private set; }
        /// <summary>
        /// Returns true only while the panel is active in the hierarchy and showing waiting,
        /// partner joined or starting. The action screen does not count as modal.
        /// </summary>
        public bool IsModalOpen => _state != PanelState.SelectAction && gameObject.activeInHierarchy;
        private PanelState _state = PanelState.SelectAction;
        /// <summary>
        /// Keeps the running fade so a new click or OnDisable can kill it before it finishes.
        /// </summary>
        private Tween _copyFeedbackTween;

        private void Awake()
        {
            // A second panel destroys its own GameObject and returns before wiring any listener or
            // loading any resource.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Each listener goes on the Button that sits on the same GameObject as the
            // UIJuiceButton. A missing field or a missing Button just skips that binding. Both
            // cancel buttons lead to OnCancelClicked.
            if (_btnCreateRoom != null) _btnCreateRoom.GetComponent<Button>()?.onClick.AddListener(OnCreateRoomClicked);
            if (_btnOpenJoinInput != null) _btnOpenJoinInput.GetComponent<Button>()?.onClick.AddListener(OnOpenJoinInputClicked);
            if (_btnConfirmJoin != null) _btnConfirmJoin.GetComponent<Button>()?.onClick.AddListener(OnConfirmJoinClicked);
            if (_btnCopyCode != null) _btnCopyCode.GetComponent<Button>()?.onClick.AddListener(OnCopyCodeClicked);
            if (_btnCancelWaiting != null) _btnCancelWaiting.GetComponent<Button>()?.onClick.AddListener(OnCancelClicked);
            if (_btnSteamInvite != null) {
                // The invite button is visible only when PlatformConfigSO.IsSteam is true, but its
                // listener is attached either way.
                _btnSteamInvite.gameObject.SetActive(PlatformConfigSO.IsSteam);
                _btnSteamInvite.GetComponent<Button>()?.onClick.AddListener(OnSteamInviteClicked);
            }
            if (_btnPlayReady != null) _btnPlayReady.GetComponent<Button>()?.onClick.AddListener(OnPlayReadyClicked);
            if (_btnCancelReady != null) _btnCancelReady.GetComponent<Button>()?.onClick.AddListener(OnCancelClicked);

            // Fallback de base de dados visual injetada (P50)
            if (_profileIconDatabase == null)
            {
                // Resources.Load returns null when no asset exists at that path. The field then
                // stays null and is passed as null to the partner card.
                _profileIconDatabase = Resources.Load<ProfileIconDatabaseSO>("ProfileIconDatabase");
            }

            if (_rankSystemConfig == null)
            {
                // The live RankSystem from RankedProgressionSystem is preferred. The resource
                // asset is loaded only when that system or its RankSystem is missing.
                var rankingManager = RankedProgressionSystem.Instance;
                if (rankingManager != null && rankingManager.RankSystem != null)
                {
                    _rankSystemConfig = rankingManager.RankSystem;
                }
                else
                {
                    _rankSystemConfig = Resources.Load<RankSystemConfigSO>("RankSystemConfig");
                }
            }
        }

        private void OnEnable()
        {
            // Events are wired only if the manager already exists when the panel is enabled. A
            // manager created later sends no events here until the panel is disabled and enabled
            // again.
            if (DuoLobbyManager.Instance != null)
            {
                DuoLobbyManager.Instance.OnRoomCreated += HandleRoomCreated;
                DuoLobbyManager.Instance.OnPartnerJoined += HandlePartnerJoined;
                DuoLobbyManager.Instance.OnRoomUpdated += HandleRoomUpdated;
                DuoLobbyManager.Instance.OnPartnerLeft += HandlePartnerLeft;
                DuoLobbyManager.Instance.OnBothReady += HandleBothReady;
                DuoLobbyManager.Instance.OnRoomError += HandleRoomError;
                DuoLobbyManager.Instance.OnRoomExpired += HandleRoomExpired;
                DuoLobbyManager.Instance.OnTimerTick += HandleTimerTick;
            }

            // ApplyLocalization runs first so its fallback lookup of _txtStarting is done before
            // SyncVisualStateWithLobby writes to that label in its Ready/InGame branch, which has
            // no lookup of its own.
            ApplyLocalization();
            SyncVisualStateWithLobby();
        }

        /// <summary>
        /// Rewrites every fixed label from its localization key. The ready button's text depends on
        /// the current room and the local role, so it is handed to UpdateReadyButtons when a room
        /// exists.
        /// </summary>
        public void ApplyLocalization()
        {
            if (_txtTitle != null) _txtTitle.text = "ui_duo_lobby_title".Loc();

            SetButtonText(_btnCreateRoom, "ui_duo_create_room".Loc());
            SetButtonText(_btnOpenJoinInput, "ui_duo_join_room".Loc());
            SetButtonText(_btnConfirmJoin, "ui_duo_confirm_join".Loc());
            SetButtonText(_btnCopyCode, "ui_duo_copy_code".Loc());
            SetButtonText(_btnSteamInvite, "ui_duo_steam_invite".Loc());
            SetButtonText(_btnCancelWaiting, "ui_duo_cancel".Loc());
            SetButtonText(_btnCancelReady, "ui_duo_leave".Loc());

            if (_inputRoomCode != null)
            {
                // The placeholder is a generic Graphic. Any placeholder that is not a
                // TextMeshProUGUI casts to null and keeps its existing text.
                var placeholderText = _inputRoomCode.placeholder as TextMeshProUGUI;
                if (placeholderText != null) placeholderText.text = "ui_duo_code_placeholder".Loc();
            }

            if (_txtCopyFeedback != null) _txtCopyFeedback.text = "ui_duo_copied".Loc();
            
            // Fallback: localiza o label dinâmico dentro do container em runtime
            if (_txtStarting == null && _containerStarting != null)
            {
                _txtStarting = _containerStarting.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            if (_txtStarting != null) _txtStarting.text = "ui_duo_starting".Loc();

            if (DuoLobbyManager.Instance?.CurrentRoom != null)
            {
                UpdateReadyButtons(DuoLobbyManager.Instance.CurrentRoom);
            }
            else
            {
                SetButtonText(_btnPlayReady, "ui_duo_ready".Loc());
            }
        }

        private void SetButtonText(UIJuiceButton btn, string text)
        {
            if (btn == null) return;
            // Writes only the first TextMeshProUGUI found under the button, inactive ones
            // included. A button with several labels gets only that first one changed.
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null) txt.text = text;
        }

        private void OnDisable()
        {
            if (DuoLobbyManager.Instance != null)
            {
                DuoLobbyManager.Instance.OnRoomCreated -= HandleRoomCreated;
                DuoLobbyManager.Instance.OnPartnerJoined -= HandlePartnerJoined;
                DuoLobbyManager.Instance.OnRoomUpdated -= HandleRoomUpdated;
                DuoLobbyManager.Instance.OnPartnerLeft -= HandlePartnerLeft;
                DuoLobbyManager.Instance.OnBothReady -= HandleBothReady;
                DuoLobbyManager.Instance.OnRoomError -= HandleRoomError;
                DuoLobbyManager.Instance.OnRoomExpired -= HandleRoomExpired;
                DuoLobbyManager.Instance.OnTimerTick -= HandleTimerTick;
            }
            // Killing the tween does not run its OnComplete, so the feedback label keeps whatever
            // alpha and active state it had at that moment.
            _copyFeedbackTween?.Kill();
        }

        /// <summary>
        /// While CreateRoomAsync runs, the panel shows Starting with the "creating" text. On
        /// success it waits for HandleRoomCreated to move on. On failure it resets and shows an
        /// error.
        /// </summary>
        private async void OnCreateRoomClicked()
        {
            ClearError();
            // Fallback: localiza o label dinâmico dentro do container em runtime
            if (_txtStarting == null && _containerStarting != null)
            {
                _txtStarting = _containerStarting.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            if (_txtStarting != null) _txtStarting.text = "ui_duo_creating".Loc();
            // Switching before the await hides the action buttons, so they cannot be clicked again
            // while the request is pending.
            SwitchState(PanelState.Starting);
            if (DuoLobbyManager.Instance != null)
            {
                bool success = await DuoLobbyManager.Instance.CreateRoomAsync();
                if (!success)
                {
                    ResetToSelectAction();
                    ShowError("ui_duo_create_failed".Loc());
                }
            }
            else
            {
                // With no manager, the panel quietly returns to the action screen without showing
                // any error.
                ResetToSelectAction();
            }
        }

        private void OnOpenJoinInputClicked()
        {
            ClearError();
            if (_joinInputRow != null)
            {
                // Clicking again hides the row. Each time the row opens, the old code is cleared
                // and the input field gets focus so the player can type right away.
                _joinInputRow.SetActive(!_joinInputRow.activeSelf);
                if (_joinInputRow.activeSelf && _inputRoomCode != null)
                {
                    _inputRoomCode.text = string.Empty;
                    _inputRoomCode.Select();
                    _inputRoomCode.ActivateInputField();
                }
            }
        }

        private async void OnConfirmJoinClicked()
        {
            ClearError();
            // Empty or whitespace-only input shows the invalid-code error and leaves the panel on
            // the action screen without calling the manager.
            if (_inputRoomCode == null || string.IsNullOrWhiteSpace(_inputRoomCode.text))
            {
                ShowError("ui_duo_invalid_code".Loc());
                return;
            }

            // The code is normalized before joining: for example, " ab12c " becomes "AB12C".
            string code = _inputRoomCode.text.Trim().ToUpperInvariant();
            
            // Fallback: localiza o label dinâmico dentro do container em runtime
            if (_txtStarting == null && _containerStarting != null)
            {
                _txtStarting = _containerStarting.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            if (_txtStarting != null) _txtStarting.text = "ui_duo_joining".Loc();
            SwitchState(PanelState.Starting);

            if (DuoLobbyManager.Instance != null)
            {
                // A successful join leaves the panel on Starting until a manager event switches it
                // to another state.
                bool success = await DuoLobbyManager.Instance.JoinRoomAsync(code);
                if (!success)
                {
                    ResetToSelectAction();
                    ShowError("ui_duo_join_failed".Loc());
                }
            }
            else
            {
                ResetToSelectAction();
            }
        }

        private void OnCopyCodeClicked()
        {
            var room = DuoLobbyManager.Instance?.CurrentRoom;
            if (room != null && !string.IsNullOrEmpty(room.RoomCode))
            {
                // Puts the room code on the system clipboard through Unity's GUIUtility.
                GUIUtility.systemCopyBuffer = room.RoomCode;
                if (_txtCopyFeedback != null)
                {
                    _copyFeedbackTween?.Kill();
                    _txtCopyFeedback.gameObject.SetActive(true);
                    _txtCopyFeedback.alpha = 1f;
                    // The label stays fully visible for 1 second, then fades to zero over 1.5
                    // seconds and is deactivated, 2.5 seconds in total. The invite handler below
                    // uses 1.5 + 2 = 3.5 seconds.
                    _copyFeedbackTween = _txtCopyFeedback.DOFade(0f, 1.5f).SetDelay(1f).OnComplete(() =>
                    {
                        _txtCopyFeedback.gameObject.SetActive(false);
                    });
                }
            }
        }

        private void OnSteamInviteClicked()
        {
            var room = DuoLobbyManager.Instance?.CurrentRoom;
            if (room != null && !string.IsNullOrEmpty(room.RoomCode))
            {
                GUIUtility.systemCopyBuffer = room.RoomCode;
                if (_txtCopyFeedback != null)
                {
                    _copyFeedbackTween?.Kill();
                    _txtCopyFeedback.text = "ui_duo_steam_invite_feedback".Loc();
                    _txtCopyFeedback.gameObject.SetActive(true);
                    _txtCopyFeedback.alpha = 1f;
                    _copyFeedbackTween = _txtCopyFeedback.DOFade(0f, 2f).SetDelay(1.5f).OnComplete(() =>
                    {
                        _txtCopyFeedback.gameObject.SetActive(false);
                    });
                }
            }

            // This runs even when there is no room or room code, because it sits outside the copy
            // block.
            DuoLobbyManager.Instance?.RequestPlatformInvite();
        }

        /// <summary>
        /// What a click does depends on the role. The host can start only once the guest is ready.
        /// The guest toggles its own ready flag.
        /// </summary>
        private async void OnPlayReadyClicked()
        {
            // Returns silently if either the manager or the online service is missing.
            if (DuoLobbyManager.Instance == null || OnlineServiceLocator.Current == null) return;

            var room = DuoLobbyManager.Instance.CurrentRoom;
            if (room == null) return;

            if (DuoLobbyManager.Instance.IsHost)
            {
                // Participante-mestre: pode iniciar a partida se o convidado estiver pronto
                if (room.GuestIsReady)
                {
                    SetButtonText(_btnPlayReady, "ui_duo_starting".Loc());
                    var btnComp = _btnPlayReady.GetComponent<Button>();
                    // The button is disabled before the await so the match cannot be started
                    // twice. Nothing here turns it back on; only a later UpdateReadyButtons call
                    // does.
                    if (btnComp != null) btnComp.interactable = false;

                    await DuoLobbyManager.Instance.StartMatchAsHostAsync();
                }
            }
            else
            {
                // Convidado: alterna o estado de ready/cancel ready
                if (room.GuestIsReady)
                {
                    // Cancelar pronto
                    await OnlineServiceLocator.Current.SetDuoReadyStateAsync(room.RoomId, false, false, false);
                    // The local flag is changed after the server call so the label switches back
                    // to "ready" without waiting for a room update.
                    room.GuestIsReady = false;
                    UpdateReadyButtons(room);
                }
                else
                {
                    // Marcar como pronto
                    DuoLobbyManager.Instance.ReadyUpAsync();
                    // The flag is set as soon as ReadyUpAsync has been started, so the button
                    // shows the cancel label right away.
                    room.GuestIsReady = true;
                    UpdateReadyButtons(room);
                }
            }
        }

        /// <summary>
        /// Both cancel buttons come here. The panel resets after the leave call returns, or
        /// straight away when there is no manager.
        /// </summary>
        private async void OnCancelClicked()
        {
            ClearError();
            if (DuoLobbyManager.Instance != null)
            {
                await DuoLobbyManager.Instance.LeaveOrCancelRoomAsync();
            }
            ResetToSelectAction();
        }

        // --- Eventos do Manager ---
        private void HandleRoomCreated(DuoRoomData room)
        {
            SwitchState(PanelState.WaitingForPartner);
            if (_txtRoomCode != null) _txtRoomCode.text = room.RoomCode;
            
            if (_txtTimerCountdown != null)
            {
                // Puts "02:00" into the countdown until the first OnTimerTick replaces it.
                _txtTimerCountdown.text = string.Format("ui_duo_expires_format".Loc(), "02:00");
            }
        }

        private void HandlePartnerJoined(DuoRoomData room)
        {
            SwitchState(PanelState.PartnerJoined);
            if (_partnerCardUI != null)
            {
                bool localIsHost = DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost;
                _partnerCardUI.SetPartner(room, _rankSystemConfig, localIsHost, _profileIconDatabase);
            }
            UpdateReadyButtons(room);
        }

        private void HandleRoomUpdated(DuoRoomData room)
        {
            // Room updates are shown only while the partner card is on screen. In any other state
            // they are ignored.
            if (_state == PanelState.PartnerJoined && room != null)
            {
                bool localIsHost = DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost;
                if (_partnerCardUI != null)
                {
                    _partnerCardUI.SetPartner(room, _rankSystemConfig, localIsHost, _profileIconDatabase);
                }
                UpdateReadyButtons(room);
            }
        }

        private void HandlePartnerLeft(DuoRoomData room)
        {
            // When the partner leaves, the panel goes back to showing the room code and displays a
            // message in the error label. The message stays until the next ClearError call.
            SwitchState(PanelState.WaitingForPartner);
            if (_partnerCardUI != null) _partnerCardUI.ResetCard();
            if (_txtRoomCode != null && room != null) _txtRoomCode.text = room.RoomCode;
            ShowError("ui_duo_partner_left_lobby".Loc());
        }

        private void HandleBothReady(DuoRoomData room)
        {
            // Fallback: localiza o label dinâmico dentro do container em runtime
            if (_txtStarting == null && _containerStarting != null)
            {
                _txtStarting = _containerStarting.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            if (_txtStarting != null) _txtStarting.text = "ui_duo_starting".Loc();
            SwitchState(PanelState.Starting);
        }

        /// <summary>
        /// The error text from the manager is shown exactly as received; it is not passed through
        /// localization here.
        /// </summary>
        private void HandleRoomError(string error)
        {
            ResetToSelectAction();
            ShowError(error);
        }

        private void HandleRoomExpired()
        {
            ResetToSelectAction();
            ShowError("ui_duo_expired".Loc());
        }

        private void HandleTimerTick(float secondsRemaining)
        {
            if (_txtTimerCountdown != null)
            {
                // Example: 75.9 seconds gives m = 1 and s = floor(15.9) = 15, so the label shows
                // "01:15".
                int m = Mathf.FloorToInt(secondsRemaining / 60f);
                int s = Mathf.FloorToInt(secondsRemaining % 60f);
                string timeStr = $"{m:00}:{s:00}";
                _txtTimerCountdown.text = string.Format("ui_duo_expires_format".Loc(), timeStr);
            }
        }

        /// <summary>
        /// Sincroniza a interface visual local para refletir com precisão o estado atual
        /// do DuoLobbyManager (Caso o painel seja aberto após a criação de sala).
        /// </summary>
        public void SyncVisualStateWithLobby()
        {
            // Clears any old error first, so an error shown before the panel was disabled does not
            // survive reopening.
            ClearError();
            var manager = DuoLobbyManager.Instance;
            // No manager, no room, or an Idle state all lead back to the action screen.
            if (manager == null || manager.CurrentRoom == null || manager.CurrentState == DuoRoomState.Idle)
            {
                ResetToSelectAction();
                return;
            }

            var room = manager.CurrentRoom;
            switch (manager.CurrentState)
            {
                case DuoRoomState.WaitingForPartner:
                    SwitchState(PanelState.WaitingForPartner);
                    if (_txtRoomCode != null) _txtRoomCode.text = room.RoomCode;
                    break;

                case DuoRoomState.PartnerJoined:
                    SwitchState(PanelState.PartnerJoined);
                    if (_partnerCardUI != null)
                    {
                        bool localIsHost = manager.IsHost;
                        _partnerCardUI.SetPartner(room, _rankSystemConfig, localIsHost, _profileIconDatabase);
                    }
                    UpdateReadyButtons(room);
                    break;

                // Both states show the Starting screen. This branch writes _txtStarting without
                // looking it up first.
                case DuoRoomState.Ready:
                case DuoRoomState.InGame:
                    SwitchState(PanelState.Starting);
                    if (_txtStarting != null) _txtStarting.text = "ui_duo_starting".Loc();
                    break;

                default:
                    ResetToSelectAction();
                    break;
            }
        }

        /// <summary>
        /// Atualiza os labels dos botões (Ready/Start Match/Waiting) e o estado de interactable
        /// com base na identidade local (Host ou Guest) e no estado de Ready do parceiro.
        /// </summary>
        private void UpdateReadyButtons(DuoRoomData room)
        {
            // Example: a host with GuestIsReady false sees a disabled "waiting for partner"
            // button. A guest with GuestIsReady true sees an enabled "cancel ready" button.
            if (room == null || _btnPlayReady == null) return;

            bool localIsHost = DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost;
            var btnComp = _btnPlayReady.GetComponent<Button>();

            if (localIsHost)
            {
                // Host aguarda que o convidado clique em Ready antes de liberar o botão de Start Match
                if (room.GuestIsReady)
                {
                    SetButtonText(_btnPlayReady, "ui_duo_start_match".Loc());
                    if (btnComp != null) btnComp.interactable = true;
                }
                else
                {
                    SetButtonText(_btnPlayReady, "ui_duo_waiting_partner_ready".Loc());
                    if (btnComp != null) btnComp.interactable = false;
                }
            }
            else
            {
                // Participante-convidado sempre pode interagir para clicar/cancelar o Ready
                if (btnComp != null) btnComp.interactable = true;

                if (room.GuestIsReady)
                {
                    SetButtonText(_btnPlayReady, "ui_duo_cancel_ready".Loc());
                }
                else
                {
                    SetButtonText(_btnPlayReady, "ui_duo_ready".Loc());
                }
            }
        }

        /// <summary>
        /// Hides the join row, resets the partner card and clears the error, so every failure path
        /// starts from the same clean action screen.
        /// </summary>
        public void ResetToSelectAction()
        {
            SwitchState(PanelState.SelectAction);
            if (_joinInputRow != null) _joinInputRow.SetActive(false);
            if (_partnerCardUI != null) _partnerCardUI.ResetCard();
            ClearError();
        }

        private void SwitchState(PanelState newState)
        {
            // _state is set before the containers change because IsModalOpen and HandleRoomUpdated
            // read it.
            _state = newState;
            if (_containerSelectAction != null) _containerSelectAction.SetActive(newState == PanelState.SelectAction);
            if (_containerWaiting != null) _containerWaiting.SetActive(newState == PanelState.WaitingForPartner);
            if (_containerPartnerJoined != null) _containerPartnerJoined.SetActive(newState == PanelState.PartnerJoined);
            if (_containerStarting != null) _containerStarting.SetActive(newState == PanelState.Starting);
        }

        private void ShowError(string msg)
        {
            // The text is written and the label activated. ClearError later empties it and hides
            // it again.
            if (_txtErrorFeedback != null)
            {
                _txtErrorFeedback.text = msg;
                _txtErrorFeedback.gameObject.SetActive(true);
            }
        }

        private void ClearError()
        {
            if (_txtErrorFeedback != null)
            {
                _txtErrorFeedback.text = string.Empty;
                _txtErrorFeedback.gameObject.SetActive(false);
            }
        }
    }
}
