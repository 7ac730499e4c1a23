/*
 * Presents the Arma 3 dedicated server to the shared game shell through a single profile object
 * whose nested types answer the shell's interfaces: launching, server.cfg editing, the settings
 * catalog, console behaviour, mod notes, setting corrections and backup paths. Several of them
 * reload the saved server through Arma3Installer.Load on each call and keep no state of their own,
 * while the launcher prefers the server chosen on the Home view. The admin command list is
 * reference text only, since the console transport refuses every send. Arma3HomeServer formats one
 * saved server for the Home screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static DorroZo.Arma3Installer;

namespace DorroZo;

// The Arma 3 dedicated server behind the same shell as the other games.
internal sealed class Arma3Profile : IGameProfile
{
    // One instance for the whole program.
    public static Arma3Profile Instance { get; } = new();

    /// <summary>
    /// Shared by the Home screen, ServerRunning and the launcher, so all three see the same running
    /// state and current server.
    /// </summary>
    public Arma3HomeViewModel HomeView { get; }

    public IReadOnlyList<ConsoleCommand> Commands { get; } = Arma3Commands.All;

    /// <summary>
    /// AnonymousLogin is false, so the install needs a real Steam login rather than the anonymous
    /// one.
    /// </summary>
    public GameInstallInfo Install { get; } = new()
    {
        AppId = Arma3Installer.AppId,
        AnonymousLogin = false,
        Product = "Arma 3 Dedicated Server",
        Branches = ["public"],
        StartFile = "arma3server_x64.exe"
    };

    public IGameConfigStore Config { get; } = new Arma3ConfigStore();
    public ISettingsCatalog Settings { get; } = new Arma3Catalog();
    public IConsoleTransport Console { get; } = new Arma3Console();
    public IModSupport Mods { get; } = new Arma3ModSupport();
    public IBlockRules Blocks { get; } = new Arma3Blocks();
    public IBackupLayout Backups { get; } = new Arma3Backups();

    /// <summary>
    /// Launch is assigned here because the launcher needs this instance to reach HomeView.
    /// </summary>
    private Arma3Profile()
    {
        HomeView = new Arma3HomeViewModel();
        Launch = new Arma3Launcher(this);
    }

    public IHomeScreen Home => HomeView;
    public string Id => "arma3";
    public string Name => "Arma 3";
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => "arma3";
    /// <summary>
    /// Built anew on each access from the shared feature navigation rather than cached.
    /// </summary>
    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);
    /// <summary>
    /// Reloads the saved server each time it is read, so it reflects an install finished elsewhere
    /// in the program.
    /// </summary>
    public bool ServerInstalled => Arma3Installer.IsInstalled(Arma3Installer.Load());
    public bool ServerRunning => HomeView.IsRunning;
    public IGameLauncher Launch { get; }

    public GameScreen Find(ScreenId id) => GameScreens.Find(Screens, id);

    public void PrepareHome() => HomeView.Load();

    public void StartIfRequested() => HomeView.StartIfRequested();

    public void Shutdown() => HomeView.ShutdownProcess();

    public void BeginInstall(MainWindow window) => window.ShowArma3Setup();

    public void OpenServerSettings(MainWindow window)
    {
        window.ShowPage(typeof(Arma3SettingsPage));
        window.MarkNav(ScreenId.ServerSettings);
    }

    public void OpenMods(MainWindow window, bool client) => window.ShowArma3Mods(client);

    public ConnectInfo Connect()
    {
        var saved = Arma3Installer.Load();
        // A saved port of 0 or less falls back to 2302; a saved port of 2402 gives the forwarded
        // range "2402-2406", five UDP ports in all.
        var basePort = saved.Port > 0 ? saved.Port : 2302;
        var lastPort = basePort + 4;
        return new ConnectInfo
        {
            Installed = Arma3Installer.IsInstalled(saved),
            JoinPort = basePort.ToString(),
            Detail = "Forward UDP from the game port through the next four ports. Open firewall on Home adds that range in Windows. That does not change the router.",
            Ports = new[]
            {
                new ForwardPort { Name = "Game", Protocol = "UDP", Port = basePort + "-" + lastPort, Note = "The game port and the next four ports." }
            }
        };
    }

    // The launch action.
    sealed class Arma3Launcher : IGameLauncher
    {
        readonly Arma3Profile _game;
        public Arma3Launcher(Arma3Profile game) => _game = game;

        public string StartFile => "arma3server_x64.exe";

        public void StartExternal()
        {
            var server = Selected();
            Arma3Installer.StartExternal(server);
        }

        public Process StartAttached() => Arma3Installer.StartAttached(Selected());

        /// <summary>
        /// Both start paths go through here, so a missing install throws FileNotFoundException
        /// carrying the expected exe path before any process is started; the Home view's chosen
        /// server wins over the saved one.
        /// </summary>
        Arma3Server Selected()
        {
            var server = _game.HomeView.CurrentServer() ?? Arma3Installer.Load();
            if (!Arma3Installer.IsInstalled(server))
                throw new FileNotFoundException("Install the Arma 3 server first.", server.ExePath());
            return server;
        }
    }

    sealed class Arma3ConfigStore : IGameConfigStore
    {
        public string Location => "server.cfg";
        public string Format => "server.cfg";

        public string? Read()
        {
            var server = Arma3Installer.Load();
            // Null means there is no server.cfg yet, as distinct from an empty file.
            return File.Exists(server.ConfigPath) ? File.ReadAllText(server.ConfigPath) : null;
        }

        public void Write(string text)
        {
            var server = Arma3Installer.Load();
            // With no install root there is nowhere to write server.cfg, so the edit is refused
            // rather than written to a relative path.
            if (string.IsNullOrWhiteSpace(server.InstallRoot))
                throw new InvalidOperationException("Install the Arma 3 server first.");
            Directory.CreateDirectory(server.InstallRoot);
            // Save as typed, then rewrite the launch files from what the settings now hold.
            File.WriteAllText(server.ConfigPath, text);
            // Must come after the write so the server object holds the edited values before
            // WriteFiles regenerates the launch files from them.
            Arma3Installer.ReadConfig(server);
            Arma3Installer.WriteFiles(server, false);
        }
    }

    sealed class Arma3Catalog : ISettingsCatalog
    {
        public IReadOnlyList<string> Categories { get; } = ["Server", "Access", "Voice", "Voting", "Session", "Mods"];

        /// <summary>
        /// Built once from Arma3Installer.Fields, whose tuples give category, key and description
        /// in that order.
        /// </summary>
        public IReadOnlyList<CatalogSetting> Entries { get; } =
            Arma3Installer.Fields.Select(field => new CatalogSetting { Category = field.Item1, Key = field.Item2, Description = field.Item3 }).ToList();

        /// <summary>
        /// Keys match without regard to case; an unknown key is returned as its own description.
        /// </summary>
        public string Describe(string key)
        {
            foreach (var field in Arma3Installer.Fields)
                if (field.Item2.Equals(key, StringComparison.OrdinalIgnoreCase)) return field.Item3;
            return key;
        }
    }

    sealed class Arma3Console : IConsoleTransport
    {
        /// <summary>
        /// The save, quit and players commands are empty because nothing is sent from this window.
        /// </summary>
        public ConsoleTransportKind Kind => ConsoleTransportKind.InGame;
        public string SaveCommand => "";
        public string QuitCommand => "";
        public string PlayersCommand => "";

        /// <summary>
        /// Only trims; no prefix is added and no syntax is checked.
        /// </summary>
        public string Prepare(string line) => line.Trim();

        /// <summary>
        /// Always throws, so any caller that sends must expect the exception.
        /// </summary>
        public void Send(Process process, string line) =>
            throw new InvalidOperationException("Arma 3 admin commands are typed in the game chat with #, or sent through BattlEye RCon. This window does not send them.");
    }

    sealed class Arma3ModSupport : IModSupport
    {
        /// <summary>
        /// This is the game's app id, not the server's 233780, because Workshop items belong to the
        /// game.
        /// </summary>
        public int WorkshopAppId => 107410;
        public bool ServerMods => true;
        public bool ClientMods => true;

        public string Notes =>
            "Workshop items use the Arma 3 game, app 107410. Anonymous Steam login cannot download them. Add a mod folder that is already inside the server folder. The launch line is -mod=@folder. Client mods stay on the game install.";
    }

    // They correct rather than refuse.
    public sealed class Arma3Blocks : IBlockRules
    {
        /// <summary>
        /// Returns the first rule that applies, each with a Correct action that rewrites the
        /// offending value; null means the edit stands. The actions capture the row objects, so
        /// applying one changes the row held in the list.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all)
        {
            if (edited.Key.Equals("upnp", StringComparison.OrdinalIgnoreCase) && IsOn(edited.Value))
                return new SettingBlock
                {
                    Message = "UPnP can delay startup by 600 seconds when a firewall blocks it. Bohemia says to turn it off in that case.",
                    Correct = () => edited.Value = "false"
                };

            if (edited.Key.Equals("loopback", StringComparison.OrdinalIgnoreCase) && IsOn(edited.Value))
                return new SettingBlock
                {
                    Message = "LAN only stops every player who is not on this computer from joining.",
                    Correct = () => edited.Value = "false"
                };

            // Either count may be the one just edited, so both rows are looked up in the full
            // list.
            if (edited.Key.Equals("missionsToServerRestart", StringComparison.OrdinalIgnoreCase)
                || edited.Key.Equals("missionsToShutdown", StringComparison.OrdinalIgnoreCase))
            {
                var restart = Find(all, "missionsToServerRestart");
                var shutdown = Find(all, "missionsToShutdown");
                // If either row is missing, no block is raised. With restart 3 and shutdown 1, the
                // correction sets shutdown to "0" and keeps the restart count.
                if (restart is not null && shutdown is not null && AboveZero(restart.Value) && AboveZero(shutdown.Value))
                    return new SettingBlock
                    {
                        Message = "Mission restart count and mission shutdown count cannot both be above 0.",
                        Correct = () => shutdown.Value = "0"
                    };
            }

            return null;
        }

        static SettingRow? Find(IReadOnlyList<SettingRow> all, string key)
        {
            foreach (var row in all) if (row.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return row;
            return null;
        }

        /// <summary>
        /// Only "1", "true" and "True" count as on; "TRUE" or "yes" count as off and pass
        /// unchecked.
        /// </summary>
        static bool IsOn(string value) => value == "1" || value == "true" || value == "True";
        /// <summary>
        /// Empty or non-numeric text counts as not above zero, so it never triggers the count rule.
        /// </summary>
        static bool AboveZero(string value) => int.TryParse(value, out var number) && number > 0;
    }

    sealed class Arma3Backups : IBackupLayout
    {
        public string Description => "Copies the profiles folder, MPMissions, server.cfg, and Start-Arma3.bat into a timestamped folder. The button refuses while the server is running.";
        /// <summary>
        /// The server name is ignored; the profiles folder of the saved server is always the
        /// source.
        /// </summary>
        public string WorldFolder(string serverName) => Arma3Installer.Load().ProfilesDir;
        /// <summary>
        /// Backups land under the install root in backups\&lt;stamp&gt;, so the stamp alone keeps
        /// each copy apart.
        /// </summary>
        public string BackupFolder(string serverName, string stamp) => Path.Combine(Arma3Installer.Load().InstallRoot, "backups", stamp);
    }
}

// The in-game admin commands. #login and the rest are typed in the game chat, after
// the admin password. This window never sends or stores that password.
internal static class Arma3Commands
{
    /// <summary>
    /// needsUser defaults to false; only the player commands set it, and their templates carry the
    /// {user} placeholder.
    /// </summary>
    static ConsoleCommand Chat(string category, string name, string description, string syntax, string template, bool needsUser = false) =>
        new() { Category = category, Name = name, Description = description, Syntax = syntax, Template = template, NeedsUser = needsUser };

    /// <summary>
    /// Every Template equals its Syntax except the player entries, where the name or UID is
    /// replaced by {user}.
    /// </summary>
    public static IReadOnlyList<ConsoleCommand> All { get; } = new[]
    {
        Chat("Session", "Log in", "Log in as admin in the game chat. Type the admin password yourself. This window does not fill it in or send it.", "#login", "#login"),
        Chat("Session", "Log out", "Leave admin. Typed in the game chat. Not sent from this window.", "#logout", "#logout"),
        Chat("Session", "Pick a mission", "Select a mission by file name. An optional difficulty word can follow. Typed in the game chat. Not sent.", "#mission filename", "#mission filename"),
        Chat("Session", "Mission list", "Opens the mission list. This ends the current mission, and a restart or shutdown count in server.cfg can then restart or stop the server. Not sent.", "#missions", "#missions"),
        Chat("Session", "Restart mission", "Restart the current mission. Typed in the game chat. Not sent.", "#restart", "#restart"),
        Chat("Session", "Reassign", "Start over and reassign roles. Typed in the game chat. Not sent.", "#reassign", "#reassign"),
        Chat("Session", "Lock", "Stop new players joining. Typed in the game chat. Not sent.", "#lock", "#lock"),
        Chat("Session", "Unlock", "Allow new players. Typed in the game chat. Not sent.", "#unlock", "#unlock"),
        Chat("Session", "Shut down", "Shut the server down immediately. Typed in the game chat. Not sent from this window.", "#shutdown", "#shutdown"),
        Chat("Session", "Restart server", "Shut down and start the server again. Typed in the game chat. Not sent.", "#restartserver", "#restartserver"),
        Chat("Session", "Shut down after the mission", "Shut down when the mission ends. Typed in the game chat. Not sent.", "#shutdownaftermission", "#shutdownaftermission"),
        Chat("Session", "Restart after the mission", "Restart when the mission ends. Typed in the game chat. Not sent.", "#restartserveraftermission", "#restartserveraftermission"),
        Chat("Session", "Reload config", "Reload the file passed to -config. Typed in the game chat. Not sent.", "#init", "#init"),
        Chat("Players", "Kick", "Kick a player. Quotes are optional. Typed in the game chat. Not sent.", "#kick name", "#kick {user}", needsUser: true),
        Chat("Players", "Ban", "Ban a player. Dedicated servers require quotes. Typed in the game chat. Not sent.", "#exec ban \"name\"", "#exec ban \"{user}\"", needsUser: true),
        Chat("Players", "Unban", "Remove a UID from ban.txt. Typed in the game chat. Not sent.", "#exec unban \"uid\"", "#exec unban \"{user}\"", needsUser: true),
        Chat("Players", "Clear bans", "Clear ban.txt. Typed in the game chat. Not sent.", "#exec clearbans", "#exec clearbans"),
        Chat("Players", "Who is online", "Lists players in the game client. Page Up scrolls the list. It is not a console roster, so it is not sent.", "#userlist", "#userlist"),
        Chat("Network", "Max ping", "Set the accepted ping in the game chat. Not sent.", "#maxping 250", "#maxping 250"),
        Chat("Network", "Monitor", "Show server performance in the game. Not sent.", "#monitor", "#monitor")
    };
}

// What the Home screen shows about one Arma 3 server.
public sealed class Arma3HomeServer
{
    public required Arma3Server Server { get; init; }

    /// <summary>
    /// Shows the port, not a game version.
    /// </summary>
    public string VersionText => "Port " + Server.Port;

    /// <summary>
    /// Only tells whether a mod line is set, not which mods it lists.
    /// </summary>
    public string ModsText => string.IsNullOrWhiteSpace(Server.ModLine) ? "No mods" : "Mods";

    /// <summary>
    /// Falls back to ServerName when no hostname is set.
    /// </summary>
    public string NameText => string.IsNullOrWhiteSpace(Server.Hostname) ? Server.ServerName : Server.Hostname;
}
