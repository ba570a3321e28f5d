/*
 * Shows a coin cost as the matching coin's idle sprite and a formatted amount. The icon is tinted
 * when the player lacks that coin type, and the amount turns red when the cost cannot be paid.
 */
using Utils.Coins;
using Utils.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class CoinCostUI : MonoBehaviour
{
    public Cost cost;
    public Image icon;
    public TextMeshProUGUI count;
    private static readonly Color LockedIconColor = new Color32(0x49, 0x49, 0x49, 0xFF);
    /// <summary>
    /// Captured in Awake, so the count can return to its normal colour after a warning.
    /// </summary>
    private Color defaultCountColor;

    private void Awake()
    {
        if (count != null)
        {
            defaultCountColor = count.color;
        }
    }

    public void Init(Cost weaponCost)
    {
        // The cost is copied into a new Cost, so later changes to the caller's object do not alter
        // this display.
        cost = new Cost(weaponCost.type, weaponCost.count);
        // Uses the idle frame of the first coin animation entry whose coin type matches.
        icon.sprite = StateManager.SpriteData.coinSpriteAnimationData.FirstOrDefault(x => x.coinType == cost.type).idle;
        icon.color = cost.type.HasCoin() ? Color.white : LockedIconColor;
        count.text = cost.count.FormatBigNumber(2);
        count.color = cost.IsPurchasable() ? defaultCountColor : GameColors.WarningRed;
    }
}
