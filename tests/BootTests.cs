/*
 * Boots a fresh game with no save, checks that the menu hides Continue and that quitting writes a
 * profile, and checks big-number shortening, e.g. -1500 to "-1.5K".
 */
using System.IO;
using Utils.Extensions;
using Xunit;

namespace Tests
{
    public class BootTests
    {
        [Fact]
        public void BootShowsTheMenuAndSavesAFreshProfile()
        {
            using var game = new Game();
            var menu = game.Do("show MenuPopup");
            Assert.Contains("continueButton (hidden)", menu);
            game.Do("quit");
            Assert.True(File.Exists(Path.Combine(game.SaveFolder, "PlayerData.json")));
        }

        [Fact]
        public void BigNumbersAreShortened()
        {
            Assert.Equal("999", 999.FormatBigNumber());
            Assert.Equal("-1.5K", (-1500L).FormatBigNumber());
        }
    }
}
