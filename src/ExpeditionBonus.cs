/*
 * Works out the percentage bonus an expedition gets from its assigned hero. The bonus type comes
 * from the hero configuration data and its value from the bonus definitions. A bonus applies only
 * once the player's copy of that hero reaches RequiredHeroLevel, and missing data gives None, null
 * or 0.
 */
using UnityEngine;
using System;
using UnityEngine.Localization;

[Serializable]
public class ExpeditionBonusDefinition
{
    public ExpeditionBonusType type;
    public LocalizedString description;
    public float value;
}

public static class ExpeditionBonusService
{
    public const int RequiredHeroLevel = 3;

    public static ExpeditionBonusDefinition GetDefinition(ExpeditionBonusType type)
    {
        if (type == ExpeditionBonusType.None || StateManager.ExpeditionBonusData == null)
            return null;

        return StateManager.ExpeditionBonusData.GetDefinition(type);
    }

    public static ExpeditionBonusType GetHeroBonusType(HeroType heroType)
    {
        if (heroType == HeroType.None || StateManager.HeroesData?.Heroes == null)
            return ExpeditionBonusType.None;

        HeroData hero = StateManager.HeroesData.Heroes.Find(x => x.heroType == heroType);
        if (hero == null)
            return ExpeditionBonusType.None;

        return hero.expeditionBonusType;
    }

    public static ExpeditionBonusDefinition GetHeroBonus(HeroType heroType)
    {
        return GetDefinition(GetHeroBonusType(heroType));
    }

    public static float GetHeroBonusValue(HeroType heroType)
    {
        if (!IsHeroBonusAvailable(heroType))
            return 0f;

        ExpeditionBonusDefinition bonus = GetHeroBonus(heroType);
        return bonus != null ? bonus.value : 0f;
    }

    public static float GetActiveBonusValue(ExpeditionState state, ExpeditionBonusType type)
    {
        HeroType heroType = state?.Slot != null ? state.Slot.AssignedHero : HeroType.None;
        // Only the assigned hero's own bonus type counts, and asking for any other type returns 0.
        if (GetHeroBonusType(heroType) != type)
            return 0f;

        return GetHeroBonusValue(heroType);
    }

    public static bool RollActiveBonus(ExpeditionState state, ExpeditionBonusType type)
    {
        float value = GetActiveBonusValue(state, type);
        // The value is read as a percent chance: a value of 15 succeeds when the roll in 0..100 is
        // at most 15, about 15% of the time, and 0 never succeeds.
        return value > 0f && UnityEngine.Random.Range(0f, 100f) <= value;
    }

    public static bool IsHeroBonusAvailable(HeroType heroType)
    {
        if (heroType == HeroType.None || StateManager.PlayerData?.Heroes == null)
            return false;

        PlayerHero hero = GuildExtension.GetPlayerHero(heroType);
        // Availability depends on the level of the hero the player owns, so a configured bonus
        // stays at 0 until that hero reaches level 3.
        return hero != null && hero.level >= RequiredHeroLevel;
    }
}
