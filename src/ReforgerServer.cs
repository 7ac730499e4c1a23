/*
 * Holds every setting of an Arma Reforger dedicated server as one serializable object, plus the
 * built-in scenario list that supplies its default scenario. All file locations are computed from
 * InstallRoot and marked JsonIgnore, so saved settings carry only the root. AppId has no such
 * mark, so it is written on serialization but never read back, because it has no setter. AppId
 * follows Branch: "experimental" in any letter case gives 1890870, and any other value, including
 * an empty or mistyped one, gives 1874900. ScenarioId defaults to the first Official entry, so
 * reordering that array changes the default for new servers.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace DorroZo;

/// <summary>A mod the server loads, as the Reforger config wants it.</summary>
public sealed class ReforgerMod
{
    /// <summary>
    /// Name and Version, like this id, start as empty strings rather than null.
    /// </summary>
    public string ModId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// A mod is required unless this is set to false.
    /// </summary>
    public bool Required { get; set; } = true;
}

/// <summary>
/// The whole shape of a Reforger server.
/// </summary>
public sealed class ReforgerServer
{
    /// <summary>The folder the server is installed under. It holds SteamCMD
    /// and the server itself.</summary>
    public string InstallRoot { get; set; } = "";

    // ----------------------------- server data -------------------------------

    /// <summary>Which build: stable <c>1874900</c>, experimental <c>1890870</c>.</summary>
    public string Branch { get; set; } = "stable";
    /// <summary>
    /// This name is shown for the server until it is changed.
    /// </summary>
    public string Name { get; set; } = "Arma Reforger Server";
    /// <summary>What the server asks a player for when it is set.</summary>
    public string Password { get; set; } = "";
    public string PasswordAdmin { get; set; } = "";
    public string RconPassword { get; set; } = "";
    /// <summary>
    /// Defaults to 19999, apart from the game port 2001 and the A2S port 17777.
    /// </summary>
    public int RconPort { get; set; } = 19999;

    /// <summary>How many players may connect.</summary>
    public int MaxPlayers { get; set; } = 64;
    /// <summary>
    /// Has no initializer, so the join queue starts at 0.
    /// </summary>
    public int JoinQueue { get; set; }
    /// <summary>Whether it shows up in the server browser.</summary>
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Off unless set; bool properties without an initializer start false, and so do the voice
    /// switches below.
    /// </summary>
    public bool CrossPlatform { get; set; }
    /// <summary>The scenario to start on — <c>{ID}Missions/Name.conf</c>.</summary>
    public string ScenarioId { get; set; } = ReforgerScenarios.Official[0].Id;

    // ----------------------------- network -----------------------------------

    /// <summary>The game port.</summary>
    public int PublicPort { get; set; } = 2001;
    /// <summary>The server-browser (A2S) port.</summary>
    public int A2sPort { get; set; } = 17777;

    // ------------------------------ game -------------------------------------

    /// <summary>A ceiling on the server's frame rate.</summary>
    public int MaxFps { get; set; } = 60;
    public bool FastValidation { get; set; } = true;
    /// <summary>Run its anti-cheat.</summary>
    public bool BattlEye { get; set; } = true;
    /// <summary>Turns the third-person view off.</summary>
    public bool DisableThirdPerson { get; set; }

    /// <summary>How far the server lets a player see, in metres.</summary>
    public int ViewDistance { get; set; } = 1600;
    /// <summary>How far the grass is drawn, in metres.</summary>
    public int GrassDistance { get; set; } = 50;
    /// <summary>How far the server tells a player about the world, in metres.</summary>
    public int NetworkViewDistance { get; set; } = 1500;

    // Voice-over-network switches.
    public bool VonDisableUi { get; set; }
    public bool VonDisableDirectSpeech { get; set; }
    public bool VonCrossFaction { get; set; }

    // ------------------------------ mods -------------------------------------

    /// <summary>Whether a mod is required unless another config line says otherwise.</summary>
    public bool ModsRequiredByDefault { get; set; } = true;
    /// <summary>The mods the server loads, in the order it loads them.</summary>
    public List<ReforgerMod> Mods { get; set; } = new();

    // ------------------------------ the world's AI ---------------------------

    /// <summary>AI soft cap in the world.</summary>
    public int AiLimit { get; set; } = -1;

    // ------------------------------ persistence ------------------------------

    public int AutoSaveInterval { get; set; } = 10;
    /// <summary>
    /// A saved session is loaded by default, with AutoSaveInterval at 10 and PlayerSaveTime at 120.
    /// </summary>
    public bool LoadSessionSave { get; set; } = true;
    public int PlayerSaveTime { get; set; } = 120;
    /// <summary>
    /// False by default, like DisableAi and PersistenceOff.
    /// </summary>
    public bool KeepSessionSave { get; set; }
    /// <summary>Turn the world's AI off.</summary>
    public bool DisableAi { get; set; }
    /// <summary>Persistence off.</summary>
    public bool PersistenceOff { get; set; }

    // ------------------------------ paths ------------------------------------

    [JsonIgnore] public string SteamCmdDir => Path.Combine(InstallRoot, "steamcmd");
    /// <summary>
    /// The game files, config, profile folder and start script all sit under InstallRoot\server,
    /// while SteamCMD and the settings file sit directly under InstallRoot.
    /// </summary>
    [JsonIgnore] public string ServerDir => Path.Combine(InstallRoot, "server");
    /// <summary>
    /// With an empty InstallRoot, Path.Combine leaves this path relative, as server\config.json,
    /// which is resolved against the current directory.
    /// </summary>
    [JsonIgnore] public string ConfigPath => Path.Combine(ServerDir, "config.json");
    /// <summary>
    /// Kept outside ServerDir, so deleting the server folder leaves the saved settings in place.
    /// </summary>
    [JsonIgnore] public string SettingsPath => Path.Combine(InstallRoot, "reforger-settings.json");
    [JsonIgnore] public string ProfileDir => Path.Combine(ServerDir, "profile");
    [JsonIgnore] public string StartBat => Path.Combine(ServerDir, "Start-Reforger.bat");
    /// <summary>
    /// Only the path is built here; nothing in this class checks that the file exists.
    /// </summary>
    [JsonIgnore] public string ExePath => Path.Combine(ServerDir, "ArmaReforgerServer.exe");

    /// <summary>The Steam app of the chosen build.</summary>
    public string AppId => Branch.Equals("experimental", StringComparison.OrdinalIgnoreCase)
        ? "1890870"
        : "1874900";
}

/// <summary>
/// The scenarios the dedicated server is known to start on. Conflict, Combat Ops,
/// Game Master and Tutorial are the official ones.
/// </summary>
internal static class ReforgerScenarios
{
    /// <summary>Id, display name.</summary>
    public static readonly (string Id, string Name)[] Official =
    {
        ("{ECC61978EDCC2B5A}Missions/23_Campaign.conf", "Conflict - Everon"),
        ("{C700DB41F0C546E1}Missions/23_Campaign_NorthCentral.conf", "Conflict - Northern Everon"),
        ("{28802845ADA64D52}Missions/23_Campaign_SWCoast.conf", "Conflict - Southern Everon"),
        ("{94992A3D7CE4FF8A}Missions/23_Campaign_Western.conf", "Conflict - Western Everon"),
        ("{FDE33AFE2ED7875B}Missions/23_Campaign_Montignac.conf", "Conflict - Montignac"),
        ("{C41618FD18E9D714}Missions/23_Campaign_Arland.conf", "Conflict - Arland"),
        ("{DAA03C6E6099D50F}Missions/24_CombatOps.conf", "Combat Ops - Arland"),
        ("{DFAC5FABD11F2390}Missions/26_CombatOpsEveron.conf", "Combat Ops - Everon"),
        ("{CB347F2F10065C9C}Missions/CombatOpsCain.conf", "Combat Ops - Kolguyev"),
        ("{59AD59368755F41A}Missions/21_GM_Eden.conf", "Game Master - Everon"),
        ("{2BBBE828037C6F4B}Missions/22_GM_Arland.conf", "Game Master - Arland"),
        ("{F45C6C15D31252E6}Missions/27_GM_Cain.conf", "Game Master - Kolguyev"),
        ("{002AF7323E0129AF}Missions/Tutorial.conf", "Training"),
    };
}
