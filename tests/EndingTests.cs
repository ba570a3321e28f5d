/*
 * Tests the ending finale started from the hub button. With skill 1110 the finale plays and is
 * fought through to the ending popup, and Keep Playing returns to the hub and saves completion;
 * with 1100 nothing starts. Hub builds a save with the given skill list and one hero in the party.
 * FightThroughTheFinale polls every 0.5 s for at most 200 rounds, 100 s of game time, moving the
 * pointer onto the first live mob.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EndingTests
    {
        static Game Hub(string skills)
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Skills\":[" + skills +
                "],\"Heroes\":[{\"heroType\":1,\"blessings\":[]}],\"Party\":[1],\"Coins\":[{\"type\":1,\"value\":100},{\"type\":7,\"value\":0}]}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }

        // Hovers the weapon over the finale's enemies, room after room, until the ending popup opens.
        static string FightThroughTheFinale(Game game)
        {
            for (int i = 0; i < 200; i++)
            {
                var popup = game.Do("show EndingSequencePopup");
                // Returns the popup's dumped text as soon as it exists.
                if (!popup.StartsWith("no live")) return popup;
                // With no live mob the pointer stays where it was, and time still runs.
                var mob = Object.FindObjectsOfType<Mob>().FirstOrDefault(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die);
                if (mob != null)
                {
                    var screen = StateManager.cameraController.cam.WorldToScreenPoint(mob.transform.position);
                    game.Do($"mouse {screen.x} {screen.y}");
                }
                game.Do("run 0.5");
            }
            return game.Do("show EndingSequencePopup");
        }

        [Fact]
        public void TheFinaleRunsToTheEndingPopupAndKeepPlayingSavesItsCompletion()
        {
            using var game = Hub("{\"type\":1110,\"level\":0}");
            Assert.Contains("EndingButton\n", game.Do("show UpgradePopup"));
            game.Do("call EndingFinaleSkillButton.OnClick", "run 1");
            Assert.True(Object.FindObjectOfType<EndingFinaleController>().IsPlaying);

            var popup = FightThroughTheFinale(game);
            Assert.Contains("KeepPlayingButton", popup);
            // By the time the ending popup shows, the finale runtime is no longer active.
            Assert.False(EndingFinaleRuntime.IsActive);

            var hub = game.Do("call EndingSequencePopup.KeepPlayingButton", "run 3", "show UpgradePopup");
            // Once the ending is completed, the hub hides its ending button.
            Assert.Contains("EndingButton (hidden)", hub);
            game.Do("quit");
            var save = JObject.Parse(File.ReadAllText(Path.Combine(game.SaveFolder, "PlayerData.json")));
            Assert.True((bool)save["EndingSequenceCompleted"]);
        }

        [Fact]
        public void WithoutTheSkillTheEndingButtonDoesNothing()
        {
            using var game = Hub("{\"type\":1100,\"level\":0}");
            game.Do("call EndingFinaleSkillButton.OnClick", "run 2");
            // The controller exists but does not play, and the hub still shows its PlayButton.
            Assert.False(Object.FindObjectOfType<EndingFinaleController>().IsPlaying);
            Assert.Contains("PlayButton", game.Do("show UpgradePopup"));
        }
    }
}
