/*
 * Runs a sell panel for one inventory item. SetItem loads the item and a zero balance in the
 * item's price coin, and SetSlider bounds a slider to the stock. OnValueChange then recomputes the
 * price, whether selling is allowed, and the warnings. Selling needs the player to own the price
 * coin: without it, the button, price controls and press feedback are off and a locked-currency
 * warning shows instead. After a sale, Control either resets the panel when the stock is gone or
 * re-applies the slider. A separate scan warns when a sale would leave fewer items than an
 * upcoming weapon costs.
 */
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils;
using Utils.Coins;
using Utils.Extensions;
using Debug = UnityEngine.Debug;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class ItemSellUI : DefaultButton
{
    [Header("Item Sell")]
    public PlayerItem item;
    /// <summary>
    /// Null until SetItem runs, and CanSellForRewardCoin treats null as not sellable. SetItem fixes
    /// its coin type to the item's price type and starts its value at 0.
    /// </summary>
    public Balance sellPrice;

    [Space(5)]
    public Image itemIcon;
    public Slider slider;
    public TextMeshProUGUI sliderItemCount;

    [Space(5)]
    public TextMeshProUGUI sellButtonText;
    public Image priceIcon;
    public TextMeshProUGUI priceText;

    [Space(5)]
    public GameObject itemSellWarning;
    public TextMeshProUGUI itemSellWarningText;
    public GameObject lockedSellCoinWarning;
    public TextMeshProUGUI lockedSellCoinWarningText;

    /// <summary>
    /// Hides every control and disables the button each time the panel is enabled, so it stays
    /// blank until SetItem is called. The item and sellPrice fields are left as they were.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        itemIcon.gameObject.SetActive(false);
        sliderItemCount.gameObject.SetActive(false);
        SetSellControlsVisible(false);
        slider.gameObject.SetActive(false);
        SetSellWarning(false);
        SetLockedSellCoinWarning(false);
        button.enabled = false;
    }

    public void SetItem(ItemType type)
    {
        item = ItemExtension.GetItem(type);
        sellPrice = new Balance(item.price.type, 0);

        itemIcon.sprite = ItemExtension.GetItemData(type).icon;
        itemIcon.gameObject.SetActive(true);

        priceIcon.sprite = StateManager.SpriteData.coinSpriteAnimationData.FirstOrDefault(x => x.coinType == sellPrice.type).idle;

        sliderItemCount.gameObject.SetActive(true);
        slider.gameObject.SetActive(true);
        button.enabled = true;

        // Starts at half the stock by integer division, so 7 gives 3. A stock of 1 gives 0, which
        // the slider's minimum of 1 raises to 1.
        SetSlider(item.count/2);
    }

    /// <summary>
    /// Bounds are set again on every call because the stock shrinks after each sale. OnValueChange
    /// is called directly so the labels refresh even when the value does not change.
    /// </summary>
    public void SetSlider(int sliderValue)
    {
        slider.minValue = 1;
        slider.maxValue = item.count;
        slider.value = sliderValue;
        slider.enabled = true;

        OnValueChange();
    }

    public void OnValueChange()
    {
        // Shows selected over maximum, for example "3/7".
        sliderItemCount.text = $"{((int)slider.value).FormatBigNumber()}/{((int)slider.maxValue).FormatBigNumber()}";
        // The call's return value is not used; the price shown next is read back from sellPrice.
        ItemExtension.GetItemPrice(sellPrice, item.type, (int)slider.value);
        priceText.text = $"{sellPrice.value.FormatBigNumber()}";
        ControlSellAvailability();

        // With the coin locked, only the locked-coin warning set by ControlSellAvailability stays
        // visible.
        if (!CanSellForRewardCoin())
        {
            SetSellWarning(false);
            return;
        }

        ControlSellWarning();
    }

    /// <summary>
    /// Presses are ignored while the coin is locked, so the button shows no pressed sprite.
    /// </summary>
    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (!CanSellForRewardCoin())
        {
            return;
        }

        base.OnPointerDown(eventData);

        target.sprite = selectedSprite;
    }

    public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (!CanSellForRewardCoin())
        {
            return;
        }

        base.OnPointerUp(eventData);

        target.sprite = defaultSprite;

        // Re-checks the weapon warning on release, after the slider may have moved.
        ControlSellWarning();
    }

    public override void OnClick()
    {
        base.OnClick();
        Sell();
    }

    /// <summary>
    /// Returns early when there is no item, nothing is selected, or the coin is locked. Otherwise
    /// it sells the slider count at sellPrice and lets Control read item.count to rebuild the
    /// panel.
    /// </summary>
    public void Sell()
    {
        if (item.type == ItemType.None)
        {
            return;
        }

        if (this.slider.value == 0)
        {
            return;
        }

        if (!CanSellForRewardCoin())
        {
            return;
        }

        ItemExtension.SellItem(item.type, (int)this.slider.value, this.sellPrice);

        Control();
    }

    /// <summary>
    /// Example: stock 10 with 8 selected; if the stock drops to 2 after the sale, 8 is above 2, so
    /// the slider restarts at 2/2 = 1. If the selection still fits the stock, it is kept and only
    /// the bounds and labels are refreshed.
    /// </summary>
    public void Control()
    {
        if (item.count == 0)
        {
            // Puts the panel back into the same hidden, disabled state that OnEnable gives.
            item = new PlayerItem();
            itemIcon.gameObject.SetActive(false);
            sliderItemCount.gameObject.SetActive(false);
            SetSellControlsVisible(false);
            slider.gameObject.SetActive(false);
            SetSellWarning(false);
            SetLockedSellCoinWarning(false);
            button.enabled = false;
            return;
        }

        if (slider.value > item.count)
        {
            SetSlider(item.count/2);
            return;
        }

        SetSlider((int)slider.value);
    }

    /// <summary>
    /// Number of weapons past those already owned that the warning scan looks at.
    /// </summary>
    private const int WarningWeaponLookaheadCount = 3;
    private const string ItemSellWarningKey = "ItemSellWarning";
    private const string ItemSellWarningLaterOnKey = "ItemSellWarningLaterOn";
    private const string ItemSellUnavailableKey = "ItemSellUnavailable";
    /// <summary>
    /// Fallback texts are used when the localized lookup is missing, and {0} is filled by
    /// StringManipulation.Format.
    /// </summary>
    private const string ItemSellWarningFallback = "Next weapon {0} requires this item. Be careful before selling.";
    private const string ItemSellWarningLaterOnFallback = "A later weapon will require this item. Be careful before selling.";
    private const string ItemSellUnavailableFallback = "Unlock {0} currency to sell this item!";

    /// <summary>
    /// Sets interactable and enabled together, so the button neither looks active nor takes input
    /// while the coin is locked.
    /// </summary>
    private void ControlSellAvailability()
    {
        bool canSell = CanSellForRewardCoin();

        if (button != null)
        {
            button.interactable = canSell;
            button.enabled = canSell;
        }

        SetSellControlsVisible(canSell);
        SetLockedSellCoinWarning(!canSell);
    }

    private void SetSellControlsVisible(bool isVisible)
    {
        if (target != null)
        {
            target.enabled = isVisible;
        }

        if (sellButtonText != null)
        {
            sellButtonText.gameObject.SetActive(isVisible);
        }

        if (priceIcon != null)
        {
            priceIcon.gameObject.SetActive(isVisible);
        }

        if (priceText != null)
        {
            priceText.gameObject.SetActive(isVisible);
        }
    }

    /// <summary>
    /// Sellable only once a price balance exists and CoinExtension reports the player has that coin
    /// type.
    /// </summary>
    private bool CanSellForRewardCoin()
    {
        return sellPrice != null && CoinExtension.HasCoin(sellPrice.type);
    }

    private void SetLockedSellCoinWarning(bool isActive)
    {
        if (lockedSellCoinWarning != null)
        {
            lockedSellCoinWarning.SetActive(isActive);
        }

        if (!isActive || lockedSellCoinWarningText == null || sellPrice == null)
        {
            return;
        }

        string text = LocalizationManager.GetString(Table.UI, ItemSellUnavailableKey);
        // The lookup counts as missing when it comes back blank or equal to its own key.
        if (string.IsNullOrWhiteSpace(text) || text == ItemSellUnavailableKey)
        {
            text = ItemSellUnavailableFallback;
        }

        lockedSellCoinWarningText.text = StringManipulation.Format(text, FormatCoinName(sellPrice.type));
        lockedSellCoinWarningText.color = GameColors.WarningRed;
    }

    /// <summary>
    /// Only GuildToken gets a spaced display name; every other coin type uses its enum name as it
    /// is.
    /// </summary>
    private static string FormatCoinName(CoinType coinType)
    {
        switch (coinType)
        {
            case CoinType.GuildToken:
                return "Guild Token";

            default:
                return coinType.ToString();
        }
    }

    private void ControlSellWarning()
    {
        if (!TryGetWeaponRequiredItem(out WeaponType weapon, out ItemCost requiredItem, out bool isNextWeapon))
        {
            SetSellWarning(false);
            return;
        }

        // Example: stock 10, selling 7 leaves 3; a weapon cost of 5 gives 3 < 5, so the warning
        // shows. Selling 5 leaves exactly 5, which is not below the cost, so no warning.
        int remainingCount = item.count - (int)slider.value;
        bool isRequired = remainingCount < requiredItem.count;
        SetSellWarning(isRequired, weapon, isNextWeapon);
    }

    /// <summary>
    /// Treats the weapon entries from the owned count onward as upcoming and returns the first cost
    /// matching this item. Example: owning 4 of 10 weapons checks indices 4, 5 and 6; a match at
    /// index 4 sets isNextWeapon. With only 5 weapons listed, only index 4 is checked.
    /// </summary>
    private bool TryGetWeaponRequiredItem(out WeaponType weapon, out ItemCost requiredItem, out bool isNextWeapon)
    {
        weapon = WeaponType.None;
        requiredItem = null;
        isNextWeapon = false;

        if (item == null || item.type == ItemType.None)
        {
            return false;
        }

        if (StateManager.PlayerData == null ||
            StateManager.WeaponsData == null ||
            !WeaponExtension.HasNextWeapon())
        {
            return false;
        }

        int currentWeaponCount = StateManager.PlayerData.Weapons.Count;
        int lastWeaponIndex = Mathf.Min(currentWeaponCount + WarningWeaponLookaheadCount,
            StateManager.WeaponsData.weapons.Count);

        for (int i = currentWeaponCount; i < lastWeaponIndex; i++)
        {
            WeaponData weaponData = StateManager.WeaponsData.weapons[i];
            if (weaponData?.Items == null)
            {
                continue;
            }

            for (int j = 0; j < weaponData.Items.Count; j++)
            {
                ItemCost cost = weaponData.Items[j];
                if (cost == null || cost.type != item.type)
                {
                    continue;
                }

                weapon = weaponData.weaponType;
                requiredItem = cost;
                isNextWeapon = i == currentWeaponCount;
                return true;
            }
        }

        return false;
    }

    private void SetSellWarning(bool isActive, WeaponType weapon = WeaponType.None, bool isNextWeapon = false)
    {
        if (itemSellWarning != null)
        {
            itemSellWarning.SetActive(isActive);
        }

        if (!isActive || itemSellWarningText == null)
        {
            return;
        }

        itemSellWarningText.color = GameColors.WarningRed;

        string key = isNextWeapon ? ItemSellWarningKey : ItemSellWarningLaterOnKey;
        string text = LocalizationManager.GetString(Table.UI, key);
        if (string.IsNullOrWhiteSpace(text) || text == key)
        {
            text = isNextWeapon ? ItemSellWarningFallback : ItemSellWarningLaterOnFallback;
        }

        // Only the next-weapon message names the weapon; the later-on message has no placeholder.
        itemSellWarningText.text = isNextWeapon ? StringManipulation.Format(text, WeaponExtension.GetName(weapon)) : text;
    }
}
