/*
 * Lists the player's heroes as clickable entries in a popup placed just above a hero slot, and
 * closes the popup on a left click outside its rectangle. Show creates one HeroClickUI per owned
 * hero, bound to the slot and this popup. It shows the empty text when no entries were created and
 * starts the hero selection tutorial if the player has not finished it. Each hero unlock event
 * received while the popup exists appends one more entry.
 */
using TMPro;
using UnityEngine;

public class HeroSelectionPopup : Popup
{
    private const float DefaultPopupScale = 1.25f;
    private const float SteamDeckPopupScale = 1.5f;

    private RectTransform rect;

    public Transform heroContainer;
    public GameObject heroClickUIPrefab;
    public TextMeshProUGUI emptyText;

    private void Awake()
    {
        rect = GetComponent<RectTransform>();
    }

    private void Update()
    {
        // Clicks inside the popup are left to the entry buttons; a press anywhere else, tested
        // against the screen-space mouse position, closes it.
        if (Input.GetMouseButtonDown(0) && !RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition))
            Close();
    }

    private void Start()
    {
        // Subscribed in Start and removed in OnDestroy, so the event keeps no handler for a
        // destroyed popup.
        GameEvents.ProgressionEvents.OnHeroUnlocked += OnHeroUnlocked;
    }

    private void OnDestroy()
    {
        GameEvents.ProgressionEvents.OnHeroUnlocked -= OnHeroUnlocked;
    }

    public void Show(HeroSlot slot)
    {
        rect.position = slot.GetComponent<RectTransform>().position;
        // Copies the slot's world position, then raises the popup 32 anchored units so it sits
        // above the slot rather than covering it.
        rect.anchoredPosition += new Vector2(0f, 32f);

        int count = 0;

        if (StateManager.PlayerData?.Heroes != null)
        {
            for (int i = 0; i < StateManager.PlayerData.Heroes.Count; i++)
            {
                var obj = Instantiate(heroClickUIPrefab, heroContainer);
                obj.GetComponent<HeroClickUI>().Init(StateManager.PlayerData.Heroes[i].heroType, slot, this);
                count++;
            }
        }

        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection))
        {
            GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(true);
        }

        SetEmptyText(count == 0);

        SteamDeckPopupScaleUtility.ApplyScale(transform, DefaultPopupScale, SteamDeckPopupScale);

        base.Show();
    }

    public override void Close()
    {
        base.Close();

        // The tutorial is switched off on close only while it is still unfinished and the player
        // owns at least one hero.
        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection) && StateManager.PlayerData.Heroes.Count > 0)
        {
            GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(false);
        }
    }

    public void OnHeroUnlocked(HeroType type)
    {
        var obj = Instantiate(heroClickUIPrefab, heroContainer);
        obj.GetComponent<HeroClickUI>().Init(type, (HeroSlot)null, null);
        SetEmptyText(false);
    }

    private void SetEmptyText(bool active)
    {
        if (emptyText != null)
            emptyText.gameObject.SetActive(active);
    }
}
