/*
 * Serializable record pairing an item type with its icon and default price.
 */
using System;
using UnityEngine;

[Serializable]
public class Item
{
    public ItemType type;
    public Sprite icon;                    
    [Space(5)]
    public Balance defaultPrice;
}
