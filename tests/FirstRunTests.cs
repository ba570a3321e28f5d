/*
 * Plays the first run from an empty save. The menu's Play button and the tutorial start a session,
 * and the mouse is moved over mobs until enough are killed. The checks then read the session
 * summary, the live coin balance and the saved profile.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Utils.Coins;
using Xunit;

namespace Tests
{
    public class FirstRunTests
    {
        static Game StartFirstRun()
        {
            var game = new Game();
            game.Do("call MenuPopup.PlayButton", "run 3", "call TutorialPopup.OnButtonClick", "run 3");
            return game;
        }

        static void HuntMobs(Game game, int kills)
        {
            // Makes at most 40 moves of half a second each and stops early once the session counts
            // the wanted kills, so it may return short of them.
            for (int i = 0; i < 40 && StateManager.SessionData.GatheredKills < kills; i++)
            {
                // First throws if no active, living mob is left, which fails the test.
                var mob = Object.FindObjectsOfType<Mob>().First(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die);
                var screen = StateManager.cameraController.cam.WorldToScreenPoint(mob.transform.position);
                game.Do($"mouse {screen.x} {screen.y}", "run 0.5");
            }
        }

        [Fact]
        public void FirstRunEndsInASummaryAndTheHubWithTheCoinsSaved()
        {
            using var game = StartFirstRun();
            HuntMobs(game, 3);
            // Thirty more seconds bring the run to its end and the summary up.
            var summary = game.Do("run 30", "show SessionEndPopup");
            var kills = StateManager.SessionData.GatheredKills;
            Assert.True(kills > 0);
            var looted = StateManager.SessionData.loots.Single(l => l.type == CoinType.Bronze).value;
            Assert.True(looted > 0);
            Assert.Contains($"{kills} skeletons slain", summary);
            Assert.Contains($"+{StateManager.SessionData.GatheredEXP} EXP", summary);

            // Upgrade leaves the summary for the hub, and quit writes the save, so the file holds
            // the bronze the run looted.
            game.Do("call SessionEndPopup.Upgrade", "run 2", "quit");
            var saved = File.ReadAllText(Path.Combine(game.SaveFolder, "PlayerData.json"));
            var data = JsonUtils.ToDeSerialize<PlayerData>(saved);
            Assert.Equal(looted, data.Coins.Single(c => c.type == CoinType.Bronze).value);
            Assert.True(data.isTutorialDone);
        }

        [Fact]
        public void EscapeEndsTheRunEarlyAndStillCreditsTheLoot()
        {
            using var game = StartFirstRun();
            HuntMobs(game, 2);
            // Escape ends the run early, yet the summary must be shown rather than hidden, and the
            // bronze balance must already equal the loot.
            var summary = game.Do("key Escape", "run 4", "show SessionEndPopup");
            var looted = StateManager.SessionData.loots.Single(l => l.type == CoinType.Bronze).value;
            Assert.True(looted > 0);
            Assert.DoesNotContain("SessionEndPopup(Clone) (hidden)", summary);
            Assert.Equal(looted, CoinExtension.GetCoinValue(CoinType.Bronze));
        }
    }
}
