using System.Text;

namespace DorroZo;

/// <summary>
/// Assigns each setting row a display category and gives categories a fixed sort order. Tests run
/// by priority: server-lag keys first, then action speeds outside sections containing "Multiplier",
/// then section-name rules for rows with a section or key rules for rows without one. Every match
/// is a case-insensitive substring check, so an earlier test wins when a key holds several
/// fragments.
/// </summary>
static class SettingGroups
{
    /// <summary>
    /// This array sets both the sort order and the list exposed by Categories. Names built by
    /// SplitWords are not in it.
    /// </summary>
    static readonly string[] OrderNames =
    {
        "Chat", "PVP and safety", "Zombies", "Loot", "Players", "Safehouse",
        "Mods and maps", "Network", "World", "Time", "Action speeds", "Server lag", "Other",
    };

    public static IReadOnlyList<string> Categories => OrderNames;

    public static int Order(string category)
    {
        var index = Array.IndexOf(OrderNames, category);
        // Unlisted categories get 13, the array length, so they sort after every listed one. A
        // section "VehicleConfig" becomes "Vehicle Config" and lands there.
        return index >= 0 ? index : OrderNames.Length;
    }

    public static string Category(SettingRow row)
    {
        if (IsServerLag(row))
        {
            return "Server lag";
        }

        // Row Section "MultiplierConfig" with Key "Farming" skips this branch, so SectionCategory
        // sends it to "Loot" and not "Action speeds".
        if (!row.Section.Contains("Multiplier", StringComparison.OrdinalIgnoreCase) && IsActionSpeed(row.Key))
        {
            return "Action speeds";
        }

        return row.Section.Length > 0 ? SectionCategory(row.Section) : IniCategory(row.Key);
    }

    static bool IsServerLag(SettingRow row)
    {
        var key = row.Key;
        if (key.Equals("Zombies", StringComparison.OrdinalIgnoreCase)
            || key.Equals("EnableVehicles", StringComparison.OrdinalIgnoreCase)
            || key.Equals("MaxPlayers", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Substring matches pull keys out of their usual category, so "HoursForLootRespawn" lands
        // here and never reaches the Loot rule.
        if (Has(key, "BloodSplat", "BloodLevel", "HoursForCorpse", "HoursForWorldItem", "WorldItemRemoval",
                "ItemRemovalListBlacklist", "ZombieRespawn", "ZombieMigrate", "PopulationMultiplier", "PopulationStart",
                "PopulationPeak", "RespawnHours", "RespawnUnseen", "RespawnMultiplier", "HoursForLootRespawn",
                "MaxItemsForLootRespawn", "SeenHoursPrevent", "RollsMultiplier", "SprinterPercentage",
                "MaxFog", "MaxRain", "ZombiePopLoot"))
        {
            return true;
        }

        return row.Section.Contains("ZombieLore", StringComparison.OrdinalIgnoreCase)
            && Has(key, "Speed", "Sprinter", "Cognition", "CrawlUnder");
    }

    static bool IsActionSpeed(string key)
    {
        return key.Equals("Farming", StringComparison.OrdinalIgnoreCase)
            || Has(key, "EndRegen", "StatsDecrease", "FoodRotSpeed", "FarmingSpeed", "CompostTime", "ErosionSpeed",
                "ErosionDays", "FastForward", "PlantGrowingSeasons", "AnimalStats", "AnimalMetaStats",
                "AnimalAge", "AnimalPregnancy", "AnimalMilk", "AnimalWool", "AnimalEgg");
    }

    static string SectionCategory(string section)
    {
        // Zombie is tested before Multiplier, so "ZombieConfig" gives "Zombies".
        if (section.Contains("Zombie", StringComparison.OrdinalIgnoreCase)) return "Zombies";
        if (section.Contains("Multiplier", StringComparison.OrdinalIgnoreCase)
            || section.Contains("Loot", StringComparison.OrdinalIgnoreCase)) return "Loot";
        if (section.Contains("World", StringComparison.OrdinalIgnoreCase)
            || section.Contains("Map", StringComparison.OrdinalIgnoreCase)) return "World";
        if (section.Contains("Time", StringComparison.OrdinalIgnoreCase)
            || section.Contains("Day", StringComparison.OrdinalIgnoreCase)) return "Time";
        return SplitWords(section);
    }

    static string IniCategory(string key)
    {
        // The first match wins, so "SafehouseAllowPVP" gives "PVP and safety" because it contains
        // "PVP".
        if (Has(key, "Chat", "Welcome", "Announce", "Voice", "UserName", "FirstAndLast", "Discord")) return "Chat";
        if (Has(key, "PVP", "Safety")) return "PVP and safety";
        if (Has(key, "Zombie")) return "Zombies";
        if (Has(key, "Safehouse", "SafeHouse", "Safezone")) return "Safehouse";
        if (Has(key, "Loot", "Item")) return "Loot";
        if (Has(key, "Mod", "Map", "Workshop", "LuaChecksum")) return "Mods and maps";
        if (Has(key, "Port", "Public", "Steam", "RCON", "Password", "UPnP", "Ping")) return "Network";
        if (Has(key, "Player", "Spawn", "Sleep", "Whitelist", "WhiteList", "Open", "Access", "MaxPlayers")) return "Players";
        if (Has(key, "Save", "Pause", "Reset", "Hours", "FastForward", "Night", "Time")) return "Time";
        return "Other";
    }

    static bool Has(string key, params string[] parts)
    {
        foreach (var part in parts)
        {
            if (key.Contains(part, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Puts a space before every uppercase letter except at the start, so "VehicleConfig" becomes
    /// "Vehicle Config" and each capital in a run splits: "PVPConfig" gives "P V P Config".
    /// </summary>
    static string SplitWords(string name)
    {
        var builder = new StringBuilder();
        foreach (var ch in name)
        {
            if (builder.Length > 0 && char.IsUpper(ch))
            {
                builder.Append(' ');
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }
}
