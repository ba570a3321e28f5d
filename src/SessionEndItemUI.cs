/*
 * Shows one collected item on the session-end screen: Init looks up the item's icon by type, then
 * SetAnimateValue counts the label up from zero to the given value and plays the collect sound.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SessionEndItemUI : MonoBehaviour
{
    public ItemType type;
    public Image itemIcon;
    public TextMeshProUGUI text;
    public SFX collectItemSFX;

    public void Init(ItemType type, int value)
    {
        this.type = type;
        itemIcon.sprite = StateManager.ItemData.Items.FirstOrDefault(x => x.type == type).icon;

        SetAnimateValue(value);
    }

    public void SetAnimateValue(int value)
    {
        TextExtension.TextAnimBigNumberWithText("x{0}", 0, value, text, 0.2f);
        AudioManager.Play(collectItemSFX.clip, AudioType.Gameplay, collectItemSFX.volume, false, RandomPitch.None, collectItemSFX.priority, false);
    }
}
