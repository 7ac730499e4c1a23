/*
 * Defines the contract each supported game implements, plus the plain records it returns: install
 * inputs, checklist entries, and connection and port-forwarding details. The shell reads a
 * profile's members to build pages and drive the server, so everything game-specific arrives
 * through IGameProfile. The records use init-only properties. Their required members must be set
 * in the object initializer, so an install description or a forward port can't be built with one
 * of those values missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace DorroZo;

// What a game hands to the shared install flow.
internal sealed class GameInstallInfo
{
    public required string AppId { get; init; }            // the dedicated-server Steam app id
    public required bool AnonymousLogin { get; init; }     // verified per game, not assumed
    public required string Product { get; init; }          // "Project Zomboid" in the console
    public required IReadOnlyList<string> Branches { get; init; } // first = the default
    public required string StartFile { get; init; }        // the launcher whose presence means ready
}

// One entry in a game's Go-live checklist.
internal sealed class CatalogSetting
{
    /// <summary>
    /// All three strings are required, so a checklist entry can't exist without a category, key and
    /// description.
    /// </summary>
    public required string Category { get; init; }
    public required string Key { get; init; }
    public required string Description { get; init; }
}

// Everything that differs between one dedicated server and another. The shell shows a
// game and knows nothing else about it: a new game is another implementation plus an
// entry in GameCatalog, never an edit to the shell.
internal interface IGameProfile
{
    /// <summary>
    /// GameCatalog.Resolve matches this and AppSettings stores it, so it must be unique across the
    /// catalog and stable, or a saved choice falls back to the first game.
    /// </summary>
    string Id { get; }                                     // keys per-game app settings
    string Name { get; }                                   // shown in the sidebar
    string WindowTitle { get; }                            // "Solvirel - ..."
    string DefaultThemeId { get; }                         // the accent this game launches with

    // The pages this game offers, one entry per page.
    IReadOnlyList<GameScreen> Screens { get; }
    GameScreen Find(ScreenId id);

    GameInstallInfo Install { get; }                       // steamcmd + disk-space inputs
    IGameLauncher Launch { get; }                          // server lifecycle
    IGameConfigStore Config { get; }                       // server config files
    ISettingsCatalog Settings { get; }                     // the Go-live checklist
    IConsoleTransport Console { get; }                     // stdin vs RCON
    IReadOnlyList<ConsoleCommand> Commands { get; }        // the command buttons
    IModSupport Mods { get; }                              // null when the game has no mod support
    IBlockRules Blocks { get; }                            // the "don't let players ..." list
    IBackupLayout Backups { get; }                         // what to keep before touching files
    IHomeScreen Home { get; }                              // the always-visible control panel

    // Can this page work as things stand? Default true.
    bool ScreenReady(ScreenId id) => true;

    // Whether the client mods page needs a Steam login. Default false.
    bool ClientModsRequireSteam { get => false; }

    // Whether the game has client mods at all: when false the page is hidden rather than
    // greyed out. Default true.
    bool HasClientMods { get => true; }

    void PrepareHome();                                    // load what the first view shows
    void StartIfRequested();                               // SERVER_START in Solvirel.conf
    void Shutdown();                                       // the main window closed
    /// <summary>
    /// The Install sidebar entry calls this directly, so installing runs through the profile rather
    /// than through a shared page.
    /// </summary>
    void BeginInstall(MainWindow window);                  // download and set up the server

    // Each opens a dialog owned by the given window.
    void OpenServerSettings(MainWindow window);
    /// <summary>
    /// client false serves the Mods entry and true the Client mods entry; both are routed here from
    /// GameFeatures.
    /// </summary>
    void OpenMods(MainWindow window, bool client);

    ConnectInfo Connect();                                 // the address players connect with
    bool ServerInstalled { get; }
    bool ServerRunning { get; }
}

// Where the player connects and what has to be forwarded to be reachable from outside.
public sealed class ConnectInfo
{
    /// <summary>
    /// Detail and JoinPort default to empty strings and Ports to an empty list, so a ConnectInfo
    /// built with only Installed set has no null members.
    /// </summary>
    public bool Installed { get; init; }
    public string Detail { get; init; } = "";
    public string JoinPort { get; init; } = "";            // the game port players connect to
    /// <summary>
    /// The default is true, so a profile has to opt out explicitly when no forwarding is needed.
    /// </summary>
    public bool Forward { get; init; } = true;             // does the host need port forwarding at all?
    public IReadOnlyList<ForwardPort> Ports { get; init; } = [];
}

// One port to forward. Protocol is what the router needs - "UDP" or "TCP".
public sealed class ForwardPort
{
    /// <summary>
    /// Name, Protocol and Port are required; only Note may be omitted, in which case it reads as an
    /// empty string.
    /// </summary>
    public required string Name { get; init; }
    public required string Protocol { get; init; }
    public required string Port { get; init; }
    public string Note { get; init; } = "";
}
