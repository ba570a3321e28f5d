/*
 * Shows and edits one entry of the player's party, addressed by index into PlayerData.Party.
 * Assign is the path that changes the entry: it pulls the hero off an expedition, writes the
 * party, swaps the avatar and buttons, raises party events and clears any sibling slot holding the
 * same hero. Dragging from a filled slot empties it at once and carries the hero to whichever slot
 * is under the pointer on release. While enabled, the slot follows expedition, unlock, language
 * and tutorial events, and only slot 0 shows the selection hint.
 */
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HeroSlot : DefaultButton
{
    public int index;
    public Transform avatarParent;
    public float avatarScale;
    public HeroType type;

    private GameObject currentDrag;
    public GameObject removeButtonOBJ;
    public GameObject addHeroOBJ;

    private RectTransform dragRect;
    private Canvas canvas;

    public GameObject heroSelectionTutorial;
    public TextMeshProUGUI tutorialText;
    public RectTransform fingerIcon;

    private GameObject avatar;

    private Vector2 cachedPos = Vector2.zero;

    private void Awake()
    {
        // The finger's resting position is saved so the bob tween can be undone.
        cachedPos = fingerIcon.anchoredPosition;
        canvas = GetComponentInParent<Canvas>();
    }

    public override void OnEnable()
    {
        base.OnEnable();

        SetTutorialText();
        GameEvents.ExpeditionEvents.AssignmentChanged += RefreshRemovedExpeditionHero;
        GameEvents.ProgressionEvents.OnHeroUnlocked += ControlAddObject;
        GameEvents.GameplayEvents.ActivateHeroSelectionTutorial += OnActivateHeroSelectionTutorial;
        GameEvents.SettingsEvents.LanguageChanged += OnLanguageChanged;
        // The argument is ignored; this only sets the add marker's starting state.
        ControlAddObject(HeroType.None);
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.AssignmentChanged -= RefreshRemovedExpeditionHero;
        GameEvents.ProgressionEvents.OnHeroUnlocked -= ControlAddObject;
        GameEvents.GameplayEvents.ActivateHeroSelectionTutorial -= OnActivateHeroSelectionTutorial;
        GameEvents.SettingsEvents.LanguageChanged -= OnLanguageChanged;
    }

    public void OnLanguageChanged()
    {
        SetTutorialText();
    }

    public void SetTutorialText()
    {
        // On a Steam Deck the key becomes Tutorial_HeroAssign_Deck, so a separate localized
        // instruction is shown.
        string textkeysuffix = SteamDeckPopupScaleUtility.IsRunningOnSteamDeck() ? "_Deck" : "";
        tutorialText.text = LocalizationManager.GetString(Table.UI, "Tutorial_HeroAssign" + textkeysuffix);
    }

    public void OnActivateHeroSelectionTutorial(bool value)
    {
        // Only the first slot carries the hint, so every other slot ignores the event.
        if (index != 0)
        {
            return;
        }
        // The flag means hide. true turns the hint off, stops the tween and puts the finger back
        // at its cached position. false shows the hint and bobs the finger 8 units up and back
        // every 0.25 s, looping without end.
        heroSelectionTutorial.SetActive(!value);

        if (!value)
        {
            fingerIcon.DOAnchorPosY(fingerIcon.anchoredPosition.y + 8, 0.25f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
        }
        else
        {
            fingerIcon.DOKill();
            fingerIcon.anchoredPosition = cachedPos;
        }
    }

    public void Assign(HeroType type, int slotIndex = -1)
    {

        // -1 keeps the current index; any other value rebinds the slot to that party entry.
        if (slotIndex != -1)
        {
            index = slotIndex;
        }
        this.type = type;

        // A hero placed in the party is first taken off an expedition if it is on one, and
        // listeners are told both that a hero left and that assignments changed.
        if (type != HeroType.None && ExpeditionAssignmentService.RemoveHeroFromExpeditionIfAssigned(type))
        {
            GameEvents.ExpeditionEvents.HeroRemoved?.Invoke();
            GameEvents.ExpeditionEvents.AssignmentChanged?.Invoke();
        }
        StateManager.PlayerData.Party[index] = type;

        if (avatar != null)
        {
            Destroy(avatar);
        }

        removeButtonOBJ.SetActive(type != HeroType.None);
        // The add marker appears only on an empty slot while PlayerData.Heroes has at least as
        // many entries as the party.
        addHeroOBJ.SetActive(type == HeroType.None && StateManager.PlayerData.Heroes.Count >= StateManager.PlayerData.Party.Count);
        GameEvents.GameplayEvents.HeroAssignedToParty?.Invoke(this.type);
        GameEvents.GameplayEvents.PartyChanged?.Invoke();

        // Clearing stops here, so the recursive clears below go only one level deep.
        if (type == HeroType.None) return;

        // Keeps each hero in at most one sibling slot: for example, assigning a hero that sits in
        // slot 2 to slot 0 clears slot 2.
        for (int i = 0; i < transform.parent.childCount; i++)
        {
            HeroSlot targetSlot = transform.parent.GetChild(i).GetComponent<HeroSlot>();
            if (targetSlot != this && targetSlot.type == type)
            {
                targetSlot.Assign(HeroType.None);
            }
        }
        // The first real assignment marks the tutorial done and raises true, which hides every
        // hint.
        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection))
        {
            StateManager.PlayerData.PlayerTutorials.Add(TutorialType.HeroSelection);
            GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(true);
        }
        avatar = Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type).avatar, avatarParent).gameObject;
    }

    public void ControlAddObject(HeroType type)
    {
        addHeroOBJ.SetActive(this.type == HeroType.None && StateManager.PlayerData.Heroes.Count >= StateManager.PlayerData.Party.Count);
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        if (type == HeroType.None) return;
        currentDrag = Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type).avatar, canvas.transform);
        dragRect = currentDrag.GetComponent<RectTransform>();
        // carryType holds the hero because Assign(None) clears type. Since the slot empties at
        // once, releasing over no slot leaves the hero out of the party, and releasing over this
        // same slot puts it back.
        carryType = type;
        Assign(HeroType.None);
    }

    HeroType carryType;
    public override void OnPointerUp(PointerEventData eventData)
    {
        if (currentDrag == null) return;

        eventData.position = Input.mousePosition;

        var raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, raycastResults);
        foreach (var result in raycastResults)
        {
            if (result.gameObject.transform.parent != null)
            {
                HeroSlot slot = result.gameObject.transform.parent.GetComponent<HeroSlot>();
                if (slot != null)
                {
                    slot.Assign(carryType);
                    break;
                }
            }
        }

        Destroy(currentDrag);
    }

    private void Update()
    {
        if (currentDrag != null)
        {
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, Input.mousePosition, canvas.worldCamera, out localPoint);
            dragRect.anchoredPosition = localPoint;
        }
    }

    public void RemoveHero()
    {
        if (type == HeroType.None) return;

        Assign(HeroType.None);
    }

    public void OnHeroSlotClick()
    {
        // The popup opens only when none is already showing, and it receives this slot.
        if (Viewers.IsNull(ViewerType.HeroSelectionPopup))
        {
            Viewers.Popups.HeroSelectionPopup(null)
                .Show(this);
        }
    }

    /// <summary>
    /// When another change has emptied this party entry, the slot clears its own avatar and buttons
    /// to match; the range check keeps an out-of-range index from reading the list.
    /// </summary>
    private void RefreshRemovedExpeditionHero()
    {
        if (StateManager.PlayerData?.Party == null
            || index < 0
            || index >= StateManager.PlayerData.Party.Count)
            return;

        if (type != HeroType.None && StateManager.PlayerData.Party[index] == HeroType.None)
        {
            Assign(HeroType.None);
        }
    }
}
