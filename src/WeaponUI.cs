/*
 * Shows one weapon slot of the blacksmith popup: its name, its icon, and a frame sprite for
 * equipped, owned, showcased or unknown. Init binds the popup and weapon type. Unlock, equip and
 * language events subscribed in Start then refresh the name and frame, and clicks pass the weapon
 * to the popup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WeaponUI : DefaultButton
{
    public BlacksmithPopup popup;
    public WeaponType weaponType;

    [Header("References")]
    public Image icon;
    public TextMeshProUGUI weaponName;
    [Header("Frames")]
    public Sprite owned;
    public Sprite notOwned;
    public Sprite equipped;
    public Sprite unlockable;

    private void Start()
    {
        GameEvents.UpgradeEvents.WeaponUnlocked += OnUnlock;
        GameEvents.UpgradeEvents.EquipWeapon += OnEquip;
        GameEvents.SettingsEvents.LanguageChanged += OnLanguageChanged;
    }

    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.WeaponUnlocked -= OnUnlock;
        GameEvents.UpgradeEvents.EquipWeapon -= OnEquip;
        GameEvents.SettingsEvents.LanguageChanged -= OnLanguageChanged;
    }

    public void Init(BlacksmithPopup popup, WeaponType type)
    {
        this.popup = popup;
        weaponType = type;
        InitName();
        icon.sprite = WeaponExtension.GetIcon(type);
        // The icon is scaled uniformly by a per-weapon size factor.
        icon.transform.localScale = Vector3.one * WeaponExtension.GetIconSize(type);
        SetFrame();
    }

    public void InitName()
    {
        weaponName.text = WeaponExtension.GetName(weaponType);
    }

    public void OnUnlock(WeaponType type)
    {
        // The name is rewritten before SetFrame because the unknown state overwrites it with
        // question marks, and SetFrame never restores it.
        InitName();
        SetFrame();
    }

    public void OnEquip(WeaponType type)
    {
        SetFrame();
    }

    private void OnLanguageChanged()
    {
        InitName();
        SetFrame();
    }

    /// <summary>
    /// States are checked in priority order: equipped, owned, showcased, otherwise unknown. The
    /// icon tint darkens down that list, from white to grey 128 to near-black 36.
    /// </summary>
    public void SetFrame()
    {
        if (StateManager.PlayerData.Weapon == weaponType)
        {
            target.sprite = equipped;
            icon.color = new Color32(255, 255, 255, 255);
        }
        else if (WeaponExtension.HasWeapon(weaponType))
        {
            target.sprite = owned;
            icon.color = new Color32(255, 255, 255, 255);
        }
        else if (WeaponExtension.IsShowcased(weaponType))
        {
            target.sprite = unlockable;    
            icon.color = new Color32(128, 128, 128, 255);
        }
        else
        {
            target.sprite = notOwned;
            weaponName.text = "?????";
            icon.color = new Color32(36, 36, 36, 255);
        }
    }

    public override void OnClick()
    {
        base.OnClick();
        // Base click handling runs first, then the popup is told which weapon was chosen.
        popup.SetWeapon(weaponType);
    }
}
