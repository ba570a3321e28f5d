/*
 * Shows one tutorial's header and description, found by type in the tutorial data, and records
 * that tutorial as seen when it closes. On a Steam Deck, the two ability-use tutorials read
 * alternative UI-table strings, and the popup is scaled up. The optional callback passed to Show
 * runs once: immediately if no tutorial of that type exists, otherwise after the popup has closed.
 */
using System;
using System.Linq;
using TMPro;
using Utils.Extensions;

public class TutorialPopup : Popup
{
    private const float SteamDeckPopupScale = 1.35f;

    public TutorialType type;
    public TextMeshProUGUI header;
    public TextMeshProUGUI desc;

    private Tutorial currentTutorial;
    private Action onClosed;

    public void Show(TutorialType type, Action onClosed = null)
    {
        // None shows nothing and, unlike the missing-data case, does not invoke the callback.
        if (type == TutorialType.None)
            return;

        this.onClosed = onClosed;

        currentTutorial = StateManager.TutorialData.tutorials.FirstOrDefault(x => x.type == type);
        if (currentTutorial == null)
        {
            // The field is cleared before invoking, so a later OnClosed cannot fire this callback
            // a second time.
            this.onClosed = null;
            onClosed?.Invoke();
            return;
        }

        string key;
        string deckSuffix = "_Deck";
        if (SteamDeckPopupScaleUtility.IsRunningOnSteamDeck())
        {
            if (type == TutorialType.AbilityUse1)
            {
                key = LocalizationManager.GetString(Table.UI, $"Tutorial_AbilityUse1{deckSuffix}");
            }
            else if (type == TutorialType.AbilityUse2)
            {
                key = LocalizationManager.GetString(Table.UI, $"Tutorial_AbilityUse2{deckSuffix}");
            }
            else
            {
                key = currentTutorial.key.GetLocalizedString();
            }
        }
        else
        {
            key = currentTutorial.key.GetLocalizedString();
        }

        // One localized string carries both parts, split by GetName and GetDescription.
        header.text = key.GetName();
        desc.text = key.GetDescription();
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        base.Show();
    }

    public override void Close()
    {
        // The tutorial is marked done before closing, so every Close path records it.
        TutorialDone();
        base.Close();
    }

    public void OnButtonClick()
    {
        Close();
    }

    public void TutorialDone()
    {
        if (currentTutorial == null)
            return;

        // The type is added only once; finishing the Gameplay tutorial also sets the global done
        // flag.
        if (!StateManager.PlayerData.PlayerTutorials.Any(x => x == currentTutorial.type))
            StateManager.PlayerData.PlayerTutorials.Add(currentTutorial.type);

        if (currentTutorial.type == TutorialType.Gameplay)
            StateManager.PlayerData.isTutorialDone = true;
    }

    protected override void OnClosed()
    {
        // The callback is taken and cleared before it runs, so a callback that reopens this popup
        // keeps the new callback it passes.
        Action callback = onClosed;
        onClosed = null;
        callback?.Invoke();
    }
}
