/*
 * Checks an edited setting against the full list and returns the first rule it meets, or null when
 * none apply. Most rules flag keys whose effect depends on another setting being false, being 0 or
 * holding a set value. A rule does not fire when the controlling row is absent. Only the two
 * multiplier-toggle rules carry a Correct action, which writes the toggle row's Value in place.
 * ServerSession holds a process-wide running flag.
 */
namespace DorroZo;

sealed class SettingBlock
{
    public required string Message { get; init; }
    public Action? Correct { get; init; }
}

static class SettingBlocks
{
    public static SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all)
    {
        // The id is "Section.Key", or just the key when there is no section. Is matches a key
        // exactly or as a ".Key" suffix, so "SleepNeeded" matches both "SleepNeeded" and
        // "Any.SleepNeeded".
        var id = edited.Section.Length == 0 ? edited.Key : edited.Section + "." + edited.Key;

        // When GlobalToggle is on, every other key in the section is flagged; when it is off, only
        // Global is flagged. Edits to GlobalToggle itself are never flagged here.
        if (edited.Section.Equals("MultiplierConfig", StringComparison.OrdinalIgnoreCase)
            && !edited.Key.Equals("GlobalToggle", StringComparison.OrdinalIgnoreCase))
        {
            var toggle = Find(all, "MultiplierConfig", "GlobalToggle");
            if (toggle != null)
            {
                var on = IsTrue(toggle.Value);
                var wantsGlobal = edited.Key.Equals("Global", StringComparison.OrdinalIgnoreCase);
                if (wantsGlobal && !on)
                {
                    return new SettingBlock
                    {
                        Message = "Global is ignored while GlobalToggle is off. The game uses each skill rate instead.",
                        Correct = () => toggle.Value = "true",
                    };
                }
                if (!wantsGlobal && on)
                {
                    return new SettingBlock
                    {
                        Message = edited.Key + " is ignored while GlobalToggle is on. The game uses the Global rate for every skill.",
                        Correct = () => toggle.Value = "false",
                    };
                }
            }
        }

        // Only the first matching rule is returned. A SafetyToggleTimer edit with both
        // SafetySystem and PVP false reports SafetySystem, because that rule comes first.
        if (Is(id, "SleepNeeded", "SleepingEvent", "FastForwardMultiplier")
            && IsFalse(all, "", "SleepAllowed"))
        {
            return Warn(edited.Key + " does nothing while SleepAllowed is false. Players cannot sleep.");
        }

        if (Is(id, "SafetyToggleTimer", "SafetyCooldownTimer", "SafetyDisconnectDelay")
            && IsFalse(all, "", "SafetySystem"))
        {
            return Warn(edited.Key + " does nothing while SafetySystem is false. Players cannot switch PVP mode.");
        }

        if (Is(id, "SafetySystem", "SafetyToggleTimer", "SafetyCooldownTimer", "SafetyDisconnectDelay",
                "PVPLogToolChat", "PVPLogToolFile", "PVPMeleeWhileHitReaction",
                "PVPMeleeDamageModifier", "PVPFirearmDamageModifier")
            && IsFalse(all, "", "PVP"))
        {
            return Warn(edited.Key + " does nothing while PVP is false.");
        }

        if (Is(id, "FactionDaySurvivedToCreate", "FactionPlayersRequiredForTag")
            && IsFalse(all, "", "Faction"))
        {
            return Warn(edited.Key + " does nothing while Faction is false.");
        }

        if (Is(id, "SafehouseAllowTrepass", "SafehouseAllowFire", "SafehouseAllowLoot",
                "SafehouseAllowRespawn", "SafehouseDaySurvivedToClaim", "SafehouseAllowNonResidential",
                "SafehousePreventsLootRespawn", "DisableSafehouseWhenPlayerConnected")
            && IsFalse(all, "", "PlayerSafehouse"))
        {
            return Warn(edited.Key + " does nothing while PlayerSafehouse is false. Only admins can claim safehouses.");
        }

        // SafehousePreventsLootRespawn also appears in the PlayerSafehouse rule above, which wins
        // when both apply.
        if (Is(id, "SeenHoursPreventLootRespawn", "MaxItemsForLootRespawn", "SafehousePreventsLootRespawn")
            && IsZero(all, "", "HoursForLootRespawn"))
        {
            return Warn(edited.Key + " does nothing while HoursForLootRespawn is 0. Loot does not respawn.");
        }

        if (Is(id, "WorldItemRemovalList", "ItemRemovalListBlacklistToggle")
            && IsZero(all, "", "HoursForWorldItemRemoval"))
        {
            return Warn(edited.Key + " does nothing while HoursForWorldItemRemoval is 0. Dropped items are not removed.");
        }

        // These rules compare the full id, so only keys in the ZombieConfig section match, and the
        // controlling row is looked up in that section too.
        if ((id.Equals("ZombieConfig.RespawnUnseenHours", StringComparison.OrdinalIgnoreCase)
            || id.Equals("ZombieConfig.RespawnMultiplier", StringComparison.OrdinalIgnoreCase))
            && IsZero(all, "ZombieConfig", "RespawnHours"))
        {
            return Warn(edited.Key + " does nothing while RespawnHours is 0. Zombies do not respawn.");
        }

        if ((id.Equals("ZombieConfig.RallyTravelDistance", StringComparison.OrdinalIgnoreCase)
            || id.Equals("ZombieConfig.RallyGroupSeparation", StringComparison.OrdinalIgnoreCase)
            || id.Equals("ZombieConfig.RallyGroupRadius", StringComparison.OrdinalIgnoreCase))
            && IsZero(all, "ZombieConfig", "RallyGroupSize"))
        {
            return Warn(edited.Key + " does nothing while RallyGroupSize is 0. Zombies do not form groups.");
        }

        // IsNumber parses an integer, so a Transmission of "3" triggers this rule but "3.0" does
        // not.
        if (id.Equals("ZombieLore.Mortality", StringComparison.OrdinalIgnoreCase)
            && IsNumber(all, "ZombieLore", "Transmission", 3))
        {
            return Warn("Mortality does nothing while Transmission is 3 (none). Bites do not infect.");
        }

        // Fires whenever a Zombies row exists, whatever its value.
        if (id.Equals("ZombieConfig.PopulationMultiplier", StringComparison.OrdinalIgnoreCase)
            && Find(all, "", "Zombies") != null)
        {
            return Warn("PopulationMultiplier is replaced by the Zombies preset when the world loads.");
        }

        if (Is(id, "CarSpawnRate", "CarEngineAttractionModifier", "VehicleEasyUse", "CarGasConsumption",
                "CarGeneralCondition", "CarDamageOnImpact", "CarAlarm", "VehicleStoryChance")
            && IsFalse(all, "", "EnableVehicles"))
        {
            return Warn(edited.Key + " does nothing while EnableVehicles is false.");
        }

        return null;
    }

    static SettingBlock Warn(string message) => new() { Message = message };

    static bool Is(string id, params string[] keys)
        => keys.Any(key => id.Equals(key, StringComparison.OrdinalIgnoreCase)
            || id.EndsWith("." + key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first row with the key. An empty section matches rows in any section, so a
    /// sectioned row sharing the key can be picked.
    /// </summary>
    static SettingRow? Find(IReadOnlyList<SettingRow> all, string section, string key)
        => all.FirstOrDefault(row =>
            row.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            && (section.Length == 0 || row.Section.Equals(section, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// False when the row is missing or holds anything but "false". A value of "0" does not count.
    /// </summary>
    static bool IsFalse(IReadOnlyList<SettingRow> all, string section, string key)
    {
        var row = Find(all, section, key);
        return row != null && row.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsTrue(string value) => value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A trailing comma is trimmed, so "0," and "0.0" both count as zero. Missing rows and values
    /// that do not parse do not.
    /// </summary>
    static bool IsZero(IReadOnlyList<SettingRow> all, string section, string key)
    {
        var row = Find(all, section, key);
        return row != null
            && double.TryParse(row.Value.Trim().TrimEnd(','), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
            && number == 0;
    }

    static bool IsNumber(IReadOnlyList<SettingRow> all, string section, string key, int expected)
    {
        var row = Find(all, section, key);
        return row != null && int.TryParse(row.Value.Trim().TrimEnd(','), out var number) && number == expected;
    }
}

static class ServerSession
{
    public static bool Running { get; set; }
}
