/*
 * Hub screen between runs, showing resource counters, party slots, tabs for upgrade sub-screens,
 * and buttons for the map, a run, the menu, the finale and ascension. Start subscribes to events
 * that add coins, party slots and room access or toggle the finale button, and OnDestroy removes
 * each of those subscriptions. Show builds the coin and party UI from player data, adds an
 * expedition tab when none exists, and clicks the default tab. Tabs call ChangeUpgradeTab to swap
 * the selection. Close also closes a tutorial popup and the first open sub-screen in a fixed
 * order.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UpgradePopup : Popup
{
    public UpgradeTabButton selectedTab;
    [Space(5)]
    public UpgradeTabButton defaultTab;
    [Space(5)]
    public Transform resources;
    public GameObject resourceUIPrefab;
    [Space(5)]
    public Transform party;
    public GameObject heroSlotPrefab;
    public GameObject playButton;
    public GameObject mapButton;
    public GameObject endingButton;
    public GameObject ascensionButton;

    /// <summary>
    /// Holds the GuildToken coin counter found by InitCoins; GuildTokenState moves it to the end of
    /// the row and shows or hides it.
    /// </summary>
    private ResourceUI GuildToken;

    private void Start()
    {
        GameEvents.UpgradeEvents.GuildTokenState += GuildTokenState;
        GameEvents.ProgressionEvents.UnlockCoin += UnlockCoin;
        GameEvents.ProgressionEvents.PartySlotUnlocked += UnlockPartySlot;
        GameEvents.ProgressionEvents.FirstRoomUnlocked += OnRoomUnlocked;
        GameEvents.UpgradeEvents.NewRoomUnlocked += OnRoomUnlocked;
        GameEvents.EndingEvents.FinaleAvailabilityChanged += RefreshEndingButton;
        GameEvents.EndingEvents.FinaleCompleted += RefreshEndingButton;
        // Map access is hidden only when the player has exactly one room.
        mapButton.gameObject.SetActive(StateManager.PlayerData.Rooms.Count != 1);
        RefreshEndingButton();
        AscensionButtonControl();
    }

    private void Update()
    {
        // Escape opens settings only when neither settings nor the codex is already open.
        if (Input.GetKeyDown(KeyCode.Escape) && Viewers.IsNull(ViewerType.SettingsPopup) && Viewers.IsNull(ViewerType.CodexPopup))
        {
            Viewers.Popups.SettingsPopup().Show();
        }
    }

    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.GuildTokenState -= GuildTokenState;
        GameEvents.ProgressionEvents.UnlockCoin -= UnlockCoin;
        GameEvents.ProgressionEvents.PartySlotUnlocked -= UnlockPartySlot;
        GameEvents.ProgressionEvents.FirstRoomUnlocked -= OnRoomUnlocked;
        GameEvents.UpgradeEvents.NewRoomUnlocked -= OnRoomUnlocked;
        GameEvents.EndingEvents.FinaleAvailabilityChanged -= RefreshEndingButton;
        GameEvents.EndingEvents.FinaleCompleted -= RefreshEndingButton;
    }

    public override void Show()
    {
        base.Show();
        EnsureExpeditionTab();
        InitCoins();
        InitParty();
        RefreshEndingButton();
        RefreshAscensionButton();
        // Invoking onClick runs the same listeners a real click on the default tab would.
        defaultTab.GetComponent<Button>().onClick.Invoke();
    }

    private void RefreshEndingButton()
    {
        if (endingButton != null)
            endingButton.SetActive(EndingProgression.ShouldShowFinaleButton());
    }

    private void RefreshAscensionButton()
    {
        if (ascensionButton != null)
            ascensionButton.SetActive(Utils.Ascension.AscensionExtension.CanAscend());
    }

    public override void Close()
    {
        base.Close();
        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();

        // Only the first open sub-screen in this chain closes; for example, with the skill tree
        // and inventory both open, only the skill tree closes.
        if (!Viewers.IsNull(ViewerType.SkillTreePopup))
            Viewers.Popups.SkillTreePopup().Close();
        else if (!Viewers.IsNull(ViewerType.AscensionTreePopup))
            Viewers.Popups.AscensionTreePopup().Close();
        else if (!Viewers.IsNull(ViewerType.GuildPopup))
            Viewers.Popups.GuildPopup().Close();
        else if (!Viewers.IsNull(ViewerType.BlacksmithPopup))
            Viewers.Popups.BlacksmithPopup().Close();
        else if (!Viewers.IsNull(ViewerType.InventoryPopup))
            Viewers.Popups.InventoryPopup().Close();
        else if (!Viewers.IsNull(ViewerType.ExpeditionPopup))
            Viewers.Popups.ExpeditionPopup().Close();
        else if (!Viewers.IsNull(ViewerType.PlayerAbilitySelectionPopup))
            Viewers.Popups.PlayerAbilitySelectionPopup().Close();
    }

    public void OnRoomUnlocked()
    {
        mapButton.gameObject.SetActive(true);
        // Starts an endless yoyo loop that scales the button to 1.2 over 1 s and back.
        mapButton.transform.DOScale(1.2f, 1f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutSine);
    }

    public void MapButton()
    {
        // The callback runs during the transition to the Map state: it builds the weapon pool,
        // closes this popup, then shows room selection.
        SceneTransition.instance.LoadScene(() =>
        {
            GameEvents.PoolEvents.CreateWeaponPool?.Invoke();
            Close();
            Viewers.Popups.RoomSelectionPopup().Show();
        }, GameState.Map);
    }

    public void PlayButton()
    {
        // Weapon and enemy pools are built before the transition; the coin pool and room load
        // happen inside its callback. The room passed is the first dungeon room whose type matches
        // the player's room type, or null if none matches.
        GameEvents.PoolEvents.CreateWeaponPool?.Invoke();
        EnemyExtension.CreateEnemyPool(StateManager.PlayerData.RoomType);
        SceneTransition.instance.LoadScene(() =>
        {
            Utils.Coins.CoinExtension.CreateCoinPool(StateManager.PlayerData.RoomType);
            Close();
            GameEvents.LoadRoom?.Invoke(StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == StateManager.PlayerData.RoomType));
        }, GameState.Play);
    }

    public void MenuButton()
    {
        SceneTransition.instance.LoadScene(() =>
        {
            Close();
            Viewers.Popups.MenuPopup().Show(true);
        }, GameState.Menu);
    }

    public void SettingsButton()
    {
        // Closes an open tutorial popup before showing settings; CodexButton does the same before
        // opening the codex.
        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();
        Viewers.Popups.SettingsPopup().Show();
    }

    public void CodexButton()
    {
        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();

        Viewers.Popups.CodexPopup().Show();
    }

    private void InitCoins()
    {
        // Creates one counter per coin in player data; the GuildToken counter is kept and then
        // hidden through GuildTokenState(false).
        for (int i = 0; i < StateManager.PlayerData.Coins.Count; i++)
        {
            GameObject go = Instantiate(resourceUIPrefab, resources);
            ResourceUI res = go.GetComponent<ResourceUI>();
            res.Init(StateManager.PlayerData.Coins[i], true);
            if (StateManager.PlayerData.Coins[i].type == CoinType.GuildToken)
            {
                GuildToken = res;
            }
        }

        GuildTokenState(false);
    }

    public void UnlockCoin(CoinType type)
    {
        GameObject go = Instantiate(resourceUIPrefab, resources);
        ResourceUI res = go.GetComponent<ResourceUI>();
        // The counter for a newly unlocked coin type starts from its current balance.
        res.Init(Utils.Coins.CoinExtension.GetCoinBalance(type), true);
    }

    public void UnlockPartySlot()
    {
        GameObject go = Instantiate(heroSlotPrefab, party);
        HeroSlot hero = go.GetComponent<HeroSlot>();
        // The slot index is Party.Count - 1, the last party entry; for example, a party of 4 gives
        // index 3 with no hero assigned.
        hero.Assign(HeroType.None, StateManager.PlayerData.Party.Count - 1);
    }

    public void GuildTokenState(bool val)
    {
        GuildToken.transform.SetAsLastSibling();
        GuildToken.gameObject.SetActive(val);
    }

    private void EnsureExpeditionTab()
    {
        // Inactive tabs are included, so a hidden expedition tab still counts as present.
        UpgradeTabButton[] tabs = GetComponentsInChildren<UpgradeTabButton>(true);
        if (tabs.Any(x => x.type == ViewerType.ExpeditionPopup))
            return;

        // The new tab is cloned from the inventory tab, or else from the last tab found; with no
        // tabs, nothing is added.
        UpgradeTabButton sourceTab = tabs.FirstOrDefault(x => x.type == ViewerType.InventoryPopup) ?? tabs.LastOrDefault();
        if (sourceTab == null)
            return;

        GameObject tabObject = Instantiate(sourceTab.gameObject, sourceTab.transform.parent);
        UpgradeTabButton tab = tabObject.GetComponent<UpgradeTabButton>();
        tab.name = "Expedition Tab";
        tab.upgradePopup = this;
        tab.type = ViewerType.ExpeditionPopup;
        tab.transform.SetAsLastSibling();
        SetTabText(tab, "Expedition");
        ConfigureExpeditionTabClick(tab);

        // The tab unlocks only when the player has expedition data.
        if (StateManager.PlayerData.Expedition != null)
            tab.UnlockButton();
        else
            tab.LockButton();
    }

    private static void SetTabText(UpgradeTabButton tab, string text)
    {
        // Searches tabText's children, including inactive ones; if no TMP text is found, the label
        // keeps the cloned text.
        TMP_Text tabText = tab.tabText.GetComponentInChildren<TMP_Text>(true);
        if (tabText != null)
            tabText.text = text;
    }

    private static void ConfigureExpeditionTabClick(UpgradeTabButton tab)
    {
        Button button = tab.GetComponent<Button>();
        if (button == null)
            return;

        // Runtime listeners are cleared, and then the tab's own click handler runs before
        // OpenExpedition on every click.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(tab.OnClick);
        button.onClick.AddListener(tab.OpenExpedition);
    }

    public void ChangeUpgradeTab(UpgradeTabButton selected)
    {
        // Clicking the tab that is already selected plays no sound and changes nothing.
        if (selectedTab == selected)
            return;

        // The click sound comes from the previously selected tab, before the switch.
        if (selectedTab != null)
            selectedTab.PlaySound(selectedTab.clickSFX);

        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();

        // The old tab is deselected before the new one is stored and selected; a null selected
        // would fail at Select.
        selectedTab?.Deselect();
        selectedTab = selected;
        selectedTab.Select();
    }

    public void InitParty()
    {
        for (int i = 0; i < StateManager.PlayerData.Party.Count; i++)
        {
            GameObject go = Instantiate(heroSlotPrefab, party);
            HeroSlot hero = go.GetComponent<HeroSlot>();
            hero.Assign(StateManager.PlayerData.Party[i], i);
        }
    }

    public void Ascension()
    {
        // The confirmation opens only while ascension is currently possible.
        if (!Utils.Ascension.AscensionExtension.CanAscend())
            return;

        Viewers.Popups.AscensionConfirmPopup().Show();
    }

    public void AscensionButtonControl()
    {
        // This path also requires the ending sequence to be completed, while
        // RefreshAscensionButton in Show checks only CanAscend.
        if (StateManager.PlayerData.EndingSequenceCompleted && Utils.Ascension.AscensionExtension.CanAscend())
        {
            ascensionButton.SetActive(true);
        }
        else
        {
            ascensionButton.SetActive(false);
        }
    }
}
