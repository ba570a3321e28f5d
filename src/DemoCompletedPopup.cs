/*
 * Marks the demo as completed and saves before showing; the button opens the game's store page in
 * the browser.
 */
using UnityEngine;

public class DemoCompletedPopup : Popup
{
    public override void Show()
    {
        StateManager.PlayerData.isDemoCompleted = true;
        SaveManager.Save();
        base.Show();
    }

    public void OnSteamButton()
    {
        Application.OpenURL("https://steamcommunity.com/app/4134650");
    }
}
