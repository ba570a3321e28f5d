/// <summary>
/// Warning popup, scaled through SteamDeckPopupScaleUtility on Show, whose button ends the current
/// session through SessionEnded.
/// </summary>
public class NoEnemyWarningPopup : Popup
{
    private const float SteamDeckPopupScale = 1.35f;

    public override void Show()
    {
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        base.Show();
    }

    public void OnButton()
    {
        GameEvents.GameplayEvents.SessionEnded?.Invoke();
    }
}
