namespace DorroZo;

/// <summary>
/// One Palworld dedicated server as the setup keeps it: where it is installed and the values the
/// setup writes to PalWorldSettings.ini. Every path is computed from InstallRoot on each read.
/// </summary>
public sealed class PalworldServer
{
    public string InstallRoot { get; set; } = "";
    public string ServerName { get; set; } = "Palworld Server";
    public string Description { get; set; } = "";
    public int Port { get; set; } = 8211;
    public int MaxPlayers { get; set; } = 32;
    public string AdminPassword { get; set; } = "";
    public string ServerPassword { get; set; } = "";
    public string PublicIp { get; set; } = "";
    public bool PublicLobby { get; set; }
    public bool NoMods { get; set; }

    public string SteamCmdDir => Path.Combine(InstallRoot, "steamcmd");
    public string ServerDir => Path.Combine(InstallRoot, "server");
    public string IniPath => Path.Combine(ServerDir, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
    public string DefaultIniPath => Path.Combine(ServerDir, "DefaultPalWorldSettings.ini");
}
