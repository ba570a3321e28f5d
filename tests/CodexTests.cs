/*
 * Tests the codex: kill counting, the highlight on new discoveries, and the overview fallback for
 * an empty tab. AtTheHub boots a fresh game and clears every tab's pending notice first, so each
 * test starts with no highlight. The highlight is read as a local scale above 1 on the hub button
 * and on the tab.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CodexTests
    {
        static Game AtTheHub()
        {
            var game = new Game();
            foreach (CodexTab tab in System.Enum.GetValues(typeof(CodexTab))) CodexNotificationCenter.ClearPending(tab);
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }

        [Fact]
        public void AKillIsCountedAndShownInTheOverview()
        {
            using var game = AtTheHub();
            // The mob is inactive and only handed to the MobDied event, so it counts as a kill
            // without ever entering play.
            var go = new GameObject("Warrior");
            go.SetActive(false);
            var mob = go.AddComponent<Mob>();
            mob.unitType = EnemyType.Warrior;
            GameEvents.CombatEvents.MobDied?.Invoke(mob);

            var codex = game.Do("call UpgradePopup.CodexButton", "run 1", "show CodexPopup");
            Assert.Contains("labelText: \"Enemies Killed:\"\n            valueText: \"1\"", codex);
            Assert.Equal(1, EnemyType.Warrior.GetEnemyStatistic().TotalKills);
            // Escape closes the codex; after 1 s it is destroyed, not just hidden.
            game.Do("key Escape", "run 1");
            Assert.Contains("no live CodexPopup", game.Do("show CodexPopup"));
        }

        [Fact]
        public void ADiscoveryMarksItsTabNewUntilTheTabIsSeen()
        {
            using var game = AtTheHub();
            // Discovering an enemy sets a pending notice on its tab.
            StatisticsExtension.DiscoverEnemy(EnemyType.Archer);
            game.Do("run 0.2");
            var hubButton = Object.FindObjectOfType<CodexButton>();
            Assert.True(hubButton.transform.localScale.x > 1f);

            game.Do("call UpgradePopup.CodexButton", "run 0.2");
            var bestiaryTab = Object.FindObjectOfType<CodexPopup>().transform.Find("tabs/BestiaryTab");
            Assert.True(bestiaryTab.localScale.x > 1f);

            // Selecting the tab clears its notice, and both enlarged scales return to 1.
            game.Do("call CodexPopup.SelectTab Bestiary", "run 0.2");
            Assert.False(CodexNotificationCenter.HasPending(CodexTab.Bestiary));
            Assert.Equal(1f, bestiaryTab.localScale.x);
            Assert.Equal(1f, hubButton.transform.localScale.x);
            Assert.Contains("nameText: \"Archer\"", game.Do("show CodexPopup"));
        }

        [Fact]
        public void ATabWithNothingDiscoveredStaysOnTheOverviewWithUnknownRows()
        {
            using var game = AtTheHub();
            // Heroes is selected but nothing is discovered, so the overview stays shown and its
            // rows read ??? and ??.
            var codex = game.Do("call UpgradePopup.CodexButton", "call CodexPopup.SelectTab Heroes", "run 1", "show CodexPopup");
            Assert.Contains("  OverviewPanel\n", codex);
            Assert.Contains("  HeroesPanel (hidden)\n", codex);
            Assert.Contains("labelText: \"???\"\n            valueText: \"??\"", codex);
        }
    }
}
