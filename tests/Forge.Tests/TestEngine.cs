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

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
