using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Forge.Core.Data.Online;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.MatchLobby;
using Forge.Core.Systems.Online;
using Forge.Core.Systems.Player;
using Forge.Player;
using Forge.View.UI.Online;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Ranked as the player reaches it: the hub's Ranked sub-tab, a ranked run in the Gameplay scene, the leaderboard;
    /// two players on this machine share the Firebase stand-in's documents through FORGE_FIRESTORE.</summary>
    public class RankedTests : GameTest, IDisposable
    {
        /// <summary>
        /// Prefix of the Ranked hub's elements. ScreenText lines are asserted as this path followed
        /// by "Element: value".
        /// </summary>
        const string Hub = "Canvas/LobbyPanel/Ranked/Tab/Hub/";
        static GameLoopManager Loop => GameLoopManager.Instance;
        readonly string _shared;

        public RankedTests()
        {
            // The folder sits under the test's own DataPath, so every test starts with an empty
            // shared store, and the base Dispose deletes it with the rest.
            _shared = Path.Combine(DataPath, "firestore-shared");
            // Every FirebaseOnlineService in this test keeps its documents here, whichever data
            // folder its player runs on.
            Environment.SetEnvironmentVariable("FORGE_FIRESTORE", _shared);
            OnlineServiceLocator.Current = null; // each run of the player starts without a service
        }

        /// <summary>
        /// RankedTests lists IDisposable again, so the interface call lands here instead of on the
        /// hidden GameTest.Dispose. base.Dispose must still run to reset the engine and delete the
        /// folders.
        /// </summary>
        public new void Dispose()
        {
            // Cleared so that later test classes do not reach this test's deleted folder.
            Environment.SetEnvironmentVariable("FORGE_FIRESTORE", null);
            OnlineServiceLocator.Current = null;
            base.Dispose();
        }

        static void Run(params string[] lines) { foreach (var line in lines) Program.Execute(line); }

        /// <summary>A new player on its own data folder: profile, the Ranked sub-tab's disclaimer, a name typed and an icon picked.</summary>
        void Register(string folder, string name)
        {
            // A subfolder gives the player its own saves and profile, while the shared store stays
            // the same.
            Program.Start(seed: 1, dataPath: Path.Combine(DataPath, folder));
            // Dropped so the next online call builds a new service, and so a new anonymous user,
            // instead of reusing the previous player's.
            OnlineServiceLocator.Current = null;
            OpenHub();
            Run("key D", "wait 1", "click Canvas/LobbyPanel/Ranked/Disclaimer/ConfirmButton", "wait 1", "type " + name,
                "click Canvas/LobbyPanel/Ranked/Tab/Registration/ConfirmButton", "wait 1",
                "click Canvas/LobbyPanel/Ranked/IconSelection/Grid/ProfileIconButton(Clone)[1]", "click Canvas/LobbyPanel/Ranked/IconSelection/ConfirmButton", "wait 1");
        }

        /// <summary>Find Match, the advisor pick, then a card bought and placed: the first round's shop is closed and the battle started.</summary>
        static void FindMatchAndStartFirstBattle()
        {
            Run("click " + Hub + "FindMatchButton");
            // Loop is null until the Gameplay scene has loaded, which is why only this first wait
            // checks it.
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 5f));
            Run("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 5f));
            Run("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1", "click Canvas/ShopPanel/ShopHand/CloseButton",
                "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "click Canvas/SetupPanel/StartBattleButton");
        }

        [Fact]
        public void PlayerMeetsTheSnapshotAnotherPlayerUploadedThenSeesTheRPChangeItsTierAndBarAndTheLeaderboard()
        {
            // Bob (his own data folder and Firebase user) plays his first battle, which uploads his team, then abandons
            Register("bob", "Bob");
            FindMatchAndStartFirstBattle();
            // Bob's team is uploaded once the battle starts. The two extra frames let the write
            // land before the files are counted.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 30f));
            Engine.Step(2);
            // Exactly one file: Bob's single upload, so Alice's first opponent can only be him.
            Assert.Single(Directory.GetFiles(Path.Combine(_shared, "teamSnapshots")));
            Run("key Escape", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 0.5", "click Canvas/PauseMenu/QuitConfirm/AbandonPanel/ConfirmButton", "wait 2");
            Assert.False(RankedMatchManager.Instance.IsMatchActive);

            // Alice registers on another data folder: her hub, then a match whose first opponent is Bob's snapshot
            Register("alice", "Alice");
            Assert.True(RankedIdentityController.Instance.HasRegisteredIdentity());
            string hub = ScreenText.Describe();
            Assert.Contains(Hub + "RankedName: Alice", hub);
            Assert.Contains(Hub + "Record: 0V - 0D", hub);
            FindMatchAndStartFirstBattle();
            // Alice's own teams are never offered to her, and Bob's is the only snapshot in the
            // store.
            Assert.Equal("Bob", RankedMatchManager.Instance.CurrentOpponentName);
            Assert.True(Loop.IsRankedMode);
            Assert.NotNull(Forge.Core.Systems.Events.HonorEventSystem.Instance.RunConfig); // the ranked map's waves (boss, horde, oracle)

            // The run to its end: shop closed and battle, the oracle's and relics' picks
            static bool Active() => RankedMatchManager.Instance.IsMatchActive;
            // Each pass waits for a phase that needs input, acts once, then waits until the phase
            // or wave changes, so the same screen is never handled twice. 120 seconds covers a
            // whole battle.
            while (Active())
            {
                Assert.True(Engine.RunUntil(() => !Active() || Loop.CurrentPhase == GamePhase.Shopping
                    || Loop.CurrentPhase == GamePhase.OracleEvent || Loop.CurrentPhase == GamePhase.RelicSelection, 120f));
                if (!Active()) break;
                // Captured before acting, so the second wait can tell a new phase or wave from the
                // one just handled.
                var (phase, wave) = (Loop.CurrentPhase, Loop.CurrentWave);
                if (phase == GamePhase.OracleEvent) Run("wait 2", "click Canvas/HonorOracle/Cards/OracleCard(Clone)");
                else if (phase == GamePhase.RelicSelection) Run("click Canvas/HonorRelicSelection/Cards/RelicCard(Clone)");
                else Run("click Canvas/ShopPanel/ShopHand/CloseButton", "click Canvas/SetupPanel/StartBattleButton");
                Assert.True(Engine.RunUntil(() => !Active() || Loop.CurrentPhase != phase || Loop.CurrentWave != wave, 120f));
            }

            // The result: the RP change the client computed and wrote to Alice's ranked document
            Run("wait 6");
            // A new registration starts at 0 RP, so after one match the total equals the match's
            // delta. The "+" also requires that delta to be a gain.
            int rp = RankedProgressionSystem.Instance.CurrentRP;
            string result = ScreenText.Describe();
            Assert.Contains($"RankedResult/RPDelta: +{rp} RP", result);
            var uid = OnlineServiceLocator.PlayerId;
            // Alice's ranked document must hold the same total.
            Assert.Contains($"\"RP\": {rp},", File.ReadAllText(Path.Combine(_shared, "rankedData", uid + ".json")));

            // Back in the hub, then the leaderboard lists both players
            Run("click Canvas/RankedResult", "wait 3", "key D", "wait 3");
            hub = ScreenText.Describe();
            Assert.Contains(Hub + $"RP: {rp} RP", hub);
            // LobbyPanelUI's own standing: the tier, the RP within it and its progress bar, after the RP animation
            var config = Resources.Load<RankSystemConfigSO>("RankSystemConfig");
            var tier = config.CalculateTier(rp);
            config.GetDivisionProgress(rp, tier, out int current, out int max, out float progress);
            Assert.Contains(Hub + "TierName: " + config.GetTierDef(tier).DisplayNameLocKey.Loc(), hub);
            Assert.Contains(Hub + $"TierPoints: {current} / {max} RP", hub);
            // Compared to 3 decimals, after the waits above have let the bar settle.
            Assert.Equal(progress, Engine.FindByPath(Hub + "TierProgress").GetComponent<Forge.View.UI.Juice.UIJuiceProgressBar>().Value, 3);
            Run("click " + Hub + "LeaderboardButton", "wait 1");
            // Only the name lines of the leaderboard entries. Exactly two means both players, each
            // listed once.
            var names = ScreenText.Describe().Split('\n').Where(l => l.StartsWith("Canvas/RankedLeaderboard/Entries/RankedLeaderboardEntry(Clone)/Name: ")).ToList();
            Assert.Equal(2, names.Count);
            Assert.Contains(names, l => l.EndsWith("Alice"));
            Assert.Contains(names, l => l.EndsWith("Bob"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WithTheMockServiceTheRoundFallsBackToAIAndTheMatchEndsWhenTrophiesReachTheGoal()
        {
            OpenHub();
            // The private field is set by name. If it is renamed, GetField returns null and
            // SetValue throws here.
            typeof(RankedMatchManager).GetField("_useMockService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(RankedMatchManager.Instance, true); // the inspector's switch
            // Registers directly, without the disclaimer and name screens that Register goes
            // through.
            Assert.True(RankedIdentityController.Instance.TryRegisterIdentity("Carol", "icon_default", out _));
            Run("key D", "wait 1", "click " + Hub + "FindMatchButton");
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 5f));
            Run("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 5f));
            Assert.IsType<MockOnlineService>(OnlineServiceLocator.Current);
            Assert.Equal(1f, RankedTelemetry.Instance.FallbackAIRate); // the mock's pool is empty: the level's AI

            // Round results as the orchestrator reports them: a loss adds nothing, the match ends on the win that reaches the goal
            var trophies = TrophySystem.Instance;
            // A lost round returns false, so the match goes on, and it adds no trophy.
            Assert.False(RankedMatchManager.Instance.OnRoundResultProcessed(false, 1));
            Assert.Equal(0, trophies.CurrentTrophies);
            int wave = 1;
            // Wins up to two short of the goal must never end the match. The wave number rises
            // with each reported round.
            while (trophies.CurrentTrophies < trophies.TrophiesToWin - 2)
                Assert.False(RankedMatchManager.Instance.OnRoundResultProcessed(true, ++wave));
            bool ended = false;
            // A win may add more than one trophy, so the last rounds are checked one at a time.
            // The call must return true exactly when the goal is reached.
            while (!ended)
            {
                ended = RankedMatchManager.Instance.OnRoundResultProcessed(true, ++wave);
                Assert.Equal(trophies.CurrentTrophies >= trophies.TrophiesToWin, ended);
            }
            Assert.True(Engine.RunUntil(() => RankedResultUI.Instance.gameObject.activeSelf, 5f));
            Run("wait 6");
            string result = ScreenText.Describe();
            Assert.Contains($"RankedResult/RPDelta: +{RankedProgressionSystem.Instance.CurrentRP} RP", result);
            // The one finished match counts as a single win.
            Assert.Equal(1, RankedProgressionSystem.Instance.Wins);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ANameHoldingAShortBlockedWordRegistersWhileThatWordWithDigitsIsRefused()
        {
            Register("marcus", "Marcus");
            Assert.True(RankedIdentityController.Instance.HasRegisteredIdentity());
            // "Marcus" registered through the screens above, while the filter refuses this name.
            Assert.False(LocalProfanityFilter.IsValidName("Mod99", out _));
        }

        [Fact]
        public void RPDeltaFollowsTrophiesSealsTierPlacementAndAbandon()
        {
            var config = Resources.Load<RankedConfigSO>("RankedConfig");
            int Delta(int trophies, int seals, RankedEndReason reason, bool placement, RankTier tier) =>
                config.CalculateRPDelta(trophies, 20, seals, reason, placement, tier);

            // Seals count out of 10 and the goal here is 12 trophies. The same winning run gives
            // 10 in Gold2 and 5 at Master, and a run of 8 trophies gives 4 normally and 14 in
            // placement.
            Assert.Equal(10, Delta(9, 10, RankedEndReason.SealsLost, false, RankTier.Gold2));   // 8 + full-health bonus
            Assert.Equal(4, Delta(8, 0, RankedEndReason.SealsLost, false, RankTier.Gold2));     // 8 of the 12 trophies: a good run, not a full win
            Assert.Equal(18, Delta(13, 7, RankedEndReason.TrophiesReached, false, RankTier.Gold2)); // + extra trophy + 70% seals
            Assert.Equal(-3, Delta(2, 10, RankedEndReason.SealsLost, false, RankTier.Gold2));    // no bonus on a loss
            Assert.Equal(-6, Delta(0, 10, RankedEndReason.RoundsExpired, false, RankTier.Gold2));
            Assert.Equal(5, Delta(9, 10, RankedEndReason.SealsLost, false, RankTier.Master));    // gains halved at the top
            Assert.Equal(-9, Delta(0, 10, RankedEndReason.SealsLost, false, RankTier.Master));   // losses one and a half
            Assert.Equal(14, Delta(8, 0, RankedEndReason.SealsLost, true, RankTier.Gold2));      // placement win bonus
            Assert.Equal(0, Delta(2, 10, RankedEndReason.SealsLost, true, RankTier.Gold2));      // placement losses are free
            // Even with 12 trophies and full seals, abandoning costs the configured 10, or 3 in
            // placement.
            Assert.Equal(-10, Delta(12, 10, RankedEndReason.Abandoned, false, RankTier.Gold2));  // the configured abandon penalty
            Assert.Equal(-3, Delta(12, 10, RankedEndReason.Abandoned, true, RankTier.Gold2));
        }

        [Fact]
        public async Task FirebaseServiceStoresASnapshotThatOnlyAnotherPlayerFetchesForItsRound()
        {
            var bob = new FirebaseOnlineService();
            Assert.True((await bob.AuthenticateAnonymousAsync()).Success);
            string bobId = bob.PlayerId;
            var team = new TeamSnapshot { Round = 3, RankTier = (int)RankTier.Bronze3, AdvisorId = "Guardia",
                Units = { new SnapshotUnit { UnitStatsId = "FireBaby", Stage = 1, PtsFire = 2, PosX = 1.5f } } };
            var submitted = await bob.SubmitSnapshotAsync(team);
            Assert.True(submitted.Success);
            Assert.True(File.Exists(Path.Combine(_shared, "teamSnapshots", submitted.SnapshotId + ".json")));
            // Bob asks for his own tier and round and gets nothing.
            Assert.Null(await bob.FetchOpponentSnapshotAsync((int)RankTier.Bronze3, 3, bobId)); // never one's own team

            // A restart on another folder plus a new service makes another anonymous user.
            Program.Start(seed: 1, dataPath: Path.Combine(DataPath, "alice")); // a second player: another data folder, another user
            var alice = new FirebaseOnlineService();
            Assert.True((await alice.AuthenticateAnonymousAsync()).Success);
            Assert.NotEqual(bobId, alice.PlayerId);
            // Same tier but round 4 returns nothing, so the round must match.
            Assert.Null(await alice.FetchOpponentSnapshotAsync((int)RankTier.Bronze3, 4, alice.PlayerId)); // another round
            // Bob's team was stored at Bronze3, yet a Silver1 request for round 3 still returns
            // it.
            var fetched = await alice.FetchOpponentSnapshotAsync((int)RankTier.Silver1, 3, alice.PlayerId); // another tier still matches
            Assert.Equal(bobId, fetched.PlayerId);
            Assert.Equal("Guardia", fetched.AdvisorId);
            var unit = fetched.Units.Single();
            // The unit's fields come back exactly as submitted.
            Assert.Equal(("FireBaby", 1, 2, 1.5f), (unit.UnitStatsId, unit.Stage, unit.PtsFire, unit.PosX));
        }
    }
}
