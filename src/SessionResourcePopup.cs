/*
 * Rebuilds the list of coin resource entries for the player's current room and hands that list to
 * the coin drop manager. RefreshForSession destroys every child of the content transform and looks
 * up the dungeon room whose type matches the player's room type. It then instantiates one prefab
 * entry for each drop rate whose coin type passes HasCoin. Both the empty path and the filled path
 * request a layout rebuild and pass the list to the manager. The list is empty when the room or
 * its drop rates are missing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Coins;

public class SessionResourcePopup : Popup
{
    public Transform content;

    public GameObject sessionResourcePrefab; // asset reference

    private RuntimeLayoutOptimizer layoutOptimizer;
    private List<SessionResourceUI> resources = new();

    private void Awake()
    {
        layoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(content as RectTransform);
    }

    public override void Show()
    {
        base.Show();
    }

    public void RefreshForSession()
    {
        foreach (Transform child in content)
        {
            // Hidden first because Destroy only takes effect at the end of the frame, so the old
            // entries are not shown or laid out beside the new ones during this frame.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }

        resources = new List<SessionResourceUI>();
        var room = StateManager.DungeonData?.Rooms?.FirstOrDefault(r => r.type == StateManager.PlayerData.RoomType);

        if (room?.coinDropRates == null)
        {
            layoutOptimizer?.RequestRebuild();
            CoinDropManager.Instance?.Init(resources);
            return;
        }

        for (int i = 0; i < room.coinDropRates.Count; i++)
        {
            if (room.coinDropRates[i].type.HasCoin())
            {
                var ui = Instantiate(sessionResourcePrefab, content).GetComponent<SessionResourceUI>();
                ui.Init(room.coinDropRates[i].type);
                resources.Add(ui);
            }
        }

        layoutOptimizer?.RequestRebuild();
        CoinDropManager.Instance?.Init(resources);
    }
}
