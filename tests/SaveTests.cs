/*
 * Checks the save lifecycle from the menu. PlayedSave builds a profile through the game's own
 * calls, exits so the game writes it, and returns the JSON. The tests load that text, or one
 * written by hand, into a new Game and check the menu, the hub, the file on disk and the live
 * state.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utils.Coins;
using Xunit;

namespace Tests
{
    /// <summary>Continue, save, load, migrate and recover a save, from the start.</summary>
    public class SaveTests
    {
        static string SavePath(Game game) => Path.Combine(game.SaveFolder, "PlayerData.json");

        /// <summary>A profile whose tutorial is done and that holds 1234 bronze and a Ranger in the party, saved by the game itself.</summary>
        static string PlayedSave(bool ascensionTreeUnlocked = false)
        {
            using var game = new Game();
            StateManager.PlayerData.isTutorialDone = true;
            StateManager.PlayerData.AscensionTreeUnlocked = ascensionTreeUnlocked;
            CoinType.Bronze.SetCoinBalance(1234);
            GuildExtension.UnlockPartySlot();
            GuildExtension.UnlockHero(HeroType.Ranger);
            GuildExtension.AssignHeroToFirstEmptySlot(HeroType.Ranger);
            // Changes made through these calls are not yet in the file, because it is written on
            // exit.
            Assert.DoesNotContain("1234", File.ReadAllText(SavePath(game)));
            game.Do("call MenuPopup.ExitButton");
            Assert.True(EngineLoop.QuitRequested);
            // Saving leaves no temporary file beside PlayerData.json.
            Assert.False(File.Exists(SavePath(game) + ".tmp"));
            // The text is read before the using block disposes the game and deletes its folder.
            return File.ReadAllText(SavePath(game));
        }


        [Fact]
        public void ExitSavesAndTheNextStartContinuesToTheHubWithTheSavedCoinsAndParty()
        {
            using var game = Game.FromSave(PlayedSave());
            // The exact line, with no hidden mark after it, shows that the Continue button is
            // visible.
            Assert.Contains("  continueButton\n", game.Do("show MenuPopup"));
            var hub = game.Do("call MenuPopup.ContinueButton", "run 1", "show UpgradePopup");
            // The 1234 bronze is shown in short form as 1.23K.
            Assert.Contains("Value: \"1.23K\"", hub);
            Assert.Contains("RangerAvatar(Clone)", hub);
            Assert.Equal(1234, CoinType.Bronze.GetCoinValue());
        }

        [Fact]
        public void ContinueGoesToTheAscensionTreeWhenItIsUnlocked()
        {
            using var game = Game.FromSave(PlayedSave(ascensionTreeUnlocked: true));
            game.Do("call MenuPopup.ContinueButton", "run 1");
            Assert.False(Viewers.IsNull(ViewerType.AscensionTreePopup));
            Assert.True(Viewers.IsNull(ViewerType.UpgradePopup));
            Assert.Contains("no live MenuPopup", game.Do("show MenuPopup"));
        }

        [Fact]
        public void AnOlderSaveIsMigratedAndSavedWithTheNewVersion()
        {
            using var game = Game.FromSave("{ \"ApplicationVersion\": \"1.0.8\", \"isTutorialDone\": true, \"Party\": [1]," +
                                   " \"Heroes\": [ { \"heroType\": 1, \"level\": 4, \"resetCount\": 3, \"blessings\": [] } ] }");
            // The migrated file is already on disk once the game has booted, before any command.
            var saved = JObject.Parse(File.ReadAllText(SavePath(game)));
            Assert.Equal(Application.version, (string)saved["ApplicationVersion"]);
            // Migration raises resetCount from 3 to 6 and records the hero in the codex.
            Assert.Equal(6, (int)saved["Heroes"][0]["resetCount"]);
            Assert.Equal(new[] { 1 }, saved["Codex"]["Heroes"].Select(h => (int)h));
            Assert.NotEmpty(saved["SharedValues"]);
            Assert.Contains("  continueButton\n", game.Do("show MenuPopup"));
        }

        [Fact]
        public void ACorruptSaveIsMovedAsideAndAFreshProfileStarts()
        {
            const string corrupt = "{ \"ApplicationVersion\": \"1.1.3\", \"Coins\": [ {";
            using var game = Game.FromSave(corrupt);
            // Single requires exactly one backup, and it must hold the corrupt text unchanged.
            var backup = Directory.GetFiles(game.SaveFolder, "PlayerData.invalid-*.json").Single();
            Assert.Equal(corrupt, File.ReadAllText(backup));
            var fresh = JObject.Parse(File.ReadAllText(SavePath(game)));
            Assert.False((bool)fresh["isTutorialDone"]);
            // The fresh profile has no finished tutorial, so Continue is hidden.
            Assert.Contains("continueButton (hidden)", game.Do("show MenuPopup"));
        }

        [Fact]
        public void PlayOnAFinishedTutorialAsksFirstExitKeepsTheSaveContinueWipesIt()
        {
            using var game = Game.FromSave(PlayedSave());
            Assert.Contains("Start a new game?", game.Do("call MenuPopup.PlayButton", "run 0.5", "show NewGamePopup"));
            // Exit closes the prompt and leaves the saved 1234 bronze in place.
            game.Do("call NewGamePopup.Exit", "run 0.5");
            Assert.True(Viewers.IsNull(ViewerType.NewGamePopup));
            Assert.Contains("1234", File.ReadAllText(SavePath(game)));

            // Continue starts a new game: the tutorial and bronze are reset, the file loses the
            // old balance, and a session timer shows the run has begun.
            game.Do("call MenuPopup.PlayButton", "run 0.5", "call NewGamePopup.Continue", "run 2");
            Assert.False(StateManager.PlayerData.isTutorialDone);
            Assert.Equal(0, CoinType.Bronze.GetCoinValue());
            Assert.DoesNotContain("1234", File.ReadAllText(SavePath(game)));
            Assert.False(Viewers.IsNull(ViewerType.SessionTimerPopup));
        }
    }
}
