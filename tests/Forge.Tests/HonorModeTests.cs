/*
 * Plays Honor mode the way a player reaches it. The player picks a level on the hub's carousel and
 * plays the run in the Gameplay scene with typed clicks, drags and key presses. Tests cover full
 * runs to victory, the saved profile and history afterward, progression and demo locks, relics,
 * oracle blessings and the Hard death penalty. PlayRound and SkipWavesToVictory both wait for
 * AtRest, act on the phase they find, then wait for the phase or wave to change. _nextSlot carries
 * bench placement across the PlayRound calls of one test.
 */
using System.IO;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
using Forge.Player;
using Forge.View.UI;
using Forge.View.UI.Demo;
using Forge.View.UI.Events;
using Forge.View.UI.GameState;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Honor mode as the player reaches it: the level carousel of the hub, then the run in the Gameplay scene.</summary>
    public class HonorModeTests : GameTest
    {
        const string Carousel = "Canvas/LobbyPanel/PlayTab/Carousel/";
        static GameLoopManager Loop => GameLoopManager.Instance;
        /// <summary>
        /// Index into PlayRound's fixed slot order. xUnit creates a new test class instance per
        /// test, so each test starts at slot 0.
        /// </summary>
        int _nextSlot;

        /// <summary>A round as typed: buys what the gold allows, places the new cards on free slots, starts the battle.</summary>
        void PlayRound()
        {
            // Tries three purchases of the first shop card, letting one second of game time pass
            // after each.
            for (int i = 0; i < 3; i++) { Program.Execute("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)"); Engine.RunSeconds(1f); }
            Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            // Places cards while any remain in hand and fewer than seven slots have been used.
            // _nextSlot is not reset, so a later round continues on the next free slot.
            while (Engine.FindByPath("Canvas/Hand/HandCards/ShopCard(Clone)", false) != null && _nextSlot < 7)
            {
                // Slots are used in the order 0, 2, 4, 6, 1, 3, 5. Cards beyond the seventh stay
                // in hand.
                string slot = "Bench/Slot" + new[] { 0, 2, 4, 6, 1, 3, 5 }[_nextSlot++];
                // Press, drag and release on the slot reproduce a mouse drag from hand to bench.
                foreach (var line in new[] { "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag " + slot, "up " + slot })
                    Program.Execute(line);
            }
            Program.Execute("click Canvas/SetupPanel/StartBattleButton");
        }

        /// <summary>
        /// The phases in which a wave has finished and the loop waits for the player; GameOver is
        /// included so the loops also stop at the end.
        /// </summary>
        static bool AtRest => Loop.CurrentPhase == GamePhase.Shopping || Loop.CurrentPhase == GamePhase.OracleEvent
            || Loop.CurrentPhase == GamePhase.RelicSelection || Loop.CurrentPhase == GamePhase.GameOver;

        /// <summary>
        /// Reads the TextMeshPro text of the object at the path.
        /// </summary>
        static string Text(string path) => Engine.FindByPath(path).GetComponent<TMPro.TMP_Text>().text;

        /// <summary>The waves won one after another, as the developer console's "skipwave" does, with the relic and oracle picks, to the run's victory.</summary>
        static void SkipWavesToVictory()
        {
            // Repeats until the run's stats record a victory. Each pass handles one resting phase.
            while (!HonorRunStats.Instance.HasAchievedVictory)
            {
                Assert.True(Engine.RunUntil(() => AtRest, 60f), "the wave did not come back to rest");
                // Phase and wave are captured before acting so the wait below can detect progress.
                var (phase, wave) = (Loop.CurrentPhase, Loop.CurrentWave);
                if (phase == GamePhase.RelicSelection) Program.Execute("click Canvas/HonorRelicSelection/Cards/RelicCard(Clone)");
                else if (phase == GamePhase.OracleEvent)
                {
                    Engine.RunSeconds(2f); // the oracle's entrance
                    Program.Execute("click Canvas/HonorOracle/Cards/OracleCard(Clone)");
                }
                else Loop.DevSkipWave();
                // The wait ends when either phase or wave changes, because a relic or oracle pick
                // can change the phase without a new wave.
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase != phase || Loop.CurrentWave != wave, 60f));
            }
        }

        /// <summary>
        /// Counts every icon on the relic bar. The oracle test shows that blessings add icons here
        /// too.
        /// </summary>
        static int RelicBarIcons => Object.FindObjectsByType<HonorRelicIcon>(FindObjectsSortMode.None).Length;

        [Fact]
        public void RunFromTheCarouselMeetsEventRelicAndOracleSavesItsVictoryAndTheHistoryOpensItsHallOfFame()
        {
            // The default run loads the RunConfig asset and queues Monsoon as its first pre-wave
            // event.
            StartHonorRun();
            Assert.True(Loop.IsHonorMode);
            Assert.Equal("RunConfig", HonorEventSystem.Instance.RunConfig.name);
            Assert.Equal("Monsoon", PreWaveEventSystem.Instance.CurrentEvent.name);

            PlayRound();
            // The event's localized name appears on screen once the round is started.
            Assert.True(Engine.RunUntil(() => ScreenText.Describe().Contains("PreWaveEvent/EventName: Monção"), 15f), "the pre-wave event was not shown");

            bool relicPicked = false, oracleMet = false;
            while (Loop.CurrentPhase != GamePhase.GameOver)
            {
                Assert.True(Engine.RunUntil(() => AtRest, 120f), "the wave did not come back to rest");
                var (phase, wave) = (Loop.CurrentPhase, Loop.CurrentWave);
                // Reaching rest at GameOver ends the loop without playing another round.
                if (phase == GamePhase.GameOver) break;
                if (phase == GamePhase.RelicSelection)
                {
                    Program.Execute("click Canvas/HonorRelicSelection/Cards/RelicCard(Clone)");
                    relicPicked = true;
                }
                else if (phase == GamePhase.OracleEvent)
                {
                    Engine.RunSeconds(2f); // the oracle's entrance
                    Program.Execute("click Canvas/HonorOracle/Cards/OracleCard(Clone)");
                    // Exactly one blessing is active after the oracle choice.
                    Assert.Single(OracleManager.Instance.ActiveBlessings);
                    oracleMet = true;
                }
                else PlayRound();
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase != phase || Loop.CurrentWave != wave, 120f));
            }

            // Both messages report which of the two encounters the run missed.
            Assert.True(relicPicked && oracleMet, $"relic pick {relicPicked}, oracle {oracleMet}");
            Assert.Equal(1, RelicManager.Instance.RelicCount);
            Assert.True(HonorRunStats.Instance.HasAchievedVictory);
            // Two seconds let the victory section of the end screen appear.
            Engine.RunSeconds(2f);
            Assert.Contains("HonorMatchEnd/VictorySection/Title", ScreenText.Describe());

            // Leaving to the main menu writes the profile. The next Honor level is unlocked,
            // BambooGrove's maximum difficulty rises to 1, one victorious entry joins the history,
            // and run_0.json is removed.
            Program.Execute("click Canvas/HonorMatchEnd/MainMenuButton");
            var profile = JsonUtility.FromJson<ProfileSaveData>(File.ReadAllText(Path.Combine(DataPath, "Saves", "profile_1.json")));
            Assert.Equal(2, profile.UnlockedHonorLevels);
            Assert.Equal(1, profile.LevelProgressions.Single(p => p.LevelId == "BambooGrove").MaxDifficultyUnlocked);
            var entry = profile.HonorMatchHistory.Single();
            Assert.True(entry.IsVictory);
            Assert.False(File.Exists(Path.Combine(DataPath, "Saves", "run_0.json")));

            // The hub's History tab lists the run; its row opens the hall of fame
            foreach (var line in new[] { "wait 3", "key E", "key E", "wait 1" }) Program.Execute(line);
            string row = "Canvas/LobbyPanel/HistoryTab/List/MatchHistoryRow(Clone)";
            // The history row shows the localized victory text.
            Assert.Equal("ui_history_row_victory".Loc(), Text(row + "/Result"));
            Assert.NotEmpty(entry.Units);
            // The row's Team holds one child for each unit recorded in the entry.
            Assert.Equal(entry.Units.Count, Engine.FindByPath(row + "/Team").transform.childCount);
            Program.Execute($"click {row}");
            Program.Execute("wait 3");
            // The hall of fame shows the localized rounds label, a space, and the entry's wave
            // count.
            Assert.Equal($"{"ui_honor_stats_rounds".Loc()} {entry.WavesPlayed}", Text("Canvas/LobbyPanel/HistoryTab/HallOfFame/Stats/Waves"));
            // The hall of fame repeats the timestamp shown on the row.
            Assert.Equal(Text(row + "/Timestamp"), Text("Canvas/LobbyPanel/HistoryTab/HallOfFame/Timestamp"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WinningAMapRaisesTheUnlockWithTheNextLevelsIndexAndItsQuestCountsIt()
        {
            OpenHub();
            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1); // EmberPeak (level 1) opens
            StartHonorRun(level: 1);
            var unlocked = new System.Collections.Generic.List<int>();
            // Subscribing after the run has started records only the unlocks raised by this run's
            // victory.
            BattleEventBus.Instance.OnHonorLevelUnlocked += unlocked.Add;
            SkipWavesToVictory();
            Assert.Equal(new[] { 2 }, unlocked);   // Jade Temple's index, not the difficulty the win unlocks (1)
            Assert.Contains("quest_unlock_honor", SaveManager.Instance.CurrentProfile.CompletedProfileQuests);
        }

        [Fact]
        public void ContinuePressedWhileTheVictoryScreenFadesInLeavesNoScreenOverTheGame()
        {
            StartHonorRun();
            SkipWavesToVictory();
            // The victory screen's visibility is read from its CanvasGroup alpha.
            var screen = Engine.FindByPath("Canvas/HonorMatchEnd").GetComponent<CanvasGroup>();
            Assert.True(Engine.RunUntil(() => screen.alpha > 0f, 5f));
            // Continue is pressed as soon as alpha rises above zero, while the fade-in is still
            // running.
            Program.Execute("click Canvas/HonorMatchEnd/ContinueButton");
            Engine.RunSeconds(1f);
            // One second later alpha must be 0, so the interrupted fade-in does not bring the
            // screen back.
            Assert.Equal(0f, screen.alpha);
        }

        [Fact]
        public void TheEventIndicatorShowsTheEventThatTheNextWaveTriggersAgain()
        {
            StartHonorRun();
            Loop.DevSkipWave();   // wave 2 clears wave 1's Monsoon and triggers Monsoon again
            // Wave 2 at rest, plus a second for the indicator, shows the same event as
            // PreWaveEventSystem.
            Assert.True(Engine.RunUntil(() => Loop.CurrentWave == 2 && AtRest, 60f));
            Engine.RunSeconds(1f);
            var indicator = ActiveEventIndicator.Instance;
            Assert.True(indicator.gameObject.activeSelf && indicator.IsVisible);
            Assert.Equal(PreWaveEventSystem.Instance.CurrentEvent, indicator.CurrentEvent);
        }

        [Fact]
        public void LockedMapAndDifficultyStartOnlyOnceProgressionUnlocksThem()
        {
            // ClickLevel returns false when the level refuses to start. A locked level shows its
            // requirement text.
            Assert.False(ClickLevel(1), "EmberPeak needs BambooGrove beaten on Hard");
            Assert.NotEmpty(Engine.FindByPath(Carousel + "Content/Slot_1/HonorLevelCard(Clone)/Requirement").GetComponent<TMPro.TMP_Text>().text);
            // The first difficulty step on BambooGrove is refused before any progression exists.
            Assert.False(ClickLevel(0, difficultySteps: 1), "Hard needs BambooGrove beaten on Normal");

            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1); // a victory on Normal
            // After progression 1, Hard starts and the run saves difficulty index 1.
            Assert.True(ClickLevel(0, difficultySteps: 1));
            Assert.Equal(1, SaveManager.Instance.CurrentRun.CurrentDifficultyIndex);

            // The same progression also opens level 1. The run enters AdvisorSelection in Honor
            // mode.
            Assert.True(ClickLevel(1));
            Assert.Equal(1, SaveManager.Instance.CurrentRun.CurrentHonorLevelIndex);
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.AdvisorSelection, 5f));
            Assert.True(Loop.IsHonorMode);
        }

        [Fact]
        public void StartWithShieldRelicShieldsThePlayerUnitsWhenCombatStarts()
        {
            StartHonorRun();
            // AddRelicById returns true when the relic is granted.
            Assert.True(RelicManager.Instance.AddRelicById("dawn_shield")); // as an oracle gift or quest reward grants it
            PlayRound();
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 30f));
            // One frame after Combat begins lets the start-of-combat effects apply.
            Engine.Step();
            // Summoned units are excluded because they appear after the start and get no shield.
            var units = BattleManager.Instance.GetAllUnits().Where(u => u.Team == Team.Player && u.GetComponent<Forge.Core.Abilities.SummonedUnit>() == null).ToList();   // a summon comes after the start
            Assert.NotEmpty(units);
            // Each player unit's shield maximum is 30% of its MaxHealth, compared to one decimal
            // place.
            foreach (var unit in units)
                Assert.Equal(unit.MaxHealth * 0.3f, StatusEffectSystem.Instance.GetActiveShield(unit).MaxShield, 1);
        }

        [Fact]
        public void OracleBlessingExpiresAfterItsCombatsWhileAPermanentOneStays()
        {
            StartHonorRun();
            // The first oracle in the run config supplies both choices, which are taken directly
            // without the oracle screen.
            var oracle = HonorEventSystem.Instance.RunConfig.AvailableOracles[0];
            OracleManager.Instance.ProcessOracleChoice(oracle.Choices[0]); // Fúria Passageira: 1 combate
            OracleManager.Instance.ProcessOracleChoice(oracle.Choices[1]); // Pele de Ferro: permanente
            // While both blessings are active, BonusAttack totals 0.25 and the relic bar shows two
            // icons.
            Assert.Equal(0.25f, HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.BonusAttack), 3);
            Assert.Equal(2, RelicBarIcons);

            PlayRound();
            // By the time wave 2 reaches rest, one combat has passed, and one more frame lets
            // expiry run.
            Assert.True(Engine.RunUntil(() => Loop.CurrentWave == 2 && AtRest, 120f));
            Engine.Step();
            // Only iron_skin remains, BonusAttack falls to 0, and the bar shows one icon.
            Assert.Equal("iron_skin", OracleManager.Instance.ActiveBlessings.Single().Blessing.BlessingId);
            Assert.Equal(0f, HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.BonusAttack));
            Assert.Equal(1, RelicBarIcons);
        }

        [Fact]
        public void HardDeathPenaltyCostsADeadChildItsPointsUnlessItsBondIsFull()
        {
            OpenHub();
            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1);
            StartHonorRun(difficultySteps: 1);
            // A Hard run turns the death penalty on.
            Assert.True(HonorEventSystem.Instance.IsDeathPenaltyEnabled);

            // Two returned bench units (hand cards with their state), bond 0 and full bond
            var child = Resources.Load<UnitStatsSO>("Units/FireChild");
            // SavedUnit carries the unit's state into the hand card. Both cards hold 7 Fire points
            // and differ only in bond level.
            PlayerHandController.Instance.AddCardToHand(child, false, new SavedUnit { UnitStatsId = "FireChild", PointsFire = 7, BondLevel = 0 });
            PlayerHandController.Instance.AddCardToHand(child, false, new SavedUnit { UnitStatsId = "FireChild", PointsFire = 7, BondLevel = 5 });
            Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            foreach (var slot in new[] { "Bench/Slot0", "Bench/Slot2" })
                foreach (var line in new[] { "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag " + slot, "up " + slot })
                    Program.Execute(line);
            Engine.RunSeconds(1f);
            // Sorting by bond puts the bond-0 unit first and the bond-5 unit second.
            var units = BattleManager.Instance.GetAllUnits().Where(u => u.Team == Team.Player).OrderBy(u => u.EvolutionData.BondLevel).ToList();
            Assert.Equal(2, units.Count);
            Assert.All(units, u => Assert.Equal(7, u.EvolutionData.Points.Fire));

            // Both died in the last battle (UnitEntity marks the penalty); it is paid when the next Setup begins
            foreach (var unit in units) unit.EvolutionData.HasPendingDeathPenalty = true;
            // Going back to the shop and closing it again starts a new Setup, which is when
            // pending penalties are paid.
            Program.Execute("click Canvas/SetupPanel/BackToShopButton");
            Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            Assert.Equal(4, units[0].EvolutionData.Points.Fire); // Child: 3 points at bond 0
            Assert.Equal(7, units[1].EvolutionData.Points.Fire); // full bond protects
            // The flag is cleared on both units, including the protected one, so the penalty is
            // not paid twice.
            Assert.All(units, u => Assert.False(u.EvolutionData.HasPendingDeathPenalty));
        }

        [Fact]
        public void DemoBlockListLocksAnUnlockedLevelAndTheThanksPanelShowsOnce()
        {
            // A demo build: its own Resources with a non-Full DemoConfig that blocks EmberPeak
            string resources = Path.Combine(DataPath, "Resources");
            // Copies every resource into a folder under DataPath so the demo config can be changed
            // without touching the shared resources.
            foreach (var file in Directory.GetFiles(Engine.ResourcesPath, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(resources, Path.GetRelativePath(Engine.ResourcesPath, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Overwrites DemoConfig with a Demo-mode config whose block list names EmberPeak.
            File.WriteAllText(Path.Combine(resources, "Demo", "DemoConfig.json"),
                "{\"$type\": \"Forge.Core.Data.Demo.DemoConfigSO\", \"CurrentMode\": \"Demo\", \"BlockedLevels\": [\"HonorMode/Levels/EmberPeak\"]}");
            // The engine reads resources from the copy from here on, before the hub opens and
            // loads them.
            Engine.ResourcesPath = resources;

            OpenHub();
            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1); // EmberPeak's own condition is met
            // EmberPeak is refused even though its progression condition is met. Its requirement
            // text is empty, and a demo lock overlay is shown instead, while BambooGrove has no
            // overlay.
            Assert.False(ClickLevel(1));
            var card = Engine.FindByPath(Carousel + "Content/Slot_1/HonorLevelCard(Clone)");
            Assert.Empty(card.transform.Find("Requirement").GetComponent<TMPro.TMP_Text>().text);
            Assert.NotNull(card.GetComponentInChildren<DemoLockOverlay>());
            Assert.Null(Engine.FindByPath(Carousel + "Content/Slot_0/HonorLevelCard(Clone)").GetComponentInChildren<DemoLockOverlay>());
            // The level database's available levels leave out the blocked level.
            Assert.Equal(new[] { "BambooGrove" }, Resources.Load<Forge.Core.Data.HonorMode.HonorLevelDatabaseSO>("HonorMode/HonorLevelDatabase")
                .GetAvailableLevels().Select(l => l.LevelName));

            // The end of the demo thanks the player once per profile
            Assert.True(DemoThanksPanelUI.ShowIfNeeded(null));
            Assert.NotNull(Object.FindFirstObjectByType<DemoThanksPanelUI>());
            Assert.False(DemoThanksPanelUI.ShowIfNeeded(null));
        }
    }
}
