/*
 * Shows one currency's amount with its coin sprite, a tinted tooltip and a localised description,
 * and animates changes. Init must run first to set the coin type. The UpdateCoinValue event,
 * subscribed in Start, is then filtered on that type to play a sound, count the text from the old
 * value to the new one and bump the icon. LanguageChanged re-runs InitText, both subscriptions are
 * dropped in OnDestroy, and hovering lifts the info panel to the grandparent until the pointer
 * exits.
 */
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Coins;
using Utils.Extensions;

public class ResourceUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Set only by Init. Until then it holds the enum default, which is what UpdateValue compares
    /// incoming events against.
    /// </summary>
    private CoinType type;

    public Image coinImage;
    /// <summary>
    /// Last shown amount. UpdateValue compares against it to pick the sound and counts up or down
    /// from it.
    /// </summary>
    public long value;
    public TextMeshProUGUI text;

    public Sprite guildTokenFrame;

    [Space(5)] public SFX purchaseSFX;
    public SFX sellSFX;

    [Space(5)] public GameObject infoParent;
    public TextMeshProUGUI infoText;
    /// <summary>
    /// Set by Init, and when false, hovering never moves or shows the info panel.
    /// </summary>
    [HideInInspector] public bool canShowInfo;

    private SFX sfx;
    private const float SteamDeckInfoScale = 1.5f;

    public void Start()
    {
        GameEvents.UpgradeEvents.UpdateCoinValue += UpdateValue;
        GameEvents.SettingsEvents.LanguageChanged += OnLanguageChanged;
    }

    public void Init(Balance balance, bool canShowInfo = true)
    {
        this.canShowInfo = canShowInfo;
        type = balance.type;

        coinImage.sprite = StateManager.SpriteData.coinSpriteAnimationData
            .FirstOrDefault(x => x.coinType == type).idle;

        // Guild tokens swap this object's own Image to the guildTokenFrame sprite and use a fixed
        // text colour.
        if (type == CoinType.GuildToken)
        {
            GetComponent<Image>().sprite = guildTokenFrame;
            text.color = new Color32(160, 32, 240, 255);
        }

        InitText(type);
        SetValue();
    }

    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.UpdateCoinValue -= UpdateValue;
        GameEvents.SettingsEvents.LanguageChanged -= OnLanguageChanged;
    }

    public void SetValue()
    {
        value = CoinExtension.GetCoinValue(type);
        text.text = value.FormatBigNumber(2);
    }

    public void UpdateValue(CoinType type)
    {
        // Every instance receives each coin event, but only the one showing that type reacts.
        if (this.type != type) return;
        // No sound plays for guild tokens or while expedition reward gains are muted, but the
        // count and bump still run.
        if (this.type != CoinType.GuildToken && !ExpeditionRuntimeManager.IsRewardCoinGainMuted)
        {
            // Compares the fresh value with the one still on screen. A rise, such as 100 to 150,
            // picks sellSFX, while an equal or lower value picks purchaseSFX.
            sfx = CoinExtension.GetCoinValue(type) > value ? sellSFX : purchaseSFX;
            AudioManager.Play(sfx.clip, AudioType.Gameplay, sfx.volume, false, RandomPitch.Low, sfx.priority, false);
        }

        // The old value is kept so the text counts from it to the new one over 0.25 seconds.
        long lastValue = value;
        value = CoinExtension.GetCoinValue(type);

        TextExtension.TextAnimBigNumber(lastValue, value, text, 0.25f);
        TextExtension.BumpAnim(coinImage.transform, 1f, 1.15f, 0.25f);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!canShowInfo) return;

        infoParent.transform.SetParent(transform.parent.parent); // Set Info parent (Due to settings prior being open, and coin effect)
        SteamDeckPopupScaleUtility.ApplyScale(infoParent.transform, SteamDeckInfoScale);
        infoParent.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!canShowInfo) return;

        infoParent.transform.SetParent(transform); // Reset back to the original parent
        infoParent.SetActive(false);
    }

    public void OnLanguageChanged() => InitText(type);

    /// <summary>
    /// Each listed coin type maps to its own localisation key and tint, and any other type shows a
    /// fixed fallback text in white.
    /// </summary>
    public void InitText(CoinType type)
    {
        switch (type)
        {
            case CoinType.Bronze:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_BronzeCoin");
                infoText.color = new Color32(205, 127, 50, 255);
                break;
            case CoinType.Silver:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_SilverCoin");
                infoText.color = new Color32(192, 192, 192, 255);
                break;
            case CoinType.Gold:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_GoldCoin");
                infoText.color = new Color32(255, 215, 0, 255);
                break;
            case CoinType.Emerald:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_EmeraldCoin");
                infoText.color = new Color32(0, 255, 128, 255);
                break;
            case CoinType.Ruby:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_RubyCoin");
                infoText.color = new Color32(255, 60, 75, 255);
                break;
            case CoinType.Diamond:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_DiamondCoin");
                infoText.color = new Color32(120, 230, 255, 255);
                break;
            case CoinType.GuildToken:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_GuildToken");
                infoText.color = new Color32(180, 80, 255, 255);
                break;
            case CoinType.AscensionToken:
                infoText.text = LocalizationManager.GetString(Table.UI, "Info_AscensionToken");
                infoText.color = new Color32(255, 150, 30, 255);
                break;
            default:
                infoText.text = "Not Found!";
                infoText.color = Color.white;
                break;
        }
    }
}
