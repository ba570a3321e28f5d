/*
 * Changes the settings in one game and checks that they come back in a second game seeded from its
 * save files, then covers language wrap-around, tutorial marking, the ways of opening the settings
 * and quitting from them. Each test drives a `Game` through `Do` script lines ("call", "run",
 * "mouse", "click", "key", "show"); "show" returns a text dump of a popup, which the asserts
 * search by substring. The engine, audio and locale state checked here are globals, so their
 * values carry over between the two games of the first test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsChangedAreSavedAndComeBackOnTheNextStart()
        {
            Dictionary<string, string> save;
            // The first game only exists to produce save files; everything it writes is copied out
            // before it is disposed.
            using (var first = new Game())
            {
                var clip = new AudioClip { name = "MenuTheme" };
                var music = AudioManager.Play(clip, AudioType.Music, 0.5f, true);
                // Fullscreen and vsync are switched off and resolution index 0 is chosen, so each
                // value differs from the engine defaults restored before the second game.
                first.Do("call MenuPopup.SettingsButton", "run 1.5",
                    "call SettingsPopup.FullscreenToggle false", "call SettingsPopup.VsyncToggle false",
                    "call ResolutionControl.SetResolution 0", "call SettingsPopup.GameplayVolume 3", "call SettingsPopup.MusicVolume 6",
                    "call LanguageControl.ChangeCurrentLanguage true", "run 0.2");
                // The UI table now returns text in the newly selected language, which proves the
                // locale switch took effect at once and not only after a restart.
                Assert.Equal("Zindana giriliyor...", LocalizationManager.GetString(Table.UI, "SceneTransition_Play"));
                // The music clip started at 0.5 is rescaled live: 0.5 * 0.6 * 0.6 * 4 = 0.72,
                // compared to 3 decimal places.
                Assert.Equal(0.5f * 0.6f * 0.6f * 4, music.volume, 3);
                // A new gameplay clip at the default volume is expected at 0.36, which checks the
                // gameplay setting separately from the music one.
                Assert.Equal(0.36f, AudioManager.Play(clip, AudioType.Gameplay).volume, 3);
                first.Do("call SettingsPopup.Close", "run 0.5");
                // Snapshot of every file in the save folder, keyed by file name, taken after the
                // popup closes and while the first game is still alive.
                save = Directory.GetFiles(first.SaveFolder).ToDictionary(Path.GetFileName, File.ReadAllText);
            }

            // A new process starts with the engine's defaults.
            Screen.SetResolution(1920, 1080, true);
            // Vsync is set to 1 here so that the 0 asserted later can only have come from the
            // save.
            QualitySettings.vSyncCount = 1;
            // The callback receives the new game's save folder and writes the copied files into it
            // before the game starts, so it loads the first game's settings.
            using var second = new Game(folder => { foreach (var file in save) File.WriteAllText(Path.Combine(folder, file.Key), file.Value); });
            var screen = second.Do("call MenuPopup.SettingsButton", "run 0.5", "show SettingsPopup");
            Assert.Contains("fullscreenToggle [off]", screen);
            Assert.Contains("gameplayToggle [slider 3]", screen);
            Assert.Contains("musicToggle [slider 6]", screen);
            Assert.Contains("resolutionLabel: \"1280 x 720\"", screen);
            Assert.Contains("languageName: \"Türkçe\"", screen);
            // The tuple compares resolution, fullscreen and vsync in one assertion, so one failure
            // message shows all four values.
            Assert.Equal((1280, 720, false, 0), (Screen.width, Screen.height, Screen.fullScreen, QualitySettings.vSyncCount));
            Assert.Equal("tr", LocalizationSettings.SelectedLocale.Identifier.Code);
            // The language label's font is swapped along with the locale, not just its text.
            Assert.Equal("PixelFont_Turkish", Object.FindObjectOfType<LanguageControl>().languageName.font.name);
        }

        [Fact]
        public void LanguageSteppedLeftFromTheFirstWrapsToTheLast()
        {
            using var game = new Game();
            // Passing false steps the language left; starting from the first language, it should
            // wrap to Türkçe.
            var screen = game.Do("call MenuPopup.SettingsButton", "run 0.5", "call LanguageControl.ChangeCurrentLanguage false", "run 0.2", "show SettingsPopup");
            Assert.Contains("languageName: \"Türkçe\"", screen);
        }

        [Fact]
        public void ATutorialIsShownOnceAndClosingMarksItSeen()
        {
            using var game = new Game();
            // Opening the inventory for the first time is what brings up its tutorial.
            Viewers.Popups.InventoryPopup().Show();
            Assert.Contains("Inventory", game.Do("run 0.5", "show TutorialPopup"));
            game.Do("call TutorialPopup.OnButtonClick", "run 0.5");
            // Clicking the tutorial's button records the Inventory tutorial in the player data.
            Assert.Contains(TutorialType.Inventory, StateManager.PlayerData.PlayerTutorials);
            Viewers.Popups.InventoryPopup().CloseImmediately();
            game.Do("run 0.5");
            Viewers.Popups.InventoryPopup().Show();
            // Once the tutorial is recorded, reopening the inventory shows no tutorial popup.
            Assert.True(Viewers.IsNull(ViewerType.TutorialPopup));
        }

        [Fact]
        public void TheSettingsButtonsOfTheHubAndTheMapAndEscapeOnTheHubOpenTheSettings()
        {
            // The hub's and the map's settings buttons sit at (1840, 1020), the hub's map button at (1780, 160).
            using var game = Game.FromSave("{\"ApplicationVersion\":\"1.1.3\",\"isTutorialDone\":true,\"RoomType\":1,\"Weapon\":1,\"Weapons\":[1]," +
                "\"Skills\":[{\"type\":10,\"level\":0}],\"Coins\":[{\"type\":1,\"value\":0},{\"type\":7,\"value\":0}]}");
            // The save has the tutorial done, so Continue goes straight to the hub.
            game.Do("call MenuPopup.ContinueButton", "run 1");
            Assert.Contains("languageName", game.Do("mouse 1840 1020", "click", "run 0.5", "show SettingsPopup"));
            // Escape with the settings open closes them.
            game.Do("key Escape", "run 0.5");
            Assert.True(Viewers.IsNull(ViewerType.SettingsPopup));
            // A second Escape on the hub with nothing open opens the settings again.
            game.Do("key Escape", "run 0.5");
            Assert.False(Viewers.IsNull(ViewerType.SettingsPopup));
            // The map transition needs the longer 2-second run before the room selection popup can
            // be shown.
            game.Do("call SettingsPopup.Close", "run 0.5", "mouse 1780 160", "click", "run 2");
            Assert.Contains("BackButton", game.Do("show RoomSelectionPopup"));
            game.Do("mouse 1840 1020", "click", "run 0.5");
            Assert.False(Viewers.IsNull(ViewerType.SettingsPopup));
        }

        [Fact]
        public void QuitFromTheSettingsSavesAndEndsTheProgram()
        {
            using var game = new Game();
            // The save file is deleted first, so its presence afterwards can only come from the
            // exit path.
            File.Delete(Path.Combine(game.SaveFolder, "PlayerData.json"));
            game.Do("call MenuPopup.SettingsButton", "run 0.5", "call SettingsPopup.ExitButton");
            // The exit button asks the engine loop to quit instead of ending the test process.
            Assert.True(EngineLoop.QuitRequested);
            Assert.True(File.Exists(Path.Combine(game.SaveFolder, "PlayerData.json")));
        }
    }
}
