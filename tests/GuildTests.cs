/*
 * Tests the guild: choosing party heroes, buying and resetting blessings with guild tokens, and
 * two heroes' attacks in a run. Hub writes a save with a Barbarian and a Ranger, the given party,
 * token balance, Barbarian blessings and reset count, then continues to the hub. Click turns a UI
 * element into a mouse command at its screen point, and Row finds a hero's row in the guild popup.
 * BuyFirstOffer goes through one blessing purchase.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GuildTests
    {
        /// <summary>
        /// party is spliced inside the brackets and barbarian is a raw JSON array, so both must be
        /// valid JSON fragments. tokens becomes the balance of coin type 7.
        /// </summary>
        static Game Hub(string party, long tokens, string barbarian = "[]", int resets = 6)
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Skills\":[{\"type\":10,\"level\":-1}],\"Enemies\":[{\"type\":1}]," +
                "\"Coins\":[{\"type\":1,\"value\":0},{\"type\":7,\"value\":" + tokens + "}],\"Heroes\":[{\"heroType\":1,\"level\":1,\"resetCount\":" + resets +
                ",\"blessings\":" + barbarian + "},{\"heroType\":3,\"level\":1,\"resetCount\":6,\"blessings\":[]}],\"Party\":[" + party + "]}");
            game.Do("call MenuPopup.ContinueButton", "run 1");
            return game;
        }

        static string Click(Component ui)
        {
            // A null camera maps the element's world position as a screen-space overlay canvas
            // would.
            var screen = RectTransformUtility.WorldToScreenPoint(null, ui.transform.position);
            return $"mouse {screen.x} {screen.y}";
        }

        /// <summary>
        /// Single throws unless exactly one row has a dragger of that type.
        /// </summary>
        static HeroUI Row(HeroType type) => Object.FindObjectsOfType<HeroUI>().Single(h => h.dragger.type == type);


        static void BuyFirstOffer(Game game, HeroType type)
        {
            // The row's last BlessingUI is the one clicked to open a purchase, and the 1.5 seconds
            // let the offers appear before the first is chosen.
            Row(type).content.GetComponentsInChildren<BlessingUI>().Last().OnClick();
            game.Do("run 1.5");
            Object.FindObjectsOfType<BlessingOptionUI>().First().OnClick();
            game.Do("run 0.5");
        }

        [Fact]
        public void AHeroPickedForThePartyFightsInTheNextRun()
        {
            using var game = Hub("0", 0);
            var guild = game.Do("call UpgradeTabButton.OpenGuild", "run 1", "show GuildPopup");
            Assert.Contains("Name: \"Barbarian\"", guild);
            Assert.Equal(2, Object.FindObjectsOfType<GuildHero>().Length);
            // Opening the party slot lists the heroes to pick from, and clicking the Ranger's
            // entry puts it in the first party place.
            game.Do("call HeroSlot.OnHeroSlotClick", "run 0.5");
            var pick = Object.FindObjectsOfType<HeroClickUI>().Single(h => h.type == HeroType.Ranger);
            game.Do(Click(pick), "click", "run 0.5");
            Assert.Equal(HeroType.Ranger, StateManager.PlayerData.Party[0]);

            game.Do("call UpgradePopup.PlayButton", "run 20");
            var hero = Object.FindObjectsOfType<Hero>().Single();
            Assert.Equal(HeroType.Ranger, hero.unitType);
            // The true argument includes inactive colliders, so a projectile already spent still
            // counts.
            Assert.Contains(Object.FindObjectsOfType<ProjectileCollider>(true), p => p.owner == hero);
            Assert.True(StateManager.SessionData.GatheredKills > 0);
            // The pattern needs a damage figure with no leading zero, so a zero DPS fails.
            Assert.Matches("Damage: \"[1-9][0-9]* DPS\"", game.Do("show SessionPartyPopup"));
        }

        [Fact]
        public void ABlessingIsBoughtWithTokensAndTheResetRefundsThem()
        {
            using var game = Hub("1", 12);
            game.Do("call UpgradeTabButton.OpenGuild", "run 1");
            // Makes three purchases with 12 tokens, and each blessing raises the Barbarian's
            // level, taking it from 1 to 4.
            for (int i = 0; i < 3; i++) BuyFirstOffer(game, HeroType.Barbarian);
            var hero = GuildExtension.GetPlayerHero(HeroType.Barbarian);
            Assert.Equal(3, hero.blessings.Count);
            Assert.Equal(4, hero.level);
            // Clicking the first bought blessing in the row opens its info popup.
            Assert.Contains("BlessingInfoPopup", game.Do(Click(Row(HeroType.Barbarian).content.GetChild(0)), "run 0.5", "show BlessingInfoPopup"));
            Assert.True(Row(HeroType.Barbarian).blessingButton.activeSelf);

            var popup = game.Do("call HeroUI.OnResetButtonClicked", "run 0.5", "show BlessingResetPopup");
            // The popup promises 12 tokens back. After the reset the balance is again the starting
            // 12, the blessings are gone and resetCount falls from 6 to 5.
            Assert.Contains("get 12 guild tokens back", popup);
            game.Do("call BlessingResetPopup.OnResetButtonClicked", "run 0.5");
            var save = game.Saved();
            Assert.Equal(12, (long)save["Coins"].Single(c => (int)c["type"] == 7)["value"]);
            Assert.Empty(save["Heroes"][0]["blessings"]);
            Assert.Equal(5, (int)save["Heroes"][0]["resetCount"]);
        }

        [Fact]
        public void ABlessingWithoutTokensIsNotOfferedAndNoResetIsLeftAtZero()
        {
            // Sets up one token, three Barbarian blessings and no resets left.
            using var game = Hub("1", 1, "[1,2,3]", 0);
            game.Do("call UpgradeTabButton.OpenGuild", "run 1");
            Assert.False(Row(HeroType.Barbarian).blessingButton.activeSelf);
            // With a single token, opening the Ranger's blessing shows no offers and leaves the
            // balance at 1.
            Row(HeroType.Ranger).content.GetComponentInChildren<BlessingUI>().OnClick();
            game.Do("run 1.5");
            Assert.Empty(Object.FindObjectsOfType<BlessingOptionUI>());
            Assert.Equal(1, Utils.Coins.CoinExtension.GetCoinValue(CoinType.GuildToken));
        }

        [Fact]
        public void TheBarbarianHitsThroughItsColliderAndCrimsonGripsSendsAWave()
        {
            using var game = Hub("1", 0, "[2,3]");
            // Twenty-five seconds of play let the Barbarian kill at least three mobs.
            game.Do("call UpgradePopup.PlayButton", "run 25");
            Assert.True(StateManager.SessionData.GatheredKills >= 3);
            // Quickstep Boots' 20% still holds once the run has started.
            Assert.Equal(0.96f, Object.FindObjectOfType<Barbarian>().moveSpeed, 3);
            // A BloodWave projectile, active or not, shows that the wave was sent.
            Assert.Contains(Object.FindObjectsOfType<ProjectileCollider>(true), p => p.name == "BloodWave(Clone)");
        }

        [Fact]
        public void APyromancerCombustionExplosionDamagesTheMobsUnderIt()
        {
            // A lone Pyromancer at level 2 holding blessing 17 is the whole party.
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Skills\":[{\"type\":10,\"level\":-1}],\"Enemies\":[{\"type\":1}]," +
                "\"Heroes\":[{\"heroType\":5,\"level\":2,\"resetCount\":6,\"blessings\":[17]}],\"Party\":[5]}");
            game.Do("call MenuPopup.ContinueButton", "run 1", "call UpgradePopup.PlayButton", "run 3");
            var pyromancer = Object.FindObjectsOfType<Pyromancer>().Single();
            var mob = Object.FindObjectsOfType<Mob>().First(m => m.currentState != UnitState.Die);
            // Takes the explosion from the pool, activates it by hand and plays it at the mob with
            // 9999 damage. One hit kills the mob, which records the Pyromancer as its last
            // attacker.
            var explosion = PoolManager.instance.GetCombustionExplosion();
            explosion.gameObject.SetActive(true);
            explosion.Play(pyromancer, mob.transform.position, 9999);
            game.Do("run 0.5");
            Assert.Equal(UnitState.Die, mob.currentState);
            Assert.Same(pyromancer, mob.LastAttacker);
        }
    }
}
