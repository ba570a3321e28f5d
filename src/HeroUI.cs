/*
 * Fills one hero card in the guild popup from a PlayerHero: avatar, level label, localized name,
 * the hero's figure on the guild tile, its blessing list and the blessing-reset button. The
 * blessing handlers read hero, so Init has to have run before they fire. While the card is alive
 * it listens for blessing unlock and reset events for its own hero type, and for the
 * hero-selection tutorial broadcast, which every card answers.
 */
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils.Extensions;

public class HeroUI : MonoBehaviour
{
    private GuildPopup popup;
    private PlayerHero hero;

    [Header("References")]
    public DragSpawner dragger;
    public Transform avatarParent;
    public float avatarScale;
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI infoText;

    public GameObject heroSelectionTutorial;
    public RectTransform fingerIcon;

    [Header("Blessings")]
    public Transform content;
    public GameObject blessingUIPrefab;
    public GameObject blessingButton;
    public List<GameObject> blessingObjects;

    private const int MaxBlessings = 4;

    private GuildHero guildHero;
    private Vector2 cachedPos = Vector2.zero;
    private void Start()
    {
        cachedPos = fingerIcon.anchoredPosition;
        GameEvents.UpgradeEvents.BlessingUnlocked += OnBlessingUnlocked;
        GameEvents.GameplayEvents.ActivateHeroSelectionTutorial += OnActivateHeroSelectionTutorial;
        GameEvents.UpgradeEvents.BlessingReset += OnBlessingReset;
    }

    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.BlessingUnlocked -= OnBlessingUnlocked;
        GameEvents.GameplayEvents.ActivateHeroSelectionTutorial -= OnActivateHeroSelectionTutorial;
        GameEvents.UpgradeEvents.BlessingReset -= OnBlessingReset;
    }

    public void Init(GuildPopup popup, PlayerHero hero)
    {
        this.popup = popup;
        this.hero = hero;
        // Setting the dragger's type makes a drag from this card spawn and assign this hero.
        dragger.type = hero.heroType;
        Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == hero.heroType).avatar, avatarParent).transform.localScale *= avatarScale; ;
        // The localized short label is wrapped in brackets and then filled with the level by the
        // Format extension.
        levelText.text = "[" + LocalizationManager.GetString(Table.UI, "Level_Short") + "]";
        levelText.text = levelText.text.Format($"{hero.level}");
        infoText.text = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == hero.heroType).name.GetLocalizedString();
        InitHero();
        InitBlessings();
        TutorialControl();
        ControlResetButton();
    }

    public void OnBlessingReset(HeroType type)
    {
        if (type != hero.heroType)
            return;
        // A reset rebuilds the whole list: every entry under content is destroyed before
        // InitBlessings recreates them.
        foreach (Transform blessingObj in content)
        {
            Destroy(blessingObj.gameObject);
        }
        levelText.text = "[" + LocalizationManager.GetString(Table.UI, "Level_Short") + "]";
        levelText.text = levelText.text.Format($"{hero.level}");
        Debug.Log("a");
        InitBlessings();
        ControlResetButton();
    }

    public void TutorialControl()
    {
        if (GuildExtension.IsPartyEmpty())
        {
            // The hint appears only on the last hero in the player's list, so one card points at
            // it, and only while the party is empty and the tutorial is unfinished.
            if (StateManager.PlayerData.Heroes.IndexOf(hero) == StateManager.PlayerData.Heroes.Count - 1)
            {
                if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection))
                {
                    // false means show: the broadcast shows slot 0's hint and the direct call
                    // shows this card's hint.
                    GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(false);
                    OnActivateHeroSelectionTutorial(false);
                }
            }
        }
    }

    public void OnActivateHeroSelectionTutorial(bool value)
    {
        // Unlike HeroSlot there is no index check, so every card reacts: true hides the hint and
        // restores the finger, and false bobs it 8 units every 0.25 s.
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

    public void InitBlessings()
    {
        // One entry is made per unlocked blessing, followed by the empty entry from
        // CheckBlessings; for example, 2 blessings give 3 entries and 4 give 4.
        for (int i = 0; i < hero.blessings.Count; i++)
        {
            Instantiate(blessingUIPrefab, content).GetComponent<BlessingUI>().Init(hero.heroType, hero.blessings[i]);
        }
        CheckBlessings();
    }

    public void InitHero()
    {
        popup.tileData.EnsureParents();
        // The child count is taken before the figure is added, so with 3 children already under
        // heroParent, len is 2 when it is passed as the offset index.
        int len = popup.tileData.heroParent.childCount - 1;
        guildHero = Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == hero.heroType).guildPrefab, popup.tileData.heroParent).GetComponent<GuildHero>();
        guildHero.transform.localPosition = popup.tileData.GetSafeHeroSpawnOffset(len);
        guildHero.boundary = popup.tileData.tileBoundaries;
    }

    public void OnBlessingUnlocked(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType)
    {
        if (heroType != hero.heroType)
            return;
        levelText.text = "[" + LocalizationManager.GetString(Table.UI, "Level_Short") + "]";
        levelText.text = levelText.text.Format($"{hero.level}");
        // Existing entries are not rebuilt here; a new empty entry is added only while the count
        // is under MaxBlessings.
        CheckBlessings();
        ControlResetButton();
    }

    public void CheckBlessings()
    {
        // Adds the placeholder entry (BlessingType.None) while fewer than MaxBlessings blessings
        // are unlocked.
        if (hero.blessings.Count < MaxBlessings)
            Instantiate(blessingUIPrefab, content).GetComponent<BlessingUI>().Init(hero.heroType, BlessingType.None);
    }

    public void ControlResetButton()
    {
        // The button needs at least one earlier reset and three or more blessings; for example,
        // resetCount 1 with 3 blessings shows it, and 2 blessings hide it. The count is read from
        // the matching hero in PlayerData.Heroes.
        if (StateManager.PlayerData.Heroes.FirstOrDefault(x => x.heroType == hero.heroType).resetCount >= 1 && hero.blessings.Count >= MaxBlessings - 1)
        {
            blessingButton.SetActive(true);
        }
        else
            blessingButton.SetActive(false);
    }

    public void OnResetButtonClicked()
    {
        // Opens the reset popup for this hero unless one is already open.
        if (Viewers.IsNull(ViewerType.BlessingResetPopup))
        {
            Viewers.Popups.BlessingResetPopup(null)
                .Show(hero.heroType);
        }
    }
}
