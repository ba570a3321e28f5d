/*
 * Drives the blacksmith screen: a scrolling list of weapon entries, a detail panel for the weapon
 * being inspected, a panel for the equipped weapon, and a cost list with equip, equipped and
 * unlock buttons. Show builds the list and fills both panels from the player's saved weapon. One
 * frame later it scrolls the list to that weapon. Inspecting a weapon goes through
 * SetCurrentWeapon, which picks one of four display states. Equipping writes the player data, then
 * SetEqquipedWeapon raises the shared EquipWeapon event, which this popup also handles in OnEquip.
 * The event subscriptions made in Start are removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class BlacksmithPopup : Popup
{
    [Header("Weapons Bar")]
    [SerializeField] private ScrollRect weaponsScrollRect;
    public RectTransform weaponsContent;
    /// <summary>
    /// Prefab cloned once per weapon by InitWeapons; it must carry a WeaponUI component, since its
    /// result is used without a null check.
    /// </summary>
    public GameObject weaponUI;

    [Header("Current Weapon")]
    public WeaponType currentWeaponType;
    public Image currentWeaponIcon;
    public TextMeshProUGUI currentWeaponName;
    public TextMeshProUGUI currentWeaponDamage;
    public TextMeshProUGUI currentWeaponAttackDuration;
    public TextMeshProUGUI currentWeaponCritHitChance;

    [Header("Eqquiped Weapon")]
    public WeaponType eqquipedWeaponType;
    public Image eqquipedWeaponIcon;
    public TextMeshProUGUI eqquipedWeaponName;
    public TextMeshProUGUI eqquipedWeaponDamage;
    public TextMeshProUGUI eqquipedWeaponAttackDuration;
    public TextMeshProUGUI eqquipedWeaponCritHitChance;

    [Header("Weapon Cost")]
    public RectTransform costContent;
    public GameObject coinCostUIPrefab;
    public GameObject itemCostUIPrefab;

    [Header("Buttons")]
    public GameObject equipButton;
    public GameObject eqquipedButton;
    public GameObject unlockButton;

    [Header("SFX")]
    public SFX equipSFX;
    public SFX forgeSFX;
    public SFX failSFX;
    /// <summary>
    /// Handle of the pending scroll, kept so a second request in the same frame can stop the first
    /// before it runs.
    /// </summary>
    private Coroutine scrollToEquippedWeaponCoroutine;

    /// <summary>
    /// The events are static, so the handlers stay attached for the object's whole lifetime,
    /// whether or not the popup is showing, until OnDestroy removes them.
    /// </summary>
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

    public override void Show()
    {
        // The equipped panel is filled first; SetEqquipedWeapon raises EquipWeapon, whose handler
        // OnEquip also sets the current weapon, and the explicit call below sets it again.
        InitWeapons();
        InitEqquipedWeapon();

        // init current weapon
        SetCurrentWeapon(StateManager.PlayerData.Weapon);

        base.Show();
        // Scrolling is requested after base.Show so the list is visible and can be measured on the
        // next frame.
        ScrollWeaponsToEquippedWeapon();

        // The tutorial opens on each Show until the player's tutorial list contains the blacksmith
        // entry.
        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.Blacksmith))
        {
            OpenTutorial();
        }
    }

    public void OpenTutorial()
    {
        // Prevents stacking a second tutorial popup when one is already open.
        if (Viewers.IsNull(ViewerType.TutorialPopup))
        {
            Viewers.Popups
                .TutorialPopup()
                .Show(TutorialType.Blacksmith);
        }
    }

    /// <summary>
    /// Rewrites every localized string in place: list entries, the equipped panel, and the detail
    /// panel for the weapon already being inspected, so the selection survives the language change.
    /// </summary>
    public void OnLanguageChanged()
    {
        RefreshWeaponListText();
        InitEqquipedWeapon();
        SetCurrentWeapon(currentWeaponType);
    }

    private void RefreshWeaponListText()
    {
        // Returns quietly when no content is assigned; children without a WeaponUI are skipped.
        if (weaponsContent == null)
        {
            return;
        }

        for (int i = 0; i < weaponsContent.childCount; i++)
        {
            var weaponUI = weaponsContent.GetChild(i).GetComponent<WeaponUI>();
            if (weaponUI == null)
            {
                continue;
            }
            weaponUI.InitName();
            weaponUI.SetFrame();
        }
    }

    /// <summary>
    /// Handles WeaponUnlocked by showing the forged weapon, playing the forge sound, then equipping
    /// it; SetCurrentWeapon must run first because EquipWeapon reads currentWeaponType.
    /// </summary>
    public void OnUnlock(WeaponType type)
    {
        SetCurrentWeapon(type);
        AudioManager.Play(forgeSFX.clip, AudioType.Gameplay, forgeSFX.volume, false, RandomPitch.Low, forgeSFX.priority);
        EquipWeapon();
    }

    /// <summary>
    /// Handles EquipWeapon, so the detail panel switches to whichever weapon was equipped; since
    /// SetEqquipedWeapon raises that event, this also runs from Show and language changes.
    /// </summary>
    public void OnEquip(WeaponType type)
    {
        SetCurrentWeapon(type);
        AudioManager.Play(equipSFX.clip, AudioType.Gameplay, equipSFX.volume, false, RandomPitch.Low, equipSFX.priority);
    }

    public void InitWeapons()
    {
        var weapons = StateManager.WeaponsData.weapons;
        // Walks the list backwards and moves each new entry to the front, so entries end up in
        // list order ahead of any existing children; for A, B, C it inserts C, then B before it,
        // then A before both.
        for (int i = weapons.Count - 1; i >= 0; i--)
        {
            var weaponUI = Object
                .Instantiate(this.weaponUI, weaponsContent)
                .GetComponent<WeaponUI>();
            weaponUI.Init(this, weapons[i].weaponType);
            weaponUI.transform.SetAsFirstSibling();
        }
    }

    private void ScrollWeaponsToEquippedWeapon()
    {
        // Only one scroll may be pending; an earlier one is stopped so two coroutines never write
        // the position.
        if (scrollToEquippedWeaponCoroutine != null)
        {
            StopCoroutine(scrollToEquippedWeaponCoroutine);
        }

        scrollToEquippedWeaponCoroutine = StartCoroutine(ScrollWeaponsToEquippedWeaponNextFrame());
    }

    private IEnumerator ScrollWeaponsToEquippedWeaponNextFrame()
    {
        // Waits one frame so the newly instantiated entries have been through layout and have real
        // sizes.
        yield return null;
        // Cleared at once so a later request does not try to stop a coroutine that is already
        // running to completion.
        scrollToEquippedWeaponCoroutine = null;

        var scrollRect = GetWeaponsScrollRect();
        if (scrollRect == null || weaponsContent == null)
        {
            yield break;
        }

        // Forcing canvas and layout updates makes the rect sizes read below current even if the
        // layout system has not run yet this frame.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(weaponsContent);

        var equippedWeaponUI = FindWeaponUI(StateManager.PlayerData.Weapon);
        // Falls back to the content's parent when the ScrollRect has no viewport set.
        var viewport = scrollRect.viewport != null ? scrollRect.viewport : weaponsContent.parent as RectTransform;
        if (equippedWeaponUI == null || viewport == null)
        {
            yield break;
        }

        // How far the content can move; zero or less means every entry fits, so the list is pinned
        // to the top.
        float scrollableHeight = weaponsContent.rect.height - viewport.rect.height;
        if (scrollableHeight <= 0f)
        {
            scrollRect.verticalNormalizedPosition = 1f;
            yield break;
        }

        // Bounds are in content space, where entries below the origin have negative y, so negating
        // the midpoint gives the entry's depth. Example: content 1000 high and viewport 400 give a
        // scrollable height of 600; an entry spanning y -440 to -520 has its center at 480, giving
        // a target of 480 - 200 = 280.
        var weaponBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(weaponsContent, equippedWeaponUI);
        float weaponCenterY = -(weaponBounds.min.y + weaponBounds.max.y) * 0.5f;
        float targetAnchoredY = weaponCenterY - viewport.rect.height * 0.5f;
        // Clamping stops the first and last entries from being centered past the list's ends,
        // which would expose empty space.
        targetAnchoredY = Mathf.Clamp(targetAnchoredY, 0f, scrollableHeight);

        var anchoredPosition = weaponsContent.anchoredPosition;
        anchoredPosition.y = targetAnchoredY;
        weaponsContent.anchoredPosition = anchoredPosition;
        // Zeroing velocity stops leftover inertia from carrying the list away from the target.
        scrollRect.velocity = Vector2.zero;
    }

    /// <summary>
    /// Resolves the ScrollRect lazily and caches it; returns null when neither the field nor the
    /// content is set.
    /// </summary>
    private ScrollRect GetWeaponsScrollRect()
    {
        if (weaponsScrollRect != null)
        {
            return weaponsScrollRect;
        }

        weaponsScrollRect = weaponsContent != null ? weaponsContent.GetComponentInParent<ScrollRect>() : null;
        return weaponsScrollRect;
    }

    /// <summary>
    /// Linear search of the list's children that returns the first entry for the given weapon type,
    /// or null.
    /// </summary>
    private RectTransform FindWeaponUI(WeaponType weaponType)
    {
        for (int i = 0; i < weaponsContent.childCount; i++)
        {
            var weaponUI = weaponsContent.GetChild(i).GetComponent<WeaponUI>();
            if (weaponUI != null && weaponUI.weaponType == weaponType)
            {
                return weaponUI.transform as RectTransform;
            }
        }

        return null;
    }

    public void InitEqquipedWeapon()
    {
        SetEqquipedWeapon(StateManager.PlayerData.Weapon);
    }

    public void SetWeapon(WeaponType type)
    {
        SetCurrentWeapon(type);
    }

    /// <summary>
    /// Tests four states in order: equipped, owned, showcased, hidden. A weapon matching several
    /// states gets the first one, so equipped wins over owned.
    /// </summary>
    public void SetCurrentWeapon(WeaponType type)
    {
        currentWeaponType = type;

        // All three buttons are hidden first so each state turns on at most one; the hidden state
        // shows none.
        equipButton.SetActive(false);
        eqquipedButton.SetActive(false);
        unlockButton.SetActive(false);

        // equipped
        if (StateManager.PlayerData.Weapon == type)
        {
            currentWeaponName.text = type.GetName();
            currentWeaponIcon.sprite = type.GetIcon();
            // Full white leaves the sprite's own colours unchanged.
            currentWeaponIcon.color = new Color32(255, 255, 255, 255);
            currentWeaponIcon.transform.localScale = Vector3.one * type.GetIconSize();
            eqquipedButton.SetActive(true);
            
            ClearCostData();
            SetData(type, currentWeaponDamage, currentWeaponAttackDuration, currentWeaponCritHitChance);
        }
        // owned
        else if (type.HasWeapon())
        {
            currentWeaponName.text = type.GetName();
            currentWeaponIcon.sprite = type.GetIcon();
            currentWeaponIcon.color = new Color32(255, 255, 255, 255);
            currentWeaponIcon.transform.localScale = Vector3.one * type.GetIconSize();
            equipButton.SetActive(true);

            ClearCostData();
            SetData(type, currentWeaponDamage, currentWeaponAttackDuration, currentWeaponCritHitChance);
        }
        // unlockable now
        else if (type.IsShowcased())
        {
            currentWeaponName.text = type.GetName();
            currentWeaponIcon.sprite = type.GetIcon();
            currentWeaponIcon.color = new Color32(255, 255, 255, 255);
            currentWeaponIcon.transform.localScale = Vector3.one * type.GetIconSize();
            unlockButton.SetActive(true);

            // Only this state lists costs; SetCostData empties the old list itself before
            // rebuilding it.
            SetData(type, currentWeaponDamage, currentWeaponAttackDuration, currentWeaponCritHitChance);
            SetCostData();
        }
        else // unlockable further
        {
            // Hidden weapons keep their real icon but tinted near-black, so only a silhouette
            // shows, while the name and stats are masked.
            currentWeaponName.text = "?????";
            currentWeaponIcon.sprite = type.GetIcon();
            currentWeaponIcon.color = new Color32(36, 36, 36, 255);
            currentWeaponIcon.transform.localScale = Vector3.one * type.GetIconSize();

            ClearCostData();
            SetDataUnknown(type, currentWeaponDamage, currentWeaponAttackDuration, currentWeaponCritHitChance);
        }
    }

    /// <summary>
    /// Fills the equipped panel, then raises EquipWeapon, which reaches this popup's OnEquip as
    /// well as any other subscriber.
    /// </summary>
    public void SetEqquipedWeapon(WeaponType type)
    {
        eqquipedWeaponType = type;
        eqquipedWeaponName.text = type.GetName();
        eqquipedWeaponIcon.sprite = type.GetIcon();
        eqquipedWeaponIcon.transform.localScale = Vector3.one * type.GetIconSize();
        SetData(type, eqquipedWeaponDamage, eqquipedWeaponAttackDuration, eqquipedWeaponCritHitChance);

        GameEvents.UpgradeEvents.EquipWeapon?.Invoke(type);
    }

    /// <summary>
    /// Shared by both panels; the caller passes the three labels that receive the localized stat
    /// lines.
    /// </summary>
    public void SetData(WeaponType type, TextMeshProUGUI damage, TextMeshProUGUI duration, TextMeshProUGUI crit)
    {
        damage.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_Damage")}: {FormatStatValue(type.GetWeaponDamage())}";
        // Attack duration gets a trailing s for seconds; the other two values are bare numbers.
        duration.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_AttackDuration")}: {FormatStatValue(type.GetWeaponAttackDuration())}s";
        crit.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_CritChance")}: {FormatStatValue(type.GetWeaponCriticalHitChance())}";
    }

    /// <summary>
    /// Gives up to two decimals with trailing zeros dropped and a dot separator in every language:
    /// 2 becomes "2", 1.5 becomes "1.5" and 0.333 becomes "0.33".
    /// </summary>
    private static string FormatStatValue(float value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the localized stat labels but replaces each value with question marks.
    /// </summary>
    public void SetDataUnknown(WeaponType type, TextMeshProUGUI damage, TextMeshProUGUI duration, TextMeshProUGUI crit)
    {
        var weapon = type.GetWeapon();

        damage.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_Damage")}: ???";
        duration.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_AttackDuration")}: ???";
        crit.text = $"{LocalizationManager.GetString(Table.Items, "WeaponStat_CritChance")}: ???";
    }

    /// <summary>
    /// Children are destroyed back to front so removing one never shifts an index still to visit;
    /// DestroyImmediate removes them at once, so the rebuild that follows sees an empty container.
    /// </summary>
    public void ClearCostData()
    {
        for (int i = costContent.childCount - 1; i >= 0; i--)
        {
            Object.DestroyImmediate(costContent.GetChild(i).gameObject);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(costContent);
    }

    /// <summary>
    /// Builds one entry per coin cost, then one per item cost, for the current weapon; the list is
    /// emptied first so repeated calls don't pile up entries.
    /// </summary>
    public void SetCostData()
    {
        ClearCostData();

        var weapon = currentWeaponType.GetWeapon();
        for (int i = 0; i < weapon.Coins.Count; i++)
        {
            var ui = Object
                .Instantiate(coinCostUIPrefab, costContent)
                .GetComponent<CoinCostUI>();
            ui.Init(weapon.Coins[i]);
        }

        for (int i = 0; i < weapon.Items.Count; i++)
        {
            var ui = Object
                .Instantiate(itemCostUIPrefab, costContent)
                .GetComponent<ItemCostUI>();
            ui.Init(weapon.Items[i]);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(costContent);
    }

    public void UnlockWeapon()
    {
        // The fail sound plays when the weapon is neither unlockable nor owned; ForgeWeapon is
        // called in either case.
        if (!currentWeaponType.IsUnlockable() && !currentWeaponType.HasWeapon())
        {
            AudioManager.Play(failSFX.clip, AudioType.Gameplay, failSFX.volume, false, RandomPitch.Low, failSFX.priority);
        }

        currentWeaponType.ForgeWeapon();
    }

    /// <summary>
    /// Player data is written before SetEqquipedWeapon so OnEquip, reached through the event, finds
    /// this weapon equipped and shows the equipped button.
    /// </summary>
    public void EquipWeapon()
    {
        StateManager.PlayerData.Weapon = currentWeaponType;
        SetEqquipedWeapon(currentWeaponType);
    }
}
