using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Forge.Tests
{
    /// <summary>Starts the stand-in as the player does, with a fresh data folder per test.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "forge-tests", Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            UnityEngine.Debug.WriteToConsole = false;
            Forge.Player.Program.Start(seed: 1, dataPath: DataPath);
        }

        /// <summary>Loads the Gameplay scene as the player does and runs it to the first Shopping phase.</summary>
        protected static void StartLobbyMatch()
        {
            Engine.LoadScene("Gameplay");
            Assert.True(Engine.RunUntil(() => Forge.Core.Systems.GameLoopManager.Instance != null
                && Forge.Core.Systems.GameLoopManager.Instance.CurrentPhase == Forge.Core.Enums.GamePhase.Shopping, 5f));
        }

        /// <summary>The main menu up to the lobby hub: creates a profile in the first slot the first time, as typed.</summary>
        protected static void OpenHub()
        {
            Engine.LoadScene(Forge.Player.Scenes.First);
            if (Forge.Core.Systems.SaveManager.Instance.CurrentProfile == null)
                foreach (var line in new[] { "wait 1", "click Canvas/MainPanel/PlayButton", "wait 1", "click Canvas/ProfilePanel/Slots/ProfileSlot(Clone)[0]", "wait 1",
                             "click Canvas/ProfilePanel/IconSelectionPanel/Grid/ProfileIconButton(Clone)[0]", "click Canvas/ProfilePanel/IconSelectionPanel/ConfirmButton" })
                    Forge.Player.Program.Execute(line);
            Forge.Player.Program.Execute("wait 1");
        }

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
