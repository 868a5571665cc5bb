/*
 * Plays the Gameplay scene with typed commands to check which phases allow a pause and that Save
 * and Quit writes a run that a fresh Program.Start restores exactly. It also checks that
 * abandoning a run removes its save and that the developer console runs typed commands. RunState
 * folds wave, gold, hand, board, shop and lobby players into one string, so a save is verified by
 * comparing the string taken before quitting with the one taken after reloading. Most tests end by
 * asserting that Engine.Exceptions is empty, so an exception logged anywhere in the flow also
 * fails them.
 */
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Lobby;
using Forge.Player;
using Forge.View.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Pause and the pause menu, save-and-quit and the restored run, the developer console: from the Gameplay scene with typed commands.</summary>
    public class PauseSaveConsoleTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;
        static bool Paused => PauseManager.Instance.IsPaused;

        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }

        /// <summary>
        /// The first shop card is bought, the shop is closed, and the card is pressed, dragged and
        /// released on the given slot, in that order.
        /// </summary>
        static void BuyAndPlace(string slot) => Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton",
            "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag " + slot, "up " + slot);

        [Fact]
        public void PauseOnlyInShoppingSetupAndCombatAndThePhaseEndsIt()
        {
            StartLobbyMatch();
            Type("key Escape");
            Assert.True(Paused);
            Assert.Contains("Canvas/PauseMenu/Panel/Content/ResumeButton", ScreenText.Describe());
            Type("click Canvas/PauseMenu/Panel/Content/ResumeButton");
            Assert.False(Paused);
            Assert.DoesNotContain("PauseMenu/Panel", ScreenText.Describe());

            BuyAndPlace("Bench/Slot0");
            Type("key Escape");
            Assert.True(Paused);
            // The battle is started while the game is paused; the move to BattleIntro clears the
            // pause.
            Type("click Canvas/SetupPanel/StartBattleButton");
            Assert.Equal(GamePhase.BattleIntro, Loop.CurrentPhase);
            Assert.False(Paused);                                 // the phase that allows no pause ends it
            Type("key Escape");
            Assert.False(Paused);

            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 20f));
            // During Combat the gamepad's east button pauses as Escape does; the two steps let
            // that input be read.
            StandInGamepad.Press("buttonEast");
            Engine.Step(2);
            Assert.True(Paused);
            Engine.RunSeconds(10f);
            Assert.Equal(GamePhase.Combat, Loop.CurrentPhase);   // the battle waits while paused

            Type("key Escape");
            Assert.False(Paused);
            // The 60 s bound covers the whole fight running on to Resolution, where Escape is
            // refused again.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Resolution, 60f));
            Type("key Escape");
            Assert.False(Paused);
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Board entries read as unit name plus "+" and total evolution points, for example name+2,
        /// or "-" for an empty unlocked slot. Empty shop slots also read "-", so slot order and
        /// empty places both count when two summaries are compared.
        /// </summary>
        static string RunState()
        {
            var hand = PlayerHandController.Instance.GetHandSnapshot().Select(c => c.UnitStatsId);
            var board = SlotManager.Instance.GetUnlockedSlots().Select(s => s.IsOccupied ? s.Occupant.UnitEntity.Stats.name + "+" + s.Occupant.UnitEntity.EvolutionData.Points.Total : "-");
            var shop = ShopManager.Instance.GetShopSlotSnapshot().Select(s => s.IsEmpty ? "-" : s.UnitStatsId);
            var players = LobbyManager.Instance.Players.Select(p => $"{p.PlayerName}:{p.CurrentHealth}");
            return $"wave {Loop.CurrentWave} | gold {CurrencyManager.Instance.CurrentGold} | hand {string.Join(",", hand)} | board {string.Join(",", board)}"
                + $" | shop {string.Join(",", shop)} | players {string.Join(",", players)}";
        }

        [Fact]
        public void SaveAndQuitThenStartAgainRestoresTheRun()
        {
            Engine.LoadScene("Gameplay");
            SaveManager.Instance.CreateNewProfile(1, "");   // the profile screen, for an empty slot
            // Loop is null until the scene's loop manager exists, so the predicate checks for null
            // before reading the phase.
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.Shopping, 5f));
            BuyAndPlace("Bench/Slot0");
            Type("click Canvas/SetupPanel/StartBattleButton");
            // Waits through the first battle until the loop is back in Shopping on wave 2; 120 s
            // bounds the whole fight.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping && Loop.CurrentWave == 2, 120f));
            // Two shop cards are bought by index and one is placed on the fourth bench slot. The
            // loop then sits in Setup, the phase in which the save is taken.
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)[1]", "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)[2]", "click Canvas/ShopPanel/ShopHand/CloseButton",
                "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot3", "up Bench/Slot3");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            string saved = RunState();

            // Save and Quit is reached through the pause menu's Quit button and then its confirm
            // panel; the waits let each panel open.
            Type("key Escape", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 0.5", "click Canvas/PauseMenu/QuitConfirm/QuitPanel/SaveAndQuitButton", "wait 1");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Empty(Engine.Exceptions);

            // Started again with the same data folder
            Program.Start(seed: 2, dataPath: DataPath);
            Engine.LoadScene("Gameplay");
            SaveManager.Instance.LoadProfile(1);             // the profile screen, for a used slot
            Assert.True(SaveManager.Instance.HasActiveRun());
            // The restored run comes back in Setup, the phase it was saved in, rather than
            // starting again at Shopping.
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.Setup, 5f));
            Assert.Equal(saved, RunState());

            Type("click Canvas/SetupPanel/StartBattleButton");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping && Loop.CurrentWave == 3, 120f), "the restored run did not play on");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AbandoningTheRunDeletesTheSave()
        {
            Engine.LoadScene("Gameplay");
            SaveManager.Instance.CreateNewProfile(1, "");
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.Shopping, 5f));
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.True(SaveManager.Instance.HasActiveRun());   // autosaved on entering Setup

            // Abandoning takes a second confirmation on its own panel before the run is dropped.
            Type("key Escape", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 0.5", "click Canvas/PauseMenu/QuitConfirm/QuitPanel/AbandonButton", "wait 0.5",
                "click Canvas/PauseMenu/QuitConfirm/AbandonPanel/ConfirmButton", "wait 1");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.False(SaveManager.Instance.HasActiveRun());
            // Reading the profile again shows the run is still gone afterwards, not only right
            // after the abandon.
            SaveManager.Instance.LoadProfile(1);
            Assert.False(SaveManager.Instance.HasActiveRun());
        }

        [Fact]
        public void ConsoleTakesTypedCommandsOnReturn()
        {
            StartLobbyMatch();
            int gold = CurrencyManager.Instance.CurrentGold;
            // F1 opens the console; the typed text goes into its input and Return runs it.
            Type("key F1", "type addgold 50", "key Return");
            Assert.Equal(gold + 50, CurrencyManager.Instance.CurrentGold);

            // "skip" ends Shopping and moves the loop on to Setup.
            Type("type skip", "key Return");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);

            // A non-numeric amount leaves gold unchanged. The console shows its error text on
            // screen, and the empty Exceptions list shows nothing was thrown.
            Type("type addgold abc", "key Return");
            Assert.Equal(gold + 50, CurrencyManager.Instance.CurrentGold);
            Assert.Contains("(OnGUI) Erro ao executar comando", ScreenText.Describe());
            Assert.Empty(Engine.Exceptions);
        }
    }
}
