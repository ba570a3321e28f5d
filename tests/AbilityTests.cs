/*
 * Drives the game through Game.Do command strings (mouse moves, clicks, timed runs, popup dumps)
 * and checks player abilities. The tests cover choosing the primary ability in the hub, a Meteor
 * kill and its cooldown, a bought secondary slot cast with the right button, twin and echo casts,
 * and the auto-use toggle. Hub loads a save and continues into the hub. Run builds on Hub, presses
 * play, dismisses the tutorial and waits, leaving a live session. Assertions read both dumped
 * popup text and live state through StateManager and StatisticsExtension.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AbilityTests
    {
        // The hub's primary ability slot sits at (480, 80); the picker opens just above it. In a run the
        // ability bar's auto-use toggle sits at (1110, 90).
        const string PrimarySlot = "mouse 480 80", Picker = "mouse 240 127", AutoUseToggle = "mouse 1110 90";

        // Owns Meteor (5) and Lightning (1); loading selects the first owned one, Meteor, for the primary slot.
        static Game Hub()
        {
            var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1],\"PlayerAbilities\":[5,1]," +
                "\"Enemies\":[{\"type\":1,\"HP\":15}],\"Coins\":[{\"type\":1,\"value\":0},{\"type\":7,\"value\":0}]}");
            // Continuing from the menu and waiting 1.5 s lands in the hub with the owned abilities
            // loaded; the caller gets the Game and disposes it.
            game.Do("call MenuPopup.ContinueButton", "run 1.5");
            return game;
        }

        static Game Run()
        {
            var game = Hub();
            // Play, then the tutorial popup's button, with waits between; the tests that use this
            // expect at least one active Mob afterwards.
            game.Do("call UpgradePopup.PlayButton", "run 3", "call TutorialPopup.OnButtonClick", "run 6");
            return game;
        }

        static string Screen(Vector3 world)
        {
            // Projects the world point to pixels through the run's camera; the depth it returns is
            // dropped, leaving a plain two-coordinate mouse command.
            var screen = StateManager.cameraController.cam.WorldToScreenPoint(world);
            return $"mouse {screen.x} {screen.y}";
        }

        /// <summary>
        /// Live cooldown left on Meteor; the tests read it as 0 before any cast.
        /// </summary>
        static float MeteorCooldown => StateManager.playerAbilityManager.GetRemainingCooldown(PlayerAbilityType.Meteor);

        [Fact]
        public void PickingAnAbilityForTheSlotIsSaved()
        {
            using var game = Hub();
            // The picker leaves out the ability already in the slot: Meteor, selected on load, is
            // absent and Lightning is listed.
            var picker = game.Do(PrimarySlot, "click", "run 0.5", "show PlayerAbilitySelectionPopup");
            Assert.Contains("Name: \"Lightning\"", picker);
            Assert.DoesNotContain("Meteor", picker);
            var hub = game.Do(Picker, "click", "run 0.5", "show UpgradePopup");
            Assert.Contains("Name: \"Lightning\"", hub);
            // Quitting writes PlayerData.json into the game's save folder, which is read back as
            // raw JSON to prove the choice persisted.
            game.Do("quit");
            var save = JObject.Parse(File.ReadAllText(Path.Combine(game.SaveFolder, "PlayerData.json")));
            Assert.Equal((int)PlayerAbilityType.Lightning, (int)save["SelectedPlayerAbility"]);
        }

        [Fact]
        public void AMeteorOnAnEnemyKillsItAndItsCooldownRefusesTheNextCast()
        {
            using var game = Run();
            // A click at the screen corner leaves Meteor's cooldown at zero, so the cast below is
            // the first one.
            game.Do("mouse 5 5", "click", "run 0.1");
            Assert.Equal(0f, MeteorCooldown);

            // Takes the first mob that is active and not in the Die state, so the meteor lands on
            // a live target.
            var mob = Object.FindObjectsOfType<Mob>().First(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die);
            game.Do(Screen(mob.transform.position), "click", "run 0.7");
            Assert.True(mob.HP <= 0);
            // After 0.7 s the cooldown sits between 7 and 7.4, and the bar prints it with one
            // decimal, e.g. 7.2.
            Assert.InRange(MeteorCooldown, 7f, 7.4f);
            Assert.Matches("CooldownText: \"7\\.\\d\"", game.Do("show SessionAbilityPopup"));

            // A second click 0.1 s later must not recast: the cooldown keeps falling and stays
            // within 7 to 7.3.
            game.Do("click", "run 0.1");
            Assert.InRange(MeteorCooldown, 7f, 7.3f);
        }

        [Fact]
        public void TheBoughtSecondarySlotTakesLightningAndTheRightButtonCastsItWithItsCooldownReset()
        {
            // Second Hand (380) sits at (1280, 860) in the skill tree and the hub's secondary slot at (580, 80); CooldownResetChance (31) is 100.
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1],\"PlayerAbilities\":[5,1]," +
                "\"Skills\":[{\"type\":10,\"level\":0},{\"type\":30,\"level\":0},{\"type\":1000,\"level\":0},{\"type\":380,\"level\":-1,\"isRevealed\":true}]," +
                "\"SharedValues\":[{\"type\":31,\"value\":100}],\"Enemies\":[{\"type\":1,\"HP\":15}],\"Coins\":[{\"type\":1,\"value\":0},{\"type\":2,\"value\":20},{\"type\":7,\"value\":0}]}");
            // Continue, click Second Hand to buy it, open the secondary slot, then pick Lightning
            // from its picker at (340, 127).
            game.Do("call MenuPopup.ContinueButton", "run 1", "mouse 1280 860", "click", "run 1", "mouse 580 80", "click", "run 0.5", "mouse 340 127", "click", "run 0.5");
            Assert.Equal(PlayerAbilityType.Lightning, StateManager.PlayerData.SelectedSecondaryPlayerAbility);
            game.Do("call UpgradePopup.PlayButton", "run 3", "call TutorialPopup.OnButtonClick", "run 6");

            var mob = Object.FindObjectsOfType<Mob>().First(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die);
            // Two right clicks 0.3 s apart: with the reset chance at 100 the second cast is not
            // held back by cooldown, so Lightning's use count reaches 2.
            game.Do(Screen(mob.transform.position), "click right", "run 0.3", "click right", "run 0.1");
            Assert.Equal(2, StatisticsExtension.GetAbilityStatistic(PlayerAbilityType.Lightning).UseCount);
            Assert.True(StatisticsExtension.GetAbilityStatistic(PlayerAbilityType.Lightning).TotalDamageDealt > 0);
            // The right button casts only the secondary ability; Meteor stays unused with zero
            // cooldown.
            Assert.Equal(0f, MeteorCooldown);
        }

        [Fact]
        public void WithTwinAndEchoCastCertainOneMeteorFallsTwiceAndEchoesLightning()
        {
            // EchoCastChance (29) and TwinCastChance (30) are 100: the twin meteor follows 0.1 s later, the echo casts the other owned ability at once.
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1],\"PlayerAbilities\":[5,1]," +
                "\"SharedValues\":[{\"type\":29,\"value\":100},{\"type\":30,\"value\":100}],\"Enemies\":[{\"type\":1,\"HP\":15}],\"Coins\":[{\"type\":1,\"value\":0},{\"type\":7,\"value\":0}]}");
            game.Do("call MenuPopup.ContinueButton", "run 1", "call UpgradePopup.PlayButton", "run 3", "call TutorialPopup.OnButtonClick", "run 6");
            var mob = Object.FindObjectsOfType<Mob>().First(m => m.gameObject.activeInHierarchy && m.currentState != UnitState.Die);
            // 0.15 s covers the 0.1 s twin delay, so both meteors exist at the same time.
            game.Do(Screen(mob.transform.position), "click", "run 0.15");
            Assert.Equal(2, Object.FindObjectsOfType<MeteorEffect>().Length);
            game.Do("run 0.7");
            // The twin meteor does not count as a second use: Meteor's use count stays at 1.
            Assert.Equal(1, StatisticsExtension.GetAbilityStatistic(PlayerAbilityType.Meteor).UseCount);
            Assert.True(StatisticsExtension.GetAbilityStatistic(PlayerAbilityType.Lightning).TotalDamageDealt > 0);
            // The echoed Lightning deals damage without putting Lightning on cooldown.
            Assert.Equal(0f, StateManager.playerAbilityManager.GetRemainingCooldown(PlayerAbilityType.Lightning));
        }

        [Fact]
        public void TheAutoUseToggleCastsWithoutAClick()
        {
            using var game = Run();
            // Two seconds with the toggle off cast nothing by themselves.
            game.Do("run 2");
            Assert.Equal(0f, MeteorCooldown);
            var bar = game.Do(AutoUseToggle, "click", "run 1", "show SessionAbilityPopup");
            Assert.Contains("AutoUseToggle [on]", bar);
            // Within 1 s of switching it on, Meteor fired without a click and its cooldown is
            // above 6.
            Assert.True(MeteorCooldown > 6f);
            Assert.True(StateManager.PlayerData.settingsData.IsAutoUseAbilitiesEnabled);
        }
    }
}
