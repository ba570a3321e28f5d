/*
 * Shows the name, level, XP progress and bonuses of the room the player is in, and reacts to XP
 * gains and level-ups for that room. RefreshForSession reads the room type from player data and
 * finds the matching DungeonRoom definition and the player's PlayerRoom. It then updates the
 * title, XP bar and bonus icons in that order, or blanks the title and slider if either lookup
 * fails. The cached _roomType, _room and _playerRoom fields are shared by every update method and
 * by both event handlers. Bonus icons are pooled in bonusIcons and reused by index instead of
 * being destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Progression;

public class SessionRoomInfoPopup : Popup
{
    private const float SteamDeckPopupScale = 1.25f;

    public TextMeshProUGUI dungeonName;
    public Slider roomXPSlider;

    public GameObject RoomBonusUI;
    public GameObject levelUpObject; // level up vfx object
    public RectTransform roomBonusUIContainer; // where bonus icons are instantiated
    public SFX levelUpSFX;

    private DungeonRoomType _roomType;
    private DungeonRoom _room;
    private PlayerRoom _playerRoom;
    /// <summary>
    /// Pool of spawned icons indexed by position. A slot holds null when the spawned prefab had no
    /// RoomBonusUI component, and slots past the active count are kept hidden for reuse.
    /// </summary>
    private readonly List<RoomBonusUI> bonusIcons = new(8);
    private Tween _xpTween;
    private Coroutine _levelUpHideRoutine;

    private RuntimeLayoutOptimizer layoutOptimizer;

    private void Awake()
    {
        if (roomBonusUIContainer != null)
        {
            layoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(roomBonusUIContainer);
        }
    }

    private void Start()
    {
        // Subscribed in Start and removed in OnDestroy. Each XP gain restarts the slider tween for
        // the cached room type.
        GameEvents.GameplayEvents.GainedRoomXP += UpdateXPBar;
        GameEvents.ProgressionEvents.RoomLevelUp += OnRoomLevelUp;
    }

    private void OnDestroy()
    {
        StopLevelUpHideRoutine();
        _xpTween?.Kill();
        _xpTween = null;
        GameEvents.GameplayEvents.GainedRoomXP -= UpdateXPBar;
        GameEvents.ProgressionEvents.RoomLevelUp -= OnRoomLevelUp;
    }

    public override void Show()
    {
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        base.Show();
    }

    public void RefreshForSession()
    {
        // Killed before anything else, so an old tween cannot keep moving the slider after the
        // room changes or the info is cleared.
        _xpTween?.Kill();
        _xpTween = null;
        ClearBonusIcons();

        if (StateManager.PlayerData == null)
        {
            ClearRoomInfo();
            return;
        }

        _roomType = StateManager.PlayerData.RoomType;
        _room = FindRoom(_roomType);
        _playerRoom = FindPlayerRoom(_roomType);

        if (_room == null || _playerRoom == null)
        {
            ClearRoomInfo();
            return;
        }

        UpdateTitle();
        UpdateXPBar();
        UpdateBonusIcons();
    }

    // listener
    private void OnRoomLevelUp(DungeonRoomType type)
    {
        // Level-ups of other rooms are ignored, so only the room from the last refresh plays the
        // effect.
        if (type != _roomType) return;

        // Without an effect object the handler returns before any refresh or sound.
        if (levelUpObject == null) return;
        levelUpObject.SetActive(true);

        // A pending hide is stopped first, so a second level-up restarts the 2.5 second timer and
        // an earlier coroutine cannot hide the new effect early.
        StopLevelUpHideRoutine();
        _levelUpHideRoutine = StartCoroutine(HideLevelUpAfterDelay(2.5f));

        UpdateTitle();
        UpdateXPBar();
        UpdateBonusIcons(); // new bonus might unlock

        // play level up audio
        AudioManager.Play(levelUpSFX.clip, AudioType.Gameplay, levelUpSFX.volume, false, RandomPitch.Low, levelUpSFX.priority);
    }

    private IEnumerator HideLevelUpAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        // Cleared before hiding, so StopLevelUpHideRoutine will not try to stop a coroutine that
        // has already finished.
        _levelUpHideRoutine = null;

        if (levelUpObject != null)
        {
            levelUpObject.SetActive(false);
        }
    }

    private void StopLevelUpHideRoutine()
    {
        if (_levelUpHideRoutine == null) return;

        StopCoroutine(_levelUpHideRoutine);
        _levelUpHideRoutine = null;
    }

    private void UpdateTitle()
    {
        if (dungeonName == null || _room == null) return;
        // For example, a room at level 3 shows its localized name followed by [Lv. 3].
        dungeonName.SetTextIfChanged($"{_room.name.GetLocalizedString()} [Lv. {_roomType.GetLevel()}]");
    }

    private void UpdateXPBar()
    {
        _xpTween?.Kill();
        _xpTween = null;

        if (roomXPSlider == null) return;

        // handle max level
        if (_roomType.IsMaxLevel())
        {
            roomXPSlider.value = roomXPSlider.maxValue = 1f;
            return;
        }

        // get current and next level xp (both shifted such that min is 0)
        int currentXP = _roomType.GetCurrentXP();
        int nextXP = _roomType.GetNextLevelXP();

        // maxValue becomes the XP needed for the next level, and the value tweens from its present
        // position to the current XP over 0.25 s. For example, 40 of 100 XP fills the bar to 40%.
        roomXPSlider.maxValue = nextXP;
        _xpTween = DOTween.To(
                () => roomXPSlider.value,
                (x) => roomXPSlider.value = x,
                (float)currentXP,
                0.25f)
            .SetEase(Ease.OutQuad);
    }

    private void UpdateBonusIcons()
    {
        if (_playerRoom?.bonuses == null || roomBonusUIContainer == null || RoomBonusUI == null)
        {
            layoutOptimizer?.RequestRebuild();
            return;
        }

        // Counts the icons filled so far and advances only when both a bonus definition and a
        // pooled icon exist, which keeps the shown icons packed at the front of the pool.
        int activeCount = 0;

        for (int i = 0; i < _playerRoom.bonuses.Count; i++)
        {
            // A bonus type the player owns but the room definition lacks is skipped without taking
            // an icon slot.
            RoomBonusEntry entry = FindRoomBonus(_room, _playerRoom.bonuses[i]);
            if (entry == null) continue;

            var ui = GetBonusIcon(activeCount);
            if (ui == null) continue;

            ui.gameObject.SetActive(true);
            ui.Init(_roomType, entry);
            activeCount++;
        }

        // hide leftover pooled icons
        for (int i = activeCount; i < bonusIcons.Count; i++)
        {
            if (bonusIcons[i] != null)
            {
                bonusIcons[i].gameObject.SetActive(false);
            }
        }

        layoutOptimizer?.RequestRebuild();
    }

    private void ClearBonusIcons()
    {
        if (roomBonusUIContainer == null) return;

        // Hides every child of the container without destroying any of them; UpdateBonusIcons
        // later reactivates only the icons it fills.
        for (int i = roomBonusUIContainer.childCount - 1; i >= 0; i--)
        {
            roomBonusUIContainer.GetChild(i).gameObject.SetActive(false);
        }
    }

    private RoomBonusUI GetBonusIcon(int index)
    {
        if (index < 0 || RoomBonusUI == null || roomBonusUIContainer == null) return null;

        // Grows the pool until index is valid. For example, asking for index 3 with 1 icon pooled
        // spawns three more hidden icons. Entries that already exist are returned unchanged.
        while (bonusIcons.Count <= index)
        {
            var go = Instantiate(RoomBonusUI, roomBonusUIContainer);
            if (go == null) return null;

            var ui = go.GetComponent<RoomBonusUI>();
            if (ui == null)
            {
                go.SetActive(false);
                // A null placeholder keeps pool indices in step with spawn order when the
                // component is missing.
                bonusIcons.Add(null);
                continue;
            }

            ui.gameObject.SetActive(false);
            bonusIcons.Add(ui);
        }

        return bonusIcons[index];
    }

    private void ClearRoomInfo()
    {
        if (dungeonName != null)
        {
            dungeonName.SetTextIfChanged(string.Empty);
        }

        if (roomXPSlider != null)
        {
            // Resets the slider to an empty 0 to 1 range, so the previous room's progress is not
            // left on screen.
            roomXPSlider.minValue = 0f;
            roomXPSlider.maxValue = 1f;
            roomXPSlider.value = 0f;
        }

        layoutOptimizer?.RequestRebuild();
    }

    /// <summary>
    /// Linear search that returns the first non-null room of the given type, or null when dungeon
    /// data or its room list is missing.
    /// </summary>
    private static DungeonRoom FindRoom(DungeonRoomType type)
    {
        if (StateManager.DungeonData?.Rooms == null) return null;

        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            var room = StateManager.DungeonData.Rooms[i];
            if (room != null && room.type == type)
            {
                return room;
            }
        }

        return null;
    }

    /// <summary>
    /// Same search over the player's own rooms, returning null when player data or its room list is
    /// missing.
    /// </summary>
    private static PlayerRoom FindPlayerRoom(DungeonRoomType type)
    {
        if (StateManager.PlayerData?.Rooms == null) return null;

        for (int i = 0; i < StateManager.PlayerData.Rooms.Count; i++)
        {
            var room = StateManager.PlayerData.Rooms[i];
            if (room != null && room.type == type)
            {
                return room;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the room's bonus definition of the given type, or null when the room or its bonus
    /// list is null.
    /// </summary>
    private static RoomBonusEntry FindRoomBonus(DungeonRoom room, RoomBonusType type)
    {
        if (room?.bonuses == null) return null;

        for (int i = 0; i < room.bonuses.Count; i++)
        {
            var bonus = room.bonuses[i];
            if (bonus != null && bonus.type == type)
            {
                return bonus;
            }
        }

        return null;
    }
}
