/*
 * Draws one entry in a room slot's pick list, showing the room's first tile sprite. Hovering the
 * entry opens or closes the room info popup, and a click raises RoomSelectionRequested with its
 * room type.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ExpeditionRoomUI : DefaultButton
{
    [SerializeField] private Image iconImage;

    private DungeonRoomType roomType;

    public void Init(DungeonRoomType roomType)
    {
        this.roomType = roomType;

        // When DungeonData is missing or no room matches, room is null and the icon sprite is
        // cleared to null.
        var room = StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType);

        if (iconImage != null)
            iconImage.sprite = GetRoomSprite(room);
    }

    public override void OnClick()
    {
        base.OnClick();
        // Closes the hover popup at once, then sends the request with this entry's room type.
        Viewers.Popups.ExpeditionRoomInfoPopup().CloseImmediately();
        GameEvents.ExpeditionEvents.RoomSelectionRequested?.Invoke(roomType);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        Viewers.Popups.ExpeditionRoomInfoPopup().Show(GetComponent<RectTransform>(), roomType);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        Viewers.Popups.ExpeditionRoomInfoPopup().Close();
    }

    /// <summary>
    /// Same rule as the room slot: the first tile's sprite, and only when that tile is a
    /// Tilemaps.Tile.
    /// </summary>
    private static Sprite GetRoomSprite(DungeonRoom room)
    {
        if (room?.roomTileData?.dungeonTiles == null || room.roomTileData.dungeonTiles.Count == 0)
            return null;

        var tile = room.roomTileData.dungeonTiles[0] as UnityEngine.Tilemaps.Tile;

        return tile != null ? tile.sprite : null;
    }
}
