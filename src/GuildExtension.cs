/*
 * Manages the player's heroes, party slots and blessings against StateManager's player and hero
 * data. Heroes start at level 1, and each blessing raises the level by one. A blessing costs twice
 * the current level in guild tokens, so prices rise as blessings are bought, and ResetHero
 * rebuilds its refund from the blessing count. The Shaman gets its base skill free on unlock and
 * after a reset, so it starts at level 2. Party slots hold HeroType.None when empty and can grow
 * up to a cap that an ascension node raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Ascension;
using Utils.Coins;

public static class GuildExtension
{
    private const int BaseMaxPartySlotCount = 4;

    /// <summary>
    /// Four slots, or five once the Reinforcement ascension node is bought.
    /// </summary>
    public static int MaxPartySlotCount => BaseMaxPartySlotCount + (AscensionNodeType.Reinforcement.IsPurchased() ? 1 : 0);

    public static bool HasHero(HeroType type)
    {
        return StateManager.PlayerData.Heroes.Any(x => x.heroType == type);
    }

    /// <summary>
    /// False for a hero the player does not own.
    /// </summary>
    public static bool HasBlessing(this HeroType heroType, BlessingType blessingType)
    {
        PlayerHero playerHero = GetPlayerHero(heroType);
        return playerHero?.blessings != null && playerHero.blessings.Any(x => x == blessingType);
    }

    /// <summary>
    /// Twice the hero's current level in guild tokens, so a level 3 hero pays 6. The hero must be
    /// owned.
    /// </summary>
    public static Cost GetBlessingCost(this HeroType type)
    {
        return new Cost(CoinType.GuildToken, GetPlayerHero(type).level * 2);
    }

    /// <summary>
    /// Returns the default SFX when the hero or blessing data is missing.
    /// </summary>
    public static SFX GetBlessingSFX(HeroType hero, BlessingType blessing)
    {
        Blessing blessingData = GetBlessing(hero, blessing);
        return blessingData == null ? default : blessingData.sfx;
    }

    /// <summary>
    /// True when every slot is None, including a party with no slots.
    /// </summary>
    public static bool IsPartyEmpty()
    {
        bool isEmpty = true;
        for (int i = 0; i < StateManager.PlayerData.Party.Count; i++)
        {
            if (StateManager.PlayerData.Party[i] != HeroType.None)
            {
                isEmpty = false;
            }
        }
        return isEmpty;
    }

    /// <summary>
    /// New slots start empty; nothing is added once the cap is reached.
    /// </summary>
    public static void UnlockPartySlot()
    {
        if (StateManager.PlayerData.Party.Count >= MaxPartySlotCount)
        {
            return;
        }

        StateManager.PlayerData.Party.Add(HeroType.None);
    }

    /// <summary>
    /// Fills only the first None slot and raises the assignment and party-changed events. A full
    /// party is left as it is and no events fire.
    /// </summary>
    public static void AssignHeroToFirstEmptySlot(HeroType type)
    {
        if (type == HeroType.None)
        {
            return;
        }

        var party = StateManager.PlayerData.Party;
        for (int i = 0; i < party.Count; i++)
        {
            if (party[i] != HeroType.None)
            {
                continue;
            }

            party[i] = type;
            GameEvents.GameplayEvents.HeroAssignedToParty?.Invoke(type);
            GameEvents.GameplayEvents.PartyChanged?.Invoke();
            return;
        }
    }

    #region Blessings

    /// <summary>
    /// Rebuilds the tokens spent by replaying the purchases: each blessing cost twice the level at
    /// the time, starting at 1, or at 2 for a Shaman whose free base skill is not counted. Three
    /// blessings on another hero give 2 + 4 + 6 = 12; a Shaman with its base skill and two more
    /// gives 4 + 6 = 10. Returns zero for unowned heroes or null lists.
    /// </summary>
    public static int GetTotalTokensPurchased(this HeroType type)
    {
        PlayerHero hero = GetPlayerHero(type);
        if (hero == null || hero.blessings == null)
        {
            return 0;
        }

        bool hasShamanBase = type == HeroType.Shaman && hero.blessings.Contains(BlessingType.Shaman_BaseSkill);
        int purchasableCount = hero.blessings.Count - (hasShamanBase ? 1 : 0);
        int levelCost = hasShamanBase ? 2 : 1;

        int totalTokens = 0;
        for (int i = 0; i < purchasableCount; i++)
        {
            totalTokens += levelCost * 2;
            levelCost++;
        }

        return totalTokens;
    }

    public static void ResetHero(this HeroType type)
    {
        // The refund is computed before the blessings are cleared, since the cleared list would
        // give nothing back.
        int tokenRefund = GetTotalTokensPurchased(type);
        PlayerHero playerHero = GetPlayerHero(type);
        if (playerHero == null)
        {
            return;
        }

        playerHero.blessings.Clear();

        // The Shaman returns to its starting state, with its base skill restored and level 2 to
        // match.
        if (type == HeroType.Shaman)
        {
            playerHero.level = 2;
            playerHero.blessings.Add(BlessingType.Shaman_BaseSkill);
        }
        else
        {
            playerHero.level = 1;
        }

        // The refund is added to the current guild token balance, and resetCount on the hero's
        // record is decremented before the new balance is written.
        long newTokenBalance = CoinExtension.GetCoinBalance(CoinType.GuildToken).value + tokenRefund;
        StateManager.PlayerData.Heroes.FirstOrDefault(x => x.heroType == type).resetCount -= 1;
        CoinExtension.SetCoinBalance(CoinType.GuildToken, newTokenBalance);

        GameEvents.UpgradeEvents.BlessingReset?.Invoke(type);
    }

    #endregion

    #region Hero Methods

    /// <summary>
    /// No-op for None or an owned hero. The hero must be in the list before the Shaman's free base
    /// skill is granted, because that step looks up the player hero.
    /// </summary>
    public static void UnlockHero(HeroType type)
    {
        if (type == HeroType.None || HasHero(type))
        {
            return;
        }

        PlayerHero hero = new()
        {
            heroType = type,
            level = 1,
            blessings = new List<BlessingType>()
        };

        StateManager.PlayerData.Heroes.Add(hero);
        StatisticsExtension.DiscoverHero(type);

        if (type == HeroType.Shaman)
        {
            UnlockBlessingWithoutCost(null, type, BlessingType.Shaman_BaseSkill);
        }

        GameEvents.ProgressionEvents.OnHeroUnlocked?.Invoke(type);
    }

    /// <summary>
    /// Returns the static hero definition, or null when none matches.
    /// </summary>
    public static HeroData GetHeroData(this HeroType type)
    {
        return StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type);
    }

    /// <summary>
    /// Null when either the hero data or the blessing is missing.
    /// </summary>
    public static Blessing GetBlessing(this HeroType hero, BlessingType blessing)
    {
        List<Blessing> blessings = GetHeroData(hero)?.blessings;
        return blessings?.FirstOrDefault(x => x.type == blessing);
    }

    public static PlayerHero GetPlayerHero(HeroType type)
    {
        return StateManager.PlayerData.Heroes.FirstOrDefault(x => x.heroType == type);
    }

    /// <summary>
    /// Ignores None and blessings already owned. The cost is charged before the level rises, so it
    /// is priced at the current level; the UI element is passed through to the event.
    /// </summary>
    public static void UnlockBlessing(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType)
    {
        if (blessingType == BlessingType.None)
        {
            return;
        }

        if (HasBlessing(heroType, blessingType))
        {
            return;
        }

        GetBlessingCost(heroType).Purchase();
        GetPlayerHero(heroType).blessings.Add(blessingType);
        GetPlayerHero(heroType).level += 1;

        GameEvents.UpgradeEvents.BlessingUnlocked?.Invoke(blessingUI, heroType, blessingType);
    }

    /// <summary>
    /// Same steps as UnlockBlessing without charging anything; UnlockHero uses it for the Shaman's
    /// base skill.
    /// </summary>
    public static void UnlockBlessingWithoutCost(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType)
    {
        if (blessingType == BlessingType.None)
        {
            return;
        }

        if (HasBlessing(heroType, blessingType))
        {
            return;
        }

        GetPlayerHero(heroType).blessings.Add(blessingType);
        GetPlayerHero(heroType).level += 1;

        GameEvents.UpgradeEvents.BlessingUnlocked?.Invoke(blessingUI, heroType, blessingType);
    }

    /// <summary>
    /// Picks at random among the remaining candidates and drops an owned or null one after each
    /// miss, so the loop ends within the list's count. Nothing happens when every blessing is
    /// owned. Otherwise the blessing is paid for and applied as in UnlockBlessing, with no UI
    /// element in the event.
    /// </summary>
    public static void UnlockRandomBlessing(this HeroType heroType)
    {
        BlessingType blessingType = BlessingType.None;

        HeroData heroData = GetHeroData(heroType);
        if (heroData?.blessings == null)
        {
            return;
        }

        List<Blessing> availableBlessings = new(heroData.blessings);
        while (availableBlessings.Count > 0)
        {
            int index = UnityEngine.Random.Range(0, availableBlessings.Count);
            Blessing blessing = availableBlessings[index];
            if (blessing != null && !HasBlessing(heroType, blessing.type))
            {
                blessingType = blessing.type;
                break;
            }

            availableBlessings.RemoveAt(index);
        }

        if (blessingType == BlessingType.None)
        {
            return;
        }

        GetBlessingCost(heroType).Purchase();
        GetPlayerHero(heroType).blessings.Add(blessingType);
        GetPlayerHero(heroType).level += 1;

        GameEvents.UpgradeEvents.BlessingUnlocked?.Invoke(null, heroType, blessingType);
    }
    #endregion

    #region State Methods

    /// <summary>
    /// False for None or missing party data.
    /// </summary>
    public static bool IsHeroInParty(HeroType type)
    {
        return type != HeroType.None && StateManager.PlayerData?.Party != null && StateManager.PlayerData.Party.Any(x => x == type);
    }

    /// <summary>
    /// Only the assigned hero of the single expedition slot counts.
    /// </summary>
    public static bool IsHeroInExpedition(HeroType type)
    {
        if (type == HeroType.None || StateManager.PlayerData?.Expedition == null || StateManager.PlayerData.Expedition.Slot == null)
        {
            return false;
        }

        return type == StateManager.PlayerData.Expedition.Slot.AssignedHero;
    }
    #endregion
}
