/*
 * Describes Project Zomboid to the shared app through one profile object. The profile owns a
 * launcher, config store, settings catalog, console transport, mod facts, block rules and backup
 * layout, each a nested class reached through IGameProfile. Screen openers run a HomeViewModel
 * command; for the editor, server mods and starting towns they then call a Consume method and show
 * home when it returns false. Server data comes from the home view's selected server or from
 * ServerFiles.ReadLastInstall. Two screens that only this game has are offered through
 * IOptionalScreens.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DorroZo;

internal sealed class ProjectZomboidProfile : IGameProfile, IOptionalScreens
{
    /// <summary>
    /// Built once at type initialization, and the constructor is private, so every caller shares
    /// this HomeView and these parts.
    /// </summary>
    public static ProjectZomboidProfile Instance { get; } = new();

    /// <summary>
    /// StartFile names the same batch file that ZomboidLauncher reports and that Connect checks for
    /// to decide whether the server is installed.
    /// </summary>
    public GameInstallInfo Install { get; } = new()
    {
        AppId = "380870",
        AnonymousLogin = true,
        Product = "Project Zomboid dedicated server",
        Branches = ["Current version", "legacy41"],
        StartFile = "StartServer64.bat",
    };

    private ProjectZomboidProfile()
    {
        // HomeView is set before the launcher is built; the launcher only stores this profile and
        // reads HomeView.SelectedServer when a start is requested.
        HomeView = new HomeViewModel();
        Launch = new ZomboidLauncher(this);
        Config = new ZomboidConfigStore();
        Settings = new ZomboidCatalog();
        Console = new ZomboidConsole();
        Mods = new ZomboidMods();
        Blocks = new ZomboidBlocks();
        Backups = new ZomboidBackups();
    }

    /// <summary>Zomboid's own home screen, which is what the code below reads and drives.</summary>
    public HomeViewModel HomeView { get; }

    /// <summary>The side bar's home screen widens to every game; the unique code keeps HomeView.</summary>
    public IHomeScreen Home => HomeView;

    public ZomboidLauncher Launch { get; }
    public ZomboidConfigStore Config { get; }
    public ZomboidCatalog Settings { get; }
    public ZomboidConsole Console { get; }
    public ZomboidMods Mods { get; }
    public ZomboidBlocks Blocks { get; }
    public ZomboidBackups Backups { get; }

    /// <summary>
    /// These explicit implementations return the same objects as the typed properties above, so
    /// code holding IGameProfile and code holding this class share one instance of each part.
    /// </summary>
    IGameLauncher IGameProfile.Launch => Launch;
    IGameConfigStore IGameProfile.Config => Config;
    ISettingsCatalog IGameProfile.Settings => Settings;
    IConsoleTransport IGameProfile.Console => Console;
    IModSupport IGameProfile.Mods => Mods;
    IBlockRules IGameProfile.Blocks => Blocks;
    IBackupLayout IGameProfile.Backups => Backups;

    public string Id => "project-zomboid";
    public string Name => "Project Zomboid";
    public string WindowTitle => "Solvirel - Steam CMD Server Manager";
    public string DefaultThemeId => "zomboid";
    public IReadOnlyList<ConsoleCommand> Commands => ServerCommands.All;

    /// <summary>
    /// Rebuilt from GameFeatures.Navigation on every read, so Find searches a fresh list on each
    /// call.
    /// </summary>
    public IReadOnlyList<GameScreen> Screens => GameFeatures.Navigation(this);

    public bool ClientModsRequireSteam => true;

    /// <summary>
    /// Queries ServerFiles on every read; one installed server is enough.
    /// </summary>
    public bool ServerInstalled => ServerFiles.ListInstalled().Count > 0;

    public bool ServerRunning => HomeView.IsRunning;

    /// <summary>The two screens only Project Zomboid has, added under the shared set.</summary>
    private static readonly GameScreen[] ZomboidOnly = [
        GameScreens.Item(ScreenId.Installers, "Installers", Wpf.Ui.Controls.SymbolRegular.Archive24, false, true, false),
        GameScreens.Item(ScreenId.Spawns, "Starting towns", Wpf.Ui.Controls.SymbolRegular.MapPin24, false, true, false),
    ];

    IReadOnlyList<GameScreen> IOptionalScreens.Extra => ZomboidOnly;

    public GameScreen? Find(ScreenId id) => GameScreens.Find(Screens, id);

    /// <summary>
    /// Nothing needs loading before this game's home screen shows.
    /// </summary>
    public void PrepareHome() { }

    public void StartIfRequested() => HomeView.StartIfRequested();

    public void Shutdown() => HomeView.ShutdownProcess();

    public void BeginInstall(MainWindow window) => window.ShowSetup();

    /// <summary>
    /// Consume must follow Execute, because it reports whether the command's editor opened; when it
    /// did not, the window goes back to home.
    /// </summary>
    public void OpenServerSettings(MainWindow window)
    {
        HomeView.OpenServerSettingsCommand.Execute(null);
        if (!HomeView.ConsumeEditorOpen())
        {
            window.ShowHome();
        }
    }

    public void OpenMods(MainWindow window, bool client)
    {
        if (client)
        {
            // Only a false setting stops the client mods screen; past that check the client path
            // runs its command and never falls back to home.
            if (AppSettings.Load().SteamOnThisPc == false)
            {
                return;
            }

            HomeView.OpenClientModsCommand.Execute(null);
            return;
        }

        HomeView.OpenModsCommand.Execute(null);
        if (!HomeView.ConsumeModsOpen())
        {
            window.ShowHome();
        }
    }

    /// <summary>
    /// Installers opens with no check, Spawns checks ConsumeSpawnsOpen and shows home when it
    /// returns false, and any other id does nothing.
    /// </summary>
    void IOptionalScreens.Open(ScreenId id, MainWindow window)
    {
        if (id == ScreenId.Installers)
        {
            HomeView.OpenInstallersCommand.Execute(null);
            return;
        }

        if (id == ScreenId.Spawns)
        {
            HomeView.OpenSpawnsCommand.Execute(null);
            if (!HomeView.ConsumeSpawnsOpen())
            {
                window.ShowHome();
            }
        }
    }

    public ConnectInfo Connect()
    {
        // Prefer what the server screen loaded, then the last install.
        SetupState state = HomeView.SelectedServer?.State
            ?? ServerFiles.ReadLastInstall()
            ?? new SetupState();

        // A port of zero or below falls back to the default: GamePort 0 gives 16261 and DirectPort
        // -1 gives 16262, while GamePort 16300 is kept.
        int gamePort = state.GamePort <= 0 ? 16261 : state.GamePort;
        int directPort = state.DirectPort <= 0 ? 16262 : state.DirectPort;

        // JoinPort and the Game forward both use gamePort, so the joining hint and the router rule
        // agree; Installed only checks for the start batch file in the chosen ServerDir.
        return new ConnectInfo
        {
            Installed = File.Exists(Path.Combine(state.ServerDir, "StartServer64.bat")),
            JoinPort = gamePort.ToString(),
            Detail = "Friends join with the external IP and the game port. On this PC they use 127.0.0.1 and the game port. Forward both UDP ports on the router. Open firewall on Home allows them in Windows. That does not change the router.",
            Ports =
            [
                new ForwardPort { Name = "Game", Protocol = "UDP", Port = gamePort.ToString(), Note = "DefaultPort. Players use this." },
                new ForwardPort { Name = "Direct", Protocol = "UDP", Port = directPort.ToString(), Note = "UDPPort." },
            ],
        };
    }

    // ---- The rules behind this profile ------------------------------------

    /// <summary>Runs <c>StartServer64.bat</c> and hands back its live output.</summary>
    public sealed class ZomboidLauncher : IGameLauncher
    {
        private readonly ProjectZomboidProfile _game;

        public ZomboidLauncher(ProjectZomboidProfile game) => _game = game;

        public string StartFile => "StartServer64.bat";

        /// <summary>
        /// Unlike Connect, this never falls back to the last install: with no selected server it
        /// throws InvalidOperationException before anything starts.
        /// </summary>
        public void StartExternal() =>
            ServerInstaller.StartServer(
                (_game.HomeView.SelectedServer ?? throw new InvalidOperationException("No server is selected.")).State);

        /// <summary>
        /// Same selection rule as StartExternal, but the started Process is returned to the caller.
        /// </summary>
        public Process StartAttached() =>
            ServerInstaller.StartServerAttached(
                (_game.HomeView.SelectedServer ?? throw new InvalidOperationException("No server is selected.")).State);
    }

    /// <summary>The world's INI and Lua files.</summary>
    public sealed class ZomboidConfigStore : IGameConfigStore
    {
        /// <summary>
        /// Location reports ServerFiles.ConfigDir, while Read and Write go to the IniPath of the
        /// last install.
        /// </summary>
        public string Location => ServerFiles.ConfigDir;
        public string Format => "INI and Lua";

        /// <summary>
        /// Returns null both when no install is recorded and when its ini file does not exist, so a
        /// caller cannot tell the two apart.
        /// </summary>
        public string? Read()
        {
            SetupState? state = ServerFiles.ReadLastInstall();
            return state is null || !File.Exists(state.IniPath) ? null : File.ReadAllText(state.IniPath);
        }

        /// <summary>
        /// Throws when no install is recorded or its IniPath is empty; otherwise it creates the
        /// ini's folder first, because WriteAllText fails on a missing directory, then replaces the
        /// whole file.
        /// </summary>
        public void Write(string text)
        {
            SetupState? state = ServerFiles.ReadLastInstall();
            if (state is null || state.IniPath.Length == 0)
            {
                throw new InvalidOperationException("No Project Zomboid settings file is selected.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(state.IniPath)!);
            File.WriteAllText(state.IniPath, text);
        }
    }

    /// <summary>The settings reference down the side list.</summary>
    public sealed class ZomboidCatalog : ISettingsCatalog
    {
        private IReadOnlyList<CatalogSetting>? _entries;

        public IReadOnlyList<string> Categories => SettingGroups.Categories;

        /// <summary>
        /// Built on the first read and cached in _entries, so later reads return the same list.
        /// </summary>
        public IReadOnlyList<CatalogSetting> Entries => _entries ??= Build();

        public string Describe(string key) => ServerCatalog.DescribeIni(key);

        /// <summary>
        /// Each WikiSettings.Ini entry becomes a throwaway SettingRow only so
        /// SettingGroups.Category can place it; the catalog description comes from
        /// ServerCatalog.DescribeIni, the same text Describe returns, not from the wiki help put on
        /// that row.
        /// </summary>
        private static List<CatalogSetting> Build()
        {
            List<CatalogSetting> rows = [];
            foreach (KeyValuePair<string, (string Value, string Help)> entry in WikiSettings.Ini)
            {
                SettingRow row = new() { LineIndex = 0, Section = "", Key = entry.Key, Value = entry.Value.Value, Description = entry.Value.Help };
                rows.Add(new CatalogSetting
                {
                    Category = SettingGroups.Category(row),
                    Key = entry.Key,
                    Description = ServerCatalog.DescribeIni(entry.Key),
                });
            }

            return rows;
        }
    }

    /// <summary>Project Zomboid reads commands from its own console, so they go in as typed lines.</summary>
    public sealed class ZomboidConsole : IConsoleTransport
    {
        /// <summary>
        /// Stdin transport with no translation: Prepare hands each typed line back unchanged.
        /// </summary>
        public ConsoleTransportKind Kind => ConsoleTransportKind.Stdin;
        public string SaveCommand => "save";
        public string QuitCommand => "quit";
        public string PlayersCommand => "players";

        public string Prepare(string line) => line;

        public void Send(Process process, string line) => StdinTransport.Send(process, line);
    }

    /// <summary>The two places Project Zomboid takes mods.</summary>
    public sealed class ZomboidMods : IModSupport
    {
        /// <summary>
        /// This workshop id differs from the dedicated server's AppId in Install.
        /// </summary>
        public int WorkshopAppId => WorkshopClient.GameAppId;
        public bool ServerMods => true;
        public bool ClientMods => true;

        public string Notes =>
            "Workshop items are listed in the server ini as WorkshopItems and Mods. Client mods use a separate folder on this PC.";
    }

    /// <summary>The settings Zomboid rejects when they contradict another switch.</summary>
    public sealed class ZomboidBlocks : IBlockRules
    {
        /// <summary>
        /// Every conflict check is forwarded to the shared SettingBlocks rules.
        /// </summary>
        public SettingBlock? Check(SettingRow edited, IReadOnlyList<SettingRow> all) =>
            SettingBlocks.Check(edited, all);
    }

    /// <summary>Zomboid keeps its worlds under the user profile rather than the server folder.</summary>
    public sealed class ZomboidBackups : IBackupLayout
    {
        public string Description =>
            "The world is under the user profile in Zomboid\\Saves\\Multiplayer\\<server name>. Backups go in Zomboid\\backups\\<server name> and include that world's ini files.";

        /// <summary>
        /// Both paths are derived from the server name by ServerMaintenance, not from the install
        /// folder.
        /// </summary>
        public string WorldFolder(string serverName) => ServerMaintenance.WorldFolder(serverName);
        public string BackupFolder(string serverName, string stamp) => ServerMaintenance.BackupDirectory(serverName, stamp);
    }
}
