/*
 * Declares the parts each game supplies: backup paths, setting checks, console sending, config
 * file access, screens, launching, mod support and a settings catalog.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DorroZo;

/// <summary>Where a game keeps its world and where its backups go.</summary>
internal interface IBackupLayout
{
    string Description { get; }
    string WorldFolder(string serverName);
    /// <summary>
    /// Besides the server name, BackupFolder takes a stamp, so each stamp can map to its own
    /// folder.
    /// </summary>
    string BackupFolder(string serverName, string stamp);
}

/// <summary>Rules that stop a setting from being saved against the others.</summary>
internal interface IBlockRules
{
    /// <summary>
    /// Check sees the edited row together with every row, so a rule can weigh one setting against
    /// the others.
    /// </summary>
    SettingBlock Check(SettingRow edited, IReadOnlyList<SettingRow> all);
}

/// <summary>How lines reach a running server's console.</summary>
internal interface IConsoleTransport
{
    ConsoleTransportKind Kind { get; }
    string SaveCommand { get; }
    string QuitCommand { get; }
    string PlayersCommand { get; }
    string Prepare(string line);
    /// <summary>
    /// Send takes the Process of a running server, the type StartAttached returns, and Kind reports
    /// one of the ConsoleTransportKind values.
    /// </summary>
    void Send(Process process, string line);
}

/// <summary>A game's config file, read and written as text.</summary>
internal interface IGameConfigStore
{
    string Location { get; }
    string Format { get; }
    string Read();
    void Write(string text);
}

/// <summary>How a game's server is started.</summary>
internal interface IGameLauncher
{
    string StartFile { get; }
    void StartExternal();
    Process StartAttached();
}

/// <summary>What mods a game takes, and where from.</summary>
internal interface IModSupport
{
    int WorkshopAppId { get; }
    bool ServerMods { get; }
    bool ClientMods { get; }
    string Notes { get; }
}

/// <summary>Screens a game adds beyond the usual ones.</summary>
internal interface IOptionalScreens
{
    IReadOnlyList<GameScreen> Extra { get; }
    void Open(ScreenId id, MainWindow window);
}

/// <summary>The settings a game knows, by category.</summary>
internal interface ISettingsCatalog
{
    IReadOnlyList<string> Categories { get; }
    IReadOnlyList<CatalogSetting> Entries { get; }
    string Describe(string key);
}
