/*
 * Rebuilds the room cards from StateManager.DungeonData.Rooms on each Refresh. It destroys every
 * child of content, then creates one CodexRoomUI per room whose type is not None, in list order.
 * Each card is initialized with the discovered state from StatisticsExtension. Null entries are
 * skipped, and so are rooms whose card could not be created, with an error logged.
 */
using System.Collections.Generic;
using UnityEngine;

public class CodexRoomsPanel : MonoBehaviour, CodexPanel
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject roomPrefab;

    private readonly List<CodexRoomUI> rooms = new List<CodexRoomUI>();
    public void Refresh()
    {
        if (content == null)
        {
            Debug.LogError("CodexRoomsPanel needs a content reference.");
            return;
        }

        BuildRooms();
    }

    private void BuildRooms()
    {
        ClearContent();

        // A missing data object or list leaves the panel empty, since content was already cleared.
        List<DungeonRoom> dungeonRooms = StateManager.DungeonData?.Rooms;
        if (dungeonRooms == null)
        {
            return;
        }

        for (int i = 0; i < dungeonRooms.Count; i++)
        {
            DungeonRoom room = dungeonRooms[i];
            // Null entries and rooms typed None get no card.
            if (room == null || room.type == DungeonRoomType.None)
            {
                continue;
            }

            CodexRoomUI roomUI = CreateRoomUI(room);
            if (roomUI == null)
            {
                continue;
            }

            roomUI.Init(room, IsUnlocked(room.type));
            rooms.Add(roomUI);
        }
    }

    private CodexRoomUI CreateRoomUI(DungeonRoom room)
    {
        if (roomPrefab == null)
        {
            Debug.LogError("CodexRoomsPanel needs a room prefab reference.");
            return null;
        }

        GameObject roomObject = Instantiate(roomPrefab, content);
        // A clone without CodexRoomUI is destroyed and its room is skipped.
        if (!roomObject.TryGetComponent(out CodexRoomUI roomUI))
        {
            Debug.LogError("CodexRoomsPanel room prefab needs a CodexRoomUI component.");
            Destroy(roomObject);
            return null;
        }

        return roomUI;
    }

    private void ClearContent()
    {
        // The list is reset together with the destroyed children, so it holds only this build's
        // cards.
        rooms.Clear();
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }

    private static bool IsUnlocked(DungeonRoomType type)
    {
        return StatisticsExtension.IsRoomDiscovered(type);
    }
}
