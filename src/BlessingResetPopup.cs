/*
 * Asks for confirmation before resetting a hero's blessings. Show stores the hero and fills two
 * localized texts, and the reset button calls ResetHero for that stored hero before closing.
 */
using System.Linq;
using TMPro;
using Utils.Extensions;

public class BlessingResetPopup : Popup
{
    private HeroType type;
    public TextMeshProUGUI desc;
    public TextMeshProUGUI warning;

    public void Show(HeroType type)
    {
        this.type = type;
        desc.text = LocalizationManager.GetString(Table.UI, "Hero_ResetBlessingDesc")
            .Format(
                StateManager.HeroesData.Heroes
                    .FirstOrDefault(x => x.heroType == type).name.GetLocalizedString(),
                    type.GetTotalTokensPurchased().ToString()
            );

        int resetCount = StateManager.PlayerData.Heroes
            .FirstOrDefault(x => x.heroType == type).resetCount;
        // The warning template receives the reset count, the hero's name and one less than the
        // count; a count of 3 passes 3 and 2.
        int resetChance = resetCount - 1;
        warning.text = LocalizationManager.GetString(Table.UI, "Hero_ResetBlessingChance")
            .Format(
                resetCount.ToString(),
                StateManager.HeroesData.Heroes
                    .FirstOrDefault(x => x.heroType == type).name.GetLocalizedString(),
                    resetChance.ToString()
            );

        base.Show();
    }

    public void OnResetButtonClicked()
    {
        type.ResetHero();
        Close();
    }

    public void OnCancelButtonClicked()
    {
        Close();
    }
}
