/*
 * Shows a completion screen that applies a session's rewards at most once per session object, then
 * offers one return-to-upgrades action that ignores repeated clicks.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameCompletedPopup : Popup
{
    [SerializeField] private Button upgrade;

    private SessionData rewardedSession;
    private bool isLeaving;

    public void Show(SessionData sessionData)
    {
        if (sessionData == null)
            return;

        // A reference comparison: showing the same session again skips ApplySessionRewards, so its
        // rewards are not granted twice.
        if (rewardedSession != sessionData)
        {
            SessionEndPopup.ApplySessionRewards(sessionData, null, out _, out _);
            rewardedSession = sessionData;
        }

        Show();
    }

    public override void Show()
    {
        isLeaving = false;
        if (upgrade != null)
            upgrade.interactable = true;

        base.Show();
    }

    public void Upgrade()
    {
        // isLeaving blocks repeat clicks until the next Show; nothing happens while no
        // SceneTransition instance exists.
        if (isLeaving || SceneTransition.instance == null)
            return;

        isLeaving = true;
        if (upgrade != null)
            upgrade.interactable = false;

        SessionEndPopup.ReturnToUpgrades(this);
    }
}
