/*
 * Computes player ability numbers from base ability data scaled by percentage shared values in the
 * player data, and puts those numbers into description text. PlayerAbilityStatResolver turns each
 * shared percentage into a multiplier, but only when the ability's supportedUpgradeStats flags
 * include that stat. PlayerAbilityValueResolver builds on those multipliers to compute each
 * configured ability value. PlayerAbilityDescriptionFormatter replaces tokens in the description
 * with the values it gets. The public overloads that take a type look the ability up with
 * GetAbility and pass it to the private overloads that take an ability.
 */
using UnityEngine;

namespace Utils.PlayerAbilities
{
    public readonly struct PlayerAbilityStats
    {
        public PlayerAbilityStats(float cooldown, float radius, float damageMultiplier)
        {
            Cooldown = cooldown;
            Radius = radius;
            DamageMultiplier = damageMultiplier;
        }

        public float Cooldown { get; }
        public float Radius { get; }
        public float DamageMultiplier { get; }
    }

    public static class PlayerAbilityStatResolver
    {
        /// <summary>
        /// Floor for the expected hit damage. It is used when there is no current room or the
        /// room's value is lower.
        /// </summary>
        private const float DefaultExpectedPlayerHitDamage = 25f;
        /// <summary>
        /// Caps the cooldown reduction, so a cooldown is never cut below half.
        /// </summary>
        private const float MaxCooldownReductionPercent = 50f;

        /// <summary>
        /// A null ability gives zero cooldown, zero radius and a neutral damage multiplier.
        /// </summary>
        public static PlayerAbilityStats Resolve(PlayerAbility ability)
        {
            if (ability == null)
            {
                return new PlayerAbilityStats(0f, 0f, 1f);
            }

            return new PlayerAbilityStats(
                ResolveCooldown(ability),
                ResolveRadius(ability),
                ResolveDamageMultiplier(ability));
        }

        public static float ResolveCooldown(PlayerAbilityType type)
        {
            return ResolveCooldown(type.GetAbility());
        }

        public static float ResolveRadius(PlayerAbility ability)
        {
            if (ability == null)
            {
                return 0f;
            }

            // For example, radius 4 with AbilityArea 25 gives 4 × 1.25 = 5.
            return Mathf.Max(0f, ability.radius * ResolveAreaMultiplier(ability));
        }

        public static float ResolveAreaMultiplier(PlayerAbilityType type)
        {
            return ResolveAreaMultiplier(type.GetAbility());
        }

        public static float ResolveDamageMultiplier(PlayerAbilityType type)
        {
            return ResolveDamageMultiplier(type.GetAbility());
        }

        public static float ResolveDamage(PlayerAbilityType type)
        {
            return ResolveDamage(type.GetAbility());
        }

        public static float ResolveDurationMultiplier(PlayerAbilityType type)
        {
            return ResolveDurationMultiplier(type.GetAbility());
        }

        private static float ResolveCooldown(PlayerAbility ability)
        {
            if (ability == null)
            {
                return 0f;
            }

            if (!Supports(ability, PlayerAbilityUpgradeStat.Cooldown))
            {
                return Mathf.Max(0f, ability.cooldown);
            }

            // For example, a 10 second cooldown with a reduction of 70 is clamped to 50 and gives
            // 5. A negative reduction clamps to 0, so it never lengthens the cooldown.
            float percent = Mathf.Clamp(GetSharedValue(SharedValueType.AbilityCooldownReduction), 0f, MaxCooldownReductionPercent);

            return Mathf.Max(0f, ability.cooldown * (1f - percent / 100f));
        }

        private static float ResolveDamageMultiplier(PlayerAbility ability)
        {
            if (ability == null || !Supports(ability, PlayerAbilityUpgradeStat.Damage))
            {
                return 1f;
            }

            // A negative percent is floored at 0, so a bonus of 30 gives 1.3 and the result never
            // drops below 1.
            float percent = Mathf.Max(0f, GetSharedValue(SharedValueType.AbilityDamage));

            return 1f + percent / 100f;
        }

        private static float ResolveDamage(PlayerAbility ability)
        {
            if (ability == null || !Supports(ability, PlayerAbilityUpgradeStat.Damage))
            {
                return 0f;
            }

            // Expected hit damage × powerMultiplier × damage multiplier. For example, 25 × 2 × 1.3
            // = 65. An ability that does not support Damage returns 0.
            return Mathf.Max(0f, GetExpectedPlayerHitDamage() * ability.powerMultiplier * ResolveDamageMultiplier(ability));
        }

        private static float ResolveAreaMultiplier(PlayerAbility ability)
        {
            if (ability == null || !Supports(ability, PlayerAbilityUpgradeStat.Area))
            {
                return 1f;
            }

            float percent = Mathf.Max(0f, GetSharedValue(SharedValueType.AbilityArea));

            return 1f + percent / 100f;
        }

        private static float ResolveDurationMultiplier(PlayerAbility ability)
        {
            if (ability == null || !Supports(ability, PlayerAbilityUpgradeStat.Duration))
            {
                return 1f;
            }

            float percent = Mathf.Max(0f, GetSharedValue(SharedValueType.AbilityDuration));

            return 1f + percent / 100f;
        }

        /// <summary>
        /// Every bit of the requested stat must be set in the ability's flags.
        /// </summary>
        private static bool Supports(PlayerAbility ability, PlayerAbilityUpgradeStat stat)
        {
            return ability != null && (ability.supportedUpgradeStats & stat) == stat;
        }

        /// <summary>
        /// Returns the first matching shared value, or 0 when the player data, the list or the
        /// entry is missing.
        /// </summary>
        private static float GetSharedValue(SharedValueType type)
        {
            if (StateManager.PlayerData?.SharedValues == null)
            {
                return 0f;
            }

            for (int i = 0; i < StateManager.PlayerData.SharedValues.Count; i++)
            {
                SharedValue value = StateManager.PlayerData.SharedValues[i];

                if (value != null && value.type == type)
                {
                    return value.value;
                }
            }

            return 0f;
        }

        /// <summary>
        /// Uses the current room type to find the dungeon room and returns at least 25. A room
        /// value of 40 gives 40, and a value of 10 gives 25.
        /// </summary>
        private static float GetExpectedPlayerHitDamage()
        {
            DungeonRoomType roomType = StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;
            if (roomType == DungeonRoomType.None || StateManager.DungeonData?.Rooms == null)
            {
                return DefaultExpectedPlayerHitDamage;
            }

            for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
            {
                DungeonRoom room = StateManager.DungeonData.Rooms[i];

                if (room != null && room.type == roomType)
                {
                    return Mathf.Max(DefaultExpectedPlayerHitDamage, room.expectedPlayerHitDamage);
                }
            }

            return DefaultExpectedPlayerHitDamage;
        }
    }

    public static class PlayerAbilityDescriptionFormatter
    {
        /// <summary>
        /// Returns the description unchanged when there are no values or the text is empty. Each
        /// token is replaced wherever it appears, in the order of the values.
        /// </summary>
        public static string Format(PlayerAbility ability, string description)
        {
            if (ability?.abilityValues == null || ability.abilityValues.Count == 0 || string.IsNullOrEmpty(description))
            {
                return description;
            }

            string formatted = description;

            for (int i = 0; i < ability.abilityValues.Count; i++)
            {
                PlayerAbilityValue abilityValue = ability.abilityValues[i];

                if (abilityValue == null)
                {
                    continue;
                }

                formatted = formatted.Replace(GetToken(abilityValue), ResolveFormattedValue(ability, abilityValue));
            }

            return formatted;
        }

        private static string ResolveFormattedValue(PlayerAbility ability, PlayerAbilityValue abilityValue)
        {
            float value = PlayerAbilityValueResolver.Resolve(ability, abilityValue);
            // Invariant culture keeps a dot as the decimal separator. The default "0.#" turns
            // 12.34 into "12.3" and 5 into "5".
            string format = string.IsNullOrWhiteSpace(abilityValue.format) ? "0.#" : abilityValue.format;

            return value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string GetToken(PlayerAbilityValue abilityValue)
        {
            // With no custom token, the placeholder is the value type's name in braces, such as
            // "{Duration}".
            return string.IsNullOrWhiteSpace(abilityValue.token) ? "{" + abilityValue.type + "}" : abilityValue.token;
        }
    }

    public static class PlayerAbilityValueResolver
    {
        /// <summary>
        /// Returns 0 when the ability has no entry of this type.
        /// </summary>
        public static float Resolve(PlayerAbility ability, PlayerAbilityValueType type)
        {
            PlayerAbilityValue abilityValue = GetAbilityValue(ability, type);

            return abilityValue == null ? 0f : Resolve(ability, abilityValue);
        }

        public static float Resolve(PlayerAbility ability, PlayerAbilityValue abilityValue)
        {
            if (ability == null || abilityValue == null)
            {
                return 0f;
            }

            // The type-based resolver calls below look the ability up again through ability.type.
            // Unlisted types return their base value unchanged.
            switch (abilityValue.type)
            {
                case PlayerAbilityValueType.DamagePercent:
                    return GetUpgradeBonusPercent(ability, PlayerAbilityUpgradeStat.Damage);
                case PlayerAbilityValueType.Area:
                    return GetBaseValue(ability.radius, abilityValue.baseValue) * PlayerAbilityStatResolver.ResolveAreaMultiplier(ability.type);
                case PlayerAbilityValueType.SkeletonCount:
                case PlayerAbilityValueType.CombatSpeedPercent:
                    // Scaled by the damage multiplier and rounded. For example, base 4 with a
                    // multiplier of 1.3 gives 5.2, which rounds to 5.
                    return Mathf.Round(abilityValue.baseValue * PlayerAbilityStatResolver.ResolveDamageMultiplier(ability.type));
                case PlayerAbilityValueType.SwordCount:
                    return Mathf.Round(GetSwordCount(ability, abilityValue));
                case PlayerAbilityValueType.Duration:
                    return abilityValue.baseValue * PlayerAbilityStatResolver.ResolveDurationMultiplier(ability.type);
                default:
                    return abilityValue.baseValue;
            }
        }

        /// <summary>
        /// A configured value of zero or less falls back to the ability's own value, such as its
        /// radius.
        /// </summary>
        private static float GetBaseValue(float fallback, float value)
        {
            return value > 0f ? value : fallback;
        }

        private static PlayerAbilityValue GetAbilityValue(PlayerAbility ability, PlayerAbilityValueType type)
        {
            if (ability?.abilityValues == null)
            {
                return null;
            }

            for (int i = 0; i < ability.abilityValues.Count; i++)
            {
                PlayerAbilityValue value = ability.abilityValues[i];

                if (value != null && value.type == type)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Reading this writes to player data: a stored FallenSwordCount below the base is raised
        /// to the base. For example, base 3 with a stored 1 sets and returns 3, while a stored 5
        /// returns 5. With no stored entry it returns the base.
        /// </summary>
        private static float GetSwordCount(PlayerAbility ability, PlayerAbilityValue abilityValue)
        {
            float baseValue = abilityValue.baseValue;
            SharedValue sharedValue = GetSharedValueData(SharedValueType.FallenSwordCount);

            if (sharedValue == null)
            {
                return baseValue;
            }

            if (sharedValue.value < baseValue)
            {
                sharedValue.value = baseValue;
            }

            return sharedValue.value;
        }

        private static float GetSharedValue(SharedValueType type)
        {
            return GetSharedValueData(type)?.value ?? 0f;
        }

        private static SharedValue GetSharedValueData(SharedValueType type)
        {
            if (StateManager.PlayerData?.SharedValues == null)
            {
                return null;
            }

            for (int i = 0; i < StateManager.PlayerData.SharedValues.Count; i++)
            {
                SharedValue value = StateManager.PlayerData.SharedValues[i];

                if (value != null && value.type == type)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns multipliers back into percentages for display. For cooldown, a base of 10 resolved
        /// to 7 gives (1 − 0.7) × 100 = 30. A base cooldown of zero or less returns 0 before the
        /// division.
        /// </summary>
        private static float GetUpgradeBonusPercent(PlayerAbility ability, PlayerAbilityUpgradeStat stat)
        {
            switch (stat)
            {
                case PlayerAbilityUpgradeStat.Damage:
                    return Mathf.Max(0f, (PlayerAbilityStatResolver.ResolveDamageMultiplier(ability.type) - 1f) * 100f);
                case PlayerAbilityUpgradeStat.Area:
                    return Mathf.Max(0f, (PlayerAbilityStatResolver.ResolveAreaMultiplier(ability.type) - 1f) * 100f);
                case PlayerAbilityUpgradeStat.Cooldown:
                    if (ability.cooldown <= 0f)
                    {
                        return 0f;
                    }

                    return Mathf.Max(0f, (1f - PlayerAbilityStatResolver.ResolveCooldown(ability.type) / ability.cooldown) * 100f);
                default:
                    return 0f;
            }
        }
    }
}
