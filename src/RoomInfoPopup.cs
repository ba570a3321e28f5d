/*
 * Fills a detail panel for one dungeon room, parented under the room's UI and offset below it. It
 * shows level, XP progress, skeleton limit, coin value and base enemy HP, plus lists of coin
 * drops, item drops and room bonuses. A room the player does not have is shown in grey with "???"
 * values and locked list entries. Awake captures the authored text colors so ApplyRoomInfoVisuals
 * can switch between grey and those colors on every Show. Each list is rebuilt from scratch on
 * Show, and Close always closes immediately.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Utils.Coins;
using Utils.Extensions;
using Utils.Progression;
using UnityEngine;
using UnityEngine.UI;

public class RoomInfoPopup : Popup
{
    private const string UnknownText = "???";
    private static readonly Color LockedColor = new Color32(75, 75, 75, 255);

    private RectTransform rect;

    private DungeonRoom room;
    private bool isRoomLocked;
    private Color levelColor;
    private Color progressionColor;
    private Color skeletonLimitColor;
    private Color coinValueColor;
    private Color baseEnemyHPColor;

    [Space(5)]
    public TextMeshProUGUI level;
    public TextMeshProUGUI progression;

    [Space(5)]
    public TextMeshProUGUI skeletonLimit;

    [SerializeField] private TMP_Text coinValue;
    [SerializeField] private TMP_Text baseEnemyHP;

    [Space(5)]
    public RectTransform coinDropContent;
    public GameObject coinDropPrefab;

    [Space(5)]

    public RectTransform itemDropContent;
    public GameObject itemDropPrefab;

    [Space(5)]

    public RectTransform bonusContent;
    public GameObject RoomBonusPrefab;

    private void Awake()
    {
        rect = GetComponent<RectTransform>();
        levelColor = level.color;
        progressionColor = progression.color;
        skeletonLimitColor = skeletonLimit.color;
        coinValueColor = coinValue.color;
        baseEnemyHPColor = baseEnemyHP.color;
    }

    public void Show(RectTransform parent, DungeonRoomType type)
    {
        // A request for the room type already shown returns at once, without reparenting,
        // rebuilding or calling base.Show.
        if (room != null && type == room.type)
            return;

        rect.SetParent(parent);
        rect.anchoredPosition = new Vector3(0, -147.5f, 0f);

        room = StateManager.DungeonData.Rooms.FirstOrDefault(r => r.type == type);
        // Locked means the player does not have this room type; the room data is still looked up
        // so the drop and bonus lists can be drawn in their locked state.
        isRoomLocked = !type.HasRoom();
        ApplyRoomInfoVisuals();

        if (isRoomLocked)
        {
            level.text = UnknownText;
            progression.text = UnknownText;
            skeletonLimit.text = UnknownText;
            coinValue.text = UnknownText;
            baseEnemyHP.text = UnknownText;
        }
        else
        {
            int level = type.GetLevel();
            this.level.text = $"[Lv. {level}]";

            if (type.IsMaxLevel())
                progression.text = LocalizationManager.GetString(Table.SkillTree, "Skill_Max");
            else
                progression.text = $"{type.GetCurrentXP().FormatBigNumber()}/{type.GetNextLevelXP().FormatBigNumber()} XP";

            int skeletonLimitBonus = type.HasRoomBonus(RoomBonusType.SkeletonLimitBonus)
                ? (int)type.GetRoomBonusValue(RoomBonusType.SkeletonLimitBonus)
                : 0;
            // Rounds the InitialSpawnCount shared value to the nearest int, or uses 0 when that
            // entry is absent.
            int initialSpawnCount = Mathf.RoundToInt(StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.InitialSpawnCount)?.value ?? 0f);

            // Adds the room's base limit, its SkeletonLimitBonus value if the room has that bonus
            // (cast to int) and the ascension bonus. For example, 5 + 2 + 1 gives 8, shown next to
            // the initial spawn count.
            skeletonLimit.text = StringManipulation.Format(LocalizationManager.GetString(Table.Dungeon, "Room_SkeletonLimit"), (float)(room.skeletonLimit + skeletonLimitBonus + Utils.Ascension.AscensionExtension.GetRaiseTheDeadSkeletonLimitBonus()), (float)initialSpawnCount);
            // Invariant culture with "0.##" keeps a dot separator and at most two decimals: 1.5
            // shows as 1.5, 2 as 2 and 1.256 as 1.26.
            coinValue.text = StringManipulation.Format(LocalizationManager.GetString(Table.Dungeon, "RoomInfo_CoinValue"), room.baseCoinDropAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            baseEnemyHP.text = StringManipulation.Format(LocalizationManager.GetString(Table.Dungeon, "RoomInfo_EnemyHP"), ((long)room.GetBaseEnemyHP()).FormatBigNumber());
        }
        
        InitCoinDrops();
        InitItemDrops();
        InitBonuses();

        base.Show();
    }

    public override void Close()
    {
        CloseImmediately();
    }

    public void InitCoinDrops()
    {
        // Destroys children from last to first with DestroyImmediate, so indices stay valid and
        // the layout rebuild below no longer counts old entries; plain Destroy would leave them
        // until the end of the frame.
        for (int i = coinDropContent.childCount - 1; i >= 0; i--)
            DestroyImmediate(coinDropContent.GetChild(i).gameObject);

        float lockedCoinRate = 0f;
        var unlockedCoinDrops = new List<RoomDropUI>();

        for (int i = 0; i < room.coinDropRates.Count; i++)
        {
            // A coin is missing when the player does not have it; its entry is inactive when it is
            // missing or the whole room is locked.
            bool isMissing = !room.coinDropRates[i].type.HasCoin();
            bool isInactive = isRoomLocked || isMissing;
            var coinDrop = Instantiate(coinDropPrefab, coinDropContent);
            coinDrop.GetComponent<RoomDropUI>().Init(room.coinDropRates[i], isInactive, isRoomLocked, isMissing);

            // Only missing coins in an unlocked room add to lockedCoinRate, so a locked room never
            // has its rates redistributed.
            if (isInactive)
            {
                if (!isRoomLocked)
                    lockedCoinRate += room.coinDropRates[i].rate;
            }
            else
            {
                unlockedCoinDrops.Add(coinDrop.GetComponent<RoomDropUI>());
            }
        }

        // Splits the pooled rate evenly over the available coins. With rates 50, 30 and 20 and the
        // 20 coin missing, bonusRate is 20 / 2 = 10, which is passed to Add on the 50 and 30
        // entries. Nothing is split when no coin is available.
        if (lockedCoinRate > 0f && unlockedCoinDrops.Count > 0)
        {
            float bonusRate = lockedCoinRate / unlockedCoinDrops.Count;

            for (int i = 0; i < unlockedCoinDrops.Count; i++)
                unlockedCoinDrops[i].Add(bonusRate);
        }

        // Forces the layout now so the new entries are sized and placed in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(coinDropContent);
    }

    public void InitItemDrops()
    {
        for (int i = itemDropContent.childCount - 1; i >= 0; i--)
            DestroyImmediate(itemDropContent.GetChild(i).gameObject);

        for (int i = 0; i < room.enemies.Count; i++)
        {
            // Each room enemy shows its default item drop, found by matching type in the enemy
            // data.
            var enemy = StateManager.EnemyData.Enemies.FirstOrDefault(x => x.type == room.enemies[i].type);
            var itemDrop = Instantiate(itemDropPrefab, itemDropContent);
            itemDrop.GetComponent<ItemDropUI>().Init(enemy.defaultItemDrop.type, isRoomLocked);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(itemDropContent);
    }

    public void InitBonuses()
    {
        for (int i = bonusContent.childCount - 1; i >= 0; i--)
            DestroyImmediate(bonusContent.GetChild(i).gameObject);

        for (int i = 0; i < room.bonuses.Count; i++)
        {
            var roomBonus = Instantiate(RoomBonusPrefab, bonusContent);
            roomBonus.GetComponent<RoomBonusUI>().Init(room.type, room.bonuses[i], isRoomLocked);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(bonusContent);
    }

    private void ApplyRoomInfoVisuals()
    {
        level.color = isRoomLocked ? LockedColor : levelColor;
        progression.color = isRoomLocked ? LockedColor : progressionColor;
        skeletonLimit.color = isRoomLocked ? LockedColor : skeletonLimitColor;
        coinValue.color = isRoomLocked ? LockedColor : coinValueColor;
        baseEnemyHP.color = isRoomLocked ? LockedColor : baseEnemyHPColor;
    }
}
