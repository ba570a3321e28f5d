/*
 * Displays one coin drop rate as a coin icon and percent text, and can hide it behind ??? and grey
 * tints. Init copies the rate, so later Add calls change only this display's copy, and each call
 * re-renders the percent.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoomDropUI : MonoBehaviour
{
    private static readonly Color LockedColor = new Color32(73, 73, 73, 255);
    private static readonly Color LockedIconColor = Color.black;
    private static readonly Color HiddenKnownIconColor = new Color32(73, 73, 73, 255);

    public Image icon;
    public Image arrow;
    public TextMeshProUGUI dropInfo;
    private CoinDropRate dropRate;
    private bool isLocked;
    private bool isIconLocked;
    private bool hideIcon;

    public void Init(CoinDropRate coin, bool isLocked = false, bool hideIcon = false, bool isIconLocked = false)
    {
        icon.sprite = StateManager.SpriteData.coinSpriteAnimationData.FirstOrDefault(x => x.coinType == coin.type).idle;
        // A new rate object is built from the incoming values, so Add leaves the caller's object
        // untouched.
        dropRate = new CoinDropRate(coin.type, coin.rate);
        this.isLocked = isLocked;
        this.isIconLocked = isIconLocked;
        this.hideIcon = hideIcon;
        ApplyLockedVisuals();
        RefreshDropInfo();
    }

    public void Add(float value)
    {
        dropRate.rate += value;
        RefreshDropInfo();
    }

    private void RefreshDropInfo()
    {
        // The rate is printed as is with a percent sign, so 12.5 shows as 12.5%. A locked entry
        // shows ??? even after Add.
        dropInfo.text = isLocked
            ? "???"
            : $"{dropRate.rate}%";
    }

    private void ApplyLockedVisuals()
    {
        // isIconLocked takes priority, giving black when hideIcon is set and grey otherwise.
        // Without it, hideIcon or isLocked gives grey, and with neither set the icon colour is
        // left unchanged.
        if (isIconLocked)
        {
            icon.color = hideIcon ? LockedIconColor : HiddenKnownIconColor;
        }
        else if (hideIcon || isLocked)
        {
            icon.color = HiddenKnownIconColor;
        }

        if (!isLocked) return;

        arrow.color = LockedColor;
        dropInfo.color = LockedColor;
    }
}
