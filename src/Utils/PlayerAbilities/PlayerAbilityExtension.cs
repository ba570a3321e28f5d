/*
 * Static helpers that query and change which player abilities the player owns and which ones are
 * equipped, using the shared StateManager.PlayerData. Ability definitions are found in
 * StateManager.PlayerAbilityData by a linear scan on each call, without caching. Ownership lives
 * in PlayerData.PlayerAbilities, and the two slots are SelectedPlayerAbility and
 * SelectedSecondaryPlayerAbility. A type can be equipped only if it is owned, has a definition and
 * is not already held in the other slot. Unlocking and selecting raise
 * GameEvents.PlayerAbilityEvents, and the stat, name and description getters forward to resolver
 * and formatter classes.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Utils.Ascension;
using Utils.Extensions;

namespace Utils.PlayerAbilities
{
    // Helpers for runtime-unlocked (sata-kaynakli) player abilitylerini sorgulamak icin.
    public static class PlayerAbilityExtension
    {
        // PlayerAbilityType -> PlayerAbility SO instance (PlayerAbilityData uzerinden cache'siz dolasir).
        public static PlayerAbility GetAbility(this PlayerAbilityType type)
        {
            // The null-conditional yields null when PlayerAbilityData is unset, so an unset data
            // object and a missing list both return null below instead of throwing.
            List<PlayerAbility> abilities = StateManager.PlayerAbilityData?.abilities;
            if (type == PlayerAbilityType.None || abilities == null)
            {
                return null;
            }

            // Returns the first entry whose type matches and skips null entries. If two entries
            // share a type, the later one is never returned.
            for (int i = 0; i < abilities.Count; i++)
            {
                PlayerAbility ability = abilities[i];
                if (ability != null && ability.type == type)
                {
                    return ability;
                }
            }

            return null;
        }

        // PlayerData.Abilities listesinde var mi?
        public static bool HasAbility(this PlayerAbilityType type)
        {
            // PlayerData is checked here because EnsurePlayerAbilityList dereferences it without a
            // guard of its own.
            if (type == PlayerAbilityType.None || StateManager.PlayerData == null)
            {
                return false;
            }

            // A null list is replaced with an empty one and written back into PlayerData, so the
            // Contains call below cannot throw.
            EnsurePlayerAbilityList();
            return StateManager.PlayerData.PlayerAbilities.Contains(type);
        }

        public static bool IsSelectable(this PlayerAbilityType type)
        {
            // Owning a type is not enough: an owned type whose definition is absent from
            // PlayerAbilityData cannot be equipped.
            return HasAbility(type) && GetAbility(type) != null;
        }

        public static bool HasSecondarySlot()
        {
            return StateManager.PlayerData != null && StateManager.PlayerData.HasSecondaryPlayerAbilitySlot;
        }

        public static void UnlockSecondarySlot()
        {
            // The early return when the flag is already set stops SecondarySlotUnlocked from
            // firing again for a slot that is already open.
            if (StateManager.PlayerData == null || StateManager.PlayerData.HasSecondaryPlayerAbilitySlot)
            {
                return;
            }

            StateManager.PlayerData.HasSecondaryPlayerAbilitySlot = true;
            GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked?.Invoke();
        }

        public static long GetSlotAbilityUseCount(PlayerAbilitySlotType slotType)
        {
            // An empty slot passes PlayerAbilityType.None through unchanged, and a null statistic
            // record becomes a count of 0.
            return StatisticsExtension.GetAbilityStatistic(GetSelectedAbility(slotType))?.UseCount ?? 0;
        }

        public static PlayerAbilityType GetSelectedAbility(PlayerAbilitySlotType slotType)
        {
            if (StateManager.PlayerData == null)
            {
                return PlayerAbilityType.None;
            }

            // Any slot value other than Secondary reads the primary field.
            return slotType == PlayerAbilitySlotType.Secondary
                ? StateManager.PlayerData.SelectedSecondaryPlayerAbility
                : StateManager.PlayerData.SelectedPlayerAbility;
        }

        public static bool IsSelectedInAnySlot(this PlayerAbilityType type)
        {
            // None is never reported as selected, even when a slot field holds None.
            return type != PlayerAbilityType.None &&
                   StateManager.PlayerData != null &&
                   (StateManager.PlayerData.SelectedPlayerAbility == type || StateManager.PlayerData.SelectedSecondaryPlayerAbility == type);
        }

        // Oyuncu bir ability'i kazandiginda cagir — listeye ekler ve event ateslse.
        // PlayerData.Abilities "ne var elimizde?" listesi, SelectedPlayerAbility
        // ise UI'in equip yaptigi alan.
        public static void UnlockAbility(PlayerAbilityType type)
        {
            // A repeat unlock returns here, so this method never adds a duplicate entry, and the
            // discovery and event calls below run only once per type.
            if (type == PlayerAbilityType.None || StateManager.PlayerData == null || HasAbility(type))
            {
                return;
            }

            // SO bulunmadiysa listede tutma — save'e dirty data yazilmasin.
            if (GetAbility(type) == null)
            {
                return;
            }

            // HasAbility in the guard above has already replaced a null list, so this Add always
            // has a list to write to.
            StateManager.PlayerData.PlayerAbilities.Add(type);
            StatisticsExtension.DiscoverAbility(type);
            // The type is added to the list before the event fires, so listeners already see it in
            // PlayerAbilities.
            GameEvents.PlayerAbilityEvents.AbilityUnlocked?.Invoke(type);

            // Twin Arcana seçildiğinde ability sayısı exactly 2 olduğunda ikinci slot aç.
            if (StateManager.PlayerData.PlayerAbilities.Count == 2 && AscensionExtension.IsPurchased(AscensionNodeType.TwinArcana))
            {
                // The count is checked right after the Add, so only the unlock that takes the list
                // from one ability to two can open the slot. If Twin Arcana is purchased while the
                // player already owns three abilities, this call is not reached.
                UnlockSecondarySlot();
            }
        }

        // UI equip select flow — secili ability degistiginde cagir.
        public static bool SelectAbility(this PlayerAbilityType type)
        {
            // The one-argument overload always targets the primary slot.
            return SelectAbility(type, PlayerAbilitySlotType.Primary);
        }

        public static bool SelectAbility(this PlayerAbilityType type, PlayerAbilitySlotType slotType)
        {
            if (StateManager.PlayerData == null)
            {
                return false;
            }

            // Putting None into the secondary slot is allowed even while that slot is locked; only
            // equipping a real ability requires the slot.
            if (slotType == PlayerAbilitySlotType.Secondary && type != PlayerAbilityType.None && !HasSecondarySlot())
            {
                return false;
            }

            // None skips the ownership check and the other-slot check, so passing None simply
            // empties the slot.
            if (type != PlayerAbilityType.None && !IsSelectable(type))
            {
                return false;
            }

            // An ability can occupy only one slot. With Meteor in the primary slot,
            // SelectAbility(Meteor, Secondary) returns false and changes nothing, so the other
            // slot has to be cleared first.
            if (type != PlayerAbilityType.None && IsSelectedInOtherSlot(type, slotType))
            {
                return false;
            }

            if (slotType == PlayerAbilitySlotType.Secondary)
            {
                StateManager.PlayerData.SelectedSecondaryPlayerAbility = type;
            }
            else
            {
                StateManager.PlayerData.SelectedPlayerAbility = type;
                // Backward compat: primary slot değişiminde eski event korunur.
                GameEvents.PlayerAbilityEvents.AbilitySelected?.Invoke(type);
            }

            // This event fires for both slots after the field has been written, so listeners read
            // the new selection.
            GameEvents.PlayerAbilityEvents.AbilitySlotSelected?.Invoke(slotType, type);
            return true;
        }

        public static Sprite GetIcon(this PlayerAbilityType type)
        {
            // A missing definition gives a null icon here and an icon size of 1 in GetIconSize.
            return GetAbility(type)?.icon;
        }

        public static float GetIconSize(this PlayerAbilityType type)
        {
            return GetAbility(type)?.iconSize ?? 1f;
        }

        public static WeaponData GetSkillWeapon(PlayerAbilityType type)
        {
            // A type with no weapon mapping, including None, returns null before the list is
            // scanned.
            WeaponType weaponType = GetWeaponType(type);
            if (weaponType == WeaponType.None || StateManager.WeaponsData?.skills == null)
            {
                return null;
            }

            List<WeaponData> skills = StateManager.WeaponsData.skills;
            // The first non-null weapon in WeaponsData.skills whose weaponType matches is
            // returned.
            for (int i = 0; i < skills.Count; i++)
            {
                WeaponData weaponData = skills[i];
                if (weaponData != null && weaponData.weaponType == weaponType)
                {
                    return weaponData;
                }
            }

            return null;
        }

        public static float GetCooldown(this PlayerAbilityType type)
        {
            return PlayerAbilityStatResolver.ResolveCooldown(type);
        }

        public static float GetRadius(this PlayerAbilityType type)
        {
            // Unlike the other stat getters, this one hands the definition object to the resolver
            // instead of the type, so a missing definition arrives at ResolveRadius as null.
            return PlayerAbilityStatResolver.ResolveRadius(GetAbility(type));
        }

        public static float GetDamageMultiplier(PlayerAbilityType type)
        {
            return PlayerAbilityStatResolver.ResolveDamageMultiplier(type);
        }

        public static float GetDamage(this PlayerAbilityType type)
        {
            return PlayerAbilityStatResolver.ResolveDamage(type);
        }

        public static float GetAreaMultiplier(PlayerAbilityType type)
        {
            return PlayerAbilityStatResolver.ResolveAreaMultiplier(type);
        }

        public static float GetDurationMultiplier(PlayerAbilityType type)
        {
            return PlayerAbilityStatResolver.ResolveDurationMultiplier(type);
        }

        public static string GetName(this PlayerAbilityType type)
        {
            PlayerAbility ability = GetAbility(type);
            // The localized string goes through StringManipulation.GetName. If there is no
            // definition or key, or the result is null or empty, the enum identifier is returned
            // instead, for example "Meteor".
            if (ability?.abilityKey != null)
            {
                string localizedName = StringManipulation.GetName(ability.abilityKey.GetLocalizedString());
                if (!string.IsNullOrEmpty(localizedName))
                {
                    return localizedName;
                }
            }

            return type.ToString();
        }

        public static string GetDescription(this PlayerAbilityType type)
        {
            PlayerAbility ability = GetAbility(type);
            if (ability?.abilityKey != null)
            {
                // This follows the same fallback as GetName, except that a non-empty description
                // is also passed to PlayerAbilityDescriptionFormatter together with its
                // definition.
                string localizedDescription = StringManipulation.GetDescription(ability.abilityKey.GetLocalizedString());
                if (!string.IsNullOrEmpty(localizedDescription))
                {
                    return PlayerAbilityDescriptionFormatter.Format(ability, localizedDescription);
                }
            }

            return type.ToString();
        }

        public static float GetAbilityValue(PlayerAbilityType type, PlayerAbilityValueType valueType)
        {
            return PlayerAbilityValueResolver.Resolve(GetAbility(type), valueType);
        }

        public static int GetAbilityValueInt(this PlayerAbilityType type, PlayerAbilityValueType valueType)
        {
            // Mathf.RoundToInt rounds a value exactly halfway between two integers to the even
            // one, so 2.5 becomes 2 and 3.5 becomes 4.
            return Mathf.RoundToInt(GetAbilityValue(type, valueType));
        }

        public static WeaponType GetWeaponType(PlayerAbilityType type)
        {
            // This switch must stay the inverse of GetAbilityType. A new ability type needs a case
            // in both switches, otherwise it maps to WeaponType.None.
            switch (type)
            {
                case PlayerAbilityType.Lightning: return WeaponType.LightningSkill;
                case PlayerAbilityType.FallenSwords: return WeaponType.FallenSwordsSkill;
                case PlayerAbilityType.ArrowRain: return WeaponType.ArrowRainSkill;
                case PlayerAbilityType.Tornado: return WeaponType.TornadoSkill;
                case PlayerAbilityType.Meteor: return WeaponType.MeteorSkill;
                case PlayerAbilityType.WarHorn: return WeaponType.WarHornSkill;
                case PlayerAbilityType.Necromancy: return WeaponType.NecromancySkill;
                default: return WeaponType.None;
            }
        }

        public static PlayerAbilityType GetAbilityType(this WeaponType weaponType)
        {
            switch (weaponType)
            {
                case WeaponType.LightningSkill: return PlayerAbilityType.Lightning;
                case WeaponType.FallenSwordsSkill: return PlayerAbilityType.FallenSwords;
                case WeaponType.ArrowRainSkill: return PlayerAbilityType.ArrowRain;
                case WeaponType.TornadoSkill: return PlayerAbilityType.Tornado;
                case WeaponType.MeteorSkill: return PlayerAbilityType.Meteor;
                case WeaponType.WarHornSkill: return PlayerAbilityType.WarHorn;
                case WeaponType.NecromancySkill: return PlayerAbilityType.Necromancy;
                default: return PlayerAbilityType.None;
            }
        }

        private static void EnsurePlayerAbilityList()
        {
            // Callers must have already checked that PlayerData is not null, because it is
            // dereferenced here without a guard.
            if (StateManager.PlayerData.PlayerAbilities != null)
            {
                return;
            }

            StateManager.PlayerData.PlayerAbilities = new List<PlayerAbilityType>();
        }

        private static bool IsSelectedInOtherSlot(PlayerAbilityType type, PlayerAbilitySlotType slotType)
        {
            if (StateManager.PlayerData == null)
            {
                return false;
            }

            // This reads the slot opposite to slotType: Secondary is compared with the primary
            // field, and any other slot value with the secondary field.
            return slotType == PlayerAbilitySlotType.Secondary
                ? StateManager.PlayerData.SelectedPlayerAbility == type
                : StateManager.PlayerData.SelectedSecondaryPlayerAbility == type;
        }
    }
}
