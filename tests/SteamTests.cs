/*
 * Checks the Steam stats and achievements reported when a skill is bought, and that a new game
 * does not reset lifetime stats. Each test first resets the account's stats, then sets the account
 * state it needs. `BuyRustyMinesOnTheSkillTree` boots a game with the room's prerequisites
 * unlocked, clicks the node and returns the console log, which the tests search for "Steam:"
 * lines.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;
using Utils.Coins;
using Utils.Progression;
using Utils.Skills;
using Xunit;

namespace Tests
{
    public class SteamTests
    {
        /// <summary>Boots with this Steam account's state, buys the Rusty Mines room on the skill tree and returns the log.</summary>
        static string BuyRustyMinesOnTheSkillTree(Action steamAccount)
        {
            // Every call starts from cleared stats and achievements so earlier tests cannot leak
            // into the counts.
            SteamUserStats.ResetAllStats(true);
            steamAccount();
            using var game = new Game();
            StateManager.PlayerData.isTutorialDone = true;
            // The room entry is added only when missing, which keeps the dungeon data from holding
            // it twice.
            if (!StateManager.DungeonData.Rooms.Exists(x => x.type == DungeonRoomType.RustyMines))
                StateManager.DungeonData.Rooms.Add(new DungeonRoom { type = DungeonRoomType.RustyMines, bonuses = new() });
            SkillType.UnlockRoom_RustyMines.UnlockSkill();
            CoinExtension.UnlockCoin(CoinType.Silver);
            CoinType.Silver.SetCoinBalance(1000);
            game.Do("call MenuPopup.ContinueButton", "run 2");
            // Passing true also finds inactive nodes, since the skill tree popup may not be open.
            var node = UnityEngine.Object.FindObjectsOfType<SkillUI>(true).First(x => x.type == SkillType.UnlockRoom_RustyMines);
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            // Console output is captured only around the click, and the finally block restores it
            // even when the click throws.
            try { node.OnClick(); game.Do("run 0.5"); }
            finally { Console.SetOut(console); }
            // The captured log is the failure message, so a missing room shows what Steam
            // reported.
            Assert.True(DungeonRoomType.RustyMines.HasRoom(), log.ToString());
            return log.ToString();
        }

        [Fact]
        public void TheTwentyFifthSkillBoughtReachesItsThresholdAndTheRoomItsAchievement()
        {
            // Starting at 24 means this purchase is the 25th and crosses that threshold.
            var log = BuyRustyMinesOnTheSkillTree(() => SteamUserStats.SetStat(SteamStatIds.SkillPurchases, 24));
            Assert.Contains("Steam: stat STAT_SKILL_PURCHASES = 25", log);
            Assert.Contains("Steam: achievement ACH_PURCHASE_25_SKILLS unlocked", log);
            Assert.Contains("Steam: achievement ACH_UNLOCK_ROOM_RUSTY_MINES unlocked", log);
            // 25 is far short of 100, so that later achievement must stay locked.
            Assert.DoesNotContain("ACH_PURCHASE_100_SKILLS", log);
        }

        [Fact]
        public void AnAchievementAlreadyOnTheAccountIsNotSetAgain()
        {
            // With the room achievement already set, buying the room must not report it again,
            // while the purchase stat still counts 1 after the reset.
            var log = BuyRustyMinesOnTheSkillTree(() => SteamUserStats.SetAchievement(SteamAchievementIds.UnlockRoomRustyMines));
            Assert.DoesNotContain("ACH_UNLOCK_ROOM_RUSTY_MINES", log);
            Assert.Contains("Steam: stat STAT_SKILL_PURCHASES = 1", log);
        }

        [Fact]
        public void ANewGameLeavesTheLifetimeStatsWhereTheyWere()
        {
            SteamUserStats.ResetAllStats(true);
            SteamUserStats.SetStat(SteamStatIds.SessionsPlayed, 3);
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1]}");
            // Starting a new game from a save with the tutorial done should reset player progress,
            // which `isTutorialDone` going false confirms.
            game.Do("call MenuPopup.PlayButton", "run 0.5", "call NewGamePopup.Continue", "run 2");
            Assert.False(StateManager.PlayerData.isTutorialDone);
            Assert.True(SteamUserStats.GetStat(SteamStatIds.SessionsPlayed, out int sessions));
            // The sessions stat set before boot is still 3 after the new game.
            Assert.Equal(3, sessions);
        }
    }
}
