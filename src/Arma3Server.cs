/*
 * Holds one Arma 3 server's settings as settable properties with defaults. Arma3Installer saves
 * them as the settings JSON and reads or writes them by key through reflection over its Fields
 * table. The paths below are JsonIgnore, so they are never stored and follow whatever InstallRoot
 * holds, such as the root Load sets after reading the JSON.
 */
using System.Text.Json.Serialization;

namespace DorroZo;

/// <summary>
/// One Arma 3 dedicated server: its install folder, the launch values and the server.cfg values
/// that the setup and settings screens edit. The server files sit directly in InstallRoot, so
/// every path is computed from it.
/// </summary>
public sealed class Arma3Server
{
    public string InstallRoot { get; set; } = "";
    /// <summary>
    /// SteamCMD login for InstallAsync, which uses the login saved for the folder instead when no
    /// password is given.
    /// </summary>
    public string SteamUser { get; set; } = "";
    public string Beta { get; set; } = "";
    public string Hostname { get; set; } = "Arma 3 Server";
    /// <summary>
    /// Not in Fields; ReadConfig and CopyFields set it to Hostname.
    /// </summary>
    public string ServerName { get; set; } = "Arma 3 Server";
    /// <summary>
    /// Validate keeps it from 1 to 65531 because the next four ports are used too, so the default
    /// firewall rule covers 2302-2306.
    /// </summary>
    public int Port { get; set; } = 2302;
    public int MaxPlayers { get; set; } = 64;
    public string World { get; set; } = "empty";
    /// <summary>
    /// RememberWizard blanks this and the next two passwords in the saved wizard draft.
    /// </summary>
    public string Password { get; set; } = "";
    public string PasswordAdmin { get; set; } = "";
    public string ServerCommandPassword { get; set; } = "";
    public string Motd1 { get; set; } = "";
    public string Motd2 { get; set; } = "";
    public int MotdInterval { get; set; } = 5;
    public bool BattlEye { get; set; } = true;
    public int VerifySignatures { get; set; } = 2;
    public int AllowedFilePatching { get; set; }
    public bool EqualModRequired { get; set; }
    public bool KickDuplicate { get; set; }
    public bool Loopback { get; set; }
    public bool Upnp { get; set; }
    public bool DisableVoN { get; set; }
    public int VonCodec { get; set; } = 1;
    public int VonCodecQuality { get; set; } = 3;
    /// <summary>
    /// Validate requires 0 to 1, and it is read and written in invariant culture, such as 0.5.
    /// </summary>
    public double VoteThreshold { get; set; } = 0.5;
    public int VoteMissionPlayers { get; set; } = 1;
    /// <summary>
    /// Validate rejects this and MissionsToShutdown when both are above 0.
    /// </summary>
    public int MissionsToServerRestart { get; set; }
    public int MissionsToShutdown { get; set; }
    public bool Persistent { get; set; }
    public bool DrawingInMap { get; set; } = true;
    public bool SkipLobby { get; set; }
    public string ForcedDifficulty { get; set; } = "";
    public string TimeStampFormat { get; set; } = "short";
    public int ForceRotorLibSimulation { get; set; }
    public int RequiredBuild { get; set; }
    public int MaxPing { get; set; } = -1;
    public int DisconnectTimeout { get; set; } = 15;
    public int IdleFpsLimit { get; set; } = 30;
    /// <summary>Mod folders for -mod=, separated by semicolons, such as @CBA_A3;@ace.</summary>
    public string ModLine { get; set; } = "";

    [JsonIgnore] public string ConfigPath => Path.Combine(InstallRoot, "server.cfg");
    [JsonIgnore] public string ProfilesDir => Path.Combine(InstallRoot, "profiles");
    [JsonIgnore] public string MissionsDir => Path.Combine(InstallRoot, "MPMissions");
    [JsonIgnore] public string SettingsPath => Path.Combine(InstallRoot, "arma3-settings.json");
    [JsonIgnore] public string StartBat => Path.Combine(InstallRoot, "Start-Arma3.bat");

    /// <summary>
    /// IsInstalled treats the server as installed only when this file exists.
    /// </summary>
    public string ExePath() => Path.Combine(InstallRoot, "arma3server_x64.exe");
}
