/*
 * Supplies help text and reference values for server ini keys and sandbox Lua keys, and decides
 * which edited values are shown in amber. Descriptions come first from the WikiSettings tables,
 * with one advice sentence appended. That sentence comes from Popular when it lists the key, and
 * otherwise states the wiki usual value. The local Ini and Lua tables serve only as fallbacks and
 * are returned without advice. Lua keys are tried section-qualified first, then bare.
 * IsOffRecommended compares a value with the popular value, or else the usual one, skipping
 * free-text keys. All data sits in static read-only dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorroZo
{
    /// <summary>
    /// Every setting behind the working panels: the server ini and the sandbox Lua file.
    /// Descriptions merge the Build 42 PZwiki server-settings guide with the older notes we
    /// already shipped; when both fill a gap, text appears once.
    /// </summary>
    internal static class ServerCatalog
    {
        /// <summary>
        /// Legend text whose claims about amber rows and uncolored keys describe IsOffRecommended
        /// and SkipColor; keep its wording in step if either changes.
        /// </summary>
        public const string SourceNote =
            "Descriptions and usual values come from the Build 42 PZwiki server-settings page. Amber rows differ from the value most private servers use. Names, passwords, mods, and the welcome message are not colored. Stop the server before saving, then restart it so it reloads the files.";

        /// <summary>
        /// Ini keys are flat, so the lookup uses the key as given: the wiki entry with advice
        /// first, then the older Ini text, then a fixed not-described sentence.
        /// </summary>
        public static string DescribeIni(string key) => Describe(key, WikiSettings.Ini, Ini);

        /// <summary>
        /// Tries four lookups in a fixed order: the wiki table by qualified then bare name, then
        /// the older Lua table the same two ways. Example: section ZombieLore with key Speed looks
        /// up ZombieLore.Speed in the wiki table first. If the wiki has neither form, the older
        /// ZombieLore.Speed text is returned without advice.
        /// </summary>
        public static string DescribeLua(string section, string key)
        {
            // Top-level sandbox options sit directly in SandboxVars, or arrive with no section, so
            // they are stored unqualified. (SandboxVars, Zombies) gives Zombies, and
            // (ZombieConfig, RespawnHours) gives ZombieConfig.RespawnHours.
            string full = section.Length == 0 || section == "SandboxVars" ? key : section + "." + key;
            // Advice is looked up under the same name that matched, so a qualified Popular entry
            // such as ZombieConfig.PopulationMultiplier is found here.
            if (WikiSettings.Lua.TryGetValue(full, out var wiki)) return WithAdvice(full, wiki.Text, wiki.Usual);
            // The bare-key fallback lets a nested key reuse a wiki description stored under the
            // plain name. The advice lookup then also uses the bare key, so a qualified-only
            // Popular entry would not be attached.
            if (WikiSettings.Lua.TryGetValue(key, out wiki)) return WithAdvice(key, wiki.Text, wiki.Usual);
            // The out variable is assigned a value only by a successful lookup, and the
            // conditional returns it only in that case. Text from the older table gets no
            // usual-value or popular advice.
            return Lua.TryGetValue(full, out string? older) || Lua.TryGetValue(key, out older)
                ? older
                : "The Build 42 settings page does not describe this key.";
        }

        /// <summary>
        /// Null means the wiki ini table has no entry for the key. The popular value, if any, is
        /// fetched separately through PopularValue.
        /// </summary>
        public static string? UsualIni(string key)
            => WikiSettings.Ini.TryGetValue(key, out var e) ? e.Usual : null;

        /// <summary>
        /// Uses the same section rule and qualified-then-bare order as DescribeLua, so the usual
        /// value shown for a key belongs to the same wiki entry as its description.
        /// </summary>
        public static string? UsualLua(string section, string key)
        {
            string full = section.Length == 0 || section == "SandboxVars" ? key : section + "." + key;
            if (WikiSettings.Lua.TryGetValue(full, out var e)) return e.Usual;
            // Returns null when neither form is in the wiki table, even if the older Lua table
            // describes the key.
            return WikiSettings.Lua.TryGetValue(key, out e) ? e.Usual : null;
        }

        /// <summary>
        /// Only an empty section leaves the key bare here. SandboxVars is not stripped, unlike in
        /// the Lua helpers, so those keys are tried as SandboxVars.Key first and then bare. Other
        /// sections must match a qualified entry exactly. Examples: ("", PVP) gives false,
        /// (ZombieConfig, RespawnHours) gives 0.0, and (ZombieLore, Speed) gives null.
        /// </summary>
        public static string? PopularValue(string section, string key)
        {
            string full = section.Length == 0 ? key : section + "." + key;
            if (Popular.TryGetValue(full, out var e)) return e.Recommended;
            // Popular stores top-level sandbox options bare, such as Zombies or DayLength, so this
            // second lookup is what finds them.
            if (section == "SandboxVars" && Popular.TryGetValue(key, out e)) return e.Recommended;
            return null;
        }

        /// <summary>
        /// Amber whenever this key has a real "most servers" answer and you are not on it.
        /// </summary>
        public static bool IsOffRecommended(string section, string key, string value, string usual, string? popular)
        {
            // Free-text keys never turn amber, whatever their value: names, passwords, welcome
            // text, mods, maps, spawn data and ids.
            if (SkipColor(key)) return false;
            // A non-null popular value takes precedence over usual. For example, MaxPlayers with
            // popular 16 is amber at 8, whatever the wiki usual value says.
            string target = popular ?? usual;
            // Without a reference value there is nothing to deviate from, so the row stays
            // uncolored. This also covers an empty popular string, which hides any usual value.
            if (string.IsNullOrWhiteSpace(target)) return false;
            // The comparison ignores case, surrounding whitespace, a value's trailing commas and
            // numeric differences below 0.001; see Same.
            return !Same(value, target);
        }

        /// <summary>
        /// Shared lookup for flat keys. It returns wiki text plus advice, then the older table's
        /// text unchanged, then a fixed sentence, so the result is never null.
        /// </summary>
        private static string Describe(string key, Dictionary<string, (string Usual, string Text)> wiki, Dictionary<string, string> older)
        {
            // The usual value passed on is the wiki's own, even if Popular then replaces it in the
            // advice.
            if (wiki.TryGetValue(key, out var e)) return WithAdvice(key, e.Text, e.Usual);
            return older.TryGetValue(key, out string? text) ? text : "The Build 42 settings page does not describe this key.";
        }

        /// <summary>
        /// Appends exactly one advice sentence after the description. When the key is in Popular,
        /// that entry's value and reason replace the usual-value sentence entirely. Example:
        /// PauseEmpty gives the text followed by "Most servers use true. Most servers pause time…".
        /// An unlisted key with usual 72 gives the text followed by "Usual Build 42 value: 72.".
        /// </summary>
        private static string WithAdvice(string key, string text, string usual)
        {
            string advice = "Usual Build 42 value: " + usual + ".";
            // Popular is case-insensitive, so the key matches regardless of how the ini or Lua
            // file capitalizes it.
            if (Popular.TryGetValue(key, out var pop)) advice = "Most servers use " + pop.Recommended + ". " + pop.Why;
            return text + " " + advice;
        }

        /// <summary>
        /// The Password and Welcome checks ignore case and match anywhere in the key, covering
        /// RCONPassword and ServerWelcomeMessage. The listed names are compared with string
        /// patterns, which must match exactly, including case.
        /// </summary>
        private static bool SkipColor(string key)
            => key.Contains("Password", StringComparison.OrdinalIgnoreCase) || key.Contains("Welcome", StringComparison.OrdinalIgnoreCase)
               || key is "PublicName" or "SpawnPoint" or "SpawnItems" or "PublicDescription" or "Mods" or "Map"
                   or "WorkshopItems" or "ResetID" or "ServerPlayerID" or "server_browser_announced_ip";

        /// <summary>
        /// Two-stage equality: case-insensitive text after trimming, then numeric closeness for
        /// values that parse as numbers on both sides.
        /// </summary>
        private static bool Same(string value, string target)
        {
            // A value taken from a sandbox Lua line can end in a comma. "4," becomes "4", and the
            // final Trim removes a space left before the comma, as in "4 ,".
            string a = value.Trim().TrimEnd(',').Trim();
            // Only whitespace is removed from the target; reference values are stored without
            // trailing commas.
            string b = target.Trim();
            // Settles words and booleans, so True equals true without any number parsing.
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
            // Both sides are parsed with the invariant culture's number format. Target 0.0 and value
            // 0 give a difference of 0, below 0.001, so they count as the same. Target 0.65 and
            // value 0.6 differ by 0.05 and stay amber. If either side is not a number, the values
            // count as different.
            return double.TryParse(a, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(b, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double y)
                && Math.Abs(x - y) < 0.001;
        }

        /// <summary>
        /// The value most private servers use, with the reason shown next to the description.
        /// </summary>
        private static readonly Dictionary<string, (string Recommended, string Why)> Popular = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PVP"] = ("false", "Most private servers turn combat between players off. Leave this true only for a public PvP server."),
            ["PauseEmpty"] = ("true", "Most servers pause time while nobody is online so farms and food do not advance overnight."),
            ["MaxPlayers"] = ("16", "Most friend servers cap around 16 players. The wiki warns that more than 32 streams the map poorly."),
            ["Public"] = ("false", "Most servers stay off the public browser and share an IP with friends."),
            ["Open"] = ("true", "Most servers let friends join without creating each account by hand."),
            ["PlayerSafehouse"] = ("true", "Most multiplayer servers let players claim a safehouse. The vanilla file leaves this off."),
            ["SleepAllowed"] = ("false", "Most servers leave sleep off so one player cannot fast-forward the others."),
            ["Zombies"] = ("4", "Normal population is what most servers start with. 1 is Insane and 6 is no zombies."),
            ["ZombieRespawn"] = ("4", "Most servers use None, so a town you cleared stays cleared."),
            ["Distribution"] = ("1", "Most servers keep zombies concentrated in towns."),
            ["DayLength"] = ("4", "The usual day is 1 hour 30 minutes of real time."),
            ["ZombieConfig.PopulationMultiplier"] = ("0.65", "This is Normal on Build 42. Older guides that say 1.0 are from Build 41."),
            ["ZombieConfig.PopulationPeakMultiplier"] = ("1.5", "Most servers let the population rise to 1.5 times the start by the peak day."),
            ["ZombieConfig.PopulationPeakDay"] = ("28", "Most servers reach peak population on day 28."),
            ["ZombieConfig.RespawnHours"] = ("0.0", "Most servers leave this at 0, which turns timed zombie respawn off."),
            ["ZombieConfig.RespawnMultiplier"] = ("0.0", "Leave this at 0 unless you also set RespawnHours above 0. Otherwise nothing comes back."),
            ["MultiplierConfig.Global"] = ("1.0", "Most servers leave skill XP at the normal rate. Raise it only if skills feel too slow for the group."),
        };

        /// <summary>
        /// Older ini descriptions, used only when WikiSettings.Ini lacks the key, and returned as
        /// written without advice. The case-insensitive comparer lets nightlengthmodifier match
        /// however the ini file spells it.
        /// </summary>
        private static readonly Dictionary<string, string> Ini = new(StringComparer.OrdinalIgnoreCase)
        {
            ["nightlengthmodifier"] = "How long night lasts compared with daytime. A later correction to the guide says 0.5 makes night twice as long, and 2 makes night half as long. The original guide text instead described 1.0 as normal darkness and 0.0 as bright.",
            ["PVP"] = "Player versus player. true turns combat between players on. false turns it off.",
            ["PauseEmpty"] = "true pauses the world while nobody is online, so farming and time do not advance. false keeps the world clock running.",
            ["GlobalChat"] = "Global chat, the /all command. true enables it. false turns it off.",
            ["Open"] = "true lets anyone connect. false requires players to be on the whitelist.",
            ["ServerWelcomeMessage"] = "Message shown when a player joins. Color tags look like <RGB:1,0,0>.",
            ["LogLocalChat"] = "true also shows local proximity chat in the chat panel. false keeps it to nearby players only.",
            ["AutoCreateUserInWhiteList"] = "On an open server, true adds a player to the whitelist after they join with the password, so that username stays protected.",
            ["DisplayUserName"] = "true shows other players’ names above their heads and logs those names in local chat. false hides them.",
            ["SpawnPoint"] = "A fixed spawn as x,y,z. 0,0,0 keeps the random spawn from character creation.",
            ["SafetySystem"] = "true lets players toggle PvP safety. If this is false and PVP is true, safety stays off.",
            ["ShowSafety"] = "true shows a skull icon when another player has safety off.",
            ["SafetyToggleTimer"] = "Seconds before your own safety actually turns on after you request it. Other players see the change immediately.",
            ["SafetyCooldownTimer"] = "Extra cooldown, added each time you hit someone while safety is off, before you can turn safety on.",
            ["SpawnItems"] = "Items given to a new character, separated by commas. Example: Base.Axe,Base.WaterBottleFull.",
            ["DefaultPort"] = "UDP port players use to reach the server. The usual value is 16261. Forward this port on the router for internet play.",
            ["UDPPort"] = "Second UDP port used for the direct connection. The usual value is 16262. It must differ from DefaultPort.",
            ["ResetID"] = "Soft-reset id, paired with ServerPlayerID. If it no longer matches a client, that player must make a new character. Back this number up before you change it.",
            ["Mods"] = "Mod ids to enable, separated by semicolons. Players need the same mods. Use the id= line from each mod’s mod.info file, not the display name. Workshop download ids belong in WorkshopItems.",
            ["Map"] = "Maps loaded by the server, separated by semicolons. Muldraugh, KY is the base map. Custom maps also need their workshop ids.",
            ["DoLuaChecksum"] = "true refuses players whose Lua files do not match the server. false skips that check.",
            ["Public"] = "true publishes the server to the public browser. false hides it from that list. Players can still join by IP.",
            ["PublicName"] = "Name shown in the server browser. Required if Public is true.",
            ["PublicDescription"] = "Optional browser description.",
            ["MaxPlayers"] = "Maximum players. An admin can still connect past this cap.",
            ["PingFrequency"] = "Seconds between client ping checks.",
            ["PingLimit"] = "Ping, in milliseconds, that must be exceeded several times in a row before a kick. 0 disables the kick. The guide suggests 250 to refuse very high-latency joins, and shows 400 as a looser cap.",
            ["HoursForLootRespawn"] = "If greater than 0, loot can respawn in a cell after it has been unseen for this many hours. 0 disables that respawn. The guide’s sample notes some builds treated this as real-time hours.",
            ["MaxItemsForLootRespawn"] = "A container with more items than this will not receive respawned loot. Use it to spare stocked safehouse containers.",
            ["ConstructionPreventsLootRespawn"] = "true stops loot respawn in buildings where players built or barricaded. Respawn only adds items. It does not wipe a container.",
            ["DropOffWhiteListAfterDeath"] = "true removes a player from the whitelist when they die, so they cannot immediately make another character.",
            ["NoFire"] = "true disables fire except campfires.",
            ["AnnounceDeath"] = "true posts a chat message whenever a player dies.",
            ["MinutesPerPage"] = "In-game minutes required to read one page of a book.",
            ["SaveWorldEveryMinutes"] = "Real-world minutes between saves of loaded map areas. 0 leaves saving to the normal unload behavior.",
            ["PlayerSafehouse"] = "true lets players and admins claim safehouses.",
            ["AdminSafehouse"] = "true lets only admins claim safehouses.",
            ["SafehouseAllowTrepass"] = "true lets non-members enter a safehouse without an invite. The file spells this key Trepass.",
            ["SafehouseAllowFire"] = "true lets fire damage safehouses.",
            ["SafehouseAllowLoot"] = "true lets non-members take items from a safehouse.",
            ["SafehouseAllowRespawn"] = "true respawns a dead member inside a safehouse they belonged to.",
            ["SafehouseDaySurvivedToClaim"] = "In-game days a player must survive before they can claim a safehouse.",
            ["SafeHouseRemovalTime"] = "Real-time hours away before a player is removed from a safehouse they have not visited. The guide’s example is 144.",
            ["AllowDestructionBySledgehammer"] = "true lets players destroy world objects with a sledgehammer.",
            ["KickFastPlayers"] = "true kicks players who move faster than the server thinks is possible. The guide warns it can false-positive.",
            ["ServerPlayerID"] = "Identifies which server a character belongs to, paired with ResetID. A mismatch forces a new character. Back it up before a soft reset.",
            ["RCONPort"] = "Port for remote console (RCON). Do not leave this open to the internet unless you intend to use RCON.",
            ["RCONPassword"] = "Password for RCON. Use a long password if RCON is reachable.",
            ["Password"] = "Password required to join. Leave empty for no join password. This is separate from the admin account password.",
            ["MaxAccountsPerUser"] = "How many different accounts one Steam user may create. 0 means no limit.",
            ["SleepAllowed"] = "true allows the sleep action.",
            ["SleepNeeded"] = "true forces sleep when the character is exhausted.",
            ["SteamPort1"] = "Steam networking port. The guide says to leave this alone.",
            ["SteamPort2"] = "Second Steam networking port. The guide says to leave this alone.",
            ["WorkshopItems"] = "Steam Workshop file ids, separated by semicolons, so the server downloads those mods and maps. Enabling them also requires Mods=.",
            ["SteamScoreboard"] = "Steam names and avatars in the player list. true shows them to everyone, false hides them, admin shows them only to admins.",
            ["SteamVAC"] = "true enables Steam VAC.",
            ["UPnP"] = "true asks the router to forward ports automatically. If that fails, the server falls back to its configured ports. Manual forwarding is more reliable.",
            ["UPnPLeaseTime"] = "How long an automatic port mapping is kept, in seconds. 86400 is 24 hours. The guide says not to change this.",
            ["UPnPZeroLeaseTimeFallback"] = "true retries port mapping with a zero lease if the first attempt fails. The guide says not to change this.",
            ["UPnPForce"] = "true clears existing port mappings before creating new ones. The guide says not to change this.",
            ["CoopServerLaunchTimeout"] = "Seconds to wait while a co-op host starts. Leave this unless co-op startup is failing.",
            ["CoopMasterPingTimeout"] = "Seconds without a ping before a co-op host is treated as gone.",
            ["VoiceEnable"] = "true enables in-game voice chat.",
            ["VoiceComplexity"] = "Voice encoder complexity. Higher costs more CPU.",
            ["VoicePeriod"] = "Voice packet period. Leave the default unless you are tuning voice.",
            ["VoiceSampleRate"] = "Voice sample rate. The guide’s example is 24000.",
            ["VoiceBuffering"] = "Voice jitter buffer size. The guide’s example is 8000.",
            ["VoiceMinDistance"] = "Distance at which voice is still at full volume.",
            ["VoiceMaxDistance"] = "Distance at which voice fades out. The guide’s example is 50.",
            ["Voice3D"] = "true positions voice in the world so direction and distance matter.",
            ["server_browser_announced_ip"] = "IP address advertised to the browser. Leave empty to let the server detect it. Set this if players see the wrong public IP.",
            ["UseTCPForMapDownloads"] = "true downloads map data over TCP instead of the default path.",
            ["PlayerRespawnWithSelf"] = "true lets a player respawn with items from their own previous body.",
            ["PlayerRespawnWithOther"] = "true lets a player respawn with access to another player’s death items, as implemented by that build.",
            ["FastForwardMultiplier"] = "How fast time skips when the server fast-forwards, such as while players sleep. The guide’s example is 40.",
            ["PlayerSaveOnDamage"] = "true writes the player file when they take damage.",
            ["SaveTransactionID"] = "Internal save counter. Leave it alone.",
            ["DisableSafehouseWhenPlayerConnected"] = "true suspends safehouse protection while the owner is online.",
            ["Faction"] = "true enables player factions.",
            ["FactionDaySurvivedToCreate"] = "In-game days a player must survive before they can create a faction.",
            ["FactionPlayersRequiredForTag"] = "Members required before the faction can set a tag.",
            ["AllowTradeUI"] = "true enables the player trading window.",
            ["HoursForWorldItemRemoval"] = "In-game hours before loose world items, including corpses in the guide’s wording, are removed. 0 disables removal.",
            ["WorldItemRemovalList"] = "Item types removed from the ground, separated by commas. Example: Base.Vest,Base.Shirt.",
            ["ItemRemovalListBlacklistToggle"] = "true treats WorldItemRemovalList as a keep-list instead of a delete-list.",
            ["DisableRadioStaff"] = "true blocks the staff radio channel.",
            ["DisableRadioAdmin"] = "true blocks the admin radio channel.",
            ["DisableRadioGM"] = "true blocks the GM radio channel.",
            ["DisableRadioOverseer"] = "true blocks the overseer radio channel.",
            ["DisableRadioModerator"] = "true blocks the moderator radio channel.",
            ["DisableRadioInvisible"] = "true blocks the invisible-staff radio channel.",
        };

        /// <summary>
        /// Older sandbox descriptions, consulted only after both wiki lookups fail. Top-level
        /// options use bare keys, and nested ones are qualified as ZombieLore.Name or
        /// ZombieConfig.Name. These match the names DescribeLua builds from the section and key.
        /// </summary>
        private static readonly Dictionary<string, string> Lua = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Zombies"] = "Population preset. 1 = insane (multiplier 4), 2 = high (2), 3 = normal (1), 4 = low (0.35), 5 = none (0). This drives PopulationMultiplier.",
            ["Distribution"] = "Where zombies spawn. 1 = urban focused, more in towns. 2 = uniform, across the whole map.",
            ["DayLength"] = "Real time per in-game day. 1 = 15 min, 2 = 30 min, 3 = 1 hour, 4 = 2 hours, 5 = 3 hours, 6 = 4 hours, 7 = 5 hours, 8 = 12 hours, 9 = real-time. Respawn hours are in-game hours, so this changes how long they take in real life.",
            ["StartYear"] = "Start year index. 1 is the first year the build offers.",
            ["StartMonth"] = "Start month. 1 = January through 12 = December.",
            ["StartDay"] = "Day of the month the game starts on.",
            ["StartTime"] = "Time of day. 1 = 7 AM, 2 = 9 AM, 3 = 12 PM, 4 = 2 PM, 5 = 5 PM, 6 = 9 PM, 7 = 12 AM, 8 = 2 AM, 9 = 5 AM.",
            ["WaterShut"] = "When water shuts off, as a preset range. 1 = instant, 2 = 0–30 days, 3 = 0–2 months, 4 = 0–6 months, 5 = 0–1 year, 6 = 0–5 years, 7 = 2–6 months, 8 = 6–12 months. WaterShutModifier is the exact day when you set a custom length.",
            ["ElecShut"] = "When electricity shuts off. Same preset scale as WaterShut.",
            ["WaterShutModifier"] = "Exact day the water shuts off. The guide says -1 means instant.",
            ["ElecShutModifier"] = "Exact day the electricity shuts off. The guide says -1 means instant.",
            ["FoodLoot"] = "Food in containers. 1 = extremely rare, 2 = rare, 3 = normal, 4 = common, 5 = abundant.",
            ["WeaponLoot"] = "Weapons in containers. 1 = extremely rare through 5 = abundant.",
            ["OtherLoot"] = "Other loot. 1 = extremely rare through 5 = abundant.",
            ["Temperature"] = "Climate. 1 = very cold, 2 = cold, 3 = normal, 4 = hot, 5 = very hot.",
            ["Rain"] = "Rainfall. 1 = very dry, 2 = dry, 3 = normal, 4 = rainy, 5 = very rainy.",
            ["ErosionSpeed"] = "How fast the world overgrows. 1 = very fast (about 20 days), 2 = fast (50), 3 = normal (100), 4 = slow (200), 5 = very slow (500).",
            ["XpMultiplier"] = "Skill XP rate. 1.0 is standard. The guide’s sample server used 10.",
            ["Farming"] = "Crop growth speed. 1 = very fast, 2 = fast, 3 = normal, 4 = slow, 5 = very slow.",
            ["StatsDecrease"] = "How fast hunger, thirst, and fatigue drop. 1 = very fast through 5 = very slow.",
            ["NatureAbundance"] = "Fishing and foraging yield. 1 = very poor, 2 = poor, 3 = normal, 4 = abundant, 5 = very abundant.",
            ["Alarm"] = "How often houses have alarms. 1 = never, 2 = extremely rare, 3 = rare, 4 = sometimes, 5 = often, 6 = very often.",
            ["LockedHouses"] = "How often houses are locked. Same 1–6 scale as Alarm, from never to very often.",
            ["StarterKit"] = "true gives new characters a small kit in their bag.",
            ["Nutrition"] = "true enables the nutrition system.",
            ["FoodRotSpeed"] = "How fast food spoils. 1 = very fast through 5 = very slow.",
            ["FridgeFactor"] = "How well fridges preserve food. 1 = very low through 5 = very high.",
            ["LootRespawn"] = "Container loot respawn on the in-game clock. 1 = none, 2 = every day, 3 = every week, 4 = every month, 5 = every two months.",
            ["TimeSinceApo"] = "Months since the apocalypse at start. Affects erosion and how old food is. 1 = one month, up to 12.",
            ["PlantResilience"] = "Crop resistance to disease and weather. 1 = very low through 5 = very high.",
            ["PlantAbundance"] = "How much crops yield. 1 = very poor through 5 = very abundant.",
            ["EndRegen"] = "How fast endurance returns. 1 = very fast through 5 = very slow.",
            ["Helicopter"] = "How often the helicopter event happens. 1 = never, 2 = once, 3 = sometimes, 4 = often.",
            ["MetaEvent"] = "Distant gunshots and similar zombie-attracting events. 1 = never, 2 = sometimes, 3 = often.",
            ["SleepingEvent"] = "Night events while the player sleeps. 1 = never, 2 = sometimes, 3 = often.",
            ["GeneratorSpawning"] = "How often generators appear. 1 = very low through 5 = very high.",
            ["GeneratorFuelConsumption"] = "Fuel used by generators. 0 means none. The guide lists a maximum of 100, with 1.0 as a normal rate.",
            ["SurvivorHouseChance"] = "Chance of story houses: burnt buildings, stashes, dead survivors. 1 = never through 6 = very often.",
            ["AnnotatedMapChance"] = "How often a map is already marked. 1 = never through 6 = very often.",
            ["CharacterFreePoints"] = "Extra trait points at character creation.",
            ["ConstructionBonusPoints"] = "Strength of player-built structures. 1 = very low through 5 = very high.",
            ["NightDarkness"] = "How dark night looks. 1 = pitch black, 2 = dark, 3 = normal, 4 = bright.",
            ["InjurySeverity"] = "How hard injuries hit and how long they take to heal. 1 = low, 2 = normal, 3 = high.",
            ["BoneFracture"] = "true allows broken bones. false disables fractures.",
            ["HoursForCorpseRemoval"] = "In-game hours before zombie corpses are removed. -1 keeps them.",
            ["DecayingCorpseHealthImpact"] = "Health and mood effect of nearby corpses. 1 = none, 2 = low, 3 = normal, 4 = high.",
            ["BloodLevel"] = "Blood shown from injuries and kills. 1 = none, 2 = low, 3 = normal, 4 = high, 5 = ultra gore.",
            ["ClothingDegradation"] = "How fast clothes get damaged and dirty. 1 = disabled, 2 = slow, 3 = normal, 4 = fast.",
            ["FireSpread"] = "true lets fire spread. false stops spread.",
            ["DaysForRottenFoodRemoval"] = "In-game days before rotten food is removed from the map. -1 never removes it.",
            ["ZombieLore.Speed"] = "Zombie speed. 1 = sprinters, 2 = fast shamblers, 3 = shamblers, 4 = random.",
            ["ZombieLore.Strength"] = "Zombie strength. 1 = superhuman, 2 = normal, 3 = weak, 4 = random.",
            ["ZombieLore.Toughness"] = "Hits needed to kill a zombie. 1 = tough, 2 = normal, 3 = fragile, 4 = random.",
            ["ZombieLore.Transmission"] = "How infection spreads. 1 = blood and saliva, 2 = everyone is already infected, 3 = none (a later comment treats 3 as the off switch).",
            ["ZombieLore.Mortality"] = "Time from infection to death. 1 = instant, 2 = 0–30 seconds, 3 = 0–1 minute, 4 = 0–12 hours, 5 = 2–3 days, 6 = 1–2 weeks, 7 = never.",
            ["ZombieLore.Reanimate"] = "Delay before a corpse stands back up. 1 = instant, 2 = 0–30 seconds, 3 = 0–1 minute, 4 = 0–12 hours, 5 = 2–3 days, 6 = 1–2 weeks.",
            ["ZombieLore.Cognition"] = "How well zombies navigate. 1 = navigate and use doors, 2 = navigate, 3 = basic navigation, 4 = random.",
            ["ZombieLore.Memory"] = "How long a zombie remembers where you were. 1 = long, 2 = normal, 3 = short, 4 = none.",
            ["ZombieLore.Decomp"] = "How decomposition changes zombies. 1 = slow and they weaken, 2 = slow, 3 = they weaken, 4 = no effect.",
            ["ZombieLore.Sight"] = "Zombie vision. 1 = eagle, 2 = normal, 3 = poor.",
            ["ZombieLore.Hearing"] = "Zombie hearing. 1 = pinpoint, 2 = normal, 3 = poor.",
            ["ZombieLore.Smell"] = "Zombie smell. 1 = bloodhound, 2 = normal, 3 = poor. A 2022 comment says some later builds dropped the poor option.",
            ["ZombieLore.ThumpNoChasing"] = "true lets zombies that have not seen or heard you still attack doors and player construction while roaming.",
            ["ZombieLore.ThumpOnConstruction"] = "true lets zombies damage player-built structures.",
            ["ZombieLore.ActiveOnly"] = "When zombies are active. 1 = day and night, 2 = night, 3 = day. Inactive zombies are slower and chase less.",
            ["ZombieConfig.PopulationMultiplier"] = "Overall zombie count. The guide lists minimum 0, maximum 4, default 1. The Zombies preset overwrites the usual meaning of this.",
            ["ZombieConfig.PopulationStartMultiplier"] = "Fraction of the population present on day one. It ramps up afterward. Minimum 0, maximum 4, default 1.",
            ["ZombieConfig.PopulationPeakMultiplier"] = "Population on the peak day and after. Minimum 0, maximum 4, default 1. The guide’s sample uses 1.5.",
            ["ZombieConfig.PopulationPeakDay"] = "Day the population reaches its peak. Minimum 1, maximum 365, default 28.",
            ["ZombieConfig.RespawnHours"] = "In-game hours before zombies may respawn in a cell. 0 disables respawn. Default 72. With a 1-hour day, 72 in-game hours is about 3 real hours.",
            ["ZombieConfig.RespawnUnseenHours"] = "In-game hours a chunk must stay unseen before zombies respawn there. Default 16.",
            ["ZombieConfig.RespawnMultiplier"] = "Fraction of a cell’s desired population that can return each respawn interval. Default 0.1, maximum 1.",
            ["ZombieConfig.RedistributeHours"] = "In-game hours before zombies walk toward empty parts of the same cell. 0 disables migration. Default 12.",
            ["ZombieConfig.FollowSoundDistance"] = "How far a zombie walks toward the last sound. Default 100, range about 10 to 1000.",
            ["ZombieConfig.RallyGroupSize"] = "Idle group size. 0 stops groups. Groups do not form in buildings or forests. Default 20.",
            ["ZombieConfig.RallyTravelDistance"] = "How far zombies walk to form an idle group. Default 20, range about 5 to 50.",
            ["ZombieConfig.RallyGroupSeparation"] = "Distance kept between groups. Default 15, range about 5 to 25.",
            ["ZombieConfig.RallyGroupRadius"] = "How close members stay to the group leader. Default 3, range about 1 to 10.",
        };
    }
}
