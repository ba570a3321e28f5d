/*
 * A ScriptableObject asset, creatable from the Create menu, that gathers the serialized sprite
 * animation lists for mobs, heroes, coins and bats.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SpriteData", menuName = "ScriptableObjects/SpriteData", order = 1)]
public class SpriteData : ScriptableObject
{
    [Space(10)]
    public List<MobSpriteAnimationData> mobSpriteAnimationData;

    [Space(20)]
    public List<HeroSpriteAnimationData> heroSpriteAnimationData;
    [Space(20)]
    public List<CoinSpriteAnimationData> coinSpriteAnimationData;
    [Space(20)]
    public List<BatSpriteAnimationData> batSpriteAnimationData;
}
