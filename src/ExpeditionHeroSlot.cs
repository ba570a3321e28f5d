/*
 * Renders one expedition hero slot: the assigned hero's avatar, name and bonus line, plus a
 * dropdown of the player's other heroes that the slot can open. Clicking the slot closes every
 * room list, then opens or closes this slot's hero list. Entries in the list raise a selection
 * request, and the HeroAssigned and HeroRemoved events close the list again. The visuals change
 * only through SetVisual; those event handlers never re-render. The static helpers reach every
 * slot in the scene, inactive ones included, so opening one list hides bonus info on all slots.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Extensions;

public class ExpeditionHeroSlot : DefaultButton
{
    /// <summary>
    /// Alpha bytes applied through Color32 on a 0–255 scale, so a locked bonus is drawn at roughly
    /// half opacity.
    /// </summary>
    private const byte LockedBonusAlpha = 128;
    private const byte UnlockedBonusAlpha = 255;

    [SerializeField] private Transform avatarParent;
    [SerializeField] private GameObject removeButtonOBJ;
    [SerializeField] private GameObject addHeroOBJ;
    [SerializeField] private GameObject heroListRoot;
    [SerializeField] private GameObject heroUIPrefab;
    [SerializeField] private GameObject bonusParent;
    [SerializeField] private TMP_Text heroNameText;
    [SerializeField] private TMP_Text emptyHeroText;
    [SerializeField] private TMP_Text noHeroText;
    [SerializeField] private TMP_Text bonusText;
    [SerializeField] private GameObject availableOBJ;
    [SerializeField] private float avatarScale = 1f;

    /// <summary>
    /// Avatar spawned by the last SetVisual, kept so the next call can destroy it before spawning a
    /// replacement.
    /// </summary>
    private GameObject avatar;
    /// <summary>
    /// HeroType.None means an empty slot; the assigned type is also left out of the pick list.
    /// </summary>
    private HeroType type;

    /// <summary>
    /// Subscribed here and unsubscribed in OnDisable, so a disabled slot ignores the events and
    /// re-enabling does not add the handlers twice.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        GameEvents.ExpeditionEvents.HeroAssigned += OnHeroSelected;
        GameEvents.ExpeditionEvents.HeroRemoved += HideHeroList;
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.HeroAssigned -= OnHeroSelected;
        GameEvents.ExpeditionEvents.HeroRemoved -= HideHeroList;
    }

    /// <summary>
    /// Replaces the serialized references, for slots wired from code rather than the inspector.
    /// </summary>
    public void Configure(Transform avatarParent, GameObject removeButtonOBJ, GameObject addHeroOBJ)
    {
        this.avatarParent = avatarParent;
        this.removeButtonOBJ = removeButtonOBJ;
        this.addHeroOBJ = addHeroOBJ;
    }

    public void Init(HeroType assignedHero)
    {
        SetVisual(assignedHero);
    }

    /// <summary>
    /// Texts and toggles are refreshed for every type, None included, and the method returns before
    /// the avatar lookup when the slot is empty. Example: with None, the remove button hides, the
    /// add button shows, and the empty text shows unless the list is open.
    /// </summary>
    public void SetVisual(HeroType heroType)
    {
        type = heroType;

        if (avatar != null)
            Destroy(avatar);

        if (removeButtonOBJ != null)
            removeButtonOBJ.SetActive(type != HeroType.None);

        if (addHeroOBJ != null)
            addHeroOBJ.SetActive(type == HeroType.None);

        SetEmptyHeroTextState(type == HeroType.None && !IsHeroListOpen());
        UpdateNoHeroTextState();
        SetBonusText(type);
        SetHeroNameText(type);
        SetBonusAvailabilityVisual(ExpeditionBonusService.IsHeroBonusAvailable(type));

        if (type == HeroType.None)
            return;

        var heroData = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type);

        // A hero that is missing from HeroesData, or has no avatar prefab, leaves the slot with
        // only its texts.
        if (heroData?.avatar == null)
            return;

        var parent = avatarParent != null ? avatarParent : transform;

        avatar = Instantiate(heroData.avatar, parent);
        // Multiplies the prefab's own scale rather than setting it.
        avatar.transform.localScale *= avatarScale;
    }

    public override void OnClick()
    {
        base.OnClick();
        // Closes room lists on all room slots first, so a room dropdown and a hero dropdown are
        // not open together.
        ExpeditionRoomSlot.CloseRoomList();
        ToggleHeroList();
    }

    private void ToggleHeroList()
    {
        if (heroListRoot == null)
            return;

        var isVisible = !heroListRoot.activeSelf;
        heroListRoot.SetActive(isVisible);
        // Opening hides bonus info on every slot, not just this one. The empty and no-hero texts
        // are then re-evaluated because both depend on whether the list is open.
        SetBonusInfoVisible(!isVisible);
        UpdateEmptyHeroTextState();
        UpdateNoHeroTextState();

        if (isVisible)
        {
            FillHeroList(heroListRoot.transform);
            // Re-checked after filling so the no-hero message reflects the list just built.
            UpdateNoHeroTextState();
            return;
        }

        // Closing destroys the spawned entries and hides the no-hero message.
        ClearHeroList();
        SetNoHeroTextState(false);
    }

    private void SetEmptyHeroTextState(bool isVisible)
    {
        if (emptyHeroText != null)
            emptyHeroText.gameObject.SetActive(isVisible);
    }

    private void SetNoHeroTextState(bool isVisible)
    {
        if (noHeroText != null)
            noHeroText.gameObject.SetActive(isVisible);
    }

    private void UpdateEmptyHeroTextState()
    {
        SetEmptyHeroTextState(type == HeroType.None && !IsHeroListOpen());
    }

    private void UpdateNoHeroTextState()
    {
        // Shown only while the list is open with nothing to pick; for example, when the player
        // owns just the hero already assigned here, HasSelectableHero is false and the message
        // appears.
        SetNoHeroTextState(IsHeroListOpen() && !HasSelectableHero());
    }

    private bool IsHeroListOpen()
    {
        return heroListRoot != null && heroListRoot.activeSelf;
    }

    /// <summary>
    /// Uses the same filter as FillHeroList, skipping None and this slot's type, so the message
    /// agrees with whether the list has entries. Missing PlayerData counts as no hero.
    /// </summary>
    private bool HasSelectableHero()
    {
        var heroes = StateManager.PlayerData?.Heroes;

        if (heroes == null)
            return false;

        for (var i = 0; i < heroes.Count; i++)
        {
            var heroType = heroes[i].heroType;

            if (heroType != HeroType.None && heroType != type)
                return true;
        }

        return false;
    }

    private void FillHeroList(Transform parent)
    {
        if (parent == null || heroUIPrefab == null)
            return;

        // Clears before filling so repeated opens do not stack duplicate entries.
        ClearHeroList();
        var heroes = StateManager.PlayerData?.Heroes;

        if (heroes == null)
            return;

        for (var i = 0; i < heroes.Count; i++)
        {
            var heroType = heroes[i].heroType;

            if (heroType == HeroType.None || heroType == type)
                continue;

            var heroUI = CreateHeroUI(parent);

            // An instance whose prefab lacks ExpeditionHeroUI stays in the list uninitialised.
            if (heroUI != null)
                heroUI.Init(heroType);
        }
    }

    private ExpeditionHeroUI CreateHeroUI(Transform parent)
    {
        var instance = Instantiate(heroUIPrefab, parent);

        return instance.GetComponent<ExpeditionHeroUI>();
    }

    public void RemoveHero()
    {
        // Removal goes through the same selection request as picking a hero, with None as the
        // choice, instead of changing this slot directly.
        GameEvents.ExpeditionEvents.HeroSelectionRequested?.Invoke(HeroType.None);
    }

    private void OnHeroSelected(HeroType heroType)
    {
        HideHeroList();
    }

    /// <summary>
    /// Shared by both events and CloseHeroList; it also restores bonus info on every slot.
    /// </summary>
    private void HideHeroList()
    {
        if (heroListRoot != null)
            heroListRoot.SetActive(false);

        SetBonusInfoVisible(true);
        SetNoHeroTextState(false);
        ClearHeroList();
    }

    private void SetBonusText(HeroType heroType)
    {
        if (bonusText == null)
            return;

        var definition = ExpeditionBonusService.GetHeroBonus(heroType);
        // The localized description is passed through Format with the definition's value; a type
        // without a bonus definition gets empty text.
        bonusText.text = definition != null ? definition.description.GetLocalizedString().Format(definition.value) : string.Empty;
        SetBonusTextState(ExpeditionBonusService.IsHeroBonusAvailable(heroType));
    }

    private void SetHeroNameText(HeroType heroType)
    {
        if (heroNameText == null)
            return;

        var heroData = StateManager.HeroesData?.Heroes.FirstOrDefault(x => x.heroType == heroType);
        heroNameText.text = heroData != null ? heroData.name.GetLocalizedString() : string.Empty;
    }

    private void SetBonusTextState(bool isAvailable)
    {
        // Only the alpha channel changes; RGB keeps whatever the text already had. Callers check
        // bonusText for null first.
        Color32 textColor = bonusText.color;
        textColor.a = isAvailable ? UnlockedBonusAlpha : LockedBonusAlpha;
        bonusText.color = textColor;

        if (isAvailable)
        {
            // Clearing with &= ~Italic and setting with |= touch only the italic flag, leaving any
            // other font styles intact.
            bonusText.fontStyle &= ~FontStyles.Italic;
            return;
        }

        bonusText.fontStyle |= FontStyles.Italic;
    }

    private void SetBonusAvailabilityVisual(bool isAvailable)
    {
        if (availableOBJ != null)
            availableOBJ.SetActive(isAvailable);
    }

    private void ClearHeroList()
    {
        var parent = heroListRoot != null ? heroListRoot.transform : null;

        if (parent == null)
            return;

        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i);

            // noHeroText can sit under the list root, so it is skipped to survive clearing.
            if (noHeroText != null && child == noHeroText.transform)
                continue;

            Destroy(child.gameObject);
        }
    }

    public static void CloseHeroList()
    {
        // The true argument includes inactive slots, so hidden slots also get their lists closed.
        var heroSlots = FindObjectsOfType<ExpeditionHeroSlot>(true);

        foreach (var heroSlot in heroSlots)
            heroSlot.HideHeroList();
    }

    /// <summary>
    /// Static and scene-wide: it sets bonus visibility and refreshes the empty and no-hero texts on
    /// every slot found.
    /// </summary>
    public static void SetBonusInfoVisible(bool isVisible)
    {
        var heroSlots = FindObjectsOfType<ExpeditionHeroSlot>(true);

        for (var i = 0; i < heroSlots.Length; i++)
        {
            if (heroSlots[i].bonusParent != null)
                heroSlots[i].bonusParent.SetActive(isVisible);

            heroSlots[i].UpdateEmptyHeroTextState();
            heroSlots[i].UpdateNoHeroTextState();
        }
    }
}
