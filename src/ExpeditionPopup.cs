/*
 * Drives the main expedition screen: hero and room slots, a status line, and room-tinted global
 * volume and faded background. While enabled it listens for state events, which refresh the slots
 * and status, and room events, which re-apply the room visuals. With no room or no hero the status
 * is a red pulsing warning. Otherwise it shows a message in the room's colour, picked at random
 * from three templates and kept stable per hero/room pair. Each close path stops the pulse and
 * publishes PopupClosed once, restoring the default volume and closing the info tooltips that
 * listen for it.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Utils.Extensions;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class ExpeditionPopup : Popup
{
    /// <summary>
    /// Localization keys for the ready-state message; one is drawn at random for each new hero/room
    /// pair.
    /// </summary>
    private static readonly string[] StateInfoKeys =
    {
        "Expedition_Info_State1",
        "Expedition_Info_State2",
        "Expedition_Info_State3"
    };

    [SerializeField] private ExpeditionRuntimeManager runtimeManager;
    [SerializeField] private ExpeditionRoomSlot roomSlot;
    [SerializeField] private ExpeditionHeroSlot heroSlot;
    [SerializeField] private TMP_Text statusText;

    /// <summary>
    /// Set by PublishClosed and cleared in Show, so each opening publishes PopupClosed at most
    /// once, even when several close methods run.
    /// </summary>
    private bool hasPublishedClosed;
    private Color defaultStatusColor;
    /// <summary>
    /// Cache for GetStateInfoKey: the key last drawn and the hero and room it was drawn for.
    /// </summary>
    private string selectedStateInfoKey;
    private HeroType selectedInfoHero;
    private DungeonRoomType selectedInfoRoom;
    private Tween statusAttentionTween;
    private RectTransform statusRectTransform;

    private void Awake()
    {
        if (statusText != null)
        {
            defaultStatusColor = statusText.color;
            statusRectTransform = statusText.rectTransform;
        }
    }

    private void OnEnable()
    {
        GameEvents.ExpeditionEvents.StateChanged += Refresh;
        GameEvents.ExpeditionEvents.RoomChanged += OnRoomChanged;
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.StateChanged -= Refresh;
        GameEvents.ExpeditionEvents.RoomChanged -= OnRoomChanged;
    }

    private void Update()
    {
        // Any left click whose topmost UI hit is not inside a slot or list entry closes both
        // dropdown lists; a click that hits no UI at all closes them too.
        if (!Input.GetMouseButtonDown(0))
            return;

        if (IsSelectionClick())
            return;

        ExpeditionHeroSlot.CloseHeroList();
        ExpeditionRoomSlot.CloseRoomList();
    }

    public override void Show()
    {
        EnsureRuntimeManager();
        hasPublishedClosed = false;

        // Without a manager the state passed is null, which shows the no-dungeon warning.
        Refresh(runtimeManager != null ? runtimeManager.State : null);
        // The room type falls back to None when the manager, state or slot is missing; both
        // helpers leave visuals unchanged when no room data matches the type.
        ApplyRoomVolume(runtimeManager != null && runtimeManager.State?.Slot?.SelectedRoomType is DungeonRoomType roomType ? roomType : DungeonRoomType.None);
        ApplyFadedBackgroundColor(runtimeManager != null && runtimeManager.State?.Slot?.SelectedRoomType is DungeonRoomType fadedRoomType ? fadedRoomType : DungeonRoomType.None);

        // Placed first among its siblings so it draws behind them.
        transform.SetAsFirstSibling();
        base.Show();

        // Listeners receive the manager's snapshot, or null when there is no manager.
        GameEvents.ExpeditionEvents.PopupOpened?.Invoke(runtimeManager != null ? runtimeManager.Snapshot : null);

        // Opens the tutorial when player data holds an expedition and the expedition tutorial is
        // not yet recorded.
        if (StateManager.PlayerData.Expedition != null && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.Expedition))
            OpenTutorial();
    }

    public void OpenTutorial()
    {
        // Skipped when a tutorial popup is already open.
        if (Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Show(TutorialType.Expedition, null);
    }

    /// <summary>
    /// Every close variant runs the same cleanup before the base close; hasPublishedClosed keeps
    /// the event single if one variant leads into another.
    /// </summary>
    public override void Close()
    {
        StopStatusAttention();
        PublishClosed();
        base.Close();
    }

    public override void CloseImmediately()
    {
        StopStatusAttention();
        PublishClosed();
        base.CloseImmediately();
    }

    public override void CloseScale()
    {
        StopStatusAttention();
        PublishClosed();
        base.CloseScale();
    }

    private void EnsureRuntimeManager()
    {
        if (runtimeManager != null)
            return;

        runtimeManager = FindObjectOfType<ExpeditionRuntimeManager>();
    }

    private void Refresh(ExpeditionState state)
    {
        if (state == null)
        {
            SetStatusColor(GameColors.WarningRed);
            SetStatus(LocalizationManager.GetString(Table.Expeditions, "Expedition_Info_NoDungeon"));
            StartStatusAttention();
            return;
        }

        // The slots are re-initialised from the state's slot before the status text is rebuilt.
        heroSlot?.Init(state.Slot.AssignedHero);
        roomSlot?.Init(state.Slot.SelectedRoomType);
        RefreshInfoText(state);
    }

    private void SetStatus(string text)
    {
        if (statusText != null)
            statusText.text = text;
    }

    private void RefreshInfoText(ExpeditionState state)
    {
        // Room is checked before hero, so with neither set the no-dungeon message is shown.
        if (state?.Slot == null || state.Slot.SelectedRoomType == DungeonRoomType.None)
        {
            SetStatusColor(GameColors.WarningRed);
            SetStatus(LocalizationManager.GetString(Table.Expeditions, "Expedition_Info_NoDungeon"));
            StartStatusAttention();
            return;
        }

        DungeonRoom room = GetRoom(state.Slot.SelectedRoomType);

        if (state.Slot.AssignedHero == HeroType.None)
        {
            SetStatusColor(GameColors.WarningRed);
            SetStatus(LocalizationManager.GetString(Table.Expeditions, "Expedition_Info_NoHero"));
            StartStatusAttention();
            return;
        }

        // Ready state: the text takes the room's light colour, or the colour captured in Awake
        // when the room data is missing, and the pulse stops.
        SetStatusColor(room);
        string heroStateInfo = LocalizationManager.GetString(
            Table.Expeditions,
            GetStateInfoKey(state.Slot.AssignedHero, state.Slot.SelectedRoomType));

        // The template is filled with the hero name first and the room name second, each falling
        // back to its enum name.
        SetStatus(heroStateInfo.Format(GetHeroName(state.Slot.AssignedHero), GetRoomName(room, state.Slot.SelectedRoomType)));
        StopStatusAttention();
    }

    private string GetStateInfoKey(HeroType heroType, DungeonRoomType roomType)
    {
        // Returns the cached key while the same hero and room stay selected, so state refreshes
        // don't reshuffle the message. A new pair draws again: Random.Range(0, 3) gives index 0, 1
        // or 2, because the integer upper bound is exclusive.
        if (!string.IsNullOrEmpty(selectedStateInfoKey) && selectedInfoHero == heroType && selectedInfoRoom == roomType)
            return selectedStateInfoKey;

        selectedInfoHero = heroType;
        selectedInfoRoom = roomType;
        selectedStateInfoKey = StateInfoKeys[Random.Range(0, StateInfoKeys.Length)];
        return selectedStateInfoKey;
    }

    private static string GetHeroName(HeroType heroType)
    {
        var heroData = StateManager.HeroesData?.Heroes.FirstOrDefault(x => x.heroType == heroType);
        return heroData == null ? heroType.ToString() : heroData.name.GetLocalizedString();
    }

    private static string GetRoomName(DungeonRoom room, DungeonRoomType roomType)
    {
        return room == null ? roomType.ToString() : room.name.GetLocalizedString();
    }

    private static DungeonRoom GetRoom(DungeonRoomType roomType)
    {
        return StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType);
    }

    private void SetStatusColor(DungeonRoom room)
    {
        SetStatusColor(room != null ? (Color)room.lightColor : defaultStatusColor);
    }

    private void SetStatusColor(Color color)
    {
        if (statusText == null)
            return;

        statusText.color = color;
    }

    private void PublishClosed()
    {
        if (hasPublishedClosed)
            return;

        hasPublishedClosed = true;
        // The camera controller's default volume profile is restored before listeners are
        // notified.
        ResetMenuVolume();
        GameEvents.ExpeditionEvents.PopupClosed?.Invoke();
    }

    private void OnRoomChanged(DungeonRoomType roomType)
    {
        ApplyRoomVolume(roomType);
        ApplyFadedBackgroundColor(roomType);
    }

    private static void ApplyRoomVolume(DungeonRoomType roomType)
    {
        // Needs both a global volume and matching room data; otherwise the current profile stays.
        Volume globalVolume = StateManager.cameraController != null ? StateManager.cameraController.GlobalVolume : null;
        DungeonRoom room = GetRoom(roomType);

        if (globalVolume != null && room != null)
            globalVolume.profile = room.volume;
    }

    private static void ApplyFadedBackgroundColor(DungeonRoomType roomType)
    {
        DungeonRoom room = GetRoom(roomType);
        if (room != null)
            GameEvents.VisualEvents.SetFadedBackgroundColor?.Invoke(room.backgroundColor, 1f);
    }

    private static void ResetMenuVolume()
    {
        if (StateManager.cameraController?.GlobalVolume != null)
            StateManager.cameraController.GlobalVolume.profile = StateManager.cameraController.defaultVolume;
    }

    private void StartStatusAttention()
    {
        if (statusRectTransform == null)
            return;

        // An active pulse is not restarted, so repeated warnings keep a single tween.
        if (statusAttentionTween != null && statusAttentionTween.IsActive())
            return;

        // Scale is reset first, then yoyos between 1 and 1.05 over 1 s per leg, looping forever
        // (-1) until StopStatusAttention kills it.
        statusRectTransform.localScale = Vector3.one;
        statusAttentionTween = statusRectTransform
            .DOScale(1.05f, 1f)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo);
    }

    private void StopStatusAttention()
    {
        if (statusAttentionTween != null)
        {
            statusAttentionTween.Kill();
            statusAttentionTween = null;
        }

        if (statusRectTransform != null)
            statusRectTransform.localScale = Vector3.one;
    }

    /// <summary>
    /// Only the first raycast result is checked; it and its parents are searched for a slot or list
    /// entry component.
    /// </summary>
    private static bool IsSelectionClick()
    {
        if (EventSystem.current == null)
            return false;

        PointerEventData eventData = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        if (results.Count == 0)
            return false;

        Transform target = results[0].gameObject.transform;
        return target.GetComponentInParent<ExpeditionHeroSlot>() != null ||
               target.GetComponentInParent<ExpeditionRoomSlot>() != null ||
               target.GetComponentInParent<ExpeditionHeroUI>() != null ||
               target.GetComponentInParent<ExpeditionRoomUI>() != null;
    }
}
