/*
 * Offers a choice of new blessings for a hero. Show collects the hero's blessings that are not yet
 * owned and that IsBlessingUnlockable allows. A coroutine then fades in the background and adds up
 * to three random options one at a time. Choosing one unlocks it through GuildExtension for the
 * BlessingUI that opened the popup, then closes the popup.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;

public class BlessingSelectionPopup : Popup
{
    private const float SteamDeckPopupScale = 1.25f;
    private HeroType heroType;
    private BlessingUI blessingUI;
    public Transform content;
    public GameObject blessingOptionPrefab;
    public CanvasGroup background;

    public void Show(HeroType heroType, BlessingUI blessingUI)
    {
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        this.heroType = heroType;
        this.blessingUI = blessingUI;
        InitBlessings();
        base.Show();
    }

    public void InitBlessings()
    {
        var heroData = heroType.GetHeroData();
        var blessings = new List<Blessing>();

        for (int i = 0; i < heroData.blessings.Count; i++)
        {
            var blessingType = heroData.blessings[i].type;
            // not unlocked
            if (!heroType.HasBlessing(blessingType) && IsBlessingUnlockable(blessingType))
            {
                blessings.Add(heroData.blessings[i]);
            }
        }
        StartCoroutine(InitBlessingsCR(blessings));
    }

    /// <summary>
    /// The one restriction: for the Crusader, Knights Legacy requires Royal Guard or First Command
    /// to be owned already; every other hero and blessing passes.
    /// </summary>
    private bool IsBlessingUnlockable(BlessingType type)
    {
        return heroType != HeroType.Crusader ||
            type != BlessingType.Crusader_KnightsLegacy ||
            heroType.HasBlessing(BlessingType.Crusader_RoyalGuard) ||
            heroType.HasBlessing(BlessingType.Crusader_FirstCommand);
    }

    public IEnumerator InitBlessingsCR(List<Blessing> blessings)
    {
        // The fade and each option are spaced 0.2 seconds apart, so three options finish about 0.8
        // seconds after the call.
        background.DOFade(1, 0.2f);
        yield return new WaitForSeconds(0.2f);
        // Draws up to three distinct blessings without replacement; stops early when fewer than
        // three candidates remain.
        for (int i = 0; i < 3 && blessings.Count > 0; i++)
        {
            var rand = Random.Range(0, blessings.Count);
            var blessing = blessings[rand];
            blessings.RemoveAt(rand);

            var instance = Instantiate(blessingOptionPrefab, content);
            instance.GetComponent<BlessingOptionUI>().Init(this, blessing);
            yield return new WaitForSeconds(0.2f);
        }
        // Turning off the layout group once all options are placed leaves them where it put them;
        // later size or position changes to the options no longer re-lay the row.
        content.GetComponent<HorizontalLayoutGroup>().enabled = false;
    }

    public void OnSelectBlessing(Blessing blessing)
    {
        GuildExtension.UnlockBlessing(blessingUI, heroType, blessing.type);
        Close();
    }
}
