/*
 * Drives one tab of the upgrade popup: whether it looks locked or unlocked, its selected offset
 * and sprite, and the pulse animations that draw attention to it. Start subscribes to progression,
 * coin, weapon and ascension events and runs the affordability checks. It then picks the initial
 * lock state from player data, and OnDestroy removes the same handlers. Every tab instance
 * receives every event, but each handler filters on the tab's type, so only the matching tab
 * reacts. Pulses are DOTween tweens held in two fields and stopped by KillAnims, which also
 * restores scale and text colour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;
using Utils.Skills;

public class UpgradeTabButton : DefaultButton
{
    public UpgradePopup upgradePopup;
    public ViewerType type;
    public GameObject tabText;
    public GameObject lockedText;
    public GameObject removeButtonOBJ;

    /// <summary>
    /// These hold the scale tween and text-colour tween of the current pulse. PlayPulse refuses to
    /// start while the scale tween is playing, and both fields are nulled when a tween is killed or
    /// finishes.
    /// </summary>
    private Tween unlockAnim;
    private Tween unlockAnim2;
    /// <summary>
    /// Once-per-instance guards: the AnimatedOnce flags limit the single unlock pulse from Animate,
    /// and the PulsePlayed flags limit the looping affordability pulse. ResetExpeditionTab clears
    /// only expeditionAnimatedOnce.
    /// </summary>
    private bool weaponAnimatedOnce = false;
    private bool weaponAffordabilityPulsePlayed = false;
    private bool expeditionAnimatedOnce = false;
    private bool expeditionAffordabilityPulsePlayed = false;

    public void Start()
    {
        GameEvents.ProgressionEvents.UnlockUpgradeTab += UnlockUpgradeTab;
        GameEvents.ProgressionEvents.OnHeroUnlocked += OnHeroUnlocked;
        GameEvents.UpgradeEvents.UpdateCoinValue += OnCoinUpdate;
        GameEvents.UpgradeEvents.WeaponUnlocked += OnWeaponUnlocked;
        GameEvents.AscensionEvents.AscensionPerformed += ControlAscensionTabVisibility;
        GameEvents.AscensionEvents.AscensionPerformed += ResetExpeditionTab;

        // The affordability checks run before the switch, and each returns early unless this tab
        // has the matching type and the required skill is owned.
        ControlWeaponAffordability();
        ControlExpeditionAffordability();
        ControlAscensionTabVisibility();

        switch (type)
        {
            case ViewerType.GuildPopup:
                {
                    // The guild tab unlocks once the party holds at least one hero.
                    if (StateManager.PlayerData.Party.Count > 0)
                        UnlockButton();
                    else
                        LockButton();
                    break;
                }

            case ViewerType.BlacksmithPopup:
                {
                    if (SkillExtension.HasSkill(SkillType.WeaponAreaSize1))
                        UnlockButton();
                    else
                        LockButton();
                    break;
                }

            case ViewerType.InventoryPopup:
                {
                    // The inventory tab unlocks once the shared item drop chance is above zero.
                    if (SkillExtension.GetSharedValue(SharedValueType.ItemDropChance).value > 0)
                        UnlockButton();
                    else
                        LockButton();
                    break;
                }

            case ViewerType.ExpeditionPopup:
                {
                    if (StateManager.PlayerData.Expedition != null)
                        UnlockButton();
                    else
                        LockButton();
                    break;
                }

            // These types get no lock handling here, so their texts are left as they are.
            case ViewerType.SkillInfoPopup:
            case ViewerType.RoomInfoPopup:
                break;
        }
    }

    private void OnDestroy()
    {
        GameEvents.ProgressionEvents.UnlockUpgradeTab -= UnlockUpgradeTab;
        GameEvents.ProgressionEvents.OnHeroUnlocked -= OnHeroUnlocked;
        GameEvents.UpgradeEvents.UpdateCoinValue -= OnCoinUpdate;
        GameEvents.UpgradeEvents.WeaponUnlocked -= OnWeaponUnlocked;
        GameEvents.AscensionEvents.AscensionPerformed -= ControlAscensionTabVisibility;
        GameEvents.AscensionEvents.AscensionPerformed -= ResetExpeditionTab;
    }

    private void ResetExpeditionTab()
    {
        if (type != ViewerType.ExpeditionPopup)
            return;

        // Clearing the flag lets the expedition unlock pulse play again after the next unlock; the
        // tab is also relocked and any running pulse is stopped.
        expeditionAnimatedOnce = false;
        KillAnims();
        LockButton();
    }

    public void ControlAscensionTabVisibility()
    {
        if (type != ViewerType.AscensionTreePopup)
            return;

        // The ascension tab hides its whole GameObject until at least one ascension has happened.
        gameObject.SetActive(StateManager.PlayerData.AscensionCount > 0);
    }

    public void UnlockUpgradeTab(ViewerType type)
    {
        if (this.type == type)
        {
            // For the inventory tab, only the first level of ItemDropChance1 unlocks and pulses
            // the tab; at level 2 or higher the event is ignored.
            if (type == ViewerType.InventoryPopup)
            {
                if (SkillExtension.GetSkillLevel(SkillType.ItemDropChance1) > 1)
                    return;
            }

            UnlockButton();
            Animate();
        }
    }

    private void OnHeroUnlocked(HeroType heroType)
    {
        if (type != ViewerType.GuildPopup)
            return;

        Animate();
    }

    /// <summary>
    /// Blacksmith and expedition tabs play a single two-loop pulse at most once per instance and
    /// skip it while their popup is shown. Every other type starts an endless pulse. The flag is
    /// set before the open-popup check, so a pulse skipped because the popup was open is not
    /// retried.
    /// </summary>
    public void Animate()
    {
        if (type == ViewerType.BlacksmithPopup)
        {
            if (weaponAnimatedOnce)
                return;

            weaponAnimatedOnce = true;

            if (!Viewers.IsNull(ViewerType.BlacksmithPopup))
                return;

            PlayPulse(false);
            return;
        }

        if (type == ViewerType.ExpeditionPopup)
        {
            if (expeditionAnimatedOnce)
                return;

            expeditionAnimatedOnce = true;

            if (!Viewers.IsNull(ViewerType.ExpeditionPopup))
                return;

            PlayPulse(false);
            return;
        }

        PlayPulse(true);
    }

    public void LockButton()
    {
        // Locking only swaps which text is visible. OnPointerEnter reads lockedText to skip hover
        // feedback while the tab is locked.
        lockedText.SetActive(true);
        tabText.SetActive(false);
    }

    public void UnlockButton()
    {
        button.interactable = true;
        lockedText.SetActive(false);
        tabText.SetActive(true);
    }

    public override void OnClick()
    {
        // Opening the blacksmith tab by hand counts as having seen the affordability pulse, so
        // that pulse will not start again for this instance.
        if (type == ViewerType.BlacksmithPopup)
            weaponAffordabilityPulsePlayed = true;

        // Pulses are stopped and scale and colour reset before the popup switches to this tab.
        KillAnims();
        upgradePopup.ChangeUpgradeTab(this);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (lockedText.activeSelf)
            return;

        base.OnPointerEnter(eventData);
    }

    public void Select()
    {
        // The selected tab slides to moveOffset over 0.2 seconds; Deselect slides it back to zero.
        Move(moveOffset, .2f);
        target.sprite = selectedSprite;
    }

    public void Deselect()
    {
        target.sprite = defaultSprite;
        Move(Vector2.zero, .2f);

        switch (type)
        {
            case ViewerType.SkillTreePopup:
                // Each accessor goes through Viewers.Get, which instantiates the popup if no live
                // instance exists before Close is called.
                Viewers.Popups.SkillTreePopup(null).Close();
                break;
            case ViewerType.GuildPopup:
                Viewers.Popups.GuildPopup(null).Close();
                break;
            case ViewerType.BlacksmithPopup:
                Viewers.Popups.BlacksmithPopup(null).Close();
                break;
            case ViewerType.InventoryPopup:
                Viewers.Popups.InventoryPopup(null).Close();
                break;
            case ViewerType.ExpeditionPopup:
                Viewers.Popups.ExpeditionPopup(null).Close();
                break;
            case ViewerType.AscensionTreePopup:
                Viewers.Popups.AscensionTreePopup(null).Close();
                break;
            case ViewerType.SkillInfoPopup:
            case ViewerType.RoomInfoPopup:
                break;
        }
    }

    public void OpenSkillTree()
    {
        // Show is called only when no live instance is registered; the accessor then creates a
        // fresh one.
        if (Viewers.IsNull(ViewerType.SkillTreePopup))
            Viewers.Popups.SkillTreePopup(null).Show();
    }

    public void OpenAscensionTree()
    {
        if (Viewers.IsNull(ViewerType.AscensionTreePopup))
            Viewers.Popups.AscensionTreePopup(null).Show();
    }

    public void OpenGuild()
    {
        if (Viewers.IsNull(ViewerType.GuildPopup))
            Viewers.Popups.GuildPopup(null).Show();
    }

    public void OpenBlacksmith()
    {
        if (Viewers.IsNull(ViewerType.BlacksmithPopup))
            Viewers.Popups.BlacksmithPopup(null).Show();
    }

    public void OpenInventory()
    {
        if (Viewers.IsNull(ViewerType.InventoryPopup))
            Viewers.Popups.InventoryPopup(null).Show();
    }

    public void OpenExpedition()
    {
        // The expedition popup is not opened at all while player data or its expedition is
        // missing.
        if (StateManager.PlayerData?.Expedition == null)
            return;

        if (Viewers.IsNull(ViewerType.ExpeditionPopup))
            Viewers.Popups.ExpeditionPopup(null).Show();
    }

    public void OnCoinUpdate(CoinType type)
    {
        // Guild token updates are ignored, and other coin types recheck affordability only on the
        // blacksmith tab.
        if (type == CoinType.GuildToken)
            return;

        if (this.type != ViewerType.BlacksmithPopup)
            return;

        ControlWeaponAffordability();
    }

    private void OnWeaponUnlocked(WeaponType type)
    {
        if (this.type != ViewerType.BlacksmithPopup)
            return;

        ControlWeaponAffordability();
    }

    public void ControlWeaponAffordability()
    {
        if (!SkillExtension.HasSkill(SkillType.WeaponAreaSize1))
            return;

        if (type != ViewerType.BlacksmithPopup)
            return;

        // If the next weapon is affordable, the looping pulse starts at most once. Otherwise any
        // running pulse is stopped and the tab is reset.
        if (WeaponExtension.IsNextWeaponAffordable())
            AnimateWeaponAffordabilityOnce();
        else
            KillAnims();
    }

    private void AnimateWeaponAffordabilityOnce()
    {
        if (weaponAffordabilityPulsePlayed)
            return;

        // While the blacksmith popup is open, the pulse is skipped without setting the flag, so a
        // later affordability check can still play it.
        if (!Viewers.IsNull(ViewerType.BlacksmithPopup))
            return;

        weaponAffordabilityPulsePlayed = true;
        PlayPulse(true);
    }

    public void ControlExpeditionAffordability()
    {
        if (!SkillExtension.HasSkill(SkillType.UnlockExpeditions))
            return;

        if (type != ViewerType.ExpeditionPopup)
            return;

        // The pulse needs an owned hero outside the party and an empty expedition slot. For
        // example, 4 heroes with 3 in the party and no assigned hero pulses, while 3 heroes with 3
        // in the party does not.
        if (StateManager.PlayerData.Heroes.Count > StateManager.PlayerData.Party.Count && StateManager.PlayerData.Expedition.Slot.AssignedHero == HeroType.None)
            AnimateExpeditionAffordabilityOnce();
        else
            KillAnims();
    }

    private void AnimateExpeditionAffordabilityOnce()
    {
        if (expeditionAffordabilityPulsePlayed)
            return;

        if (!Viewers.IsNull(ViewerType.ExpeditionPopup))
            return;

        expeditionAffordabilityPulsePlayed = true;
        // Quarter force gives a gentler pulse: scale 0.975 to 1.025 instead of 0.9 to 1.1.
        PlayPulse(true, .25f);
    }

    private void PlayPulse(bool loop, float force = 1f)
    {
        // Only unlockAnim is checked, so a running pulse blocks a new one whichever loop mode is
        // requested.
        if (unlockAnim != null && unlockAnim.IsPlaying())
            return;

        // The scale range is centred on 1 with half-width 0.1 × force; force 1 gives a = 1.1 and b
        // = 0.9.
        float a = 1 + (.1f * force);
        float b = 1 - (.1f * force);

        Tween anim1 = transform.DOScale(a, .3f).From(b).SetEase(Ease.InOutSine);
        // The text colour tweens from its current colour to a purple tint, with the same 0.3
        // second timing and ease as the scale.
        Tween anim2 = tabText.GetComponent<TextMeshProUGUI>().DOColor(new Color32(180, 80, 255, 255), .3f).From(tabText.GetComponent<TextMeshProUGUI>().color).SetEase(Ease.InOutSine);

        if (loop)
        {
            // A loop count of -1 with Yoyo bounces back and forth until KillAnims stops it.
            unlockAnim = anim1.SetLoops(-1, LoopType.Yoyo);
            unlockAnim2 = anim2.SetLoops(-1, LoopType.Yoyo);
        }
        else
        {
            // Two Yoyo loops go out and back once. On completion the field is cleared and scale is
            // set back to 1, so the next pulse is not blocked.
            unlockAnim = anim1.SetLoops(2, LoopType.Yoyo).OnComplete(() =>
            {
                unlockAnim = null;
                transform.localScale = Vector3.one;

            });
            unlockAnim2 = anim2.SetLoops(2, LoopType.Yoyo).OnComplete(() =>
            {
                unlockAnim2 = null;
                tabText.GetComponent<TextMeshProUGUI>().color = Color.white;

            });
        }
    }

    public void KillAnims()
    {
        if (unlockAnim != null)
        {
            // Kill(false) stops the tween without jumping to its end, so the OnComplete callbacks
            // do not run; scale and colour are reset by hand below.
            unlockAnim.Kill(false);
            unlockAnim = null;
        }

        if (unlockAnim2 != null)
        {
            unlockAnim2.Kill(false);
            unlockAnim2 = null;
        }

        if (tabText != null)
            tabText.GetComponent<TextMeshProUGUI>().color = Color.white;

        transform.localScale = Vector3.one;
    }
}
