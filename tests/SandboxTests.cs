/*
 * Checks the sandbox test panel. In a sandbox build the menu shows the panel, and its service
 * calls change coins or unlock weapons, write the save and rebuild the hub. A build left in its
 * default mode logs a refusal and changes nothing.
 */
using System.IO;
using Utils.Coins;
using Xunit;

namespace Tests
{
    public class SandboxTests
    {
        [Fact]
        public void ASandboxBuildShowsTheTestPanelAndItsCallsChangeSaveAndRefreshTheHub()
        {
            using var game = new Game();
            StateManager.sandboxBuildSettings.buildMode = SandboxBuildMode.Sandbox;
            StateManager.PlayerData.isTutorialDone = true;
            // The panel object must show without the hidden mark.
            Assert.DoesNotContain("testObject (hidden)", game.Do("call MenuPopup.Show true", "show MenuPopup"));
            game.Do("call MenuPopup.ContinueButton", "run 2");
            var hub = Viewers.FindPopup<UpgradePopup>(ViewerType.UpgradePopup);

            game.Do("call TestEnvironmentService.AddCoin Silver 500", "run 0.5");

            Assert.Equal(500, CoinType.Silver.GetCoinValue());
            // Spaces are removed so the check holds however the JSON is formatted, and Silver is
            // written as type 2.
            Assert.Contains("\"type\":2,\"value\":500", File.ReadAllText(Path.Combine(game.SaveFolder, "PlayerData.json")).Replace(" ", ""));
            var refreshed = Viewers.FindPopup<UpgradePopup>(ViewerType.UpgradePopup);
            // The hub found after the call must be a new popup, not the one captured before it.
            Assert.True(refreshed != null && refreshed != hub);
        }

        [Fact]
        public void TheForgeListsEveryWeaponAfterTheLastOneIsUnlockedOutOfOrder()
        {
            using var game = new Game();
            StateManager.sandboxBuildSettings.buildMode = SandboxBuildMode.Sandbox;
            StateManager.PlayerData.isTutorialDone = true;
            // Unlocks Grove Staff directly, skipping the weapons that come before it.
            game.Do("call MenuPopup.ContinueButton", "run 2", "call TestEnvironmentService.UnlockWeapon GroveStaff", "run 0.5");
            var forge = game.Do("call UpgradeTabButton.OpenBlacksmith", "run 1", "show BlacksmithPopup");
            Assert.Contains("Name: \"Thief's Dagger\"", forge);
            Assert.Contains("Name: \"Grove Staff\"", forge);
        }

        [Fact]
        public void AProductionBuildRefusesTheSandboxCalls()
        {
            using var game = new Game();
            var console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            // Console output is captured to read the refusal and is restored even if the call
            // throws.
            try { game.Do("call TestEnvironmentService.AddCoin Silver 500"); }
            finally { System.Console.SetOut(console); }
            Assert.Contains("Sandbox tools are disabled for this build.", log.ToString());
            Assert.False(CoinType.Silver.HasCoin());
        }
    }
}
