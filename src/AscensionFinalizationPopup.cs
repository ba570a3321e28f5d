/*
 * Confirms finalizing the ascension tree and warns with the current count when ascension tokens
 * remain. On yes, the tree is finalized first, then a transition to the upgrade state closes any
 * open tree popup and shows the upgrade popup.
 */
using TMPro;
using Utils.Ascension;
using Utils.Coins;
using Utils.Extensions;

public class AscensionFinalizationPopup : Popup
{
    public TextMeshProUGUI header;
    public TextMeshProUGUI desc;
    public TextMeshProUGUI warning;

    public override void Show()
    {
        var ascensionTokens = CoinExtension.GetCoinValue(CoinType.AscensionToken);
        // Only a positive balance shows the warning; the value is cast to int for the format
        // argument, which drops any fraction.
        if (ascensionTokens > 0)
        {
            warning.gameObject.SetActive(true);
            warning.text = LocalizationManager.GetString(Table.Ascension, "Ascension_TokenWarning")
                .Format((int)ascensionTokens);
        }
        else
        {
            warning.gameObject.SetActive(false);
        }

        base.Show();
    }

    public void OnYesButtonClicked()
    {
        AscensionExtension.FinalizeAscensionTree();
        Close();
        SceneTransition.instance.LoadScene(() =>
        {
            if (!Viewers.IsNull(ViewerType.AscensionTreePopup))
                Viewers.Popups.AscensionTreePopup().Close();

            Viewers.Popups.UpgradePopup().Show();
        }, GameState.Upgrade);
    }

    public void OnNoButtonClicked()
    {
        Close();
    }
}
