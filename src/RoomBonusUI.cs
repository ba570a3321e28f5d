/*
 * Renders one room bonus as an icon plus a localised description. The bonus is dimmed to 25%
 * opacity and italicised when the player's saved room of that type lacks it. A missing entry, an
 * unknown bonus definition or a locked room falls back to a grey ??? state, though a locked room
 * with known data still gets its real icon sprite.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Extensions;

public class RoomBonusUI : MonoBehaviour
{
    private const string UnknownText = "???";
    private static readonly Color LockedColor = new Color32(75, 75, 75, 255);

    public Image icon;
    public TextMeshProUGUI bonusInfo;
    private bool hasBonus = false;

    public void Init(DungeonRoomType type, RoomBonusEntry bonus, bool isRoomLocked = false)
    {
        if (bonus == null)
        {
            ApplyUnknownState();
            return;
        }

        // Missing RoomBonusData counts as an unknown bonus.
        RoomBonus bonusData = StateManager.RoomBonusData?.Get(bonus.type);
        if (bonusData == null)
        {
            ApplyUnknownState();
            return;
        }

        // The sprite is set before the lock check, so a locked room still carries the real icon,
        // only tinted grey by ApplyUnknownState.
        if (icon != null)
        {
            icon.sprite = bonusData.icon;
        }

        if (isRoomLocked)
        {
            ApplyUnknownState();
            return;
        }

        if (bonusInfo != null)
        {
            // The localised description acts as a format string filled with the entry's value.
            bonusInfo.SetTextIfChanged(bonusData.description.GetLocalizedString().Format(bonus.value));
        }

        hasBonus = HasBonus(type, bonus.type);
        float alpha = hasBonus ? 1f : 0.25f;

        if (icon != null)
        {
            Color iconColor = icon.color;
            icon.color = new Color(iconColor.r, iconColor.g, iconColor.b, alpha);
        }

        if (bonusInfo != null)
        {
            bonusInfo.alpha = alpha;
            bonusInfo.fontStyle = hasBonus ? FontStyles.Normal : FontStyles.Italic;
        }
    }

    /// <summary>
    /// Writes a fully opaque grey to both the icon and the text, overriding any alpha dimming an
    /// earlier Init applied.
    /// </summary>
    private void ApplyUnknownState()
    {
        if (icon != null) icon.color = LockedColor;
        if (bonusInfo != null)
        {
            bonusInfo.SetTextIfChanged(UnknownText);
            bonusInfo.color = LockedColor;
            bonusInfo.fontStyle = FontStyles.Normal;
        }
    }

    /// <summary>
    /// Only the first saved room matching roomType is checked, returning whether its bonus list
    /// contains bonusType. Later rooms of the same type are never reached.
    /// </summary>
    private static bool HasBonus(DungeonRoomType roomType, RoomBonusType bonusType)
    {
        if (StateManager.PlayerData?.Rooms == null) return false;

        for (int i = 0; i < StateManager.PlayerData.Rooms.Count; i++)
        {
            PlayerRoom room = StateManager.PlayerData.Rooms[i];
            if (room != null && room.type == roomType && room.bonuses != null)
            {
                for (int j = 0; j < room.bonuses.Count; j++)
                {
                    if (room.bonuses[j] == bonusType) return true;
                }
                return false;
            }
        }
        return false;
    }
}
