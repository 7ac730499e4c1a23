/*
 * Builds pick lists of item and vehicle ids by scanning the installed game's generated script
 * files, and carries a fixed catalogue of console commands. Load finds the scripts folder through
 * FindScripts. FindScripts walks SteamLibraries, which starts from the install paths that
 * SteamInstalls reads from the registry. Each scan result is cached in a static field once a scan
 * has found the scripts folder, so later calls return the same list. The command catalogue is
 * built once by Build when the class is initialised and is exposed through All.
 */
using System.Text.RegularExpressions;

namespace DorroZo;

/// <summary>
/// Knows about the game's item and vehicle scripts and its console commands.
///
/// The scripts come straight off the disk, so the lists grow with whatever mods are
/// actually installed and can never name anything that is not really there.
/// The console commands are the opposite case: a fixed, small, documented set,
/// so they are carried here as data.
/// </summary>
internal static class ServerCommands {
    /// <summary>
    /// Cache for Items(). It stays null until a scan finds the scripts folder, so a missing install
    /// is searched for again on the next call.
    /// </summary>
    private static List<ScriptChoice>? _items;
    /// <summary>
    /// Cache for Vehicles(). Load stores into it for any keyword other than "item".
    /// </summary>
    private static List<ScriptChoice>? _vehicles;

    /// <summary>Items and weapons, for pickers that feed additem and removeitem.</summary>
    public static IReadOnlyList<ScriptChoice> Items() => Load("item", "items", "weapons");

    /// <summary>Vehicle scripts, for the addvehicle picker.</summary>
    public static IReadOnlyList<ScriptChoice> Vehicles() => Load("vehicle", "vehicles");

    /// <summary>
    /// Scans every .txt file under scripts\generated\&lt;folder&gt;, subfolders included, for
    /// blocks that begin with `&lt;keyword&gt; Name` and end at the next line starting with }. Each
    /// block becomes a ScriptChoice whose Id is Module.Name. The keyword picks both the header word
    /// and which cache is used.
    /// </summary>
    private static IReadOnlyList<ScriptChoice> Load(string keyword, params string[] folders) {
        // A cached list is returned as it is, and the keyword decides which cache applies.
        if (keyword == "item" && _items is not null) return _items;
        if (keyword == "vehicle" && _vehicles is not null) return _vehicles;

        var found = new List<ScriptChoice>();
        var scripts = FindScripts();
        // If no scripts folder is found, an empty list is returned and nothing is cached, so the
        // next call searches again.
        if (scripts is null) return found;

        // `item Axe {` declares an id inside the current module, and a script can hold several.
        var header = new Regex("^" + keyword + @"\s+([A-Za-z0-9_.]+)\b", RegexOptions.IgnoreCase);

        // Missing folders are skipped. For items, the items and weapons folders feed one merged
        // result.
        foreach (var folder in folders) {
            var dir = Path.Combine(scripts, "generated", folder);
            if (!Directory.Exists(dir)) continue;

            foreach (var file in Directory.EnumerateFiles(dir, "*.txt", SearchOption.AllDirectories)) {
                // Every file starts in module Base until a `module X` line says otherwise, so ids
                // from files without a module line get the Base. prefix.
                string module = "Base";
                string? current = null;
                string? displayName = null;

                foreach (var raw in File.ReadLines(file)) {
                    // Trimming lets indented headers, keys and closing braces match the ^-anchored
                    // patterns below.
                    string line = raw.Trim();

                    var mod = Regex.Match(line, @"^module\s+([A-Za-z0-9_]+)");
                    // A module line is taken even inside an open block, and it switches the prefix
                    // for everything after it in this file.
                    if (mod.Success) { module = mod.Groups[1].Value; continue; }

                    // Outside a block only a header line matters and every other line is skipped.
                    // For example, `item Axe` opens a block named Axe and clears any DisplayName
                    // left over.
                    if (current is null) {
                        var start = header.Match(line);
                        if (start.Success && !line.StartsWith("template ", StringComparison.OrdinalIgnoreCase)) {
                            current = start.Groups[1].Value;
                            displayName = null;
                        }
                        continue;
                    }

                    // Inside a block the value runs to the first comma, and then spaces and quotes
                    // are trimmed: `DisplayName = "Fire Axe",` gives Fire Axe. A later DisplayName
                    // line in the same block replaces an earlier one.
                    var dn = Regex.Match(line, @"^DisplayName\s*=\s*([^,]+)");
                    if (dn.Success) displayName = dn.Groups[1].Value.Trim().Trim('"');

                    // Any line starting with } closes the open block, and the id is built from the
                    // module current at that point.
                    if (line.StartsWith('}')) {
                        string id = module + "." + current;
                        // Example: module Base, item Axe and DisplayName Fire Axe give the label
                        // "Fire Axe  —  Base.Axe". With no DisplayName, or one equal to Axe
                        // ignoring case, the label is just Base.Axe.
                        string label = string.IsNullOrWhiteSpace(displayName) || displayName.Equals(current, StringComparison.OrdinalIgnoreCase)
                            ? id
                            : displayName + "  —  " + id;
                        found.Add(new ScriptChoice { Id = id, Label = label });
                        current = null;
                        displayName = null;
                    }
                }
            }
        }

        // Sorting is by the shown label, ignoring case, so entries with a display name are ordered
        // by that name rather than by their id.
        found.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        if (keyword == "item") _items = found; else _vehicles = found;
        return found;
    }

    /// <summary>
    /// Locates the game's scripts folder by reading Steam's own library index.
    /// </summary>
    private static string? FindScripts() {
        // Libraries are tried in the order SteamLibraries yields them, and the first one that
        // holds the game's scripts folder wins.
        foreach (var library in SteamLibraries()) {
            var path = Path.Combine(library, "steamapps", "common", "ProjectZomboid", "media", "scripts");
            if (Directory.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Yields each install folder, then every library path listed in that install's
    /// steamapps\libraryfolders.vdf. It skips any path already yielded, comparing without regard to
    /// case. Because it is lazy, reading stops as soon as FindScripts has a match.
    /// </summary>
    private static IEnumerable<string> SteamLibraries() {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var steam in SteamInstalls()) {
            if (seen.Add(steam)) yield return steam;
            var library = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(library)) continue;
            // Picks every `"path" "..."` pair out of the whole file text.
            foreach (Match match in Regex.Matches(File.ReadAllText(library), @"""path""\s+""([^""]+)""")) {
                // The file writes each backslash doubled. This turns each doubled backslash back
                // into one and forward slashes into backslashes, so D:\\Games\\Steam becomes
                // D:\Games\Steam.
                var path = match.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\');
                if (path.Length > 0 && seen.Add(path)) yield return path;
            }
        }
    }

    /// <summary>
    /// Reads InstallPath from the 64-bit and then the 32-bit registry view, trying both the
    /// WOW6432Node and the plain subkey in each. The same path can therefore come out several
    /// times, and SteamLibraries drops the repeats. The per-user SteamPath comes last.
    /// </summary>
    private static IEnumerable<string> SteamInstalls() {
        const string RelativePath = @"SOFTWARE\Valve\Steam";
        const string WowRelativePath = @"SOFTWARE\WOW6432Node\Valve\Steam";
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
            // Each base key and subkey is disposed when the iterator leaves its scope, including
            // when the caller stops enumerating early.
            using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            foreach (var relative in new[] { WowRelativePath, RelativePath }) {
                using var key = local.OpenSubKey(relative);
                if (key?.GetValue("InstallPath") is string path && path.Length > 0) yield return path;
            }
        }

        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        // This value uses forward slashes, so they are turned into backslashes to match the form
        // of the other paths.
        if (user?.GetValue("SteamPath") is string userPath && userPath.Length > 0)
            yield return userPath.Replace('/', '\\');
    }

    // --- the wiki's server command list, carried as data -------------------

    /// <summary>
    /// Every command from the project wiki, in the order the wiki lists them.
    /// The {user}, {item} and {count} markers in a Template stand for the
    /// selected player, script and count.
    ///
    /// The wiki introduces createhorde2 and removezombies without giving their
    /// arguments (it marks them unfinished), so their Description says to ask the
    /// server's own `help` instead of guessing.
    /// </summary>
    private static List<ConsoleCommand> Build() {
        // Build runs once, from the static initializer of All, when the class is first used.
        // Inside Build the Items and Vehicles constants hide the public methods of the same names.
        const string World = "World", Players = "Players", Items = "Items", Weather = "Weather", Server = "Server", Safehouse = "Safehouse", Vehicles = "Vehicles", Scripts = "Scripts";
        // Syntax is the sample shown to the user, and Template is the text whose {user}, {item}
        // and {count} markers get filled. Where the two strings are equal, the command has no
        // markers. In this list each template holding {user} has user: true, and each holding
        // {count} has count: true. Each holding {item} names its picker: Item for additem and
        // removeitem, and Vehicle for addvehicle.
        return new List<ConsoleCommand> {
            // Server
            Cmd(Server, "help", "List every command, or the help line for one command.", "help", "help"),
            Cmd(Server, "help one command", "Show the server's own help for a command.", "help \"additem\"", "help \"additem\"", picker: CommandPicker.None),
            Cmd(Server, "quit", "Save the world and stop the server.", "quit", "quit"),
            Cmd(Server, "save", "Save the current world without stopping.", "save", "save"),
            Cmd(Server, "players", "List the players who are connected right now.", "players", "players"),
            Cmd(Server, "showoptions", "Show the current server options and their values.", "showoptions", "showoptions"),
            Cmd(Server, "changeoption", "Change one server option.", "changeoption optionName \"newValue\"", "changeoption optionName \"newValue\"", picker: CommandPicker.None),
            Cmd(Server, "reloadoptions", "Reload ServerOptions.ini and send the options to clients.", "reloadoptions", "reloadoptions"),
            Cmd(Server, "servermsg", "Send a message to every connected player.", "servermsg \"My Message\"", "servermsg \"My Message\"", picker: CommandPicker.None),
            Cmd(Server, "stats", "Write or clear server statistics. Target is none, file, console, or all.", "stats file 10", "stats file 10"),
            Cmd(Server, "log", "Set a log type and level. Levels: Trace, Debug, General, Warning, Error.", "log \"General\" \"Debug\"", "log \"General\" \"Debug\""),
            Cmd(Server, "checkModsNeedUpdate", "Check whether a workshop mod has an update. The answer is written to the log.", "checkModsNeedUpdate", "checkModsNeedUpdate"),

            // Players
            Cmd(Players, "adduser", "Add a user to a whitelisted server.", "adduser \"username\" \"password\"", "adduser \"{user}\" \"password\"", user: true),
            Cmd(Players, "setpassword", "Change a user's password.", "setpassword \"username\" \"newpassword\"", "setpassword \"{user}\" \"newpassword\"", user: true),
            Cmd(Players, "setaccesslevel", "Set a player's access. Levels: user, priority, observer, gm, moderator, admin.", "setaccesslevel \"username\" \"moderator\"", "setaccesslevel \"{user}\" \"moderator\"", user: true),
            Cmd(Players, "kickuser", "Kick a user. -r adds a reason.", "kickuser \"username\" -r \"reason\"", "kickuser \"{user}\" -r \"reason\"", user: true),
            Cmd(Players, "banuser", "Ban a user. -ip also bans the IP. -r sets a reason.", "banuser \"username\" -ip -r \"reason\"", "banuser \"{user}\" -ip -r \"reason\"", user: true),
            Cmd(Players, "unbanuser", "Remove a ban from a username.", "unbanuser \"username\"", "unbanuser \"{user}\"", user: true),
            Cmd(Players, "banid", "Ban a Steam ID.", "banid SteamID", "banid SteamID"),
            Cmd(Players, "unbanid", "Remove a Steam ID ban.", "unbanid SteamID", "unbanid SteamID"),
            Cmd(Players, "banip", "Ban an IP address.", "banip IP", "banip IP"),
            Cmd(Players, "unbanip", "Remove an IP ban.", "unbanip IP", "unbanip IP"),
            Cmd(Players, "addSteamID", "Allow a Steam ID onto the server's allowed list.", "addSteamID \"steamid\"", "addSteamID \"steamid\""),
            Cmd(Players, "removeSteamID", "Remove a Steam ID from the allowed list.", "removeSteamID \"steamid\"", "removeSteamID \"steamid\""),
            Cmd(Players, "removeuserfromwhitelist", "Remove a user from the whitelist.", "removeuserfromwhitelist \"username\"", "removeuserfromwhitelist \"{user}\"", user: true),
            Cmd(Players, "voiceban", "Block or unblock a user's voice. Use -true or -false.", "voiceban \"username\" -true", "voiceban \"{user}\" -true", user: true),

            // Items and keys
            Cmd(Items, "additem", "Give an item to a player. Count is optional. The item id is case-sensitive, such as Base.Axe. From the server console the username is required.", "additem \"username\" \"Base.Axe\" 1", "additem \"{user}\" \"{item}\" {count}", CommandPicker.Item, user: true, count: true),
            Cmd(Items, "removeitem", "Remove items of one type. A count of 0 removes every item of that type.", "removeitem \"Base.Axe\" 1", "removeitem \"{item}\" {count}", CommandPicker.Item, count: true),
            Cmd(Items, "addkey", "Give a key to a player. The key name is optional.", "addkey \"username\" \"7295\" \"Gift Key\"", "addkey \"{user}\" \"7295\" \"Gift Key\"", user: true),
            Cmd(Items, "addxp", "Give experience. The perk name is the game's perk id, such as Woodwork.", "addxp \"username\" Woodwork=2", "addxp \"{user}\" Woodwork=2", user: true),

            // Vehicles
            Cmd(Vehicles, "addvehicle", "Spawn a vehicle on a player, or at x,y,z. The script id is case-sensitive, such as Base.VanAmbulance.", "addvehicle \"Base.VanAmbulance\" \"username\"", "addvehicle \"{item}\" \"{user}\"", CommandPicker.Vehicle, user: true),

            // World and events
            Cmd(World, "createhorde", "Spawn a horde near a player. From the server console the username is required.", "createhorde 150 \"username\"", "createhorde 150 \"{user}\"", user: true),
            Cmd(World, "createhorde2", "Second horde command. The wiki does not list its arguments. Run help createhorde2 on the server for the live syntax.", "createhorde2", "createhorde2"),
            Cmd(World, "removezombies", "Remove zombies. The wiki does not list the arguments. Run help removezombies on the server.", "removezombies", "removezombies"),
            Cmd(World, "teleport", "Teleport one player to another.", "teleport \"player1\" \"player2\"", "teleport \"player1\" \"player2\""),
            Cmd(World, "teleportplayer", "Teleport player1 to player2.", "teleportplayer \"player1\" \"player2\"", "teleportplayer \"player1\" \"player2\""),
            Cmd(World, "teleportto", "Teleport to map coordinates.", "teleportto 10000,11000,0", "teleportto 10000,11000,0"),
            Cmd(World, "lightning", "Strike lightning on a player. The username is required from the server console.", "lightning \"username\"", "lightning \"{user}\"", user: true),
            Cmd(World, "thunder", "Thunder on a player. The username is required from the server console.", "thunder \"username\"", "thunder \"{user}\"", user: true),
            Cmd(World, "chopper", "Start a helicopter event on a random player.", "chopper", "chopper"),
            Cmd(World, "gunshot", "Play a gunshot sound on a random player.", "gunshot", "gunshot"),
            Cmd(World, "alarm", "Sound a building alarm. This uses an admin's position in a room, so it is meant for an in-game admin.", "alarm", "alarm"),
            Cmd(World, "godmode", "Make a player invincible. Use -true or -false.", "godmode \"username\" -true", "godmode \"{user}\" -true", user: true),
            Cmd(World, "godmodeplayer", "Make a player invincible. Use -true or -false.", "godmodeplayer \"username\" -true", "godmodeplayer \"{user}\" -true", user: true),
            Cmd(World, "invisible", "Hide a player from zombies. Use -true or -false.", "invisible \"username\" -true", "invisible \"{user}\" -true", user: true),
            Cmd(World, "invisibleplayer", "Hide a player from zombies. Use -true or -false.", "invisibleplayer \"username\" -true", "invisibleplayer \"{user}\" -true", user: true),
            Cmd(World, "noclip", "Let a player pass through walls. Use -true or -false. With no value it toggles.", "noclip \"username\" -true", "noclip \"{user}\" -true", user: true),

            // Weather
            Cmd(Weather, "startrain", "Start rain. Intensity is optional, from 1 to 100.", "startrain \"40\"", "startrain \"40\""),
            Cmd(Weather, "stoprain", "Stop the rain.", "stoprain", "stoprain"),
            Cmd(Weather, "startstorm", "Start a storm. Duration is optional and is in game hours.", "startstorm \"2\"", "startstorm \"2\""),
            Cmd(Weather, "stopweather", "Stop the weather.", "stopweather", "stopweather"),

            // Safehouses
            Cmd(Safehouse, "addtosafehouse", "Add a player to a safehouse. The wiki marks the arguments as unfinished. Run help addtosafehouse on the server.", "addtosafehouse", "addtosafehouse"),
            Cmd(Safehouse, "kickfromsafehouse", "Remove a player from a safehouse. Run help kickfromsafehouse on the server for the live syntax.", "kickfromsafehouse", "kickfromsafehouse"),
            Cmd(Safehouse, "releasesafehouse", "Release a safehouse you own.", "releasesafehouse", "releasesafehouse"),
            Cmd(Safehouse, "removemapsymbolsforuser", "Remove every shared map symbol for one user.", "removemapsymbolsforuser \"username\"", "removemapsymbolsforuser \"{user}\"", user: true),

            // Scripts
            Cmd(Scripts, "reloadlua", "Reload one Lua file on the server.", "reloadlua \"filename\"", "reloadlua \"filename\""),
            Cmd(Scripts, "reloadalllua", "Reload every Lua script on the server.", "reloadalllua", "reloadalllua"),
            Cmd(Scripts, "worldgen start", "Start the full world generator.", "worldgen start", "worldgen start"),
            Cmd(Scripts, "worldgen status", "Show the world generator status.", "worldgen status", "worldgen status"),
            Cmd(Scripts, "worldgen recheck", "Recheck the world generator.", "worldgen recheck", "worldgen recheck"),
            Cmd(Scripts, "worldgen stop", "Stop the world generator.", "worldgen stop", "worldgen stop"),
        };
    }

    /// <summary>
    /// Shorthand constructor. The picker defaults to None and both flags default to false, which
    /// fits the commands whose template has no markers.
    /// </summary>
    private static ConsoleCommand Cmd(string category, string name, string description, string syntax, string template,
                                      CommandPicker picker = CommandPicker.None, bool user = false, bool count = false)
        => new() { Category = category, Name = name, Description = description, Syntax = syntax, Template = template,
                   Picker = picker, NeedsUser = user, NeedsCount = count };

    /// <summary>Every command the server console understands, in the wiki's order.</summary>
    public static IReadOnlyList<ConsoleCommand> All { get; } = Build();
}
