/*
 * Tests duo co-op with a second FirebaseOnlineService in the same process standing in for the
 * partner. Both services use the folder named by FORGE_FIRESTORE, so rooms are JSON files under
 * duoRooms that either side can read or delete. Each partner call swaps Engine.DataPath to a
 * partner folder and restores it afterwards, so the partner keeps its own user, and the call must
 * already be complete when it returns. The constructor and Dispose clear the service locator so no
 * service instance carries over between tests. This player acts only through input lines, and the
 * screen is read back as text from ScreenText.Describe.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.MatchLobby;
using Forge.Core.Systems.Online;
using Forge.Player;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Duo co-op as the player reaches it: the Duo panel of the hub's Ranked sub-tab, then the Duo match. The partner is
    /// another player on this machine (its own data folder and Firebase user, the same FORGE_FIRESTORE folder) acting through
    /// the game's FirebaseOnlineService, as its own process would.</summary>
    public class DuoTests : GameTest, IDisposable
    {
        /// <summary>
        /// Ends with a slash so child paths can be appended directly.
        /// </summary>
        const string Duo = "Canvas/LobbyPanel/Ranked/Tab/DuoLobby/";
        static GameLoopManager Loop => GameLoopManager.Instance;
        readonly string _shared;
        /// <summary>
        /// The partner's service, signed in once in the constructor and reused by every Partner
        /// call in the test.
        /// </summary>
        readonly FirebaseOnlineService _partner = new FirebaseOnlineService();

        public DuoTests()
        {
            // The shared store lives inside this test's DataPath.
            _shared = Path.Combine(DataPath, "firestore-shared");
            Environment.SetEnvironmentVariable("FORGE_FIRESTORE", _shared);
            OnlineServiceLocator.Current = null;
            OnlineServiceLocator.DuoService = null;
            // The partner signs in before any test step so that later room calls run as its user.
            Partner(p => p.AuthenticateAnonymousAsync());
        }

        /// <summary>
        /// Declared with new because it hides the base Dispose; it clears the shared folder
        /// variable and the locator, then calls the base version.
        /// </summary>
        public new void Dispose()
        {
            Environment.SetEnvironmentVariable("FORGE_FIRESTORE", null);
            OnlineServiceLocator.Current = null;
            OnlineServiceLocator.DuoService = null;
            base.Dispose();
        }

        static void Run(params string[] lines) { foreach (var line in lines) Program.Execute(line); }
        /// <summary>
        /// Rebuilt on every read; tests copy it into a local to check several entries against one
        /// snapshot.
        /// </summary>
        static string Screen => ScreenText.Describe();

        /// <summary>A call of the partner's own game: its data folder (so its Firebase user) while it runs.</summary>
        T Partner<T>(Func<FirebaseOnlineService, Task<T>> call)
        {
            // Saved so the finally block can hand the data folder back to this player even when an
            // assertion throws.
            string own = Engine.DataPath;
            Engine.DataPath = Path.Combine(DataPath, "partner");
            try
            {
                var task = call(_partner);
                // The task is never awaited: a pending or faulted task fails the test here rather
                // than blocking.
                Assert.True(task.IsCompletedSuccessfully);
                return task.Result;
            }
            finally { Engine.DataPath = own; }
        }

        /// <summary>
        /// Wraps a call without a result in an async lambda that returns true so it can reuse the
        /// generic overload.
        /// </summary>
        void Partner(Func<FirebaseOnlineService, Task> call) => Partner(async p => { await call(p); return true; });

        /// <summary>
        /// Room state as seen by the partner, used to check what this player's clicks wrote.
        /// </summary>
        DuoRoomData Room(string code) => Partner(p => p.GetDuoRoomStateAsync(code));

        /// <summary>The hub with a registered ranked identity, on the Ranked sub-tab (its Duo panel).</summary>
        static void OpenDuoPanel(string name)
        {
            OpenHub();
            // Registration must succeed or the Duo panel is not usable; the name given becomes
            // this player's ranked name.
            Assert.True(RankedIdentityController.Instance.TryRegisterIdentity(name, "icon_default", out _));
            Run("key D", "wait 1");
        }

        /// <summary>The partner hosts; this player joins with the typed code and gets ready; the partner starts the match.</summary>
        string JoinPartnerRoomAndStart()
        {
            Partner(p => p.SetDisplayNameAsync("Hana"));
            // The partner hosts, so this player takes the guest seat and its flags are the Guest
            // fields of the room.
            string code = Partner(p => p.CreateDuoRoomAsync()).RoomCode;
            OpenDuoPanel("Kenji");
            // The code is typed in lower case, so joining must match codes case-insensitively.
            Run("click " + Duo + "SelectAction/JoinRoomButton", "type " + code.ToLowerInvariant(), "click " + Duo + "SelectAction/JoinRow/ConfirmButton", "wait 1");
            Assert.Contains(Duo + "PartnerJoined/PartnerCard/Name: Hana", Screen);
            Run("click " + Duo + "PartnerJoined/PlayReadyButton", "wait 1");
            Assert.True(Room(code).GuestIsReady);

            Partner(p => p.SetDuoReadyStateAsync(code, true, false, true)); // the host's Start Match
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 10f));
            Run("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 5f));
            // Buys one unit, closes the shop and drags it to bench slot 0, leaving exactly one
            // unit that later tests read with Single.
            Run("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1", "click Canvas/ShopPanel/ShopHand/CloseButton",
                "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "wait 1");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            return code;
        }

        [Fact]
        public void HostCreatesARoomThePartnerJoinsByCodeGetsReadyAndTheHostStartsTheDuoMatch()
        {
            OpenDuoPanel("Hana");
            Run("click " + Duo + "SelectAction/CreateRoomButton", "wait 1");
            // The code is read from the lobby manager, and a file named after it under duoRooms
            // proves the room reached the shared store.
            string code = DuoLobbyManager.Instance.CurrentRoom.RoomCode;
            Assert.Contains(Duo + "Waiting/RoomCode: " + code, Screen);
            Assert.True(File.Exists(Path.Combine(_shared, "duoRooms", code + ".json")));
            // An unknown code completes with null rather than faulting.
            Assert.Null(Partner(p => p.JoinDuoRoomAsync("NOROOM")));

            // The partner joins with the code: the host's polling shows the partner's card, Start waits for the partner's Ready
            Partner(p => p.SetDisplayNameAsync("Kenji"));
            // Joining with the lower-case code returns the room under its original code.
            Assert.Equal(code, Partner(p => p.JoinDuoRoomAsync(code.ToLowerInvariant())).RoomId);
            // The wait gives the host's polling time to pick up the join.
            Run("wait 2");
            string screen = Screen;
            Assert.Contains(Duo + "PartnerJoined/PartnerCard/Name: Kenji", screen);
            Assert.Contains(Duo + "PartnerJoined/PartnerCard/Status: Not ready", screen);
            // Until the partner is ready, the host's button is disabled.
            Assert.Contains("[Button, disabled] " + Duo + "PartnerJoined/PlayReadyButton", screen);

            // Leaving the lobby frees the seat: the host waits again with the same code
            Partner(p => p.LeaveDuoRoomAsync(code, false));
            Run("wait 2");
            Assert.Contains(Duo + "Error: Your partner left the room.", Screen);
            Assert.Contains(Duo + "Waiting/RoomCode: " + code, Screen);

            Partner(p => p.JoinDuoRoomAsync(code));
            Partner(p => p.SetDuoReadyStateAsync(code, true, false, null));
            Run("wait 2");
            // Once the partner is ready, the host's button turns into Start Match.
            Assert.Contains(Duo + "PartnerJoined/PlayReadyButton/Text: Start Match", Screen);
            Run("click " + Duo + "PartnerJoined/PlayReadyButton");
            // The host's click marks both sides ready in the room, which starts the match.
            Assert.True(Room(code).BothReady);
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 10f));
            var run = SaveManager.Instance.CurrentRun;
            // The run must be flagged as ranked and duo, and the loop as duo mode.
            Assert.True(run.IsRankedRun && run.IsDuoRun && Loop.IsDuoMode);
            Assert.Equal(code, run.DuoSessionId);
            Assert.Equal(RankedQueue.Duo, RankedTelemetry.Instance.CurrentQueue);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InTheMatchThePartnersBoardAdvisorAndChatArriveAndCombatStartsOnlyWhenBothAreReady()
        {
            string code = JoinPartnerRoomAndStart();

            // The partner's advisor and board (its element generates ours: Wu Xing harmony) arrive with the Setup sync
            var mine = UnitResetManager.Instance.CollectPlayerArmy().Single().Element;
            var partnerElement = mine.GetGeneratedElement();
            Partner(p => p.SetDuoAdvisorAsync(code, "Guardia", true));
            // A one-unit snapshot whose stats id is the element name followed by Baby.
            Partner(p => p.SubmitDuoPartnerSnapshotAsync(code, new TeamSnapshot { PlayerName = "Hana", Round = 1, AdvisorId = "Guardia",
                Units = { new SnapshotUnit { UnitStatsId = partnerElement + "Baby", Stage = 1, Element = (int)partnerElement } } }, true));
            Partner(p => p.SendDuoQuickChatAsync(code, true, "ui_quick_chat_help"));
            // The wait lets the setup sync poll deliver advisor, snapshot and chat.
            Run("wait 2.5");
            Assert.Equal("Guardia", RankedMatchManager.Instance.PartnerAdvisor.name);
            Assert.Equal(partnerElement, DuoCoopSystem.Instance.PartnerSnapshot.Army.Single().Element);
            string screen = Screen;
            Assert.Contains("Canvas/HonorUI/DuoHUD/HUDContainer/IncomingChatBubble/Txt_IncomingMsg: I need help!", screen);
            Assert.Contains("Canvas/HonorUI/DuoHUD/HUDContainer/HarmonyBadge/Txt_Harmony: WU XING HARMONY (+1)", screen);

            // The peek button toggles the overlay; the second click closes it before the GG chat.
            Run("click Canvas/HonorUI/DuoPartnerPeekButton", "wait 1");
            Assert.Contains("Canvas/HonorUI/DuoPartnerBoardOverlay/CardsContainer/PartnerUnitCard_0/Visuals/Description: ★ Baby ★", Screen);
            Run("click Canvas/HonorUI/DuoPartnerPeekButton", "click Canvas/HonorUI/DuoHUD/HUDContainer/QuickChatBar/Btn_GG");
            // Key and count are compared together, and a count of 1 shows that exactly one GG
            // message was sent.
            Assert.Equal(("ui_quick_chat_gg", 1), (Room(code).GuestChatKey, Room(code).GuestChatCount));

            // Start Battle: ready in the room, then wait for the partner
            Run("click Canvas/SetupPanel/StartBattleButton", "wait 3");
            // After three seconds the match is still in setup, waiting for the partner, with this
            // player's combat ready stored in the room.
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            Assert.True(DuoCombatSyncManager.Instance.IsWaitingForPartner);
            Assert.True(Room(code).GuestCombatReady);
            Partner(p => p.SetDuoReadyStateAsync(code, true, true, true));
            // Once the partner is ready, setup must end within 1.5 seconds.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase != GamePhase.Setup, 1.5f));

            // In combat, the partner's lane follows the HP it publishes
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 10f));
            // The published fractions 0.4 and 0.7 show as 40% and 70% on the partner's lane.
            Partner(p => p.UpdateDuoCombatProgressAsync(code, true, 0.4f, 0.7f, false, false));
            Run("wait 1");
            screen = Screen;
            // The lane shows the partner's name with its advisor's display name in parentheses.
            Assert.Contains("Canvas/CombatHealth/DuoPartnerLane/PartnerNameText: Hana (Guardiã)", screen);
            Assert.Contains("Canvas/CombatHealth/DuoPartnerLane/PartnerHealthText: 40%", screen);
            Assert.Contains("Canvas/CombatHealth/DuoPartnerLane/PartnerEnemyHealthText: 70%", screen);

            // Leaving the match (pause menu, abandon) tells the partner through the room
            Run("key Escape", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 0.5", "click Canvas/PauseMenu/QuitConfirm/AbandonPanel/ConfirmButton", "wait 3");
            Assert.True(Room(code).PartnerLeft);
            // Abandoning marks the room as left by the partner and returns the lobby to Idle.
            Assert.Equal(DuoRoomState.Idle, DuoLobbyManager.Instance.CurrentState);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARoomThatExpiresOrThatItsHostClosesShowsWhyOnTheDuoPanel(bool expires)
        {
            if (expires)
            {
                OpenDuoPanel("Hana");
                // The long extra wait after creating the room lets it lapse while this player is
                // still waiting in the lobby.
                Run("click " + Duo + "SelectAction/CreateRoomButton", "wait 1", "wait 121");
            }
            else
            {
                string code = Partner(p => p.CreateDuoRoomAsync()).RoomCode;
                OpenDuoPanel("Kenji");
                Run("click " + Duo + "SelectAction/JoinRoomButton", "type " + code, "click " + Duo + "SelectAction/JoinRow/ConfirmButton", "wait 1");
                // Here the partner is the host, so leaving with true shows up as the host closing
                // the room.
                Partner(p => p.LeaveDuoRoomAsync(code, true));
                Run("wait 2");
            }
            string screen = Screen;
            Assert.Contains(Duo + (expires ? "Error: The room expired." : "Error: The host closed the room."), screen);
            // The Create button being back shows that the panel returned to its first choice.
            Assert.Contains(Duo + "SelectAction/CreateRoomButton", screen);
        }

        [Theory]
        [InlineData(true)]   // the partner left the match (its game marks the room)
        [InlineData(false)]  // the room is gone: five failed polls in a row
        public void APartnerWhoLeavesIsReportedAndTheBattleDoesNotStart(bool partnerLeft)
        {
            string code = JoinPartnerRoomAndStart();
            if (partnerLeft) Partner(p => p.LeaveDuoRoomAsync(code, true));
            else File.Delete(Path.Combine(_shared, "duoRooms", code + ".json"));

            Run("click Canvas/SetupPanel/StartBattleButton");
            // Polls up to 8 seconds for the notice in the chat bubble.
            Assert.True(Engine.RunUntil(() => Screen.Contains("Canvas/HonorUI/DuoHUD/HUDContainer/IncomingChatBubble/Txt_IncomingMsg: Your partner left the match."), 8f));
            // The battle must not start: the player is no longer waiting and the match stays in
            // setup.
            Assert.False(DuoCombatSyncManager.Instance.IsWaitingForPartner);
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
