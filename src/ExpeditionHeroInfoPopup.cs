/*
 * Shows a tooltip-style popup for one hero's expedition bonus, placed over a target UI element and
 * scaled by 1.2. Show looks up the hero data and fills the header and description. When the bonus
 * is unavailable it dims the description and shows a warning, and it also marks whether the hero
 * is in the party. While enabled it listens for the expedition PopupClosed event, so closing the
 * expedition screen closes this tooltip too.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Extensions;

public class ExpeditionHeroInfoPopup : Popup
{
    private const float PopupScale = 1.2f;
    /// <summary>
    /// Alpha bytes on the 0–255 scale: a locked description is drawn at 128, about half opacity.
    /// </summary>
    private const byte LockedDescriptionAlpha = 128;
    private const byte UnlockedDescriptionAlpha = 255;

    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private TMP_Text header;
    [SerializeField] private TMP_Text description;
    [SerializeField] private GameObject warning;
    [SerializeField] private GameObject partyReference;

    private void Awake()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        GameEvents.ExpeditionEvents.PopupClosed += Close;
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.PopupClosed -= Close;
    }

    public void Show(RectTransform target, HeroType heroType)
    {
        // The header falls back to the enum name when hero data, or an entry for this hero, is
        // missing.
        var heroData = StateManager.HeroesData?.Heroes.FirstOrDefault(x => x.heroType == heroType);

        if (header != null)
            header.text = heroData != null ? heroData.name.GetLocalizedString() : heroType.ToString();

        bool isUnlocked = ExpeditionBonusService.IsHeroBonusAvailable(heroType);

        if (description != null)
        {
            description.text = GetDescription(heroType);
            SetDescriptionAlpha(isUnlocked ? UnlockedDescriptionAlpha : LockedDescriptionAlpha);
        }

        if (warning != null)
            warning.SetActive(!isUnlocked);

        if (partyReference != null)
            partyReference.SetActive(GuildExtension.IsHeroInParty(heroType));

        PopupPos(target);
        transform.localScale = Vector3.one * PopupScale;
        base.Show();
    }

    private string GetDescription(HeroType heroType)
    {
        var bonus = ExpeditionBonusService.GetHeroBonus(heroType);
        // With no bonus the description is empty; otherwise the localized template is filled with
        // bonus.value.
        return bonus == null
            ? string.Empty
            : bonus.description.GetLocalizedString().Format(bonus.value);
    }

    private void SetDescriptionAlpha(byte alpha)
    {
        // Converting to Color32 lets only the alpha byte change while RGB stays the same.
        var color = (Color32)description.color;
        color.a = alpha;
        description.color = color;
    }

    private void PopupPos(RectTransform target)
    {
        if (target == null || rectTransform == null)
            return;

        Vector2 localPointerPosition;
        // Converts the target's world position to a screen point, then into the parent canvas's
        // local space; the null cameras assume a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            GetComponentInParent<Canvas>().GetComponent<RectTransform>(),
            RectTransformUtility.WorldToScreenPoint(null, target.position),
            null,
            out localPointerPosition);

        // The converted point becomes the popup's anchored position, and the popup is raised above
        // its siblings.
        rectTransform.anchoredPosition = localPointerPosition;
        transform.SetAsLastSibling();
    }
}
