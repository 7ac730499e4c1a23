/*
 * Describes one hosted server's own settings and derives its folder and file paths from
 * InstallRoot.
 */
using System.Collections.Generic;
using System.IO;

namespace DorroZo;

/// <summary>
/// One local dedicated server from the Workshop list. Every game keeps its
/// own folders, port, password, and settings file, never a shared config,
/// so running more than one server never mixes their ports or settings.
/// </summary>
public sealed class WorkshopServer
{
    public string GameId { get; set; } = "";
    public string InstallRoot { get; set; } = "";
    public string ServerName { get; set; } = "Server";
    public string Password { get; set; } = "";
    /// <summary>
    /// Stays 0 until set; nothing here fills it from the catalog.
    /// </summary>
    public int Port { get; set; }
    public int QueryPort { get; set; }
    public int MaxPlayers { get; set; } = 16;
    public List<string> WorkshopIds { get; set; } = new();

    /// <summary>SteamCMD stays inside this server's own install folder.</summary>
    public string SteamCmdDir => Path.Combine(InstallRoot, "steamcmd");

    /// <summary>
    /// These paths are built from InstallRoot with Path.Combine, so changing InstallRoot moves them
    /// together.
    /// </summary>
    public string ServerDir => Path.Combine(InstallRoot, "server");

    public string SettingsPath => Path.Combine(InstallRoot, "solvirel-server.json");
}
