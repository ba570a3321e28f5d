/*
 * Checks ascension end to end through Game.Do. The tests cover the confirm popup's token reward,
 * what the reset clears and keeps, the gate on a second ascension, buying nodes and finalizing,
 * and the tier-1 boss fight with a hero and through its portal wave. Hub splices each test's JSON
 * fragment into a shared base save and continues into the hub. Results are read back from
 * game.Saved() as JSON and compared field by field.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AscensionTests
    {
        // The ascension tree fills the screen; a node at (x, y) in it sits at (960 + x, 540 + y). The hub's ascension tab is at (1460, 1020).
        const string FortunesFavor = "mouse 960 540", TwinCoinage = "mouse 1120 540", BattleHardened = "mouse 960 380";

        static Game Hub(string save)
        {
            // The fragment sits between the base fields and the closing brace, so it must start
            // and end without a comma.
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1]," + save + "}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }


        [Fact]
        public void AscendingResetsTheRunKeepsNodesCodexAndTotalsAndPaysTokens()
        {
            using var game = Hub("\"Skills\":[{\"type\":10,\"level\":0},{\"type\":500,\"level\":2}],\"Coins\":[{\"type\":1,\"value\":900},{\"type\":8,\"value\":3}]," +
                "\"AscensionNodes\":[{\"type\":10,\"isPurchased\":true}],\"AscensionValues\":[{\"type\":12,\"value\":10}],\"PlayerTutorials\":[1]," +
                "\"Statistics\":{\"TotalEnemiesKilled\":77,\"SessionsPlayed\":4},\"Codex\":{\"Enemies\":[1,2]}");
            // Opens the confirm popup from the hub; for this save its text promises 12 tokens.
            game.Do("call UpgradePopup.Ascension", "run 0.5");
            Assert.Contains("Blessings: \"You receive 12 ascension tokens.\"", game.Do("show AscensionConfirmPopup"));
            // Confirming ascends and opens the ascension tree, whose FinalizeButton shows the tree
            // is up.
            game.Do("call AscensionConfirmPopup.OnYesButtonClicked", "run 2");
            Assert.Contains("FinalizeButton", game.Do("show AscensionTreePopup"));
            var save = game.Saved();
            Assert.Equal(1, (int)save["AscensionCount"]);
            Assert.True((bool)save["AscensionTreeUnlocked"]);
            // Tokens, the coin of type 8, go from 3 to 15: the 3 held plus the 12 promised.
            Assert.Equal(15, (long)save["Coins"].First(c => (int)c["type"] == 8)["value"]);
            // Run progress resets: the 900 coins of type 1 drop to 0, and skill 500, at level 2
            // before, is no longer at level 0 or above.
            Assert.Equal(0, (long)save["Coins"].First(c => (int)c["type"] == 1)["value"]);
            Assert.DoesNotContain(save["Skills"], s => (int)s["type"] == 500 && (int)s["level"] >= 0);
            // Purchased nodes survive, and shared value 5 reads 10 after the reset.
            Assert.True((bool)save["AscensionNodes"][0]["isPurchased"]);
            Assert.Equal(10f, (float)save["SharedValues"].First(v => (int)v["type"] == 5)["value"]);
            // Statistics, codex entries and finished tutorials carry over unchanged.
            Assert.Equal(77, (long)save["Statistics"]["TotalEnemiesKilled"]);
            Assert.Contains(2, save["Codex"]["Enemies"].Select(e => (int)e));
            Assert.Contains(1, save["PlayerTutorials"].Select(t => (int)t));
        }

        [Fact]
        public void ASecondAscensionNeedsTheFirstBossBeaten()
        {
            using var game = Hub("\"AscensionCount\":1,\"Skills\":[{\"type\":10,\"level\":0}],\"Coins\":[{\"type\":1,\"value\":0}]");
            // With one ascension done and no tier-1 boss win in the save, the button opens no
            // confirm popup, and show reports that none is live.
            Assert.Contains("no live AscensionConfirmPopup", game.Do("call UpgradePopup.Ascension", "run 0.5", "show AscensionConfirmPopup"));
            Assert.Equal(1, (int)game.Saved()["AscensionCount"]);
        }

        [Fact]
        public void ANodeIsBoughtAndAppliedAndOneWithoutTokensIsNot()
        {
            using var game = Hub("\"AscensionCount\":1,\"AscensionTreeUnlocked\":true,\"Skills\":[{\"type\":10,\"level\":0}],\"Coins\":[{\"type\":8,\"value\":3}]," +
                "\"AscensionNodes\":[{\"type\":10},{\"type\":80}]");
            // Opens the tree from the hub tab and hovers Fortune's Favor, which shows its info
            // popup without buying it.
            game.Do("mouse 1460 1020", "click", "run 0.5", FortunesFavor, "run 0.3");
            var info = game.Do("show AscensionNodeInfoPopup");
            Assert.Contains("Header: \"Fortune's Favor\"", info);
            Assert.Contains("Description: \"+10% coin value.\"", info);
            // Three nodes are clicked, but the asserts below show only two bought (types 10 and
            // 20) and the 3 tokens spent to 0, so one click buys nothing.
            game.Do("click", "run 0.3", TwinCoinage, "click", "run 0.3", BattleHardened, "click", "run 0.3");
            // Reinforcement lies behind Rapid Onslaught, still undiscovered: nothing of it shows.
            Assert.Contains("Reinforcement\n      Icon (hidden)\n      Unknown (hidden)", game.Do("show AscensionTreePopup"));
            // Finalizing and confirming closes the tree and returns to the hub, where PlayButton
            // shows again.
            game.Do("call AscensionTreePopup.OnFinalizeButtonClicked", "run 0.5", "call AscensionFinalizationPopup.OnYesButtonClicked", "run 2");
            Assert.Contains("PlayButton", game.Do("show UpgradePopup"));
            var save = game.Saved();
            Assert.Equal(0, (long)save["Coins"].First(c => (int)c["type"] == 8)["value"]);
            var bought = save["AscensionNodes"].Where(n => (bool)n["isPurchased"]).Select(n => (int)n["type"]).ToList();
            Assert.Equal(new[] { 10, 20 }, bought.OrderBy(t => t));
            Assert.Equal(10f, (float)save["SharedValues"].First(v => (int)v["type"] == 5)["value"]);
            // Node effects land in both shared values (type 5 = 10) and ascension values (type 2 =
            // 5), and the tree is locked again after finalizing.
            Assert.Equal(5f, (float)save["AscensionValues"].First(v => (int)v["type"] == 2)["value"]);
            Assert.False((bool)save["AscensionTreeUnlocked"]);
        }

        [Fact]
        public void AHeroInThePartyFocusesTheBoss()
        {
            using var game = Hub("\"AscensionCount\":1,\"RoomType\":8,\"Enemies\":[{\"type\":1,\"HP\":15}],\"Skills\":[{\"type\":10,\"level\":0},{\"type\":660,\"level\":-1}]," +
                "\"Heroes\":[{\"heroType\":1,\"blessings\":[]}],\"Party\":[1],\"Coins\":[{\"type\":2,\"value\":100},{\"type\":7,\"value\":0}],\"SharedValues\":[{\"type\":2,\"value\":600}]");
            // The weapon waits in a corner, off the room, so only the hero hurts the boss.
            game.Do("mouse 960 60", "click", "run 0.3", "mouse 1120 60", "click", "run 0.3", "call UpgradePopup.PlayButton", "run 3", "mouse 5 5", "run 4");
            var hero = UnityEngine.Object.FindObjectOfType<Hero>();
            // currentTarget is private, so reflection reads it off the hero instance.
            var target = typeof(Hero).GetField("currentTarget", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(hero);
            Assert.Same(BossFightRuntime.Boss, target);
            Assert.True(BossFightRuntime.Boss.HP < 3000);
        }

            [Fact]
        public void TheTier1BossFightIsQueuedFoughtThroughItsPortalWaveAndWon()
        {
            using var game = Hub("\"AscensionCount\":1,\"RoomType\":8,\"Enemies\":[{\"type\":1,\"HP\":15}],\"Skills\":[{\"type\":10,\"level\":0},{\"type\":660,\"level\":-1}]," +
                "\"Coins\":[{\"type\":2,\"value\":100},{\"type\":7,\"value\":0}],\"SharedValues\":[{\"type\":1,\"value\":6},{\"type\":2,\"value\":600},{\"type\":9,\"value\":300},{\"type\":10,\"value\":3000}]");
            // The tier-1 skill tree holds the boss room (0, -480) and, opened by it, the boss skill (160, -480).
            game.Do("mouse 960 60", "click", "run 0.3", "mouse 1120 60", "click", "run 0.3", "call UpgradePopup.PlayButton", "run 3");
            // The two clicks above hit tree points (0, -480) and (160, -480) offset by the screen
            // centre (960, 540); after play the boss bar reads 3K of 3K.
            Assert.Contains("HpBarText: \"3K / 3K HP\"", game.Do("show BossHealthPopup"));
            // The weapon rests mid-screen for 6 s; then each sweep visits 12 columns (x 100 to
            // 1750) by 9 rows (y 100 to 900) at 0.1 s each, 10.8 s of game time, for at most 12
            // sweeps, stopping once the boss bar is gone.
            game.Do("mouse 960 540", "run 6");
            // The boss hides in its portal and a wave floods the room: sweep the weapon over it until the boss falls.
            for (int sweep = 0; sweep < 12 && !game.Do("show BossHealthPopup").StartsWith("no live"); sweep++)
                for (int y = 100; y < 1000; y += 100)
                    for (int x = 100; x < 1900; x += 150)
                        game.Do($"mouse {x} {y}", "run 0.1");
            var save = game.Saved();
            // Winning marks tier 1 completed and clears the pending tier to 0; more than 250 kills
            // shows the wave was fought.
            Assert.True((bool)save["BossTier1Completed"]);
            Assert.Equal(0, (int)save["PendingBossTier"]);
            Assert.True((long)save["Statistics"]["TotalEnemiesKilled"] > 250);
        }
    }
}
