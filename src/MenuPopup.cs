/*
 * Drives the main menu. Show writes the version label, marks sandbox builds and enables Continue
 * only for a finished tutorial. It also switches the grid, lighting and background to their menu
 * look. The buttons lead to a new-game confirmation, a scene load into the upgrade screen or the
 * ascension tree, settings, save-and-quit, or the tutorial run that PlayTutorial sets up.
 * CloseMenuState restores the default look, and the menuStateClosed flag makes it run once per
 * Show, whichever of Close, CloseImmediately or OnDestroy comes first.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using static AudioManager;

public class MenuPopup : Popup
{
    private static readonly Color32 MenuBackgroundColor = new Color32(34, 27, 23, 255);

    public GameObject continueButton;
    public TMPro.TextMeshProUGUI version;
    public GameObject testObject;

    private bool HasPlayerData;
    private bool menuStateClosed;

    private void Start()
    {
    }

    public void Show(bool val)
    {
        version.text = "v" + Application.version + " ";

        if (StateManager.sandboxBuildSettings.buildMode == SandboxBuildMode.Sandbox)
        {
            version.text += "[Test Build]";
            testObject.SetActive(true);
        }

        menuStateClosed = false;
        // Continue needs both the caller's flag and a finished tutorial; PlayButton reads the same
        // value to decide whether to ask for confirmation first.
        HasPlayerData = val && StateManager.PlayerData.isTutorialDone;
        continueButton.SetActive(HasPlayerData);
        GridManager.Instance?.ShowMenuGrid();
        GridManager.Instance?.ApplyMenuLighting();
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(MenuBackgroundColor, 0f);

        base.Show();
    }

    public override void Close()
    {
        CloseMenuState();
        base.Close();
    }

    public override void CloseImmediately()
    {
        CloseMenuState();
        base.CloseImmediately();
    }

    public void MouseClick()
    {
    }

    public void PlayButton()
    {
        if (HasPlayerData)
        {
            // With existing progress, Play opens NewGamePopup instead; its confirmation creates
            // new player data and then calls back into PlayTutorial.
            Viewers.Popups.NewGamePopup().Show(this);
            return;
        }

        PlayTutorial();
    }

    public void ContinueButton()
    {
        SceneTransition.instance.LoadScene(() =>
        {
            // Runs once the Upgrade state has loaded. With the ascension tree unlocked, every open
            // popup is closed at once and the tree is shown; otherwise the upgrade popup opens and
            // the menu closes normally.
            if (StateManager.PlayerData.AscensionTreeUnlocked)
            {
                Viewers.CloseAllActivePopupsImmediately();
                Viewers.Popups.AscensionTreePopup().Show();
                return;
            }

            Viewers.Popups.UpgradePopup().Show();
            Close();
        }, GameState.Upgrade);
    }

    public void SettingsButton()
    {
        Viewers.Popups.SettingsPopup().Show();
    }

    public void ExitButton()
    {
        // Saves before quitting so the current player data is written out.
        SaveManager.Save();
        Application.Quit();
    }

    public void OnDiscussionsButton()
    {
        Application.OpenURL("https://steamcommunity.com/app/4134650/discussions/");
    }

    public void PlayTutorial()
    {
        SkillTreePopup.ResetSavedViewportState();
        StateManager.PlayerData.RoomType = DungeonRoomType.MossyAntechamber;

        // Weapon and enemy pools are built before the transition for the fixed first room; the
        // coin pool is built in the callback after the Play state has loaded.
        GameEvents.PoolEvents.CreateWeaponPool?.Invoke();
        EnemyExtension.CreateEnemyPool(StateManager.PlayerData.RoomType);

        StateManager.PlayerData.LastMusicRoom = StateManager.PlayerData.RoomType;

        SessionManager.RequestGameplayTutorialOnNextLoad();

        SceneTransition.instance.LoadScene(() =>
        {
            Utils.Coins.CoinExtension.CreateCoinPool(StateManager.PlayerData.RoomType);

            Close();
            // Loads the first dungeon room whose type matches the chosen room type.
            GameEvents.LoadRoom?.Invoke(StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == StateManager.PlayerData.RoomType));
        }, GameState.Play);
    }

    private void OnDestroy()
    {
        CloseMenuState();
    }

    private void CloseMenuState()
    {
        if (menuStateClosed)
        {
            return;
        }

        menuStateClosed = true;
        GridManager.Instance?.HideMenuGrid();
        GridManager.Instance?.ApplyDefaultLighting();
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
    }
}
