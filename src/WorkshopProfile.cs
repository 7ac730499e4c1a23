/*
 * Adapts one WorkshopSpec into the IGameProfile the host works with. The constructor builds the
 * install details from the spec, then creates the home view, launcher and mod info, each holding
 * this profile. The home view handles run state, start and shutdown, and the launcher forwards to
 * it. Installed state and the ports are read again from WorkshopFiles.Load on each call. The
 * private nested helpers for config, settings, console, block rules and backups are reached only
 * through the explicit interface members.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DorroZo;

/// shape for games built on steam dedicated server tools
internal sealed class WorkshopProfile : IGameProfile
{
    /// <summary>
    /// Every spec-driven member, including the nested launcher and the mod info, reads its values
    /// from this spec.
    /// </summary>
    private readonly WorkshopSpec _spec;
    private readonly GameInstallInfo _install;
    private WorkshopSetupViewModel? _setup;
    private readonly WorkshopConfig _config = new();
    private readonly WorkshopSettingsCatalog _settings = new();
    private readonly WorkshopConsole _console = new();
    private readonly WorkshopBlocks _blocks = new();
    private readonly WorkshopBackups _backups = new();

    public WorkshopProfile(WorkshopSpec spec)
    {
        _spec = spec;
        // Built once per profile with anonymous login and only the "public" branch; indexing
        // StartFiles[0] throws here if the spec lists no start file.
        _install = new GameInstallInfo
        {
            AppId = spec.ServerAppId,
            AnonymousLogin = true,
            Product = spec.Name + " dedicated server",
            Branches = ["public"],
            StartFile = spec.StartFiles[0]
        };
        // _spec and _install are already assigned at this point, so these constructors can read
        // Spec and the install details through the profile they receive.
        HomeView = new WorkshopHomeViewModel(this);
        Launch = new WorkshopLauncher(this);
        ModsSupport = new WorkshopModInfo(spec);
    }

    internal WorkshopSpec Spec => _spec;
    internal WorkshopHomeViewModel HomeView { get; }
    /// <summary>
    /// Made again from the saved server on each read, unless an install is running in the last one.
    /// </summary>
    internal WorkshopSetupViewModel Setup => _setup is { Busy: true } ? _setup : _setup = new WorkshopSetupViewModel(this);
    internal WorkshopLauncher Launch { get; }
    internal WorkshopModInfo ModsSupport { get; }

    public IHomeScreen Home => HomeView;
    public string Id => _spec.Id;
    public string Name => _spec.Name;
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => _spec.ThemeId;
    public bool ClientModsRequireSteam => false;
    public bool HasClientMods => false;
    /// <summary>
    /// Loads the server files on every read, so the result follows the latest saved values.
    /// </summary>
    public bool ServerInstalled => WorkshopFiles.IsInstalled(_spec, WorkshopFiles.Load(_spec));
    public bool ServerRunning => HomeView.IsRunning;

    /// <summary>
    /// Computed from this profile on each access rather than stored.
    /// </summary>
    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);
    public IReadOnlyList<ConsoleCommand> Commands => HomeView.Commands;

    GameInstallInfo IGameProfile.Install => _install;
    IGameLauncher IGameProfile.Launch => Launch;
    IGameConfigStore IGameProfile.Config => _config;
    ISettingsCatalog IGameProfile.Settings => _settings;
    IConsoleTransport IGameProfile.Console => _console;
    IModSupport IGameProfile.Mods => ModsSupport;
    IBlockRules IGameProfile.Blocks => _blocks;
    IBackupLayout IGameProfile.Backups => _backups;

    public GameScreen Find(ScreenId id) => GameScreens.Find(Screens, id);

    /// <summary>
    /// Every screen except Installers and Spawns counts as ready.
    /// </summary>
    public bool ScreenReady(ScreenId id) =>
        id != ScreenId.Installers && id != ScreenId.Spawns;

    public void PrepareHome() => HomeView.Load();
    public void StartIfRequested() => HomeView.StartIfRequested();
    public void Shutdown() => HomeView.ShutdownProcess();

    public void BeginInstall(MainWindow window) => window.ShowWorkshopInstall(this);
    public void OpenServerSettings(MainWindow window) => window.ShowWorkshopSettings(this);
    /// <summary>
    /// The client flag is ignored, so both requests open the same mods window.
    /// </summary>
    public void OpenMods(MainWindow window, bool client) => window.ShowWorkshopMods(this);

    public ConnectInfo Connect()
    {
        // Loaded fresh per call so the listed ports match the current saved server values.
        var server = WorkshopFiles.Load(_spec);
        var ports = new List<ForwardPort>
        {
            new()
            {
                Name = "Game", Protocol = _spec.Protocol,
                Port = server.Port.ToString(),
                Note = "Forward this port."
            }
        };
        // Adds a query row only when the query port is set and differs from the game port; for
        // example, Port 27015 and QueryPort 27016 give two rows, while QueryPort 0 or 27015 gives
        // one.
        if (server.QueryPort > 0 && server.QueryPort != server.Port)
        {
            ports.Add(new ForwardPort
            {
                Name = "Query", Protocol = "UDP",
                Port = server.QueryPort.ToString()
            });
        }
        // Spec extra ports are appended as they are, without being compared to the rows above.
        foreach (var (name, protocol, port) in _spec.ExtraPorts)
            ports.Add(new ForwardPort { Name = name, Protocol = protocol, Port = port.ToString() });

        return new ConnectInfo
        {
            Installed = WorkshopFiles.IsInstalled(_spec, server),
            JoinPort = server.Port.ToString(),
            Detail = _spec.Name + " listens on " + _spec.Protocol + " "
                   + server.Port + ". On this PC use 127.0.0.1. "
                   + "Open firewall on Home allows it in Windows. That does not change the router.",
            Ports = ports
        };
    }

    public sealed class WorkshopLauncher : IGameLauncher
    {
        private readonly WorkshopProfile _game;
        public WorkshopLauncher(WorkshopProfile game) => _game = game;
        /// <summary>
        /// Uses the same first start file as the install info.
        /// </summary>
        public string StartFile => _game._spec.StartFiles[0];
        public void StartExternal() => _game.HomeView.StartExternal();
        public Process? StartAttached() => _game.HomeView.StartProcess();
    }

    /// settings live in the server spec files, not an ini catalog
    private sealed class WorkshopConfig : IGameConfigStore
    {
        public string Location => "solvirel-server.json";
        public string Format => "json";
        /// <summary>
        /// Read always yields null and Write keeps nothing, so the host never gets stored config
        /// text from this store.
        /// </summary>
        public string? Read() => null;
        public void Write(string text)
        {
        }
    }

    private sealed class WorkshopSettingsCatalog : ISettingsCatalog
    {
        public IReadOnlyList<string> Categories { get; } = ["Server"];

        public IReadOnlyList<CatalogSetting> Entries { get; } =
        [
            new CatalogSetting
            {
                Category = "Server", Key = "ServerName",
                Description = "Name players see."
            },
            new CatalogSetting
            {
                Category = "Server", Key = "Port",
                Description = "Game port."
            },
            new CatalogSetting
            {
                Category = "Server", Key = "Password",
                Description = "Join password. Left out of an export unless "
                            + "Include passwords is confirmed."
            }
        ];

        /// <summary>
        /// Finds the first entry whose key matches exactly, with case counting; an unknown key such
        /// as "MaxPlayers" comes back unchanged as its own description.
        /// </summary>
        public string Describe(string key) =>
            Entries.FirstOrDefault(row => row.Key == key)?.Description ?? key;
    }

    private sealed class WorkshopConsole : IConsoleTransport
    {
        /// <summary>
        /// Console lines go to the process standard input, and Prepare passes them through
        /// unaltered.
        /// </summary>
        public ConsoleTransportKind Kind => ConsoleTransportKind.Stdin;
        public string SaveCommand => "save";
        public string QuitCommand => "quit";
        public string PlayersCommand => "status";
        public string Prepare(string line) => line;
        public void Send(Process process, string line) => StdinTransport.Send(process, line);
    }

    private sealed class WorkshopBlocks : IBlockRules
    {
        /// <summary>
        /// Returning null means no edit is ever blocked.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all) => null;
    }

    private sealed class WorkshopBackups : IBackupLayout
    {
        public string Description =>
            "The save folder under the server directory.";
        /// <summary>
        /// The world folder is the server name itself, and a backup folder adds a space and the
        /// stamp, so "Alpha" with stamp "001" becomes "Alpha 001".
        /// </summary>
        public string WorldFolder(string serverName) => serverName;
        public string BackupFolder(string serverName, string stamp) =>
            serverName + " " + stamp;
    }
}
