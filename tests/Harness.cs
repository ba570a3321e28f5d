using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh scene, built by the host's code, in a save folder of its own.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string SaveFolder = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));

        public Game(Action<string> prepareSave = null)
        {
            Directory.CreateDirectory(SaveFolder);
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", SaveFolder);
            prepareSave?.Invoke(SaveFolder);
            EngineLoop.Reset();
            Host.Program.Boot();
        }

        public string Do(params string[] lines)
        {
            var output = "";
            foreach (var line in lines) output += Host.Program.Execute(line);
            return output;
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            Directory.Delete(SaveFolder, true);
        }
    }
}
