/*
 * Tests forging and selling in the hub through clicks on the blacksmith and inventory popups. Hub
 * builds a save owning weapons 1 and 2 with a chosen bronze balance and bone-shard count, priced 4
 * each, so each test varies just those two amounts. The Grove Staff costs 250 coins and 5 shards;
 * the forge tests start from 300 and 8 or one short of either, and the sell test trades shards
 * against that same need.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BlacksmithTests
    {
        // Screen points of the hub's tabs and of the popups' controls (1920 x 1080, centre 960 540).
        const string BlacksmithTab = "mouse 860 1020", InventoryTab = "mouse 1060 1020";
        const string GroveStaff = "mouse 640 850", ForgeButton = "mouse 660 270";
        const string SliderAtTwo = "mouse 740 430", SellButton = "mouse 1260 430";

        // A hub save that owns the dagger and the bow (the Grove Staff is next) with bronze and bone shards.
        static Game Hub(long bronze, int boneShards)
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"PlayerTutorials\":[1,3],\"Weapon\":2,\"Weapons\":[1,2]," +
                "\"Skills\":[{\"type\":10,\"level\":0},{\"type\":30,\"level\":0}],\"SharedValues\":[{\"type\":6,\"value\":5}]," +
                "\"Enemies\":[{\"type\":1,\"HP\":15,\"itemDrop\":{\"type\":1,\"dropChance\":5}}]," +
                "\"Coins\":[{\"type\":1,\"value\":" + bronze + "},{\"type\":7,\"value\":0}]," +
                "\"Inventory\":[{\"type\":1,\"count\":" + boneShards + ",\"price\":{\"type\":1,\"value\":4}}]}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }


        [Fact]
        public void ForgingTheNextWeaponPaysItsCostEquipsItAndArmsTheNextRun()
        {
            using var game = Hub(300, 8);
            var preview = game.Do(BlacksmithTab, "click", "run 1", GroveStaff, "click", "run 0.5", "show BlacksmithPopup");
            Assert.Contains("Name: \"Grove Staff\"\n    Icon\n    Damage: \"Damage: 15\"\n    Cooldown: \"Cooldown: 0.7s\"\n    Crit: \"Crit Chance: 0.08\"", preview);
            // The preview lists the cost: 250 coins and 5 items.
            Assert.Contains("Count: \"250\"", preview);
            Assert.Contains("Count: \"x5\"", preview);

            // Forging with 300 and 8 marks the staff equipped and hides the forge button, leaving
            // 50 coins and 3 items.
            var forged = game.Do(ForgeButton, "click", "run 0.5", "show BlacksmithPopup");
            Assert.Contains("EquippedButton\n      Text: \"Equipped\"\n    ForgeButton (hidden)", forged);
            Assert.Contains("Equipped\n    Title: \"Equipped\"\n    Name: \"Grove Staff\"", forged);

            // The staff is owned now: forging it again takes nothing.
            game.Do("call BlacksmithPopup.UnlockWeapon", "call UpgradePopup.PlayButton", "run 6");
            // The run after forging arms the hover attacker with the staff and its 15 damage from
            // the preview.
            var hover = Object.FindObjectOfType<HoverAttacker>();
            Assert.Equal(WeaponType.GroveStaff, hover.weapon.weaponType);
            Assert.Equal(15f, hover.weapon.damage);

            var save = game.Saved();
            Assert.Equal((int)WeaponType.GroveStaff, (int)save["Weapon"]);
            // Three owned weapons now, bow and dagger kept.
            Assert.Equal(3, save["Weapons"].Count());
            Assert.Equal(50, (long)save["Coins"][0]["value"]);
            Assert.Equal(3, (int)save["Inventory"][0]["count"]);
        }

        /// <summary>
        /// Each row misses exactly one requirement: 249 is one coin short of 250, and 4 is one
        /// shard short of 5; either leaves the bow equipped and nothing spent.
        /// </summary>
        [Theory]
        [InlineData(249, 8)]
        [InlineData(300, 4)]
        public void ForgingWithoutEnoughCoinsOrItemsDoesNothing(long bronze, int boneShards)
        {
            using var game = Hub(bronze, boneShards);
            var screen = game.Do(BlacksmithTab, "click", "run 1", GroveStaff, "click", "run 0.5", ForgeButton, "click", "run 0.5", "show BlacksmithPopup");
            // The forge button is still visible because nothing was forged.
            Assert.Contains("ForgeButton\n", screen);
            Assert.Contains("Equipped\n    Title: \"Equipped\"\n    Name: \"Wooden Bow\"", screen);
            var save = game.Saved();
            Assert.Equal((int)WeaponType.WoodenBow, (int)save["Weapon"]);
            Assert.Equal(2, save["Weapons"].Count());
            Assert.Equal(bronze, (long)save["Coins"][0]["value"]);
            Assert.Equal(boneShards, (int)save["Inventory"][0]["count"]);
        }

        [Fact]
        public void SellingItemsTurnsThemIntoCoinsAndWarnsWhileTheNextWeaponNeedsThem()
        {
            using var game = Hub(300, 8);
            var opened = game.Do(InventoryTab, "click", "run 1", "show InventoryPopup");
            // The slider opens at half the stack, 4 of 8, priced 4 × 4 = 16; selling 4 would leave
            // 4, under the staff's 5, hence the warning.
            Assert.Contains("SliderCount: \"4/8\"", opened);
            Assert.Contains("Price: \"16\"", opened);
            Assert.Contains("Warning\n      Text: \"Next weapon Grove Staff requires this item. Be careful before selling.\"", opened);

            // At 2 of 8 the price is 8, and the 6 left still cover the staff, so the warning
            // hides.
            var two = game.Do(SliderAtTwo, "click", "run 0.1", "show InventoryPopup");
            Assert.Contains("SliderCount: \"2/8\"", two);
            Assert.Contains("Price: \"8\"", two);
            Assert.Contains("Warning (hidden)", two);

            // Selling 2 leaves 6 items, the slider resets to 2 of 6, and 300 coins become 308.
            var sold = game.Do(SellButton, "click", "run 0.5", "show InventoryPopup");
            Assert.Contains("Count: \"x6\"", sold);
            Assert.Contains("SliderCount: \"2/6\"", sold);
            Assert.Contains("Value: \"308\"", game.Do("show UpgradePopup"));
            var save = game.Saved();
            Assert.Equal(308, (long)save["Coins"][0]["value"]);
            Assert.Equal(6, (int)save["Inventory"][0]["count"]);
        }
    }
}
