/*
 * Describes the Arma Reforger dedicated server to the host app through the single profile in
 * Instance, whose nested helpers each answer one interface. The connect, config, launch and backup
 * helpers call ReforgerInstaller.Load when they run instead of caching server settings, so they
 * see the latest saved values. HomeView is the shared state: ServerRunning, shutdown and the
 * launcher all go through it. The command list is for display only, because the console transport
 * refuses to send anything to the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DorroZo;

internal sealed class ReforgerProfile : IGameProfile
{
    public GameInstallInfo Install { get; } = new()
    {
        AppId = "1874900",
        AnonymousLogin = true,
        Product = "Arma Reforger Dedicated Server",
        Branches = new[] { "stable", "experimental" },
        StartFile = "ArmaReforgerServer.exe"
    };

    public IReadOnlyList<ConsoleCommand> Commands { get; } = ReforgerCommands.All;
    public IGameConfigStore Config { get; } = new ReforgerConfigStore();
    public ISettingsCatalog Settings { get; } = new ReforgerCatalog();
    public IConsoleTransport Console { get; } = new ReforgerConsole();
    public IModSupport Mods { get; } = new ReforgerModSupport();
    public IBlockRules Blocks { get; } = new ReforgerBlocks();
    public IBackupLayout Backups { get; } = new ReforgerBackups();

    /// <summary>
    /// Private so that Instance is the only profile; HomeView is set before the launcher is built,
    /// and the launcher reads HomeView only when a start is requested.
    /// </summary>
    private ReforgerProfile()
    {
        HomeView = new ReforgerHomeViewModel();
        Launch = new ReforgerLauncher(this);
    }

    public ReforgerHomeViewModel HomeView { get; }
    /// <summary>
    /// Exposes the same HomeView object through the interface, so Home and HomeView never diverge.
    /// </summary>
    public IHomeScreen Home => HomeView;
    public string Id => "arma-reforger";
    public string Name => "Arma Reforger";
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => "reforger";
    /// <summary>
    /// The navigation list is rebuilt on each read, and Find searches that fresh list.
    /// </summary>
    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);
    /// <summary>
    /// Reloads the server settings on every read, so the result reflects the latest saved install
    /// path.
    /// </summary>
    public bool ServerInstalled => ReforgerInstaller.IsInstalled(ReforgerInstaller.Load());
    public bool ServerRunning => HomeView.IsRunning;
    public IGameLauncher Launch { get; }

    public GameScreen? Find(ScreenId id)
    {
        return GameScreens.Find(Screens, id);
    }

    public void PrepareHome()
    {
        HomeView.Load();
    }

    public void StartIfRequested()
    {
        HomeView.StartIfRequested();
    }

    public void Shutdown()
    {
        HomeView.ShutdownProcess();
    }

    public void BeginInstall(MainWindow window)
    {
        window.ShowReforgerSetup();
    }

    public void OpenServerSettings(MainWindow window)
    {
        // The page is shown before the navigation entry is marked, so the selection matches what
        // is on screen.
        window.ShowPage(typeof(ReforgerSettingsPage));
        window.MarkNav(ScreenId.ServerSettings);
    }

    public void OpenMods(MainWindow window, bool client)
    {
        window.ShowReforgerMods(client);
    }

    public ConnectInfo Connect()
    {
        var server = ReforgerInstaller.Load();
        // A stored port of zero or less falls back to a default; for example, PublicPort 0 gives
        // join 2001, and A2sPort 0 gives queryPort 17777.
        var join = server.PublicPort > 0 ? server.PublicPort : 2001;
        var queryPort = server.A2sPort > 0 ? server.A2sPort : 17777;
        var rconPort = server.RconPort > 0 ? server.RconPort : 19999;
        // Applies the same test as ReforgerBlocks: "ab" gives false, "abc" gives true and "a bc"
        // gives false.
        var hasRcon = server.RconPassword.Length >= 3 && !server.RconPassword.Contains(' ');

        // UDP for public, UDP for query. UDP for rcon only when a password is set.
        var ports = new List<ForwardPort>
        {
            new() { Name = "Public", Protocol = "UDP", Port = join.ToString(), Note = "Players use this." },
            new() { Name = "Query", Protocol = "UDP", Port = queryPort.ToString(), Note = "A2S query." }
        };
        var detail = "Forward UDP for the public port and the query port. ";
        if (hasRcon)
        {
            ports.Add(new ForwardPort
            {
                Name = "RCON",
                Protocol = "UDP",
                Port = rconPort.ToString(),
                Note = "An RCON password is set."
            });
            detail += "An RCON password is set, so also forward the RCON port. ";
        }
        else
        {
            detail += "RCON is off until a password of at least 3 characters is set, with no spaces, so that port does not need to be forwarded. ";
        }
        detail += "Open firewall on Home allows the public, query, and RCON ports in Windows. That does not change the router.";

        // Installed is worked out from the same loaded snapshot as the ports, so the whole answer
        // is consistent.
        return new ConnectInfo
        {
            Installed = ReforgerInstaller.IsInstalled(server),
            JoinPort = join.ToString(),
            Detail = detail,
            Ports = ports
        };
    }

    /// <summary>
    /// The static initializer runs the private constructor once, when the class is first used.
    /// </summary>
    public static ReforgerProfile Instance { get; } = new();

    private sealed class ReforgerLauncher : IGameLauncher
    {
        private readonly ReforgerProfile _game;
        public ReforgerLauncher(ReforgerProfile game) => _game = game;
        public string StartFile => "ArmaReforgerServer.exe";

        public void StartExternal()
        {
            ReforgerInstaller.StartExternal(Selected());
        }

        public System.Diagnostics.Process StartAttached()
        {
            return ReforgerInstaller.StartAttached(Selected());
        }

        /// <summary>
        /// Prefers the server picked on Home and otherwise loads the saved one; both start paths
        /// throw the same FileNotFoundException, carrying ExePath, before any process starts.
        /// </summary>
        private ReforgerServer Selected()
        {
            var server = _game.HomeView.CurrentServer() ?? ReforgerInstaller.Load();
            if (!ReforgerInstaller.IsInstalled(server))
            {
                throw new FileNotFoundException("Install the Arma Reforger server first.", server.ExePath);
            }
            return server;
        }
    }

    private sealed class ReforgerConfigStore : IGameConfigStore
    {
        public string Location => "config.json";
        public string Format => "JSON";

        public string? Read()
        {
            var server = ReforgerInstaller.Load();
            // Returns null rather than an empty string when the file is absent, so callers can
            // tell a missing file from an empty one.
            return File.Exists(server.ConfigPath) ? File.ReadAllText(server.ConfigPath) : null;
        }

        /// <summary>
        /// The new text is written to disk first; only then is ReadConfig given the server, and
        /// WriteFiles regenerates the other files without remembering the root; WriteConfig edits the
        /// just-written config.json in place.
        /// </summary>
        public void Write(string text)
        {
            var server = ReforgerInstaller.Load();
            if (string.IsNullOrWhiteSpace(server.InstallRoot))
            {
                throw new InvalidOperationException("Install the Arma Reforger server first.");
            }
            // CreateDirectory does nothing if the folder exists, and it stops the write from
            // failing when the folder has been removed.
            Directory.CreateDirectory(server.InstallRoot);
            File.WriteAllText(server.ConfigPath, text);
            ReforgerInstaller.ReadConfig(server);
            ReforgerInstaller.WriteFiles(server, false);
        }
    }

    private sealed class ReforgerCatalog : ISettingsCatalog
    {
        public IReadOnlyList<string> Categories { get; } = new[] { "Server", "RCON", "World", "Mods" };
        /// <summary>
        /// Built once from ReforgerInstaller.Fields, giving one entry per field with the category,
        /// name and help text.
        /// </summary>
        public IReadOnlyList<CatalogSetting> Entries { get; } = ReforgerInstaller.Fields
            .Select(field => new CatalogSetting { Category = field.Group, Key = field.Key, Description = field.Label })
            .ToList();

        public string Describe(string key)
        {
            foreach (var field in ReforgerInstaller.Fields)
            {
                // The match ignores case and the first match wins; an unknown key returns the key
                // itself, so the caller always gets a string back.
                if (field.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return field.Label;
                }
            }
            return key;
        }
    }

    private sealed class ReforgerConsole : IConsoleTransport
    {
        public ConsoleTransportKind Kind => ConsoleTransportKind.InGame;
        public string SaveCommand => "";
        public string QuitCommand => "#shutdown";
        public string PlayersCommand => "#players";

        public string Prepare(string line)
        {
            // Only trims the line; nothing is rewritten, because Send never forwards it.
            return line.Trim();
        }

        public void Send(Process process, string line)
        {
            // Always throws, since these commands travel through chat or RCON and not through
            // process input.
            throw new InvalidOperationException("Arma Reforger admin commands are typed in chat with #, or sent over RCON. This window does not send them.");
        }
    }

    // Mods here are Bohemia Workshop GUIDs, not Steam Workshop ids.
    private sealed class ReforgerModSupport : IModSupport
    {
        public int WorkshopAppId => 0;
        public bool ServerMods => true;
        public bool ClientMods => true;
        public string Notes => "Mods are Bohemia Workshop GUIDs in config.json. There is no Steam Workshop app id on Bohemia's server pages. The server downloads them. A mod's name is only a comment.";
    }

    public sealed class ReforgerBlocks : IBlockRules
    {
        /// <summary>
        /// Returns the first rule that applies, or null when the edit is allowed. Each Correct
        /// lambda captures the edited row and writes the fix straight into it.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all)
        {
            // The comparison is exact and case-sensitive, so only the lowercase "false" is
            // blocked.
            if (edited.Key.Equals("fastValidation", StringComparison.OrdinalIgnoreCase) && edited.Value == "false")
            {
                return new SettingBlock
                {
                    Message = "Public servers should keep fast validation on. Off is for a client on the same PC, and it sends extra data.",
                    Correct = () => edited.Value = "true"
                };
            }
            // rconPassword is at least 3 characters with no spaces for RCON to work at all, so an empty password is not
            // a mistake worth stopping. A password that is typed but cannot work is.
            if (edited.Key.Equals("rconPassword", StringComparison.OrdinalIgnoreCase) && edited.Value.Length > 0)
            {
                // For example, "ab" and "ab cd" are blocked, while "abc" passes; the correction
                // clears the password to empty, which this check then lets through.
                if (edited.Value.Length < 3 || edited.Value.Contains(' '))
                {
                    return new SettingBlock
                    {
                        Message = "RCON stays off unless the password is at least 3 characters and has no spaces.",
                        Correct = () => edited.Value = ""
                    };
                }
            }
            return null;
        }
    }

    private sealed class ReforgerBackups : IBackupLayout
    {
        public string Description => "Copies the profile folder, config.json, and Start-Reforger.bat. The button refuses while the server is running. Bohemia's -profile path adds a profile subfolder; the exact save files inside it are still unverified.";
        /// <summary>
        /// Ignores serverName and always returns the profile folder of the currently saved server.
        /// </summary>
        public string WorldFolder(string serverName) => ReforgerInstaller.Load().ProfileDir;
        /// <summary>
        /// Ignores serverName; for example, a stamp "s1" gives the folder backups\s1 under the
        /// install root.
        /// </summary>
        public string BackupFolder(string serverName, string stamp) => Path.Combine(ReforgerInstaller.Load().InstallRoot, "backups", stamp);
    }
}

// Console commands the Console page offers. Every line starts with # and is typed in chat, or sent over RCON.
// This window cannot send chat, so none of these are written to the process.
internal static class ReforgerCommands
{
    /// <summary>
    /// NeedsUser and NeedsCount default to false; when set, they mark templates that contain the
    /// {user} and {count} placeholders.
    /// </summary>
    private static ConsoleCommand Line(string category, string name, string description, string syntax, string template, bool needsUser = false, bool needsCount = false)
    {
        return new ConsoleCommand
        {
            Category = category,
            Name = name,
            Description = description,
            Syntax = syntax,
            Template = template,
            NeedsUser = needsUser,
            NeedsCount = needsCount
        };
    }

    /// <summary>
    /// Each Template matches its Syntax, with the id and seconds words replaced by placeholders;
    /// Ban is the only entry with both flags, giving "#ban create {user} {count}".
    /// </summary>
    public static IReadOnlyList<ConsoleCommand> All { get; } = new[]
    {
        Line("Session", "Log in",       "Log in as admin in chat. Type the admin password yourself. Listed admins can omit it. Not sent from this window.", "#login", "#login"),
        Line("Session", "Log out",      "Leave admin. Typed in chat. Not sent.", "#logout", "#logout"),
        Line("Session", "Roles",        "Print this player's server roles. Typed in chat. Not sent.", "#roles", "#roles"),
        Line("Session", "Restart scenario", "Restart the scenario. Clients stay connected. Not sent.", "#restart", "#restart"),
        Line("Session", "Shut down",    "Stop the server and disconnect everyone. Not sent from this window.", "#shutdown", "#shutdown"),
        Line("Players", "Who is online","Lists players and their player ids. Typed in chat or over RCON. Not sent from this window.", "#players", "#players"),
        Line("Players", "My id",        "Prints your own id. Typed in chat. Not sent.", "#id", "#id"),
        Line("Players", "Kick",         "Eject a player by player id. They can rejoin. Not sent.", "#kick id", "#kick {user}", true),
        Line("Players", "Ban",          "Ban on a dedicated server. 0 seconds is forever. Not sent.", "#ban create id seconds", "#ban create {user} {count}", true, true),
        Line("Players", "Unban",        "Remove a ban by identity id. Not sent.", "#ban remove id", "#ban remove {user}", true),
        Line("Players", "Ban list",     "List bans. The first page is the default. Not sent.", "#ban list", "#ban list")
    };
}

// One Reforger server row for the Home dropdown. VersionText reports the port. ModsText shows how many mods are configured.
public sealed class ReforgerHomeServer
{
    /// <summary>
    /// Required, so every row must be created with a server.
    /// </summary>
    public required ReforgerServer Server { get; init; }
    public string VersionText => "Port " + Server.PublicPort;
    /// <summary>
    /// A count of 0 gives "No mods", and 3 gives "3 mods".
    /// </summary>
    public string ModsText => Server.Mods.Count == 0 ? "No mods" : (Server.Mods.Count + " mods");
    public string NameText => Server.Name;
}
