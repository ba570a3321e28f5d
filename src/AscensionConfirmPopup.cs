/*
 * Fills the ascension confirmation text from localization, choosing first-time or repeat keys by
 * the player's ascension count and formatting the next token reward into the blessings line.
 * Confirming checks eligibility again, then runs the ascension inside a scene transition to the
 * menu state and opens the ascension tree.
 */
using TMPro;
using Utils.Ascension;
using Utils.Extensions;

public class AscensionConfirmPopup : Popup
{
    public TextMeshProUGUI header;
    public TextMeshProUGUI desc;
    public TextMeshProUGUI blessings;

    public override void Show()
    {
        var isFirst = StateManager.PlayerData.AscensionCount == 0;
        var descKey = isFirst ? "AscencionPopup_Desc_First" : "AscencionPopup_Desc_Next";
        var blessingKey = isFirst ? "Blessings_First" : "Blessings_Next";
        desc.text = LocalizationManager.GetString(Table.Ascension, descKey);
        blessings.text = LocalizationManager.GetString(Table.Ascension, blessingKey)
            .Format((int)AscensionExtension.GetNextAscensionTokenReward());
        base.Show();
    }

    public void OnYesButtonClicked()
    {
        if (!AscensionExtension.CanAscend())
        {
            Close();
            return;
        }

        // The reward is read before PerformAscension runs, so the value passed in comes from the
        // state before ascending, the same source the blessings text used.
        var tokenReward = AscensionExtension.GetNextAscensionTokenReward();
        Close();
        SceneTransition.instance.LoadScene(() =>
        {
            EndingSequencePopup.CleanupEndingForAscension();
            Viewers.CloseAllActivePopupsImmediately();
            AscensionExtension.PerformAscension(tokenReward);
            Viewers.Popups.AscensionTreePopup().Show();
        }, GameState.Menu);
    }

    public void OnNoButtonClicked()
    {
        Close();
    }
}
