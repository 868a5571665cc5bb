using System;
using System.IO;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Player;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Forge.Tests
{
    /// <summary>Starts the stand-in as the player does, with a fresh data folder per test.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own empty
        /// folder.
        /// </summary>
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "forge-tests", Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            UnityEngine.Debug.WriteToConsole = false;
            // The fixed seed keeps every start the same, which the exact gold and card counts in
            // the tests rely on.
            Program.Start(seed: 1, dataPath: DataPath);
        }

        /// <summary>Loads the Gameplay scene as the player does and runs it to the first Shopping phase.</summary>
        protected static void StartLobbyMatch()
        {
            Engine.LoadScene("Gameplay");
            Assert.True(Engine.RunUntil(() => GameLoopManager.Instance != null
                && GameLoopManager.Instance.CurrentPhase == GamePhase.Shopping, 5f));
        }

        /// <summary>The main menu up to the lobby hub: creates a profile in the first slot the first time, as typed.</summary>
        protected static void OpenHub()
        {
            Engine.LoadScene(Scenes.First);
            // The profile is created only once per data folder. Later calls in the same test go
            // straight to the hub.
            if (SaveManager.Instance.CurrentProfile == null)
                foreach (var line in new[] { "wait 1", "click Canvas/MainPanel/PlayButton", "wait 1", "click Canvas/ProfilePanel/Slots/ProfileSlot(Clone)[0]", "wait 1",
                             "click Canvas/ProfilePanel/IconSelectionPanel/Grid/ProfileIconButton(Clone)[0]", "click Canvas/ProfilePanel/IconSelectionPanel/ConfirmButton" })
                    Program.Execute(line);
            Program.Execute("wait 1");
        }

        /// <summary>Opens the hub's carousel (a profile in the first slot), raises the difficulty, clicks a map's card; true if a run started.</summary>
        protected static bool ClickLevel(int level, int difficultySteps = 0)
        {
            OpenHub();
            if (Engine.FindByPath("Canvas/LobbyPanel/PlayTab/ResumeRun", false) != null)
                Program.Execute("click Canvas/LobbyPanel/PlayTab/ResumeRun/AbandonButton"); // the hub offers the last run first
            for (int i = 0; i < difficultySteps; i++) Program.Execute("click Canvas/LobbyPanel/PlayTab/Carousel/Difficulty/NextButton");
            // A click on a card centres its map; a click on the centred card starts it
            for (int i = 0; i < 2 && GameLoopManager.Instance == null; i++)
            {
                Program.Execute($"click Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_{level}/HonorLevelCard(Clone)");
                // The wait's result is ignored. The final null check reports whether a run
                // started.
                Engine.RunUntil(() => GameLoopManager.Instance != null, 2f); // through the loading screen
            }
            return GameLoopManager.Instance != null;
        }

        /// <summary>Starts a run on a map from the carousel to its pick (the advisor hand; on Hard the draft), then, unless told not to,
        /// picks as typed (the first advisor, or the draft's first three synergies) up to the first shop.</summary>
        protected static void StartHonorRun(int difficultySteps = 0, int level = 0, bool pick = true)
        {
            Assert.True(ClickLevel(level, difficultySteps));
            Assert.True(Engine.RunUntil(() => GameLoopManager.Instance.CurrentPhase == GamePhase.AdvisorSelection, 5f));
            Program.Execute("wait 1");
            if (!pick) return;
            if (Engine.FindByPath("Canvas/DraftSelection/Panel", false) != null) // Hard drafts its advisor and three synergies
                foreach (var path in new[] { "SynergyGrid/DraftSynergySlot(Clone)[0]", "SynergyGrid/DraftSynergySlot(Clone)[1]", "SynergyGrid/DraftSynergySlot(Clone)[2]", "StartButton" })
                    Program.Execute("click Canvas/DraftSelection/Panel/" + path);
            else Program.Execute("click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => GameLoopManager.Instance.CurrentPhase == GamePhase.Shopping, 5f));
        }

        /// <summary>
        /// Runs after every test. The engine's static state is shared between tests, which is why
        /// the assembly turns parallel runs off.
        /// </summary>
        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
