/*
 * Plain data for one room: its type, bonuses, experience and a zoom level that defaults to 1.
 */
using System.Collections.Generic;

public class PlayerRoom
{
    public DungeonRoomType type;
    public List<RoomBonusType> bonuses;
    public Experience EXP;
    public int ZoomLevel = 1;
}
