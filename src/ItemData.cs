/*
 * Serializable records for item drops, owned items, per-session item tallies and item costs, plus
 * an ItemData asset that holds the list of items.
 */
using System.Collections.Generic;
using UnityEngine;

/*  Main script to store and get all the drop item variations in the game. */
[System.Serializable]
public class ItemDrop
{
    public ItemType type;
    public float dropChance;
}
[System.Serializable]
public class PlayerItem
{
    public ItemType type;
    public int count;
    public Balance price;
}

[System.Serializable]
public class SessionItem
{
    public ItemType type;
    /// <summary>
    /// SessionManager creates one entry per inventory type with count 0, and adds 1 for each pickup
    /// during the run.
    /// </summary>
    public int count;
    public SessionItem(ItemType type, int count)
    {
        this.type = type;
        this.count = count;
    }
}

[System.Serializable]
public class ItemCost
{
    public ItemType type;
    public int count;
    public ItemCost(ItemType type, int count)
    {
        this.count = count;
        this.type = type;
    }
}

[CreateAssetMenu(fileName = "ItemData", menuName = "ScriptableObjects/ItemData", order = 6)]
public class ItemData : ScriptableObject
{
    /// <summary>
    /// Asset-edited list of every item definition.
    /// </summary>
    public List<Item> Items;
}
