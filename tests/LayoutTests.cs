/*
 * Checks the guild's hero picker list. A click picks the entry under the mouse, and a hidden entry
 * gives its place to the next after a layout pass. Once the layout group is disabled, child
 * positions stay as set. HeroPicker writes a save with a Barbarian and a Ranger and opens the
 * picker from the first party slot.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LayoutTests
    {
        static Game HeroPicker()
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Skills\":[{\"type\":10,\"level\":-1}],\"Enemies\":[{\"type\":1}]," +
                "\"Coins\":[{\"type\":1,\"value\":0},{\"type\":7,\"value\":0}],\"Heroes\":[{\"heroType\":1,\"level\":1,\"resetCount\":6},{\"heroType\":3,\"level\":1,\"resetCount\":6}],\"Party\":[0]}");
            game.Do("call MenuPopup.ContinueButton", "run 1", "call UpgradeTabButton.OpenGuild", "run 1", "call HeroSlot.OnHeroSlotClick", "run 0.5");
            return game;
        }

        static string Mouse(Component ui)
        {
            var screen = RectTransformUtility.WorldToScreenPoint(null, ui.transform.position);
            return $"mouse {screen.x} {screen.y}";
        }

        /// <summary>
        /// The true argument finds inactive entries too, so the hidden Barbarian can still be
        /// looked up and shown again.
        /// </summary>
        static HeroClickUI Entry(HeroType type) => Object.FindObjectsOfType<HeroClickUI>(true).Single(h => h.type == type);

        [Fact]
        public void TheHeroClickedInTheListIsTheOnePicked()
        {
            using var game = HeroPicker();
            game.Do(Mouse(Entry(HeroType.Barbarian)), "click", "run 0.5");
            Assert.Equal(HeroType.Barbarian, StateManager.PlayerData.Party[0]);
        }

        [Fact]
        public void AnEntryHiddenGivesItsPlaceToTheNextAndAFrozenGroupLeavesItsChildren()
        {
            using var game = HeroPicker();
            var first = Entry(HeroType.Barbarian).transform.position;
            Assert.NotEqual(first, Entry(HeroType.Ranger).transform.position);
            Entry(HeroType.Barbarian).gameObject.SetActive(false);
            // A tenth of a second lets the layout run again.
            game.Do("run 0.1");
            Assert.Equal(first, Entry(HeroType.Ranger).transform.position);

            var ranger = (RectTransform)Entry(HeroType.Ranger).transform;
            ranger.parent.GetComponent<UnityEngine.UI.LayoutGroup>().enabled = false;
            // The assignment's value is the new anchored position, 50 units higher.
            var moved = ranger.anchoredPosition += new Vector2(0f, 50f);
            Entry(HeroType.Barbarian).gameObject.SetActive(true);
            game.Do("run 0.1");
            Assert.Equal(moved, ranger.anchoredPosition);
        }
    }
}
