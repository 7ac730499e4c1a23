/*
 * Adapts one game's dedicated server to the manager's game-profile contract. A singleton profile
 * exposes the install data, the admin command list and connection advice, and it hands out small
 * nested adapters for the launch config, the settings catalog, the console, mods, setting
 * conflicts and backups. Most of these members reload the saved server record through
 * ValheimInstaller.Load on every call instead of caching it, so they reflect edits made elsewhere.
 * Only the launcher prefers the record currently selected on the home view. ValheimHomeServer
 * wraps one record with the display strings a home list binds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorroZo;

internal sealed class ValheimProfile : IGameProfile
{
    /// <summary>
    /// Single shared instance; the private constructor prevents any second profile with its own
    /// home view model.
    /// </summary>
    public static ValheimProfile Instance { get; } = new();
    private ValheimProfile() {
        HomeView = new ValheimHomeViewModel();
        // The launcher only keeps this reference and reads HomeView when a start is requested, so
        // it always uses the view model assigned just above.
        Launch = new ValheimLauncher(this);
    }

    public ValheimHomeViewModel HomeView { get; }
    public IHomeScreen Home => HomeView;

    public string Id => "valheim";
    public string Name => "Valheim";
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => "valheim";
    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);
    /// <summary>
    /// Loads the record anew on each read, so the answer follows installs done after startup.
    /// </summary>
    public bool ServerInstalled => ValheimInstaller.IsInstalled(ValheimInstaller.Load());
    public bool ServerRunning => HomeView.IsRunning;
    public GameInstallInfo Install { get; } = new() { AppId = "896660", AnonymousLogin = true, Product = "Valheim Dedicated Server", Branches = new[] { "public", "default_old", "default_pre1_0", "default_preal", "default_prebw", "default_precta", "default_preml" }, StartFile = "start_headless_server.bat" };
    /// <summary>
    /// Every entry is marked as typed in the game, because this window does not forward them to the
    /// server; entries whose template holds {user} set NeedsUser so a player name is asked for.
    /// </summary>
    public IReadOnlyList<ConsoleCommand> Commands { get; } = new[] {
        new ConsoleCommand { Category = "In the game", Name = "Kick", Description = "Kick a player. Type this in the game with F5. This window does not send it to the server.", Syntax = "Kick PLAYERNAME", Template = "Kick {user}", NeedsUser = true },
        new ConsoleCommand { Category = "In the game", Name = "Ban", Description = "Ban a player. Type this in the game with F5. This window does not send it to the server.", Syntax = "Ban PLAYERNAME", Template = "Ban {user}", NeedsUser = true },
        new ConsoleCommand { Category = "In the game", Name = "Unban", Description = "Remove a ban. Type this in the game with F5. This window does not send it to the server.", Syntax = "Unban PLAYERNAME", Template = "Unban {user}", NeedsUser = true },
        new ConsoleCommand { Category = "In the game", Name = "Banned", Description = "List banned players. Type this in the game with F5. This window does not send it to the server.", Syntax = "Banned", Template = "Banned" } };
    public IGameConfigStore Config { get; } = new ValheimConfig();
    public ISettingsCatalog Settings { get; } = new ValheimCatalog();
    public IConsoleTransport Console { get; } = new ValheimConsole();
    public IModSupport Mods { get; } = new ValheimMods();
    public IBlockRules Blocks { get; } = new ValheimBlocks();
    public IBackupLayout Backups { get; } = new ValheimBackups();
    public IGameLauncher Launch { get; }

    public GameScreen Find(ScreenId id) => GameScreens.Find(Screens, id);
    public void PrepareHome() => HomeView.Load();
    public void StartIfRequested() => HomeView.StartIfRequested();
    public void Shutdown() => HomeView.ShutdownProcess();
    public void BeginInstall(MainWindow window) => window.ShowValheimSetup();
    public void OpenServerSettings(MainWindow window)
    {
        window.ShowPage(typeof(ValheimSettingsPage));
        window.MarkNav(ScreenId.ServerSettings);
    }
    public void OpenMods(MainWindow window, bool client) => window.ShowValheimMods(client);
    /// <summary>
    /// Crossplay on returns advice with Forward false and no port list; crossplay off lists three
    /// consecutive UDP ports starting at the game port.
    /// </summary>
    public ConnectInfo Connect()
    {
        var server = ValheimInstaller.Load();
        // A stored port of zero or less falls back to 2456, so the off case then lists 2456, 2457
        // and 2458.
        var port = server.Port <= 0 ? 2456 : server.Port;
        if (server.Crossplay) return new ConnectInfo {
            Installed = ValheimInstaller.IsInstalled(server),
            Forward = false,
            Detail = "Crossplay is on. Do not forward " + port + " and " + (port + 1) + ". Players join with the public address, a join code, or the server list. A LAN address and 127.0.0.1 will not work."
        };
        return new ConnectInfo {
            Installed = ValheimInstaller.IsInstalled(server),
            JoinPort = port.ToString(),
            Detail = "Crossplay is off. The shipped start script says to forward " + port + " through " + (port + 2) + ". The website guide says only the first two. Open firewall on Home allows those three UDP ports on this PC. That does not change the router.",
            Ports = new[] {
                new ForwardPort { Name = "Game", Protocol = "UDP", Port = port.ToString(), Note = "Players use this. The website guide includes it." },
                new ForwardPort { Name = "Next", Protocol = "UDP", Port = (port + 1).ToString(), Note = "The server uses this port as well. The website guide includes it." },
                new ForwardPort { Name = "Third", Protocol = "UDP", Port = (port + 2).ToString(), Note = "The shipped start script includes this port. The website guide does not." } }
        };
    }

    private sealed class ValheimLauncher : IGameLauncher
    {
        private readonly ValheimProfile _game;
        public ValheimLauncher(ValheimProfile game) => _game = game;
        public string StartFile => "start_headless_server.bat";
        public void StartExternal() => ValheimInstaller.Start(Selected());
        public System.Diagnostics.Process StartAttached() => ValheimInstaller.StartAttached(Selected());
        /// <summary>
        /// Prefers the server chosen on the home view and falls back to the saved record; throws
        /// with the start file's path when it is not installed, so neither start method launches
        /// anything.
        /// </summary>
        private ValheimServer Selected()
        {
            var server = _game.HomeView.CurrentServer() ?? ValheimInstaller.Load();
            if (!ValheimInstaller.IsInstalled(server)) throw new FileNotFoundException("Install the server first.", server.StartFile);
            return server;
        }
    }

    private sealed class ValheimConfig : IGameConfigStore
    {
        public string Location => "Start-Valheim.bat";
        public string Format => "launch arguments";
        /// <summary>
        /// Returns null rather than an empty string when the server is not installed.
        /// </summary>
        public string? Read() { var server = ValheimInstaller.Load(); return ValheimInstaller.IsInstalled(server) ? ValheimInstaller.LaunchArguments(server, false) : null; }
        /// <summary>
        /// The text is applied to the loaded record and validated first; WriteLaunchFiles runs only
        /// when Validate returns null, otherwise the problem text is thrown as
        /// InvalidOperationException.
        /// </summary>
        public void Write(string text) { var server = ValheimInstaller.Load(); if (!ValheimInstaller.IsInstalled(server)) throw new FileNotFoundException("Install the Valheim server first.", server.StartFile); ValheimSettings.ApplyLaunchLine(server, text); var problem = ValheimSettings.Validate(server); if (problem != null) throw new InvalidOperationException(problem); ValheimInstaller.WriteLaunchFiles(server); }
    }

    private sealed class ValheimCatalog : ISettingsCatalog
    {
        public IReadOnlyList<string> Categories { get; } = new[] { "Server", "Saves", "World" };
        private IReadOnlyList<CatalogSetting>? _entries;
        /// <summary>
        /// Built on first access and cached, mapping each field's group, key and help text into a
        /// catalog row.
        /// </summary>
        public IReadOnlyList<CatalogSetting> Entries => _entries ??= ValheimSettings.Fields.Select(field => new CatalogSetting { Category = field.Group, Key = field.Key, Description = field.Help }).ToList();
        public string Describe(string key) => ValheimSettings.Describe(key);
    }

    private sealed class ValheimConsole : IConsoleTransport
    {
        /// <summary>
        /// Marked as an in-game console, with empty save, quit and players commands.
        /// </summary>
        public ConsoleTransportKind Kind => ConsoleTransportKind.InGame;
        public string SaveCommand => "";
        public string QuitCommand => "";
        public string PlayersCommand => "";
        public string Prepare(string line) => line.Trim();
        /// <summary>
        /// Refuses an exited process, then writes the line to standard input and flushes so the
        /// server receives it at once; the process must have been started with redirected input.
        /// </summary>
        public void Send(System.Diagnostics.Process process, string line) { if (process.HasExited) throw new InvalidOperationException("The server is not running."); process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
    }

    private sealed class ValheimMods : IModSupport
    {
        /// <summary>
        /// Zero stands for no Workshop app, matching the notes text below.
        /// </summary>
        public int WorkshopAppId => 0;
        public bool ServerMods => true;
        public bool ClientMods => true;
        public string Notes {
            get {
                var server = ValheimInstaller.Load();
                // Checks that the server is installed before looking for the mod pack, so an
                // uninstalled server always gets the "not installed yet" wording.
                var pack = ValheimInstaller.IsInstalled(server) && ValheimModFiles.PackInstalled(server) ? "BepInEx is installed next to valheim_server.exe." : "BepInExPack Valheim is optional and is not installed yet.";
                return "No Steam Workshop. " + pack + " Plugin dlls go in BepInEx\\plugins. Client mods stay on the Valheim game install.";
            }
        }
    }

    private sealed class ValheimBlocks : IBlockRules
    {
        /// <summary>
        /// Warns only when three things hold: the edited key is a modifier, its value is set (not
        /// empty, "Not set" or "false"), and a preset row has a value. For example, a modifier set
        /// to "true" while preset holds a name returns the block; clearing either one returns null.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all)
        {
            if (!ValheimSettings.ModifierKey(edited.Key)) return null;
            if (edited.Value.Length == 0 || edited.Value.Equals("Not set", StringComparison.OrdinalIgnoreCase) || edited.Value.Equals("false", StringComparison.OrdinalIgnoreCase)) return null;
            var preset = all.FirstOrDefault(row => row.Key.Equals("preset", StringComparison.OrdinalIgnoreCase));
            if (preset == null || preset.Value.Length == 0 || preset.Value.Equals("Not set", StringComparison.OrdinalIgnoreCase)) return null;
            return new SettingBlock { Message = "A preset replaces modifiers written before it. This modifier is written after the preset, so the preset does not replace it." };
        }
    }

    private sealed class ValheimBackups : IBackupLayout
    {
        public string Description => "Copies the folder from -savedir and Start-Valheim.bat into a timestamped folder under the install. The button refuses while the server is running.";
        /// <summary>
        /// The serverName argument is not used; the folder always comes from the saved record's
        /// -savedir location.
        /// </summary>
        public string WorldFolder(string serverName) => ValheimInstaller.Load().WorldsDir;
        /// <summary>
        /// Places each backup in backups\&lt;stamp&gt; under the install root, so every run with a
        /// new stamp gets its own folder.
        /// </summary>
        public string BackupFolder(string serverName, string stamp) => Path.Combine(ValheimInstaller.Load().InstallRoot, "backups", stamp);
    }
}

/// <summary>
/// Display wrapper for one server record: VersionText shows its port, ModsText shows Listed or
/// Hidden from the Public flag, and NameText shows the server name.
/// </summary>
public sealed class ValheimHomeServer
{
    public required ValheimServer Server { get; init; }
    public string VersionText => "Port " + Server.Port;
    public string ModsText => Server.Public ? "Listed" : "Hidden";
    public string NameText => Server.ServerName;
}
