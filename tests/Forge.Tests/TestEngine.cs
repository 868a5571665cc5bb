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

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
