/*
 * Lists the player's abilities as click entries in a popup positioned just above an ability slot;
 * a left click outside the popup closes it. Abilities of type None and abilities already placed in
 * any slot are skipped. Only entries that are actually created count toward hiding the empty text.
 * Show stores the slot so that abilities unlocked while the popup exists are added bound to that
 * same slot.
 */
using TMPro;
using UnityEngine;
using Utils.PlayerAbilities;

public class PlayerAbilitySelectionPopup : Popup
{
    private const float DefaultPopupScale = 1.25f;
    private const float SteamDeckPopupScale = 1.5f;

    private RectTransform rect;
    /// <summary>
    /// Last slot passed to Show, used by OnAbilityUnlocked; it is null until Show has run.
    /// </summary>
    private PlayerAbilitySlot slot;

    public Transform abilityContainer;
    public GameObject abilityClickUIPrefab;
    public TextMeshProUGUI emptyText;

    private void Awake()
    {
        rect = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(0) && !RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition))
            Close();
    }

    private void Start()
    {
        GameEvents.PlayerAbilityEvents.AbilityUnlocked += OnAbilityUnlocked;
    }

    private void OnDestroy()
    {
        GameEvents.PlayerAbilityEvents.AbilityUnlocked -= OnAbilityUnlocked;
    }

    public void Show(PlayerAbilitySlot slot)
    {
        this.slot = slot;
        // Anchors to the slot's icon when it has one, otherwise to the slot's own rect, then
        // raises the popup 32 units.
        RectTransform slotRect = slot.icon != null ? slot.icon.rectTransform : slot.GetComponent<RectTransform>();
        rect.position = slotRect.position;
        rect.anchoredPosition += new Vector2(0f, 32f);

        int count = 0;

        if (StateManager.PlayerData?.PlayerAbilities != null)
        {
            for (int i = 0; i < StateManager.PlayerData.PlayerAbilities.Count; i++)
            {
                if (CreateAbilityUI(StateManager.PlayerData.PlayerAbilities[i], slot))
                    count++;
            }
        }

        SetEmptyText(count == 0);

        SteamDeckPopupScaleUtility.ApplyScale(transform, DefaultPopupScale, SteamDeckPopupScale);

        base.Show();
    }

    public void OnAbilityUnlocked(PlayerAbilityType type)
    {
        if (CreateAbilityUI(type, slot))
            SetEmptyText(false);
    }

    private bool CreateAbilityUI(PlayerAbilityType type, PlayerAbilitySlot slot)
    {
        // Returns false for filtered types so callers count only the entries that were
        // instantiated.
        if (type == PlayerAbilityType.None || type.IsSelectedInAnySlot())
            return false;

        var obj = Instantiate(abilityClickUIPrefab, abilityContainer);
        obj.GetComponent<PlayerAbilityClickUI>().Init(type, slot, this);
        return true;
    }

    private void SetEmptyText(bool active)
    {
        if (emptyText != null)
            emptyText.gameObject.SetActive(active);
    }
}
