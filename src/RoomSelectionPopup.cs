/*
 * Places every dungeon room as a RoomUI along a diagonal, selects one, and either starts play in
 * it or returns to the upgrade screen. A selection, by click or by scroll, turns off the old
 * room's light and lights the new one. It stores the room type in player data only when that room
 * is unlocked, refreshes the loot button and shows RoomInfoPopup under the room. Play and Back run
 * their scene changes through SceneTransition callbacks, which run after the target state loads.
 * Selection indices are child indices of content and are assumed to match room order from
 * InitLevels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utils.Progression;

public class RoomSelectionPopup : Popup
{
    public DiagonalScroll scroll;
    public Transform content;
    public GameObject mapPrefab;

    public RoomUI selectedRoom;

    [HideInInspector]
    public List<Vector2> poses;

    public GameObject leftButton;
    public GameObject rightButton;
    public Button lootButton;

    public override void Show()
    {
        transform.SetAsFirstSibling();
        base.Show();
        InitLevels();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape opens settings only when no settings popup is already open.
            if (Viewers.IsNull(ViewerType.SettingsPopup))
                Viewers.Popups.SettingsPopup().Show();
        }
    }

    public void InitLevels()
    {
        poses = new List<Vector2>();

        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            var obj = Instantiate(mapPrefab, content).GetComponent<RoomUI>();
            // Each room sits 350 right and 175 up from the previous one, so room 2 is at (700,
            // 350).
            obj.transform.localPosition = new Vector3(350 * i, 175 * i, 0f);
            obj.Init(this, StateManager.DungeonData.Rooms[i].type, i);
            poses.Add(obj.transform.localPosition);
        }

        // With a single room there is nothing to move between, so both arrow buttons are hidden.
        if (StateManager.DungeonData.Rooms.Count == 1)
        {
            leftButton.SetActive(false);
            rightButton.SetActive(false);
        }

        // With no stored room the first entry is selected; otherwise the stored room's index is
        // used, which falls back to 0 when the type is absent or not owned.
        if (StateManager.PlayerData.RoomType == DungeonRoomType.None)
        {
            ChangeLevelIndexClick(0);
            return;
        }

        int roomIndex = GetUnlockedRoomIndex(StateManager.PlayerData.RoomType);
        ChangeLevelIndexClick(roomIndex);
    }

    public void ChangeLevelIndexClick(int i)
    {
        if (!IsValidRoomIndex(i))
        {
            Debug.LogWarning($"{nameof(RoomSelectionPopup)} could not select room index {i}. Unlocked rooms: {content.childCount}");
            return;
        }

        if (selectedRoom != null)
            selectedRoom.ControlLight(false);

        selectedRoom = content.GetChild(i).GetComponent<RoomUI>();
        selectedRoom.SetBackground();
        selectedRoom.ControlLight(true);
        // A locked room can be highlighted and inspected, but it never becomes the stored room
        // type.
        if (selectedRoom.IsUnlocked)
            StateManager.PlayerData.RoomType = selectedRoom.room.type;
        RefreshLootButtonState();
        Viewers.Popups.RoomInfoPopup().Show(selectedRoom.GetComponent<RectTransform>(), selectedRoom.type);
        scroll.SetCenter(i);
    }

    /// <summary>
    /// Same selection steps as ChangeLevelIndexClick, except that it does not call
    /// scroll.SetCenter.
    /// </summary>
    public void ChangeLevelIndexScroll(int i)
    {
        if (!IsValidRoomIndex(i))
        {
            Debug.LogWarning($"{nameof(RoomSelectionPopup)} could not scroll to room index {i}. Unlocked rooms: {content.childCount}");
            return;
        }

        if (selectedRoom != null)
            selectedRoom.ControlLight(false);

        selectedRoom = content.GetChild(i).GetComponent<RoomUI>();
        selectedRoom.SetBackground();
        selectedRoom.ControlLight(true);
        if (selectedRoom.IsUnlocked)
            StateManager.PlayerData.RoomType = selectedRoom.room.type;
        RefreshLootButtonState();
        Viewers.Popups.RoomInfoPopup().Show(selectedRoom.GetComponent<RectTransform>(), selectedRoom.type);
    }

    public void Play(Button button)
    {
        if (!CanPlaySelectedRoom())
        {
            Debug.LogWarning($"{nameof(RoomSelectionPopup)} cannot play because no room is selected.");
            return;
        }

        // Disables the pressed button so it stops taking clicks while the load runs.
        button.interactable = false;
        Play();
    }

    public void Play()
    {
        if (!CanPlaySelectedRoom())
        {
            Debug.LogWarning($"{nameof(RoomSelectionPopup)} cannot play because no room is selected.");
            return;
        }

        // Captured in a local so the callback loads the room selected now, even if selectedRoom
        // changes before loading finishes.
        RoomUI playRoom = selectedRoom;
        // Enemy pool, music and LastMusicRoom are set before the transition; the coin pool, stored
        // room type, popup close and room load wait for the callback.
        EnemyExtension.CreateEnemyPool(selectedRoom.room.type);

        AudioManager.SwitchMusic(selectedRoom.room.music);

        StateManager.PlayerData.LastMusicRoom = selectedRoom.room.type;

        SceneTransition.instance.LoadScene(() =>
        {
            Utils.Coins.CoinExtension.CreateCoinPool(playRoom.room.type);
            StateManager.PlayerData.RoomType = playRoom.room.type;
            Viewers.Popups.RoomSelectionPopup().Close();
            GameEvents.LoadRoom?.Invoke(playRoom.room);

        }, GameState.Play);
    }

    public void Back(Button button)
    {
        button.interactable = false;

        SceneTransition.instance.LoadScene(() =>
        {
            // Keeps the stored room type pointing at a playable room, using
            // GetSelectedPlayableRoom's fallbacks, before returning to the upgrade screen.
            RoomUI playableRoom = GetSelectedPlayableRoom();

            if (playableRoom != null)
                StateManager.PlayerData.RoomType = playableRoom.room.type;

            Close();

            GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
            Viewers.Popups.UpgradePopup()?.Show();
        }, GameState.Upgrade);
    }

    public void SettingsButton()
    {
        Viewers.Popups.SettingsPopup().Show();
    }

    public void CodexButton()
    {
        Viewers.Popups.CodexPopup().Show();
    }

    private int GetUnlockedRoomIndex(DungeonRoomType roomType)
    {
        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            // Matches only when the player also has that room type; every other case returns index
            // 0.
            if (StateManager.DungeonData.Rooms[i].type == roomType && roomType.HasRoom())
                return i;
        }

        return 0;
    }

    private bool IsValidRoomIndex(int index)
    {
        // Also false when content is unassigned, so the selection methods log a warning instead of
        // throwing.
        return index >= 0 && content != null && index < content.childCount;
    }

    private bool CanPlaySelectedRoom()
    {
        return selectedRoom != null && selectedRoom.room != null && selectedRoom.IsUnlocked;
    }

    private void RefreshLootButtonState()
    {
        if (lootButton == null)
            return;

        bool canPlaySelectedRoom = CanPlaySelectedRoom();
        lootButton.gameObject.SetActive(canPlaySelectedRoom);
        lootButton.interactable = canPlaySelectedRoom;
    }

    /// <summary>
    /// Tries, in order: the selected room if playable, the unlocked entry matching the stored room
    /// type, the first unlocked entry, and otherwise null.
    /// </summary>
    private RoomUI GetSelectedPlayableRoom()
    {
        if (CanPlaySelectedRoom())
            return selectedRoom;

        DungeonRoomType selectedRoomType = StateManager.PlayerData.RoomType;

        for (int i = 0; i < content.childCount; i++)
        {
            var roomUI = content.GetChild(i).GetComponent<RoomUI>();

            if (roomUI != null && roomUI.IsUnlocked && roomUI.type == selectedRoomType)
                return roomUI;
        }

        for (int i = 0; i < content.childCount; i++)
        {
            var roomUI = content.GetChild(i).GetComponent<RoomUI>();

            if (roomUI != null && roomUI.IsUnlocked)
                return roomUI;
        }

        return null;
    }
}
