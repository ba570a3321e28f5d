/*
 * Drives the expedition popup through the host's command strings and checks the outcome in popups
 * and in the save written on quit. Hub writes a save with the given expedition state, party and
 * bronze balance, continues to the hub and opens the expedition popup. Each test then sends clicks
 * and timed runs.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ExpeditionTests
    {
        // The expedition popup sits at the screen centre; its coin multiplier upgrade button is at (-300, -260) in it.
        const string CoinMultiplierButton = "mouse 660 280";

        static Game Hub(string expedition, string party, long bronze)
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"PlayerTutorials\":[\"Expedition\"]," +
                "\"Skills\":[{\"type\":10,\"level\":-1},{\"type\":320,\"level\":0}],\"Coins\":[{\"type\":1,\"value\":" + bronze + "},{\"type\":7,\"value\":0}]," +
                "\"Heroes\":[{\"heroType\":1,\"level\":1,\"blessings\":[]},{\"heroType\":2,\"level\":1,\"blessings\":[]}]," +
                "\"Rooms\":[{\"type\":1,\"bonuses\":[]}],\"Party\":" + party + ",\"Expedition\":" + expedition + "}");
            // The one second after Continue lets the hub come up before the expedition tab is
            // opened, and the half second lets that popup open.
            game.Do("call MenuPopup.ContinueButton", "run 1", "call UpgradeTabButton.OpenExpedition", "run 0.5");
            return game;
        }


        [Fact]
        public void AHeroSentToARoomBringsItsCoinsAfterTheCooldownUntilPutBackInTheParty()
        {
            using var game = Hub("{\"IsUnlocked\":true}", "[1,2]", 60);
            // Picks a hero and a room for the slot, then waits 9.5 seconds, which is short of the
            // payout: the balance is still 60.
            game.Do("call ExpeditionHeroSlot.OnClick", "call ExpeditionHeroUI.OnClick", "call ExpeditionRoomSlot.OnClick",
                "call ExpeditionRoomUI.OnClick", "run 9.5");
            var popup = game.Do("show ExpeditionPopup");
            Assert.Contains("Status: \"Barbarian", popup);
            Assert.Contains("RoomName: \"Mossy Antechamber\"", popup);
            Assert.Contains("ExpeditionEnemy(Clone)", game.Do("show ExpeditionVisualController"));
            Assert.Contains("Value: \"60\"", game.Do("show ResourceUI"));
            // One more second passes the cooldown, and the balance goes from 60 to 61.
            game.Do("run 1");
            Assert.Contains("Value: \"61\"", game.Do("show ResourceUI"));
            Assert.DoesNotContain("Barbarian", game.Do("show UpgradePopup"));
            // Putting the Barbarian back in the party ends the expedition, and the 11 seconds
            // after it pay nothing, so the save still holds 61.
            game.Do("call HeroSlot.Assign Barbarian", "run 11");
            var save = game.Saved();
            Assert.Equal(61, (long)save["Coins"][0]["value"]);
            Assert.Equal(1, (int)save["Party"][0]);
            Assert.Equal(0, (int)save["Expedition"]["Slot"]["AssignedHero"]);
            Assert.False((bool)save["Expedition"]["IsActive"]);
        }

        [Fact]
        public void AnUpgradeTakesItsCostAndRaisesTheRewardButIsRefusedWithoutEnoughCoins()
        {
            using var game = Hub("{\"IsUnlocked\":true,\"Slot\":{\"AssignedHero\":1,\"SelectedRoomType\":1}}", "[0,2]", 60);
            // Clicks the upgrade button twice. The save ends with the multiplier at level 1, so
            // the first click bought a level and the second was refused with what was left of the
            // 60 bronze. The 10.2 seconds let the slot's reward land before the save is read.
            game.Do(CoinMultiplierButton, "click", "run 0.2", "click", "run 10.2");
            var save = game.Saved();
            Assert.Equal(12, (long)save["Coins"][0]["value"]);
            Assert.Equal(1, (int)save["Expedition"]["Upgrades"]["CoinMultiplierLevel"]);
        }
    }
}
