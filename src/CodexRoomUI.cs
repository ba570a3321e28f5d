/*
 * Renders one dungeon room's codex card. Init stores the room and an unlocked flag that the caller
 * decides, and derives roomType from the room. Refresh then sets the frame, identity, level texts
 * and coin drops, and animates the XP bar; all of these read those three fields. A locked room
 * gets "???" texts, LockedColor on its texts and icon, and an empty bar. An unlocked room reads
 * its level, XP and session count from RoomLevelExtension and StatisticsExtension by roomType. The
 * XP tween is kept so that a new Refresh or OnDisable can kill it.
 */
using DG.Tweening;
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Utils.Coins;
using Utils.Extensions;
using Utils.Progression;

public class CodexRoomUI : MonoBehaviour
{
    private const string UnknownText = "???";
    private const float XpBarAnimationDuration = 1f;
    /// <summary>
    /// Tint for a locked room's texts and icon; an unlocked room uses white.
    /// </summary>
    private static readonly Color LockedColor = new Color(0.101960786f, 0.101960786f, 0.101960786f, 1f);

    [Header("Room")]
    [SerializeField] private DungeonRoomType roomType;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image maskImage;
    [SerializeField] private Sprite lockedFrameSprite;
    [SerializeField] private Sprite unlockedFrameSprite;
    [SerializeField] private Image iconImage;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text descriptionText;

    [Header("Level")]
    [SerializeField] private TMP_Text levelLabelText;
    [SerializeField] private TMP_Text xpValueText;
    [SerializeField] private Slider xpSlider;
    [SerializeField] private TMP_Text sessionsPlayedLabelText;
    [SerializeField] private TMP_Text sessionsPlayedValueText;

    [Header("Coin Drops")]
    [SerializeField] private Transform coinDropContent;
    [SerializeField] private GameObject coinDropPrefab;

    /// <summary>
    /// Set only by Init. If Refresh runs without Init, it uses the serialized roomType and a null
    /// room, which leaves the icon and coin drops empty and takes the name from the enum.
    /// </summary>
    private DungeonRoom room;
    private bool isUnlocked;
    private Tween xpTween;

    public DungeonRoomType RoomType => roomType;

    private void Awake()
    {
        if (xpSlider != null)
        {
            // The bar is display-only and cannot be dragged.
            xpSlider.interactable = false;
        }
    }

    public void Init(DungeonRoom room, bool isUnlocked)
    {
        this.room = room;
        // A null room maps to DungeonRoomType.None.
        roomType = room != null ? room.type : DungeonRoomType.None;
        this.isUnlocked = isUnlocked;

        Refresh();
    }

    public void Refresh()
    {
        SetFrame();
        SetIdentity();
        SetLevel();
        SetCoinDrops();
        AnimateXpBar();
    }

    private void OnDisable()
    {
        // Stops the fill tween so it does not keep running while the card is inactive.
        xpTween?.Kill();
    }

    private void SetFrame()
    {
        Sprite frameSprite = isUnlocked ? unlockedFrameSprite : lockedFrameSprite;
        SetImageSprite(frameImage, frameSprite);
        SetImageSprite(maskImage, frameSprite);
    }

    private static void SetImageSprite(Image image, Sprite sprite)
    {
        if (image == null)
        {
            return;
        }

        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    private void SetIdentity()
    {
        if (iconImage != null)
        {
            // The icon is still drawn for a locked room, only tinted with LockedColor.
            iconImage.sprite = GetRoomSprite(room);
            iconImage.enabled = iconImage.sprite != null;
            iconImage.color = isUnlocked ? Color.white : LockedColor;
        }

        if (nameText != null)
        {
            nameText.text = isUnlocked ? GetRoomName() : UnknownText;
            nameText.color = isUnlocked ? Color.white : LockedColor;
        }

        if (descriptionText != null)
        {
            // An unlocked room whose description key has no text falls back to an empty string.
            descriptionText.text = isUnlocked ? CodexText.Get(GetDescriptionKey(), string.Empty) : UnknownText;
            descriptionText.color = isUnlocked ? Color.white : LockedColor;
        }
    }

    private void SetLevel()
    {
        SetText(levelLabelText, GetLevelText(), isUnlocked);
        SetText(xpValueText, GetXpValueText(), isUnlocked);
        SetText(sessionsPlayedLabelText, CodexText.GetLabel("Room_SessionsPlayed", "Sessions Played"), isUnlocked);
        SetText(sessionsPlayedValueText, GetSessionsPlayedValueText(), isUnlocked);
    }

    private static void SetText(TMP_Text text, string value, bool isUnlocked)
    {
        if (text == null)
        {
            return;
        }

        text.text = value;
        text.color = isUnlocked ? Color.white : LockedColor;
    }

    private void SetCoinDrops()
    {
        if (coinDropContent == null || coinDropPrefab == null)
        {
            return;
        }

        // Old drop entries are cleared before the room data is checked, so a room without drop
        // rates ends with an empty list.
        for (int i = coinDropContent.childCount - 1; i >= 0; i--)
        {
            Destroy(coinDropContent.GetChild(i).gameObject);
        }

        // Checking the prefab once ensures every clone below has a RoomDropUI, which is why
        // GetComponent there is not null-checked.
        if (room?.coinDropRates == null || !coinDropPrefab.TryGetComponent(out RoomDropUI dropUI))
        {
            return;
        }

        for (int i = 0; i < room.coinDropRates.Count; i++)
        {
            GameObject coinObject = Instantiate(coinDropPrefab, coinDropContent);
            coinObject.transform.localScale = Vector3.one * 0.9f;

            RoomDropUI coinDropUI = coinObject.GetComponent<RoomDropUI>();
            // isMissingCoin is true when CoinExtension.HasCoin reports no coin of this type. The
            // two other flags are both just !isUnlocked.
            bool isMissingCoin = !CoinExtension.HasCoin(room.coinDropRates[i].type);
            coinDropUI.Init(room.coinDropRates[i], !isUnlocked, !isUnlocked, isMissingCoin);
        }
    }

    private void AnimateXpBar()
    {
        if (xpSlider == null)
        {
            return;
        }

        // Each path replaces the previous tween, and the bar starts from 0, so every Refresh
        // replays the fill.
        xpTween?.Kill();

        if (!isUnlocked)
        {
            xpSlider.maxValue = 1f;
            xpSlider.value = 0f;
            return;
        }

        // At max level the range is 0 to 1 and the bar fills from empty to full.
        if (RoomLevelExtension.IsMaxLevel(roomType))
        {
            xpSlider.maxValue = 1f;
            xpSlider.value = 0f;
            xpTween = xpSlider.DOValue(1f, XpBarAnimationDuration).SetEase(Ease.OutQuad);
            return;
        }

        // A floor of 1 prevents a zero-width range. XP is clamped into the range, so with next 200
        // and current 250 the bar is full, while GetXpValueText still uses the unclamped numbers.
        int nextLevelXP = Mathf.Max(1, RoomLevelExtension.GetNextLevelXP(roomType));
        int currentXP = Mathf.Clamp(RoomLevelExtension.GetCurrentXP(roomType), 0, nextLevelXP);

        xpSlider.maxValue = nextLevelXP;
        xpSlider.value = 0f;
        xpTween = xpSlider.DOValue(currentXP, XpBarAnimationDuration).SetEase(Ease.OutQuad);
    }

    private string GetLevelText()
    {
        // Builds the translated word plus the room level, such as "Level 3", and passes it through
        // FormatLabel.
        return isUnlocked ? CodexText.FormatLabel($"{CodexText.Get("Room_Level", "Level")} {RoomLevelExtension.GetLevel(roomType)}") : UnknownText;
    }

    private string GetXpValueText()
    {
        if (!isUnlocked)
        {
            // A locked room shows a fixed placeholder instead of real XP.
            return $"0/??? XP";
        }

        if (RoomLevelExtension.IsMaxLevel(roomType))
        {
            return CodexText.Get("Skill_Max", "Max");
        }

        // For an unlocked room below max level, current and next-level XP are each formatted with
        // FormatBigNumber(1) and joined as current/next XP.
        return RoomLevelExtension.GetCurrentXP(roomType).FormatBigNumber(1) + "/" + RoomLevelExtension.GetNextLevelXP(roomType).FormatBigNumber(1) + " XP";
    }

    private string GetSessionsPlayedValueText()
    {
        return isUnlocked ? StatisticsExtension.GetRoomSessionsPlayed(roomType).FormatBigNumber(2) : "0";
    }

    private string GetRoomName()
    {
        // Uses the localized name when the room has one; otherwise it spaces out the enum name.
        return room?.name != null ? room.name.GetLocalizedString() : FormatEnumName(roomType.ToString());
    }

    private string GetDescriptionKey()
    {
        return $"CodexRoom_{roomType}Desc";
    }

    private static string FormatEnumName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder(value.Length + 4);
        for (int i = 0; i < value.Length; i++)
        {
            char current = value[i];
            // A space goes before each uppercase letter that is not first and does not follow
            // whitespace, so "GoldMine" becomes "Gold Mine" and "ABRoom" becomes "A B Room".
            if (i > 0 && char.IsUpper(current) && !char.IsWhiteSpace(value[i - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(current);
        }

        return builder.ToString();
    }

    private static Sprite GetRoomSprite(DungeonRoom room)
    {
        if (room?.roomTileData?.dungeonTiles == null || room.roomTileData.dungeonTiles.Count == 0)
        {
            return null;
        }

        // Only a Tile in the first slot yields a sprite; any other tile type leaves the icon
        // hidden.
        return room.roomTileData.dungeonTiles[0] is Tile tile ? tile.sprite : null;
    }
}
