using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh scene, built by the host's code, in a save folder of its own.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string SaveFolder = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));

        public Game(Action<string> prepareSave = null, bool simulate = false)
        {
            Directory.CreateDirectory(SaveFolder);
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", SaveFolder);
            prepareSave?.Invoke(SaveFolder);
            EngineLoop.Reset();
            UnityEngine.Random.InitState(7);
            Host.Program.Boot(simulate);
        }

        public static Game FromSave(string json) =>
            new Game(folder => File.WriteAllText(Path.Combine(folder, "PlayerData.json"), json));

        public JObject Saved()
        {
            Do("quit");
            return JObject.Parse(File.ReadAllText(Path.Combine(SaveFolder, "PlayerData.json")));
        }

        public string Do(params string[] lines)
        {
            var output = "";
            foreach (var line in lines) output += Host.Program.Execute(line);
            return output;
        }

        public void Dispose()
        {
            // A process start clears the game's statics; one test process keeps them, so a boss fight or session left open is closed here.
            BossFightRuntime.End();
            StateManager.SessionData = null;
            EngineLoop.Reset();
            Directory.Delete(SaveFolder, true);
        }
    }
}
