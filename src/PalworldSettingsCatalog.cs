/*
 * Holds the fixed list of settings that the server settings file can contain. Each entry has a
 * group name, a file key, a display label, help text, a value kind, default text, and optional
 * choices and numeric bounds. A private helper turns each argument list into a field record. A
 * builder collects every record into one array in source order. A static property builds that
 * array once and hands the same list to every caller, so nothing changes after initialization and
 * no call order is needed beyond reading the property.
 */
namespace DorroZo;

// Every field of PalWorldSettings.ini, with its group, label, help text, kind and default.
static class PalworldSettingsCatalog
{
    /// <summary>
    /// Passes its arguments unchanged to the field constructor, so each catalog entry fits on one
    /// line. The choices, min and max parameters default to null, meaning no fixed choice list and
    /// no lower or upper bound. Because choices comes before min, a numeric entry must pass null in
    /// that slot by position. The max players entry, (..., "32", null, 1, 128), sets min 1 and max
    /// 128 with no choices. The guild size entry, (..., "20", null, 1), sets only min 1 and leaves
    /// max null, so it has no upper bound.
    /// </summary>
    static PalField F(string group, string key, string label, string help, PalValueKind kind,
        string fallback, string[]? choices = null, double? min = null, double? max = null)
        => new(group, key, label, help, kind, fallback, choices, min, max);

    /// <summary>
    /// Builds the array with a collection expression, keeping entries in source order. Groups are
    /// plain strings and their entries are not contiguous: after the Server, Features, Balance and
    /// Performance blocks, a final block adds more Features, Server, Balance and Performance
    /// entries. Code that shows fields by group must therefore group on the string, not on
    /// position. Defaults are stored as file text, not typed values: floats carry six decimals
    /// ("1.000000"), booleans are "True" or "False", and list kinds keep their parentheses, such as
    /// "()" for an empty technology list. The physics item count takes min -1 so its default of -1
    /// stays in range.
    /// </summary>
    static PalField[] Build() => [
        // ---- Server ----
        F("Server", "ServerName", "Server name", "Name players see in Community Servers.", PalValueKind.Text, "Default Palworld Server"),
        F("Server", "ServerDescription", "Description", "Server description.", PalValueKind.Text, ""),
        F("Server", "AdminPassword", "Admin password", "Password used to get admin privileges. In game, type /AdminPassword and then this password.", PalValueKind.Text, ""),
        F("Server", "ServerPassword", "Server password", "Password required to log in. Leave blank for an open server.", PalValueKind.Text, ""),
        F("Server", "ServerPlayerMaxNum", "Max players", "Maximum number of players who can join. The dedicated server's usual cap is 32.", PalValueKind.Int, "32", null, 1, 128),
        F("Server", "PublicIP", "Public IP", "Community Servers: the external address. Leave blank and the server detects it. This does not change the address the server listens on.", PalValueKind.Text, ""),
        F("Server", "PublicPort", "Public port", "Community Servers: the external port. This does not change the port the server listens on. The listen port is the game port on the Install page.", PalValueKind.Int, "8211", null, 1, 65535),
        F("Server", "bAllowClientMod", "Allow modded clients", "Allow players with mods enabled to join.", PalValueKind.Bool, "True"),
        F("Server", "bIsShowJoinLeftMessage", "Join and leave messages", "Show in-game messages when players join or leave.", PalValueKind.Bool, "True"),
        F("Server", "bIsUseBackupSaveData", "World backups", "Keep rolling world backups. This increases disk use. The server stores 5 saves about 30 seconds apart, 6 about 10 minutes apart, 12 hourly, and 7 daily.", PalValueKind.Bool, "True"),
        F("Server", "bEnableBuildingPlayerUIdDisplay", "Show builder ID", "Show the creator's player ID on structures.", PalValueKind.Bool, "False"),
        F("Server", "ChatPostLimitPerMinute", "Chat limit", "Maximum chat messages per minute.", PalValueKind.Int, "30", null, 0, 1000),
        F("Server", "CrossplayPlatforms", "Crossplay platforms", "Platforms allowed to connect. Default (Steam,Xbox,PS5,Mac). AllowConnectPlatform is unused; this list replaces it.", PalValueKind.List, "(Steam,Xbox,PS5,Mac)"),
        F("Server", "LogFormatType", "Log format", "Text or Json.", PalValueKind.Choice, "Text", new[] { "Text", "Json" }),
        F("Server", "RCONEnabled", "RCON", "Enable RCON. Pocketpair has marked RCON to be removed. The REST API replaces it. Keep RCON on your own network.", PalValueKind.Bool, "False"),
        F("Server", "RCONPort", "RCON port", "Port used for RCON.", PalValueKind.Int, "25575", null, 1, 65535),
        F("Server", "RESTAPIEnabled", "REST API", "Enable the REST API. Solvirel turns this on when it starts the server so save, stop, and player commands work. The port is not opened in the firewall. Keep it on your own network.", PalValueKind.Bool, "False"),
        F("Server", "RESTAPIPort", "REST API port", "Listening port for the REST API.", PalValueKind.Int, "8212", null, 1, 65535),

        // ---- Features ----
        F("Features", "bEnableFastTravel", "Fast travel", "Enable fast travel.", PalValueKind.Bool, "True"),
        F("Features", "bEnableFastTravelOnlyBaseCamp", "Fast travel between bases", "Restrict fast travel to bases.", PalValueKind.Bool, "False"),
        F("Features", "bIsStartLocationSelectByMap", "Choose start on the map", "Let players choose their starting location.", PalValueKind.Bool, "False"),
        F("Features", "bExistPlayerAfterLogout", "Sleep on logout", "A player who logs out stays in the world, sleeping where they stood.", PalValueKind.Bool, "False"),
        F("Features", "bShowPlayerList", "Player list", "Show the player list on the ESC menu.", PalValueKind.Bool, "False"),
        F("Features", "bEnableVoiceChat", "Voice chat", "Enable in-game voice chat.", PalValueKind.Bool, "False"),
        F("Features", "VoiceChatMaxVolumeDistance", "Voice full-volume distance", "Distance at which voice chat volume stays full.", PalValueKind.Float, "3000.000000", null, 0, null),
        F("Features", "VoiceChatZeroVolumeDistance", "Voice silence distance", "Distance at which voice chat volume reaches zero.", PalValueKind.Float, "15000.000000", null, 0, null),
        F("Features", "bEnableInvaderEnemy", "Invaders", "Enable invaders.", PalValueKind.Bool, "True"),
        F("Features", "bAllowEnemyCampSpawnNearBaseCamp", "Enemy camps near bases", "Allow enemy camps to spawn near player bases.", PalValueKind.Bool, "False"),
        F("Features", "bBuildAreaLimit", "Building limits near landmarks", "Prevent building near structures such as fast-travel points.", PalValueKind.Bool, "False"),
        F("Features", "bInvisibleOtherGuildBaseCampAreaFX", "Hide other base boundaries", "Base area boundaries. False shows other players' base areas.", PalValueKind.Bool, "False"),
        F("Features", "bHardcore", "Hardcore", "Players cannot respawn after death.", PalValueKind.Bool, "False"),
        F("Features", "bCharacterRecreateInHardcore", "New character in Hardcore", "Allow a new character after death in Hardcore.", PalValueKind.Bool, "False"),
        F("Features", "bIsPvP", "PvP", "Enable PvP.", PalValueKind.Bool, "False"),
        F("Features", "bDisplayPvPItemNumOnWorldMap_BaseCamp", "PvP items at bases", "Show, on the map, how many PvP-only items each base holds.", PalValueKind.Bool, "False"),
        F("Features", "bDisplayPvPItemNumOnWorldMap_Player", "PvP items on players", "Show player locations and how many PvP-only items they carry.", PalValueKind.Bool, "False"),
        F("Features", "bAllowGlobalPalboxExport", "Global Palbox save", "Allow saving Pals to the Global Palbox.", PalValueKind.Bool, "True"),
        F("Features", "bAllowGlobalPalboxImport", "Global Palbox load", "Allow loading Pals from the Global Palbox.", PalValueKind.Bool, "False"),
        F("Features", "bAllowEnhanceStat_Health", "Stat: Health", "Allow stat points in Health.", PalValueKind.Bool, "True"),
        F("Features", "bAllowEnhanceStat_Attack", "Stat: Attack", "Allow stat points in Attack.", PalValueKind.Bool, "True"),
        F("Features", "bAllowEnhanceStat_Stamina", "Stat: Stamina", "Allow stat points in Stamina.", PalValueKind.Bool, "True"),
        F("Features", "bAllowEnhanceStat_Weight", "Stat: Carry weight", "Allow stat points in Carry Weight.", PalValueKind.Bool, "True"),
        F("Features", "bAllowEnhanceStat_WorkSpeed", "Stat: Work speed", "Allow stat points in Work Speed.", PalValueKind.Bool, "True"),
        F("Features", "bAutoResetGuildNoOnlinePlayers", "Reset empty guilds", "When no guild member logs in, delete that guild's structures and base Pals.", PalValueKind.Bool, "False"),
        F("Features", "AutoResetGuildTimeNoOnlinePlayers", "Empty guild hours", "How long a guild must stay offline before that reset. Ignored while reset empty guilds is off.", PalValueKind.Float, "72.000000", null, 0, null),
        F("Features", "RandomizerType", "Pal spawn randomizer", "None leaves spawns alone. Region randomizes each region. All randomizes the whole island.", PalValueKind.Choice, "None", new[] { "None", "Region", "All" }),
        F("Features", "RandomizerSeed", "Randomizer seed", "Seed used when a randomizer mode is on.", PalValueKind.Text, ""),
        F("Features", "bIsRandomizerPalLevelRandom", "Fully random Pal levels", "On: wild Pal levels are fully random. Off: levels stay inside each area's range.", PalValueKind.Bool, "False"),

        // ---- Balance ----
        F("Balance", "DayTimeSpeedRate", "Day speed", "Daytime progression speed. 1 is normal.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "NightTimeSpeedRate", "Night speed", "Nighttime progression speed. 1 is normal.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "ExpRate", "EXP rate", "EXP gain multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalCaptureRate", "Capture rate", "Capture rate multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalSpawnNumRate", "Pal spawn rate", "Pal spawn rate. Higher values cost more performance.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalEggDefaultHatchingTime", "Huge egg hours", "Hours to hatch a Huge Egg. Other eggs take time as well.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "CollectionDropRate", "Gathering yield", "Gatherable item multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "CollectionObjectHpRate", "Gathering object health", "Health multiplier for gatherable objects.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "CollectionObjectRespawnSpeedRate", "Gathering respawn", "Gatherable object respawn interval.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "EnemyDropItemRate", "Enemy drops", "Dropped item quantity multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "EquipmentDurabilityDamageRate", "Durability loss", "Equipment durability loss multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "ItemWeightRate", "Item weight", "Item weight multiplier.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "ItemCorruptionMultiplier", "Item corruption", "How fast items corrupt.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "MonsterFarmActionSpeedRate", "Ranch speed", "Item production speed from grazing.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "FishingDifficultyRate", "Fishing difficulty", "Fishing difficulty, from 0.1 to 1.0.", PalValueKind.Float, "1.000000", null, 0.1, 1.0),
        F("Balance", "SupplyDropSpan", "Supply drop minutes", "Minutes between meteorite and supply drops.", PalValueKind.Int, "180", null, 1, null),
        F("Balance", "DeathPenalty", "Death penalty", "None drops nothing. Item drops items except equipment. ItemAndEquipment drops all items. All drops items and every Pal on the team.", PalValueKind.Choice, "Item", new[] { "None", "Item", "ItemAndEquipment", "All" }),
        F("Balance", "bPalLost", "Lose Pals on death", "Pals are lost permanently on death.", PalValueKind.Bool, "False"),
        F("Balance", "BlockRespawnTime", "Respawn cooldown", "Seconds before a player can respawn after death.", PalValueKind.Float, "5.000000", null, 0, null),
        F("Balance", "RespawnPenaltyDurationThreshold", "Respawn penalty window", "Survival time, in seconds, that decides whether the next death uses the longer cooldown.", PalValueKind.Float, "0.000000", null, 0, null),
        F("Balance", "RespawnPenaltyTimeScale", "Respawn penalty scale", "Multiplier applied to the respawn cooldown.", PalValueKind.Float, "2.000000", null, 0, null),
        F("Balance", "PalDamageRateAttack", "Pal damage dealt", "Damage dealt by Pals.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalDamageRateDefense", "Pal damage taken", "Damage taken by Pals.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerDamageRateAttack", "Player damage dealt", "Damage dealt by players.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerDamageRateDefense", "Player damage taken", "Damage taken by players.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalStomachDecreaceRate", "Pal hunger", "How fast Pal hunger drops.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalStaminaDecreaceRate", "Pal stamina", "How fast Pal stamina drops.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalAutoHPRegeneRate", "Pal health regen", "Pal natural health regeneration.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PalAutoHpRegeneRateInSleep", "Pal sleep regen", "Pal health regeneration while sleeping in the Palbox.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerStomachDecreaceRate", "Player hunger", "How fast player hunger drops.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerStaminaDecreaceRate", "Player stamina", "How fast player stamina drops.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerAutoHPRegeneRate", "Player health regen", "Player natural health regeneration.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "PlayerAutoHpRegeneRateInSleep", "Player sleep regen", "Player health regeneration while sleeping.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "BuildObjectDamageRate", "Building damage", "Damage dealt to buildings.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "BuildObjectDeteriorationDamageRate", "Building decay", "How fast buildings decay.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "GuildPlayerMaxNum", "Guild size", "Maximum players in a guild.", PalValueKind.Int, "20", null, 1),
        F("Balance", "GuildRejoinCooldownMinutes", "Guild rejoin cooldown", "Minutes before a player can rejoin a guild.", PalValueKind.Int, "0", null, 0),
        F("Balance", "DenyTechnologyList", "Disabled technologies", "Technology IDs to turn off, for example (\"PALBOX\",\"RepairBench\").", PalValueKind.List, "()"),
        F("Balance", "bAdditionalDropItemWhenPlayerKillingInPvPMode", "PvP kill drop", "Drop a special item when a player is killed in PvP.", PalValueKind.Bool, "False"),
        F("Balance", "AdditionalDropItemWhenPlayerKillingInPvPMode", "PvP drop item", "Item ID dropped on a PvP kill. The usual drop is the Champion's Emblem.", PalValueKind.Text, "PlayerDropItem"),
        F("Balance", "AdditionalDropItemNumWhenPlayerKillingInPvPMode", "PvP drop amount", "How many of that item drop.", PalValueKind.Int, "1", null, 0, null),

        // ---- Performance ----
        F("Performance", "BaseCampMaxNum", "Bases on the server", "Total number of bases across the server.", PalValueKind.Int, "128", null, 0, null),
        F("Performance", "BaseCampMaxNumInGuild", "Bases per guild", "Maximum bases per guild. The game allows up to 10. Raising it costs more processing.", PalValueKind.Int, "4", null, 0, 10),
        F("Performance", "BaseCampWorkerMaxNum", "Pals per base", "Maximum Pals working at one base, up to 50. Raising it costs more processing.", PalValueKind.Int, "15", null, 1, 50),
        F("Performance", "MaxBuildingLimitNum", "Building cap", "Per-player structure cap. 0 means no cap.", PalValueKind.Int, "0", null, 0, null),
        F("Performance", "ItemContainerForceMarkDirtyInterval", "Container resync", "Seconds between forced resyncs while a container window is open.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Performance", "PhysicsActiveDropItemMaxNum", "Physics dropped items", "How many dropped items can use physics. -1 leaves the game's own cap.", PalValueKind.Int, "-1", null, -1),
        F("Performance", "ServerReplicatePawnCullDistance", "Pal sync distance", "How far from players, in centimetres, Pals stay in sync. 5000 to 15000.", PalValueKind.Float, "15000.000000", null, 5000, 15000),

        // Present in the shipped file, mostly not described by Pocketpair.
        F("Features", "bEnablePlayerToPlayerDamage", "Player damage", "Players can hurt other players. One of the three switches PvP needs.", PalValueKind.Bool, "False"),
        F("Features", "bEnableDefenseOtherGuildPlayer", "Pals defend the base", "Base Pals attack players from other guilds. One of the three switches PvP needs.", PalValueKind.Bool, "False"),
        F("Features", "bEnableFriendlyFire", "Friendly fire", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "False"),
        F("Features", "bCanPickupOtherGuildDeathPenaltyDrop", "Pick up other guild drops", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "False"),
        F("Features", "bEnableNonLoginPenalty", "Offline penalty", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "True"),
        F("Features", "EnablePredatorBossPal", "Predator boss", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "True"),
        F("Features", "bEnableAimAssistPad", "Aim assist, controller", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "True"),
        F("Features", "bEnableAimAssistKeyboard", "Aim assist, keyboard", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "False"),
        F("Features", "bActiveUNKO", "UNKO", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "False"),
        F("Features", "bIsMultiplay", "Multiplay", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "False"),
        F("Server", "Difficulty", "Difficulty", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Choice, "None", new[] { "None" }),
        F("Server", "CoopPlayerMaxNum", "Co-op players", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "4", null, 1),
        F("Server", "Region", "Region", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Text, ""),
        F("Server", "bUseAuth", "Auth", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Bool, "True"),
        F("Server", "BanListURL", "Ban list URL", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Text, "https://b.palworldgame.com/api/banlist.txt"),
        F("Balance", "WorkSpeedRate", "Work speed", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "AutoSaveSpan", "Autosave span", "Not described by Pocketpair. A host guide treats this as the autosave interval. That meaning is unverified.", PalValueKind.Float, "30.000000", null, 0, null),
        F("Balance", "BuildObjectHpRate", "Building health", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Balance", "DropItemMaxNum", "Dropped items", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "3000", null, 0, null),
        F("Balance", "DropItemMaxNum_UNKO", "UNKO drops", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "100", null, 0, null),
        F("Balance", "DropItemAliveMaxHours", "Dropped item hours", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Performance", "MaxBuildingLimitNumPerPlayer", "Buildings per player", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "0", null, 0, null),
        F("Performance", "BuildingNameDisplayCacheTTLSeconds", "Builder name cache", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "60", null, 0, null),
        F("Performance", "MaxGuildsPerFrame", "Guilds per frame", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "10", null, 0, null),
        F("Performance", "PlayerDataPalStorageUpdateCheckTickInterval", "Palbox check interval", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Float, "1.000000", null, 0, null),
        F("Performance", "AutoTransferMasterCheckIntervalSeconds", "Master check seconds", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Float, "3600.000000", null, 0, null),
        F("Performance", "AutoTransferMasterThresholdDays", "Master transfer days", "Not described by Pocketpair. Present in the shipped settings file.", PalValueKind.Int, "14", null, 0, null),
    ];

    /// <summary>
    /// Set from Build when the type's static state is initialized, so the entries are built once
    /// per process and every read returns that same list. The property has no setter, so it cannot
    /// be pointed at another list afterwards. Exposing the array as a read-only list limits callers
    /// to indexing and enumeration through this property.
    /// </summary>
    public static IReadOnlyList<PalField> Fields { get; } = Build();
}
