/*
 * After a second ascension with tier 1 beaten, the tree's node at (160, -480) offers the Demon
 * King. Clicking it queues boss tier 2 in the saved profile and spends 90 of the 100 coins of type
 * 2.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class BossSkillTreeTests
    {
        [Fact]
        public void AfterTheSecondAscensionTheTreeOffersTheDemonKingAndBuyingItQueuesTier2()
        {
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"AscensionCount\":2,\"BossTier1Completed\":true," +
                "\"Skills\":[{\"type\":10,\"level\":0},{\"type\":660,\"level\":0},{\"type\":1210,\"level\":-1}],\"Coins\":[{\"type\":2,\"value\":100},{\"type\":7,\"value\":0}]}");
            // The tier-2 skill tree holds the Demon King (160, -480) under the boss room.
            game.Do("call MenuPopup.ContinueButton", "run 1", "mouse 1120 60", "run 0.3");
            Assert.Contains("Header: \"Demon King\"", game.Do("show SkillInfoPopup"));
            // Hovering at (1120, 60) only opened the info popup; this click buys the node, and
            // quitting writes the save read below.
            game.Do("click", "run 0.3", "quit");
            var save = JObject.Parse(File.ReadAllText(Path.Combine(game.SaveFolder, "PlayerData.json")));
            Assert.Equal(2, (int)save["PendingBossTier"]);
            Assert.Equal(10, (long)save["Coins"].First(c => (int)c["type"] == 2)["value"]);
        }
    }
}
