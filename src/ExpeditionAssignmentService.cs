/// <summary>
/// Moves heroes between the player's party and the single expedition slot. AssignHeroToExpedition
/// first replaces every matching entry in PlayerData.Party with None, then writes the hero, or
/// None, into the given state's slot. It returns whether any party entry changed, and a null state
/// or slot returns false with nothing written. RemoveHeroFromExpeditionIfAssigned acts on the saved
/// expedition only when its slot holds that hero: it clears the slot, sets IsActive to false, saves
/// and returns true, and otherwise changes nothing. Neither method raises events.
/// </summary>
public static class ExpeditionAssignmentService
{
    public static bool AssignHeroToExpedition(ExpeditionState state, HeroType heroType)
    {
        if (state?.Slot == null)
        {
            return false;
        }

        bool removedFromParty = false;
        if (heroType != HeroType.None)
        {
            removedFromParty = RemoveHeroFromParty(heroType);
        }

        state.Slot.AssignedHero = heroType;
        return removedFromParty;
    }

    public static bool RemoveHeroFromExpeditionIfAssigned(HeroType heroType)
    {
        if (heroType == HeroType.None)
        {
            return false;
        }

        ExpeditionState expeditionState = StateManager.PlayerData?.Expedition;
        if (expeditionState?.Slot == null || expeditionState.Slot.AssignedHero != heroType)
        {
            return false;
        }

        expeditionState.Slot.AssignedHero = HeroType.None;
        expeditionState.IsActive = false;
        SaveManager.Save();
        return true;
    }

    private static bool RemoveHeroFromParty(HeroType heroType)
    {
        if (StateManager.PlayerData?.Party == null)
        {
            return false;
        }

        bool removed = false;
        for (int i = 0; i < StateManager.PlayerData.Party.Count; i++)
        {
            if (StateManager.PlayerData.Party[i] == heroType)
            {
                StateManager.PlayerData.Party[i] = HeroType.None;
                removed = true;
            }
        }

        return removed;
    }
}
