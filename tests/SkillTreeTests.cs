/*
 * Exercises the hub's skill tree through mouse positions and clicks, checking the popup dumps and
 * the saved JSON. `Hub` builds every test's starting save from a skills array and a coin amount
 * and enters the hub, so a test only states which nodes exist and what they cost.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class SkillTreeTests
    {
        // The skill tree popup fills the screen; a node at (x, y) in it sits at (960 + x, 540 + y); the hub's tabs are at y = 1020.
        const string MoreSkeletons = "mouse 960 540", PartySlot = "mouse 800 540", GuildTab = "mouse 660 1020";

        /// <summary>
        /// Builds a save with the tutorial done, the given skills JSON and `bronze` as the first
        /// coin's balance, and the second coin at 0, then presses Continue and waits 1 second to
        /// reach the hub; the caller owns and must dispose the returned game.
        /// </summary>
        static Game Hub(string skills, long bronze)
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Skills\":[" + skills +
                "],\"Coins\":[{\"type\":1,\"value\":" + bronze + "},{\"type\":7,\"value\":0}]}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }


        [Fact]
        public void BuyingNodesRevealsChildrenAndAPartySlotOpensTheGuildTab()
        {
            using var game = Hub("{\"type\":10,\"level\":-1}", 100);
            // Before any purchase the Guild tab's text is hidden.
            Assert.Contains("GuildTab\n      Text (hidden)", game.Do("show UpgradePopup"));
            // Hovering over a node opens its info popup without buying it.
            var info = game.Do(MoreSkeletons, "run 0.5", "show SkillInfoPopup");
            Assert.Contains("Header: \"More Skeletons\"", info);
            Assert.Contains("Cost: \"5\"", info);
            // The first click buys More Skeletons, which reveals the party-slot node that the
            // second click then buys.
            game.Do("click", "run 0.1", PartySlot, "click", "run 0.5");
            var hub = game.Do("show UpgradePopup");
            // The balance drops from 100 to 75, so the two nodes cost 25 together, 5 of it for the
            // first.
            Assert.Contains("Value: \"75\"", hub);
            Assert.Contains("HeroSlot(Clone)", hub);
            Assert.Contains("GuildTab\n      Text: \"Guild\"", hub);
            var save = game.Saved();
            // Buying the party slot adds exactly one entry to the saved party.
            Assert.Single(save["Party"]);
            Assert.Contains(save["Skills"], s => (int)s["type"] == 500 && (int)s["level"] == 0);
            // Buying a node also saves its children as revealed.
            Assert.Contains(save["Skills"], s => (int)s["type"] == 700 && (bool)s["isRevealed"]);
        }

        [Fact]
        public void AClickWithoutEnoughCoinsOrAtMaxLevelBuysNothing()
        {
            // 4 coins is one short of the 5 that More Skeletons costs, and the party-slot node
            // already starts at level 0.
            using var game = Hub("{\"type\":10,\"level\":-1},{\"type\":500,\"level\":0}", 4);
            game.Do(MoreSkeletons, "click", "run 0.1", PartySlot, "click", "run 0.5");
            var save = game.Saved();
            Assert.Equal(4, (long)save["Coins"][0]["value"]);
            // Neither click changed anything: the coins stay at 4, the first skill at -1, the
            // second at 0, and the party stays empty.
            Assert.Equal(-1, (int)save["Skills"][0]["level"]);
            Assert.Equal(0, (int)save["Skills"][1]["level"]);
            Assert.Empty(save["Party"]);
        }

        [Fact]
        public void ALockedTabOpensNothingUntilItsSkillIsBought()
        {
            using var game = Hub("{\"type\":10,\"level\":-1}", 100);
            // The exact string shows that clicking a locked tab opened no popup at all.
            Assert.Equal("no live GuildPopup\n", game.Do(GuildTab, "click", "run 0.5", "show GuildPopup"));
            game.Do(MoreSkeletons, "click", "run 0.1", PartySlot, "click", "run 0.5");
            Assert.Contains("Title: \"Guild\"", game.Do(GuildTab, "click", "run 0.5", "show GuildPopup"));
        }
    }
}
