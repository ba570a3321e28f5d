/*
 * Tests the room map, room and guild levelling, weapon hits, chests and item drops. Hub writes a
 * save naming types by string, with two rooms and their XP, two enemies with item drops and their
 * inventory entries, optional shared values and a guild XP value, then continues to the hub. Play
 * opens the map, picks a room by index and starts it. Hunt sweeps the mouse over live targets of
 * one component type until a condition holds.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utils.Progression;
using Xunit;

namespace Tests
{
    public class RoomTests
    {
        // The room map fills the screen: its Back button sits at (-820, -460), i.e. screen (140, 80).
        const string BackButton = "mouse 140 80", LootButton = "mouse 1780 80", LeftArrow = "mouse 80 540";

        // Mossy Antechamber and Rusty Mines unlocked, Crystal Hollows (third on the map) locked.
        static Game Hub(int mossyXP = 0, string sharedValues = "", int guildXP = 0)
        {
            // Room XP thresholds are 255 for Mossy Antechamber and 1250 for Rusty Mines.
            // sharedValues is spliced in raw, so it must be a list of JSON objects or empty.
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":\"MossyAntechamber\",\"Weapon\":\"ThiefsDagger\",\"Weapons\":[\"ThiefsDagger\"]," +
                "\"PlayerTutorials\":[\"Gameplay\"],\"XP\":{\"level\":0,\"currentXP\":" + guildXP + ",\"nextLevelXP\":0}," +
                "\"Coins\":[{\"type\":\"Bronze\",\"value\":0},{\"type\":\"GuildToken\",\"value\":0}]," +
                "\"Rooms\":[{\"type\":\"MossyAntechamber\",\"bonuses\":[],\"EXP\":{\"level\":0,\"currentXP\":" + mossyXP + ",\"nextLevelXP\":255}}," +
                "{\"type\":\"RustyMines\",\"bonuses\":[],\"EXP\":{\"level\":0,\"currentXP\":0,\"nextLevelXP\":1250}}]," +
                "\"Enemies\":[{\"type\":\"Warrior\",\"HP\":15,\"itemDrop\":{\"type\":\"BoneShards\",\"dropChance\":5}},{\"type\":\"Archer\",\"HP\":12,\"itemDrop\":{\"type\":\"LeatherBracelet\",\"dropChance\":3}}]," +
                "\"Inventory\":[{\"type\":\"BoneShards\",\"count\":0,\"price\":{\"type\":\"Bronze\",\"value\":5}},{\"type\":\"LeatherBracelet\",\"count\":0,\"price\":{\"type\":\"Bronze\",\"value\":8}}]," +
                "\"SharedValues\":[" + sharedValues + "]}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }

        /// <summary>
        /// Four seconds cover the room transition before the run's scene is used.
        /// </summary>
        static void Play(Game game, int roomIndex) =>
            game.Do("call UpgradePopup.MapButton", "run 1", $"call RoomSelectionPopup.ChangeLevelIndexClick {roomIndex}", "run 0.5",
                "call RoomSelectionPopup.Play", "run 4");

        // Hovers the weapon over live mobs of the given kind until the condition holds.
        static void Hunt<T>(Game game, System.Func<bool> done) where T : Component
        {
            // Makes at most 60 attempts, counting the half-second waits when no target exists, so
            // the condition may still be unmet when it returns.
            for (int i = 0; i < 60 && !done(); i++)
            {
                // Mobs must also not be dying, while any other component only has to be active.
                var target = Object.FindObjectsOfType<T>().FirstOrDefault(m => m.gameObject.activeInHierarchy && (m is not Mob mob || mob.currentState != UnitState.Die));
                if (target == null) { game.Do("run 0.5"); continue; }
                var screen = StateManager.cameraController.cam.WorldToScreenPoint(target.transform.position);
                // A pickup needs the weapon to enter its trigger, so it comes in from aside.
                game.Do($"mouse {screen.x + 200} {screen.y}", "run 0.1", $"mouse {screen.x} {screen.y}", "run 0.5");
            }
        }


        [Fact]
        public void TheMapShowsEachRoomAndItsInfoRefusesALockedRoomAndPlaysTheChosenOne()
        {
            using var game = Hub();
            game.Do("call UpgradePopup.MapButton", "run 1");
            var map = game.Do("show RoomSelectionPopup");
            Assert.Contains("Name: \"Mossy Antechamber\"", map);
            Assert.Contains("Name: \"Rusty Mines\"", map);
            // The locked third room is listed as ???.
            Assert.Contains("Name: \"???\"", map);

            var info = game.Do("call RoomSelectionPopup.ChangeLevelIndexClick 1", "run 0.5", "show RoomInfoPopup");
            Assert.Contains("Level: \"[Lv. 0]\"", info);
            // Rusty Mines' 1250 XP threshold is shown as 1.25K.
            Assert.Contains("Progression: \"0/1.25K XP\"", info);
            Assert.Contains("SkeletonLimit: \"Skeleton limit: 8 (starts with 6)\"", info);
            Assert.Contains("Info: \"Item drop chance +5%\"", info);

            // The locked room shows nothing and cannot be played; the last playable choice stays.
            info = game.Do("call RoomSelectionPopup.ChangeLevelIndexClick 2", "run 0.5", "show RoomInfoPopup");
            Assert.Contains("Level: \"???\"", info);
            // Play on the locked room keeps the map open with its loot button hidden.
            Assert.Contains("LootButton (hidden)", game.Do("call RoomSelectionPopup.Play", "run 2", "show RoomSelectionPopup"));
            Assert.Equal(DungeonRoomType.RustyMines, StateManager.PlayerData.RoomType);

            game.Do(BackButton, "click", "run 2");
            // Back returns to the hub, where the coin value is still 0, and no map is left alive.
            Assert.Contains("Value: \"0\"", game.Do("show UpgradePopup"));
            Assert.Equal("no live RoomSelectionPopup\n", game.Do("show RoomSelectionPopup"));

            // Browsing on during the transition changes nothing: the room played is the one chosen.
            game.Do("call UpgradePopup.MapButton", "run 1", "call RoomSelectionPopup.ChangeLevelIndexClick 1", "run 0.5", LootButton, "click", "run 0.1", LeftArrow, "click", "run 4");
            // The session's room header names Rusty Mines, the room at index 1, and its mobs are
            // the save's Warrior or Archer types.
            Assert.Contains("dungeonName: \"Rusty Mines [Lv. 0]\"", game.Do("show SessionRoomInfoPopup"));
            Assert.Contains(Object.FindObjectsOfType<Mob>(), m => m.unitType == EnemyType.Warrior || m.unitType == EnemyType.Archer);
        }

        [Fact]
        public void KillsLevelTheRoomAndGuildAndTheBonusAndWheelZoomCarryOverToTheNextRun()
        {
            // Mossy Antechamber starts 2 XP short of its 255 threshold and the guild 1 XP short of
            // its first level, so little XP levels both.
            using var game = Hub(mossyXP: 253, guildXP: LevelExtension.GetGuildLevelRequirement(0) - 1);
            Play(game, 0);
            // The XP bonus is 0 in this run because the room had not yet levelled when it began.
            Assert.Equal(0f, StateManager.SessionData.Bonuses.XP);
            Hunt<Mob>(game, () => DungeonRoomType.MossyAntechamber.GetLevel() == 1);
            Assert.Contains(RoomBonusType.EXPBonus, StateManager.PlayerData.Rooms[0].bonuses);
            // The same kill levels the guild, which pays a guild token.
            Assert.Equal(1, LevelExtension.GetLevel());
            Assert.Equal(1, Utils.Coins.CoinExtension.GetCoinValue(CoinType.GuildToken));

            // The wheel zooms in one level and the room keeps it for its next run.
            game.Do("mouse 960 1000", "wheel 1", "run 40", "call SessionEndPopup.PlayAgain", "run 4");
            Assert.Equal(2, StateManager.PlayerData.Rooms[0].ZoomLevel);
            // Zoom level 2 gives an orthographic size of 5 × 0.86 = 4.3, checked to three
            // decimals.
            Assert.Equal(5f * 0.86f, StateManager.cameraController.cam.orthographicSize, 3);
            // The next run takes the room's new EXP bonus as an XP bonus of 1.
            Assert.Equal(1f, StateManager.SessionData.Bonuses.XP);
            Assert.Contains("[Lv. 1]", game.Do("show SessionRoomInfoPopup"));
        }

        [Fact]
        public void TwoMobsUnderTheWeaponAreBothHit()
        {
            using var game = Hub();
            Play(game, 0);
            var mobs = Object.FindObjectsOfType<Mob>().Where(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die).Take(2).ToList();
            // Moving the second mob onto the first puts both under one sweep of the weapon.
            mobs[1].transform.position = mobs[0].transform.position;
            var screen = StateManager.cameraController.cam.WorldToScreenPoint(mobs[0].transform.position);
            game.Do($"mouse {screen.x + 200} {screen.y}", "run 0.1", $"mouse {screen.x} {screen.y}", "run 0.5");
            Assert.All(mobs, m => Assert.True(m.HP < m.maxHP));
        }

        [Fact]
        public void ABrokenWoodenChestPaysCoinsAndRoomXP()
        {
            // A wooden chest chance of 100 makes a chest appear while mobs are hunted.
            using var game = Hub(sharedValues: "{\"type\":\"WoodenChestChance\",\"value\":100}");
            Play(game, 0);
            Hunt<Mob>(game, () => Object.FindObjectsOfType<Chest>().Any(c => c.gameObject.activeInHierarchy));
            var chest = Object.FindObjectsOfType<Chest>().First(c => c.gameObject.activeInHierarchy);
            Assert.Equal(ChestType.WoodenChest, chest.chestType);
            int xpBefore = DungeonRoomType.MossyAntechamber.GetCurrentXP();
            // Counts coins whether they still lie active in the room or are already in the
            // session's loot, so picking one up does not change the total.
            long Coins() => Object.FindObjectsOfType<Coin>().Count(c => c.gameObject.activeInHierarchy) + StateManager.SessionData.loots.Sum(l => l.value);
            var coinsBefore = Coins();
            Hunt<Chest>(game, () => chest.currentState == UnitState.Die);
            // The second after the chest breaks lets its coins and XP land.
            game.Do("run 1");
            Assert.True(DungeonRoomType.MossyAntechamber.GetCurrentXP() >= xpBefore + 20);
            Assert.True(Coins() >= coinsBefore + 5);
        }

        [Fact]
        public void ADroppedItemIsPickedUpCountedAndSavedWhenTheRunEnds()
        {
            // An item drop chance of 100 makes kills drop items.
            using var game = Hub(sharedValues: "{\"type\":\"ItemDropChance\",\"value\":100}");
            Play(game, 0);
            Hunt<Mob>(game, () => Object.FindObjectsOfType<DropItem>().Any(d => d.gameObject.activeInHierarchy));
            // The second hunt sweeps the drops themselves until the session has picked one up.
            Hunt<DropItem>(game, () => StateManager.SessionData.items.Sum(i => i.count) > 0);
            var picked = StateManager.SessionData.items.First(i => i.count > 0);
            Assert.Contains($"text: \"x{picked.count}\"", game.Do("run 0.5", "show SessionInventoryPopup"));
            // Forty seconds end the run, and the save is read after quit.
            game.Do("run 40");
            var saved = game.Saved();
            Assert.True((int)saved["Inventory"].First(i => (string)i["type"] == picked.type.ToString() || (int)i["type"] == (int)picked.type)["count"] >= picked.count);
        }
    }
}
