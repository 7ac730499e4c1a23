/*
 * Describes Palworld to the shared app through one profile object that holds its admin command
 * list and nested classes for launching, config, the settings catalog, the console, mods, block
 * rules and backups. Install state comes from PalworldInstaller.Load, or from the home view's
 * selected server when one is set. StopProcessAsync first asks the server to shut down through
 * PalworldRest, falls back to typing the quit command on standard input, waits, and kills the
 * process tree as a last step. PalBlocks never blocks an edit but turns conflicting settings into
 * warning text, and PalBackups maps where worlds and backups live.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DorroZo;

internal sealed class PalworldProfile : IGameProfile
{
    /// <summary>
    /// Created once, and the constructor is private, so every screen shares this HomeView and these
    /// parts.
    /// </summary>
    public static PalworldProfile Instance { get; } = new();

    private PalworldProfile()
    {
        HomeView = new PalworldHomeViewModel();
        Launch = new PalLauncher(this);
        Config = new PalConfigStore();
        Settings = new PalCatalog();
        Console = new PalConsole();
        Mods = new PalMods();
        Blocks = new PalBlocks();
        Backups = new PalBackups();
    }

    public PalworldHomeViewModel HomeView { get; }

    /// <summary>The side bar's home screen widens to every game; the unique code keeps HomeView.</summary>
    public IHomeScreen Home => HomeView;

    public PalLauncher Launch { get; }
    public PalConfigStore Config { get; }
    public PalCatalog Settings { get; }
    public PalConsole Console { get; }
    public PalMods Mods { get; }
    public PalBlocks Blocks { get; }
    public PalBackups Backups { get; }

    IGameLauncher IGameProfile.Launch => Launch;
    IGameConfigStore IGameProfile.Config => Config;
    ISettingsCatalog IGameProfile.Settings => Settings;
    IConsoleTransport IGameProfile.Console => Console;
    IModSupport IGameProfile.Mods => Mods;
    IBlockRules IGameProfile.Blocks => Blocks;
    IBackupLayout IGameProfile.Backups => Backups;

    public string Id => "palworld";
    public string Name => "Palworld";
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => "palworld";
    /// <summary>
    /// Templates that end in a space expect arguments after them. The In game entries are listed
    /// for reference, since their own descriptions say they are typed in the game, and the
    /// AdminPassword template keeps its slash.
    /// </summary>
    public IReadOnlyList<ConsoleCommand> Commands { get; } = [
        Cmd("Admin", "Shutdown", "Save, tell players, and stop the server. Seconds and a message are optional.", "/Shutdown [seconds] [message]", "Shutdown "),
        Cmd("Admin", "DoExit", "Force stop the server.", "/DoExit", "DoExit"),
        Cmd("Admin", "Broadcast", "Send a message to every player.", "/Broadcast <message>", "Broadcast "),
        Cmd("Admin", "KickPlayer", "Kick a player by name or user id. Words after an id are the message they see.", "/KickPlayer <player> [message]", "KickPlayer "),
        Cmd("Admin", "BanPlayer", "Ban a player by name or user id. Words after an id are the message they see.", "/BanPlayer <player> [message]", "BanPlayer "),
        Cmd("Admin", "UnBanPlayer", "Remove a ban. A name works while that player is online. Otherwise use the user id.", "/UnBanPlayer <player>", "UnBanPlayer "),
        Cmd("Admin", "ShowPlayers", "List players who are online, with the user id kick and ban need.", "/ShowPlayers", "ShowPlayers"),
        Cmd("Admin", "Info", "Show the server name, version, and description.", "/Info", "Info"),
        Cmd("Admin", "Save", "Save the world.", "/Save", "Save"),
        Cmd("In game", "AdminPassword", "Typed in the game, not on this console. It unlocks admin there.", "/AdminPassword <password>", "/AdminPassword "),
        Cmd("In game", "TeleportToPlayer", "Typed in the game after /AdminPassword. The server API has no teleport.", "/TeleportToPlayer <player>", "TeleportToPlayer "),
        Cmd("In game", "TeleportToMe", "Typed in the game after /AdminPassword. The server API has no teleport.", "/TeleportToMe <player>", "TeleportToMe "),
        Cmd("In game", "ToggleSpectate", "Typed in the game after /AdminPassword. The server API has no spectator switch.", "/ToggleSpectate", "ToggleSpectate"),
    ];

    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);

    public bool ClientModsRequireSteam => true;

    /// <summary>
    /// Reloads the saved server on every read before asking PalworldInstaller whether it is
    /// installed.
    /// </summary>
    public bool ServerInstalled => PalworldInstaller.IsInstalled(PalworldInstaller.Load());

    public bool ServerRunning => HomeView.IsRunning;

    public GameInstallInfo Install { get; } = new()
    {
        AppId = "2394010",
        AnonymousLogin = true,
        Product = "Palworld dedicated server",
        Branches = ["public"],
        StartFile = "PalServer.exe",
    };

    public GameScreen? Find(ScreenId id) => GameScreens.Find(Screens, id);

    /// <summary>
    /// Unlike Zomboid, the home view loads its data before the home screen shows.
    /// </summary>
    public void PrepareHome() => HomeView.Load();

    public void StartIfRequested() => HomeView.StartIfRequested();

    public void Shutdown() => HomeView.ShutdownProcess();

    /// <summary>
    /// Steps run in order: send Shutdown through REST, or through standard input when REST gives
    /// nothing, then wait up to waitMs (20 seconds by default), then kill the process tree. An
    /// error in one step is logged and the next step still runs. ConfigureAwait(false) lets the
    /// code after the REST await run off the calling thread, so log may be called from a pool
    /// thread.
    /// </summary>
    public async Task StopProcessAsync(Process process, Action<string> log, int waitMs = 20000, PalworldServer? server = null)
    {
        string quit = Console.QuitCommand;
        // An explicit server wins, then the selected one; with neither, the REST step is skipped.
        server ??= HomeView.SelectedServer?.Server;
        string? rest = null;
        if (server is not null)
        {
            try
            {
                rest = await PalworldRest.TryCommandAsync(server, quit).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log(ex.Message);
            }
        }

        // A null REST reply, whether the call threw or returned nothing, sends the same word
        // through standard input instead.
        if (rest is not null)
        {
            log(rest);
        }
        else
        {
            try
            {
                Console.Send(process, quit);
                log("> " + quit);
            }
            catch (Exception ex)
            {
                log(ex.Message);
            }
        }

        // Task.Run keeps the blocking wait off the caller's thread; if WaitForExit throws, the
        // current HasExited value decides instead.
        if (await Task.Run(() =>
            {
                try
                {
                    return process.WaitForExit(waitMs);
                }
                catch
                {
                    return process.HasExited;
                }
            }))
        {
            return;
        }

        try
        {
            // Kill(true) also ends child processes; it only runs when the process is still up
            // after the wait.
            process.Kill(true);
            log("Shutdown did not finish. Stopped the process.");
        }
        catch (Exception ex)
        {
            log(ex.Message);
        }
    }

    public void BeginInstall(MainWindow window) => window.ShowPalworldSetup(false);

    /// <summary>
    /// Goes straight to the settings page and marks its nav entry, with no home view command and no
    /// fallback to home.
    /// </summary>
    public void OpenServerSettings(MainWindow window)
    {
        window.ShowPage(typeof(PalworldSettingsPage));
        window.MarkNav(ScreenId.ServerSettings);
    }

    public void OpenMods(MainWindow window, bool client) => window.ShowPalworldMods(client);

    public ConnectInfo Connect()
    {
        PalworldServer server = PalworldInstaller.Load();
        // A port of 0 or below falls back to 8211, while Port 8300 stays 8300; the same value
        // fills JoinPort and the single forward rule.
        int port = server.Port <= 0 ? 8211 : server.Port;
        return new ConnectInfo
        {
            Installed = PalworldInstaller.IsInstalled(server),
            JoinPort = port.ToString(),
            Detail = "Friends join from Community Servers, or with the external IP and this UDP port. On this PC use 127.0.0.1. Query and RCON stay closed. Forward only the game port. Open firewall on Home allows it in Windows. That does not change the router.",
            Ports = [new ForwardPort { Name = "Game", Protocol = "UDP", Port = port.ToString(), Note = "The only port to forward." }],
        };
    }

    /// <summary>
    /// Shorthand that builds one ConsoleCommand for each row of the list above.
    /// </summary>
    private static ConsoleCommand Cmd(string category, string name, string description, string syntax, string template)
        => new() { Category = category, Name = name, Description = description, Syntax = syntax, Template = template };

    /// <summary>Starts PalServer.exe for the selected server.</summary>
    public sealed class PalLauncher : IGameLauncher
    {
        private readonly PalworldProfile _game;

        public PalLauncher(PalworldProfile game) => _game = game;

        public string StartFile => "PalServer.exe";

        public void StartExternal() => PalworldInstaller.Start(Selected());

        public Process StartAttached() => PalworldInstaller.StartAttached(Selected());

        /// <summary>
        /// Prefers the selected server, then the saved one. Throws FileNotFoundException naming the
        /// expected PalServer.exe path when that server is not installed, so neither start method
        /// runs against a missing server.
        /// </summary>
        private PalworldServer Selected()
        {
            PalworldServer server = _game.HomeView.SelectedServer?.Server ?? PalworldInstaller.Load();
            return PalworldInstaller.IsInstalled(server)
                ? server
                : throw new FileNotFoundException("Install the server first.", Path.Combine(server.ServerDir, "PalServer.exe"));
        }
    }

    /// <summary>Palworld's settings file, in the OptionSettings format.</summary>
    public sealed class PalConfigStore : IGameConfigStore
    {
        /// <summary>
        /// A fixed path for display; Read and Write use the loaded server's IniPath instead.
        /// </summary>
        public string Location => @"server\Pal\Saved\Config\WindowsServer\PalWorldSettings.ini";
        public string Format => "OptionSettings";

        /// <summary>
        /// Reads the saved server from PalworldInstaller.Load, not the home view's selection, and
        /// returns null when its ini does not exist yet.
        /// </summary>
        public string? Read()
        {
            PalworldServer server = PalworldInstaller.Load();
            return File.Exists(server.IniPath) ? File.ReadAllText(server.IniPath) : null;
        }

        /// <summary>
        /// Refuses to write until the server is installed. It then creates the ini's folder,
        /// because WriteAllText fails on a missing directory, and replaces the whole file.
        /// </summary>
        public void Write(string text)
        {
            PalworldServer server = PalworldInstaller.Load();
            if (!PalworldInstaller.IsInstalled(server))
            {
                throw new FileNotFoundException("Install the Palworld server first.", Path.Combine(server.ServerDir, "PalServer.exe"));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(server.IniPath)!);
            File.WriteAllText(server.IniPath, text);
        }
    }

    /// <summary>Every catalogued setting, from the Palworld settings catalog.</summary>
    public sealed class PalCatalog : ISettingsCatalog
    {
        private IReadOnlyList<CatalogSetting>? _entries;

        /// <summary>
        /// Built from PalworldSettingsCatalog.Fields on the first read and cached; each field's
        /// Group, Key and Help carry over unchanged.
        /// </summary>
        public IReadOnlyList<CatalogSetting> Entries => _entries ??= PalworldSettingsCatalog.Fields.Select(field => new CatalogSetting
        {
            Category = field.Group,
            Key = field.Key,
            Description = field.Help,
        }).ToList();

        /// <summary>
        /// Case-insensitive linear lookup that returns the first matching field's help, or an empty
        /// string for an unknown key, so its text matches what Entries shows.
        /// </summary>
        public string Describe(string key)
        {
            foreach (PalField field in PalworldSettingsCatalog.Fields)
            {
                if (field.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return field.Help;
                }
            }
            return "";
        }

        /// <summary>
        /// A fixed list, separate from the Group values that Entries copies from each field.
        /// </summary>
        public IReadOnlyList<string> Categories { get; } = ["Server", "Features", "Balance", "Performance"];
    }

    /// <summary>Maps the common console words to Palworld's admin commands.</summary>
    public sealed class PalConsole : IConsoleTransport
    {
        public ConsoleTransportKind Kind => ConsoleTransportKind.Stdin;
        public string SaveCommand => "Save";
        public string QuitCommand => "Shutdown";
        public string PlayersCommand => "ShowPlayers";

        /// <summary>
        /// Trims the line, then maps whole-line matches, ignoring case: quit and /shutdown become
        /// Shutdown, save becomes Save, and players becomes ShowPlayers. Anything else passes
        /// through trimmed, so " QUIT " becomes Shutdown while "quit now" is sent as "quit now".
        /// </summary>
        public string Prepare(string line)
        {
            string text = line.Trim();
            if (text.Equals("quit", StringComparison.OrdinalIgnoreCase) || text.Equals("/shutdown", StringComparison.OrdinalIgnoreCase))
            {
                return "Shutdown";
            }
            if (text.Equals("save", StringComparison.OrdinalIgnoreCase))
            {
                return SaveCommand;
            }
            if (text.Equals("players", StringComparison.OrdinalIgnoreCase))
            {
                return PlayersCommand;
            }
            return text;
        }

        public void Send(Process process, string line) => StdinTransport.Send(process, line);
    }

    /// <summary>Workshop mods for the server and for this PC.</summary>
    public sealed class PalMods : IModSupport
    {
        public int WorkshopAppId => 1623730;
        public bool ServerMods => true;
        public bool ClientMods => true;

        public string Notes =>
            "Dedicated-server mods are Windows-only. Workshop packages go in Mods\\Workshop and are turned on with ActiveModList in PalModSettings.ini.";
    }

    /// <summary>Palworld blocks no edits; it only warns about settings that have no effect.</summary>
    public sealed class PalBlocks : IBlockRules
    {
        /// <summary>
        /// Returns null for every edit, so no change is rejected; conflicts surface only through
        /// Warn.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all) => null;

        /// <summary>
        /// Runs each check below against the parsed values, collects one message per failing check
        /// and joins the messages with a blank line; returns null when every check passes.
        /// listenPort is the UDP port the server listens on.
        /// </summary>
        public string? Warn(IReadOnlyDictionary<string, string> values, int listenPort)
        {
            List<string> warnings = [];
            // Warns when empty-guild reset is off, with a missing key counting as off, and the
            // hours are not the 72 default. Off with 48 warns; off with 72.0 or an unparsable
            // value does not.
            if (IsFalse(values, "bAutoResetGuildNoOnlinePlayers") && !IsHours(Text(values, "AutoResetGuildTimeNoOnlinePlayers"), 72))
            {
                warnings.Add("Empty guild hours are ignored while reset empty guilds is off.");
            }

            // Warns when the PvP kill drop is off but the item differs from PlayerDropItem or the
            // amount differs from 1; for example off, PlayerDropItem and 3 warns. A missing item
            // counts as PlayerDropItem.
            if (IsFalse(values, "bAdditionalDropItemWhenPlayerKillingInPvPMode") && ((Text(values, "AdditionalDropItemWhenPlayerKillingInPvPMode") is { Length: > 0 } dropItem && !dropItem.Equals("PlayerDropItem", StringComparison.OrdinalIgnoreCase)) || !IsHours(Text(values, "AdditionalDropItemNumWhenPlayerKillingInPvPMode"), 1)))
            {
                warnings.Add("The PvP drop item and amount are ignored while the PvP kill drop is off.");
            }

            bool pvp = IsTrue(values, "bIsPvP");
            bool killing = IsTrue(values, "bEnablePlayerToPlayerDamage");
            bool raids = IsTrue(values, "bEnableDefenseOtherGuildPlayer");
            // Warns when one or two of the three switches are on, with a missing key counting as
            // off: all off or all on passes, while PvP True with the other two False warns.
            if ((pvp || killing || raids) && !(pvp && killing && raids))
            {
                warnings.Add("PvP needs three switches on together: PvP, player-versus-player damage, and base Pals defend other guilds. Pocketpair treats that combination as a trial.");
            }

            // A randomizer type of None warns when a seed is set or random levels are True.
            if (Text(values, "RandomizerType").Equals("None", StringComparison.OrdinalIgnoreCase) && (Text(values, "RandomizerSeed").Length > 0 || IsTrue(values, "bIsRandomizerPalLevelRandom")))
            {
                warnings.Add("The randomizer seed and random levels are ignored while the randomizer is None.");
            }

            // Only a PublicPort that parses as an integer is compared: 8212 against a listen port
            // of 8211 warns, while a missing or non-numeric value passes.
            if (int.TryParse(Text(values, "PublicPort"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int port) && port != listenPort)
            {
                warnings.Add($"Public port does not change the port the server listens on. This server listens on UDP {listenPort}.");
            }

            return warnings.Count == 0 ? null : string.Join("\r\n\r\n", warnings);
        }

        /// <summary>
        /// A missing key reads as an empty string; spaces are trimmed and then quotes, so ' "None"
        /// ' reads as None.
        /// </summary>
        private static string Text(IReadOnlyDictionary<string, string> values, string key) => values.TryGetValue(key, out string? value) ? value.Trim().Trim('"') : "";
        private static bool IsTrue(IReadOnlyDictionary<string, string> values, string key) => Text(values, key).Equals("True", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An empty or missing value counts as False, so an unset switch is treated as off.
        /// </summary>
        private static bool IsFalse(IReadOnlyDictionary<string, string> values, string key)
        {
            string value = Text(values, key);
            return value.Length == 0 || value.Equals("False", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// True when the text is within 0.001 of expected or does not parse at all, so an
        /// unreadable value never raises a warning; it serves both the guild hours and the drop
        /// amount.
        /// </summary>
        private static bool IsHours(string text, double expected) => !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || Math.Abs(value - expected) < 0.001;
    }

    /// <summary>Palworld keeps its world next to PalServer.exe under Pal\Saved.</summary>
    public sealed class PalBackups : IBackupLayout
    {
        public string Description =>
            "The world files are in Pal\\Saved under the server folder. A backup copies that folder into InstallRoot\\Backups while the server is stopped.";

        /// <summary>
        /// WorldFolder and BackupFolder treat serverName as a folder and join onto it, so "server"
        /// gives server\Pal\Saved and server\Backups\stamp; Destination below uses InstallRoot
        /// instead.
        /// </summary>
        public string WorldFolder(string serverName) => Path.Combine(serverName, "Pal", "Saved");

        public string BackupFolder(string serverName, string stamp) => Path.Combine(serverName, "Backups", stamp);

        public string SavedDirectory(PalworldServer server) => Path.Combine(server.ServerDir, "Pal", "Saved");

        /// <summary>Where each backup lands under the install root.</summary>
        public string Destination(PalworldServer server, string stamp) => Path.Combine(server.InstallRoot, "Backups", stamp);

        /// <summary>
        /// Looks in Saved\SaveGames\0. If that folder is missing it returns Saved itself, if it
        /// holds exactly one world folder it returns that folder, and with none or several it
        /// returns the 0 folder.
        /// </summary>
        public string WorldDirectory(PalworldServer server)
        {
            string save = Path.Combine(SavedDirectory(server), "SaveGames", "0");
            if (!Directory.Exists(save))
            {
                return SavedDirectory(server);
            }
            string[] worlds = Directory.GetDirectories(save);
            return worlds.Length == 1 ? worlds[0] : save;
        }
    }
}
