/*
 * Shows a tooltip for one dungeon room over a target UI element at 1.25 scale, with the room's
 * localized name and a row per unlocked coin drop rate. Show does nothing when no room data
 * matches the requested type. While enabled it listens for the expedition PopupClosed event and
 * closes itself when that event fires.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Coins;

public class ExpeditionRoomInfoPopup : Popup
{
    private const float PopupScale = 1.25f;

    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private RectTransform coinDropContent;
    [SerializeField] private GameObject coinDropPrefab;

    private DungeonRoom room;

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

    public void Show(RectTransform target, DungeonRoomType roomType)
    {
        // Stored in a field because InitCoinDrops reads the room afterwards.
        room = StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType);
        if (room == null)
            return;

        if (nameText != null)
            nameText.text = room.name.GetLocalizedString();

        PopupPos(target);
        InitCoinDrops();
        transform.localScale = Vector3.one * PopupScale;
        base.Show();
    }

    private void InitCoinDrops()
    {
        if (coinDropContent == null || coinDropPrefab == null)
            return;

        // Old rows are destroyed immediately, walking backwards so child indices stay valid, so
        // the rebuild below measures only the new rows.
        for (int i = coinDropContent.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(coinDropContent.GetChild(i).gameObject);

        // Every unlocked rate that passes IsExpeditionRewardCoin gets one RoomDropUI row.
        List<CoinDropRate> rates = CoinExtension.GetUnlockedCoinDropRates(room, IsExpeditionRewardCoin);
        for (int i = 0; i < rates.Count; i++)
        {
            Object.Instantiate(coinDropPrefab, coinDropContent)
                .GetComponent<RoomDropUI>()
                .Init(rates[i], false, false, false);
        }

        // Forces the layout now so the content has its final size in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(coinDropContent);
    }

    private void PopupPos(RectTransform target)
    {
        if (target == null || rectTransform == null)
            return;

        Vector2 localPointerPosition;
        // Same conversion as the hero tooltip: target world position to screen point to
        // canvas-local point, with null cameras.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            GetComponentInParent<Canvas>().GetComponent<RectTransform>(),
            RectTransformUtility.WorldToScreenPoint(null, target.position),
            null,
            out localPointerPosition);

        rectTransform.anchoredPosition = localPointerPosition;
        transform.SetAsLastSibling();
    }

    private static bool IsExpeditionRewardCoin(CoinType coinType)
    {
        // Accepts every coin type except GuildToken.
        return coinType != CoinType.GuildToken;
    }
}
