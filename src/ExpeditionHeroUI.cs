/*
 * Draws one entry in a hero slot's pick list, showing that hero's avatar. Hovering the entry opens
 * or closes the shared hero info popup, and a click asks for its hero to be selected through
 * HeroSelectionRequested.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public class ExpeditionHeroUI : DefaultButton
{
    [SerializeField] private Transform avatarParent;
    [SerializeField] private float avatarScale = 0.6f;

    private HeroType heroType;
    private GameObject avatar;

    public void Configure(Transform avatarParent)
    {
        this.avatarParent = avatarParent;
    }

    /// <summary>
    /// Any earlier avatar is destroyed first, so re-initialising the entry for another hero does
    /// not stack avatars. When HeroesData or the hero's avatar is missing, the entry stays blank.
    /// </summary>
    public void Init(HeroType heroType)
    {
        this.heroType = heroType;

        var heroData = StateManager.HeroesData?.Heroes.FirstOrDefault(x => x.heroType == heroType);

        if (avatar != null)
            Destroy(avatar);

        if (heroData?.avatar == null)
            return;

        var parent = avatarParent != null ? avatarParent : transform;

        avatar = Instantiate(heroData.avatar, parent);
        // Multiplies the prefab scale; the default 0.6 shrinks list avatars relative to slot
        // avatars.
        avatar.transform.localScale *= avatarScale;
    }

    public override void OnClick()
    {
        base.OnClick();
        // Closes the hover popup with CloseImmediately rather than the Close used on pointer exit,
        // then raises the request.
        Viewers.Popups.ExpeditionHeroInfoPopup().CloseImmediately();
        GameEvents.ExpeditionEvents.HeroSelectionRequested?.Invoke(heroType);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        Viewers.Popups.ExpeditionHeroInfoPopup().Show(GetComponent<RectTransform>(), heroType);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        Viewers.Popups.ExpeditionHeroInfoPopup().Close();
    }
}
