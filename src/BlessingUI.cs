/*
 * A hero's blessing slot button, showing either an unlocked blessing or an empty slot that can be
 * bought. Init with BlessingType.None shows the guild-token cost, and the cost's color is checked
 * again on every guild-token change. Clicking an affordable empty slot opens the blessing
 * selection popup for the hero. When BlessingUnlocked names this slot, OnPurchase clears the cost
 * and runs Init again with the chosen type, turning the slot into an unlocked icon that shows an
 * info popup on hover.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Coins;
using Utils.Extensions;

public class BlessingUI : DefaultButton
{
    private HeroType heroType;

    [Header("Blessing")] private Blessing blessing;
    public BlessingType type;


    [Header("References")]
    public GameObject unlockObj;
    public GameObject costParent;
    public TextMeshProUGUI costTXT;
    public Image icon;

    [Space(5)] public Sprite unlockedFrame;
    public Sprite unlockableFrame;
    public Sprite unlockableIcon;


    Cost cost;

    /// <summary>
    /// The cost text's authored color, captured so affordable text can return to it after having
    /// been shown in red.
    /// </summary>
    Color defaultCostColor;
    void Awake()
    {
        if (costTXT != null)
            defaultCostColor = costTXT.color;
    }

    void Start()
    {
        GameEvents.UpgradeEvents.BlessingUnlocked += OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue += OnGuildTokenChange;
    }

    void OnDestroy()
    {
        GameEvents.UpgradeEvents.BlessingUnlocked -= OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue -= OnGuildTokenChange;
    }

    public void Init(HeroType heroType, BlessingType blessingType)
    {
        this.heroType = heroType;

        // The type field is not assigned on this path, so ControlPurchasability shows the cost
        // only while type is still None.
        if (blessingType == BlessingType.None)
        {
            ControlPurchasability();
            return;
        }

        type = blessingType;

        // Takes the first hero of this type and then that hero's first blessing of this type.
        blessing = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == heroType).blessings.FirstOrDefault(y => y.type == blessingType);

        target.sprite = unlockedFrame;
        icon.sprite = blessing.icon;
        costParent.SetActive(false);
        unlockObj.SetActive(true);
    }


    public void OnGuildTokenChange(CoinType coinType)
    {
        if (coinType != CoinType.GuildToken)
            return;

        ControlPurchasability();
    }

    /// <summary>
    /// This does nothing for unlocked slots. For an empty slot it fetches the hero's blessing cost
    /// and colors the amount red when it cannot be afforded.
    /// </summary>
    public void ControlPurchasability()
    {
        if (type != BlessingType.None)
            return;

        cost = heroType.GetBlessingCost();
        costTXT.text = cost.count.FormatBigNumber();

        costTXT.color = cost.IsPurchasable() ? defaultCostColor : GameColors.WarningRed;

        costParent.SetActive(true);
    }

    public override void Scale(Vector3 targetScale, float duration = 0.2f)
    {
        transform.DOKill();
        t?.Kill();
        // This scales the target image's rect transform rather than this object's transform.
        t = target.rectTransform.DOScale(targetScale, 0.2f);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        // The hover info popup exists only for unlocked slots.
        if (type == BlessingType.None)
            return;

        Viewers.Popups.BlessingInfoPopup().Show(GetComponent<RectTransform>(), heroType, type);
    }
    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        if (type == BlessingType.None)
            return;

        Viewers.Popups.BlessingInfoPopup().Close();
    }

    public override void OnClick()
    {
        // Only empty slots react to a click, and only once ControlPurchasability has set a cost.
        // OnPurchase clears the cost again.
        if (cost == null || type != BlessingType.None)
            return;

        if(!cost.IsPurchasable())
        {
            PlaySound(lockedSFX);
            return;
        }

        // Any open tutorial popup is closed before the selection popup is shown.
        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();

        Viewers.Popups.BlessingSelectionPopup().Show(heroType, this);

        PlaySound(clickSFX);

        base.OnClick();
    }

    public void OnPurchase(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType)
    {
        // The event reaches every BlessingUI, so only the instance passed in reacts.
        if (blessingUI != this)
            return;

        // Clearing the cost makes later clicks return early once the slot is unlocked.
        cost = null;

        Init(heroType, blessingType);
    }

}
