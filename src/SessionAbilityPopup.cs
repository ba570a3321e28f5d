/*
 * Shows one row per selected session ability: the primary slot, and the secondary slot once the
 * player has it. Refresh destroys every child of content, rebuilds the rows and closes the popup
 * at once when none were built. Refresh runs on slot-selection and secondary-unlock events while
 * the popup is enabled. Show refuses to open when neither slot holds a selectable ability.
 */
using UnityEngine;
using Utils.PlayerAbilities;

public class SessionAbilityPopup : Popup
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject sessionAbilitySlotPrefab;

    private RuntimeLayoutOptimizer layoutOptimizer;

    private void Awake()
    {
        layoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(content as RectTransform);
    }

    private void OnEnable()
    {
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected += Refresh;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked += Refresh;
    }

    private void OnDisable()
    {
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected -= Refresh;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked -= Refresh;
    }

    public override void Show()
    {
        if(!HasSelectedSessionAbilities())
            return;

        base.Show();
    }

    public bool RefreshForSession()
    {
        Refresh();
        return HasSelectedSessionAbilities();
    }

    public static bool HasSelectedSessionAbilities()
    {
        return IsSelectedAbilityValid(PlayerAbilitySlotType.Primary)
            || IsSelectedAbilityValid(PlayerAbilitySlotType.Secondary);
    }

    private void Refresh()
    {
        ClearSlots();

        // Both CreateSlot calls always run because + does not short-circuit. A sum of 0 means no
        // row was built: for example, an unselectable primary plus a locked secondary slot gives 0
        // + 0.
        if(CreateSlot(PlayerAbilitySlotType.Primary) + CreateSlot(PlayerAbilitySlotType.Secondary) == 0)
        {
            CloseImmediately();
            return;
        }

        layoutOptimizer?.RequestRebuild();
    }

    private int CreateSlot(PlayerAbilitySlotType slotType)
    {
        // Returns 0 without instantiating when the ability is not selectable or a serialized
        // reference is missing, so the caller's sum counts only rows actually built.
        if(!IsSelectedAbilityValid(slotType)
           || sessionAbilitySlotPrefab == null
           || content == null)
            return 0;

        GameObject slotObject = Instantiate(sessionAbilitySlotPrefab, content);
        var slot = slotObject.GetComponent<SessionAbilitySlotUI>();
        if(slot == null)
        {
            Destroy(slotObject);
            return 0;
        }

        slot.Init(slotType);
        return 1;
    }

    private void ClearSlots()
    {
        if(content == null)
            return;

        for(int i = content.childCount - 1; i >= 0; i--)
        {
            GameObject child = content.GetChild(i).gameObject;
            // Deactivated first because Destroy only takes effect at the end of the frame;
            // otherwise the old rows would still take part in the layout rebuild next to the new
            // ones.
            child.SetActive(false);
            Destroy(child);
        }
    }

    private static bool IsSelectedAbilityValid(PlayerAbilitySlotType slotType)
    {
        // A secondary selection counts only once the secondary slot exists, so a stored secondary
        // ability is ignored while that slot is locked.
        if(slotType == PlayerAbilitySlotType.Secondary && !PlayerAbilityExtension.HasSecondarySlot())
            return false;

        return PlayerAbilityExtension.IsSelectable(PlayerAbilityExtension.GetSelectedAbility(slotType));
    }

    /// <summary>
    /// Matches the event signature; the slot and ability arguments are ignored and a full rebuild
    /// runs.
    /// </summary>
    private void Refresh(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        Refresh();
    }
}
