/*
 * Renders one expedition room slot: the selected room's name, first tile sprite, unlocked coin
 * drops and expedition coin bonus. The slot can also open a dropdown of the player's other rooms.
 * Clicking it closes every hero list, then opens or closes this room list. Entries raise
 * RoomSelectionRequested, and the RoomChanged event stores the new room, re-renders and hides the
 * list. The static helpers act on all room slots, inactive ones included.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Coins;
using Utils.Progression;

public class ExpeditionRoomSlot : DefaultButton
{
    [SerializeField] private TMP_Text roomNameText;
    [SerializeField] private TMP_Text emptyRoomText;
    [SerializeField] private Image iconImage;
    [SerializeField] private GameObject addRoomOBJ;
    [SerializeField] private GameObject roomListRoot;
    [SerializeField] private GameObject roomUIPrefab;
    [SerializeField] private GameObject coinDropParent;
    [SerializeField] private RectTransform coinDropContent;
    [SerializeField] private GameObject coinDropPrefab;
    [SerializeField] private GameObject expeditionCoinBonusOBJ;

    /// <summary>
    /// Set by Init and OnRoomSelected; SetVisual never stores it. It drives the empty text and is
    /// left out of the pick list.
    /// </summary>
    private DungeonRoomType selectedRoomType;

    public override void OnEnable()
    {
        base.OnEnable();
        GameEvents.ExpeditionEvents.RoomChanged += OnRoomSelected;
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.RoomChanged -= OnRoomSelected;
    }

    public void Configure(Transform avatarParent, TMP_Text roomNameText)
    {
        this.roomNameText = roomNameText;
    }

    public void Init(DungeonRoomType selectedRoomType)
    {
        this.selectedRoomType = selectedRoomType;

        SetVisual(selectedRoomType);
    }

    /// <summary>
    /// The empty text and icon depend on whether room data is found, but the add button depends
    /// only on the type being None. Example: a type absent from DungeonData hides the icon and
    /// shows the empty text while the add button stays hidden.
    /// </summary>
    public void SetVisual(DungeonRoomType roomType)
    {
        var roomData = GetRoom(roomType);
        SetEmptyRoomTextState(roomData == null && !IsRoomListOpen());

        if (addRoomOBJ != null)
            addRoomOBJ.SetActive(roomType == DungeonRoomType.None);

        if (roomNameText != null)
            roomNameText.text = roomData != null ? roomData.name.GetLocalizedString() : string.Empty;

        if (iconImage != null)
        {
            iconImage.gameObject.SetActive(roomData != null);
            iconImage.sprite = GetRoomSprite(roomData);
        }

        // Coin drops and the bonus icon are rebuilt on every call, so they always match the room
        // passed in.
        InitCoinDrops(roomData);
        SetExpeditionBonusState(roomType);
    }

    public override void OnClick()
    {
        base.OnClick();
        ExpeditionHeroSlot.CloseHeroList();
        ToggleRoomList();
    }

    private void ToggleRoomList()
    {
        if (roomListRoot == null)
            return;

        var isVisible = !roomListRoot.activeSelf;
        roomListRoot.SetActive(isVisible);
        // Hides coin-drop info on every room slot while a list is open, then re-checks the empty
        // text, which is hidden while the list is open.
        SetSlotInfoVisible(!isVisible);
        UpdateEmptyRoomTextState();

        if (isVisible)
        {
            FillRoomList(roomListRoot.transform);
            return;
        }

        ClearRoomList();
    }

    private void SetEmptyRoomTextState(bool isVisible)
    {
        if (emptyRoomText != null)
            emptyRoomText.gameObject.SetActive(isVisible);
    }

    private void UpdateEmptyRoomTextState()
    {
        SetEmptyRoomTextState(GetRoom(selectedRoomType) == null && !IsRoomListOpen());
    }

    private bool IsRoomListOpen()
    {
        return roomListRoot != null && roomListRoot.activeSelf;
    }

    private void FillRoomList(Transform parent)
    {
        if (parent == null || roomUIPrefab == null)
            return;

        // Cleared first so reopening does not duplicate entries. None and the current room are
        // skipped.
        ClearRoomList();
        var rooms = StateManager.PlayerData?.Rooms;

        if (rooms == null)
            return;

        for (var i = 0; i < rooms.Count; i++)
        {
            var roomType = rooms[i].type;

            if (roomType == DungeonRoomType.None || roomType == selectedRoomType)
                continue;

            var roomUI = CreateRoomUI(parent);

            if (roomUI != null)
                roomUI.Init(roomType);
        }
    }

    private ExpeditionRoomUI CreateRoomUI(Transform parent)
    {
        var instance = Instantiate(roomUIPrefab, parent);

        return instance.GetComponent<ExpeditionRoomUI>();
    }

    /// <summary>
    /// Each enabled room slot receives RoomChanged, and each one adopts the same room type.
    /// </summary>
    private void OnRoomSelected(DungeonRoomType roomType)
    {
        selectedRoomType = roomType;
        SetVisual(roomType);
        HideRoomList();
    }

    private void SetExpeditionBonusState(DungeonRoomType roomType)
    {
        if (expeditionCoinBonusOBJ == null)
            return;

        var room = GetRoom(roomType);
        var bonus = room?.bonuses?.FirstOrDefault(x => x.type == RoomBonusType.ExpeditionCoinBonus);
        // Both conditions must hold: the room must list an ExpeditionCoinBonus entry, and
        // HasRoomBonus must report it for this type. The found entry is what gets passed to
        // RoomBonusUI.
        var isAvailable = bonus != null && roomType.HasRoomBonus(RoomBonusType.ExpeditionCoinBonus);
        expeditionCoinBonusOBJ.SetActive(isAvailable);

        if (isAvailable)
            expeditionCoinBonusOBJ.GetComponent<RoomBonusUI>()?.Init(roomType, bonus, false);
    }

    private void InitCoinDrops(DungeonRoom room)
    {
        if (coinDropContent == null || coinDropPrefab == null)
            return;

        // Old drops are cleared before the null check, so switching to an empty or unknown room
        // leaves no stale drops.
        ClearCoinDrops();

        if (room?.coinDropRates == null)
            return;

        // Only unlocked rates are kept, and IsExpeditionRewardCoin filters their coin types.
        var coinRates = room.GetUnlockedCoinDropRates(IsExpeditionRewardCoin);

        for (var i = 0; i < coinRates.Count; i++)
        {
            var instance = Instantiate(coinDropPrefab, coinDropContent);
            var dropUI = instance.GetComponent<RoomDropUI>();
            dropUI.Init(coinRates[i], false, false, false);
        }

        // Forces the layout to recalculate now, so the content size fits the new drop entries in
        // this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(coinDropContent);
    }

    private void ClearCoinDrops()
    {
        if (coinDropContent == null)
            return;

        for (var i = coinDropContent.childCount - 1; i >= 0; i--)
            Destroy(coinDropContent.GetChild(i).gameObject);
    }

    private DungeonRoom GetRoom(DungeonRoomType roomType)
    {
        // Returns null when dungeon data is not loaded; callers treat that the same as an unknown
        // room.
        var dungeonData = StateManager.DungeonData;

        if (dungeonData == null)
            return null;

        return dungeonData.Rooms.FirstOrDefault(x => x.type == roomType);
    }

    private static bool IsExpeditionRewardCoin(CoinType coinType)
    {
        // Every coin type except GuildToken counts as an expedition reward.
        return coinType != CoinType.GuildToken;
    }

    private static Sprite GetRoomSprite(DungeonRoom room)
    {
        if (room?.roomTileData?.dungeonTiles == null || room.roomTileData.dungeonTiles.Count == 0)
            return null;

        // Only the first tile is used, and only if it is a Tilemaps.Tile; any other tile class
        // yields a null sprite.
        var tile = room.roomTileData.dungeonTiles[0] as UnityEngine.Tilemaps.Tile;

        return tile != null ? tile.sprite : null;
    }

    private void HideRoomList()
    {
        if (roomListRoot != null)
            roomListRoot.SetActive(false);

        SetSlotInfoVisible(true);
        // Restores coin-drop info on all room slots, not only this one.
        ClearRoomList();
    }

    private void ClearRoomList()
    {
        var parent = roomListRoot != null ? roomListRoot.transform : null;

        if (parent == null)
            return;

        for (var i = parent.childCount - 1; i >= 0; i--)
            Destroy(parent.GetChild(i).gameObject);
    }

    public static void CloseRoomList()
    {
        // The true argument includes inactive slots.
        var roomSlots = FindObjectsOfType<ExpeditionRoomSlot>(true);

        foreach (var roomSlot in roomSlots)
            roomSlot.HideRoomList();
    }

    public static void SetSlotInfoVisible(bool isVisible)
    {
        var roomSlots = FindObjectsOfType<ExpeditionRoomSlot>(true);

        for (var i = 0; i < roomSlots.Length; i++)
        {
            if (roomSlots[i].coinDropParent != null)
                roomSlots[i].coinDropParent.SetActive(isVisible);

            roomSlots[i].UpdateEmptyRoomTextState();
        }
    }
}
