/*
 * Keeps a dedicated game server's install folder, settings and launch files in step, and starts,
 * stops and firewalls the server. A one-line pointer file names the install root; Load reads it,
 * then the app's settings JSON at SettingsPath, then overlays values from the server's config
 * file, and falls back to a saved wizard file only when no root is remembered. Every write goes
 * through WriteFiles, which validates first and then writes the settings JSON, the server config
 * (edited in place so unmanaged keys survive) and a launch batch file. Install, start and mod
 * changes all rewrite these files before they finish or act, and stopping escalates from console
 * control signals to killing the process tree.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorroZo;

/// <summary>
/// Installs, configures, starts and stops an Arma Reforger dedicated server.
/// </summary>
static class ReforgerInstaller
{
    /// <summary>
    /// Windows console control event codes passed to GenerateConsoleCtrlEvent by TrySendCtrl: 0 is
    /// CTRL+C and 1 is CTRL+BREAK.
    /// </summary>
    const uint CtrlCEvent = 0;
    const uint CtrlBreakEvent = 1;

    /// <summary>
    /// Pointer file under the user's local app data holding one line, the install root;
    /// RememberRoot writes it, Load and Remembered read it, and Remove deletes it when it names the
    /// deleted folder.
    /// </summary>
    static string LastPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DorroZo", "reforger-install.txt");

    /// <summary>
    /// Last wizard entries, written by RememberWizard with the three passwords blanked; Load uses
    /// this file only when no install root is remembered.
    /// </summary>
    private static string WizardPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DorroZo", "reforger-wizard.json");

    /// <summary>
    /// Builds the model in order of preference: a remembered root with its settings JSON and config
    /// overlay, else the wizard file, else a default object carrying only the remembered root, if
    /// any. A read or parse failure inside either JSON step returns the root-only object instead of
    /// throwing.
    /// </summary>
    public static ReforgerServer Load()
    {
        ReforgerServer remembered = new();

        if (File.Exists(LastPath))
        {
            var rememberedRoot = File.ReadAllText(LastPath).Trim();
            if (rememberedRoot.Length > 0)
                remembered.InstallRoot = rememberedRoot;
        }

        if (remembered.InstallRoot.Length > 0 && File.Exists(remembered.SettingsPath))
        {
            try
            {
                var server = JsonSerializer.Deserialize<ReforgerServer>(File.ReadAllText(remembered.SettingsPath));
                if (server is not null)
                {
                    // The pointer's root replaces whatever root the JSON held, and a JSON null for
                    // Mods is replaced so later loops over it don't fail.
                    server.InstallRoot = remembered.InstallRoot;
                    server.Mods ??= new();
                    // Values in the server config override the same fields from the settings JSON,
                    // so edits made directly to the config file show up in the model.
                    if (File.Exists(server.ConfigPath))
                        ReadConfig(server);
                    return server;
                }
            }
            catch { return remembered; }
        }

        if (File.Exists(WizardPath))
        {
            try
            {
                var server = JsonSerializer.Deserialize<ReforgerServer>(File.ReadAllText(WizardPath));
                // The wizard file serves only a fresh setup; if a root is remembered but its
                // settings file was missing or read as null, the root-only object is returned
                // below instead.
                if (server is not null && remembered.InstallRoot.Length == 0)
                {
                    server.Mods ??= new();
                    return server;
                }
            }
            catch { return remembered; }
        }

        return remembered;
    }

    /// <summary>
    /// Saves the current entries so a later Load can prefill the wizard. Passwords are cleared on a
    /// clone, so the caller's object keeps them while the file never holds them.
    /// </summary>
    public static void RememberWizard(ReforgerServer server)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(WizardPath)!);
        var copy = Clone(server);
        copy.Password = "";
        copy.PasswordAdmin = "";
        copy.RconPassword = "";
        File.WriteAllText(WizardPath, JsonSerializer.Serialize(copy, JsonOpts()));
    }

    /// <summary>
    /// An install is the server folder with the server binary in it. A folder
    /// that only holds the SteamCMD tool is not an install.
    /// </summary>
    public static bool IsInstalled(ReforgerServer server)
    {
        return !string.IsNullOrWhiteSpace(server.InstallRoot) && File.Exists(server.ExePath);
    }

    /// <summary>
    /// Move a server that SteamCMD put under its own steamapps/common folder
    /// into the server folder. Nothing is moved over a server folder that
    /// already has files in it.
    /// </summary>
    public static bool AdoptDownloadedServer(ReforgerServer server)
    {
        // Nothing to adopt without a root, or when the server binary is already in place.
        if (string.IsNullOrWhiteSpace(server.InstallRoot) || File.Exists(server.ExePath))
            return false;

        // Folder the download tool uses when it installs under its own directory; the binary must
        // be there before anything is moved.
        var downloaded = Path.Combine(server.SteamCmdDir, "steamapps", "common", "Arma Reforger Server");
        if (!File.Exists(Path.Combine(downloaded, "ArmaReforgerServer.exe")))
            return false;

        Directory.CreateDirectory(server.InstallRoot);
        // Directory.Move needs a destination that does not exist, so an empty server folder is
        // deleted first; a non-empty one is left alone and adoption returns false.
        if (Directory.Exists(server.ServerDir))
        {
            if (Directory.EnumerateFileSystemEntries(server.ServerDir).Any())
                return false;
            Directory.Delete(server.ServerDir);
        }
        Directory.Move(downloaded, server.ServerDir);
        // Reports success only if the binary ended up at ExePath after the move.
        return File.Exists(server.ExePath);
    }

    /// <summary>
    /// The remembered server if it is installed, or null.
    /// </summary>
    public static ReforgerServer? Remembered()
    {
        // Without the pointer nothing is remembered and Load is not called, so a wizard file alone
        // never counts here.
        if (!File.Exists(LastPath))
            return null;
        // Returns the loaded model only when its binary exists; a pointer to a folder whose server
        // is gone gives null.
        ReforgerServer server = Load();
        return IsInstalled(server) ? server : null;
    }

    /// <summary>
    /// Writes the root as given, without trimming or making it a full path; Remove later compares
    /// the pointer against both forms.
    /// </summary>
    public static void RememberRoot(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        File.WriteAllText(LastPath, root);
    }

    /// <summary>
    /// Delete a remembered install and forget it. This clears the pointer so
    /// the app stops treating an empty folder as an install.
    /// </summary>
    public static void Remove(ReforgerServer server)
    {
        // Guard before the recursive delete: it refuses an unresolvable root, a drive root or the
        // user profile folder, compared case-insensitively with trailing backslashes trimmed, and
        // any folder without the server binary. For example, an install root of C:\ trims to C:,
        // matches the trimmed drive root, and throws with nothing deleted.
        var root = Path.GetFullPath(server.InstallRoot);
        var driveRoot = Path.GetPathRoot(root);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(driveRoot)
            || root.TrimEnd('\\').Equals(driveRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || root.TrimEnd('\\').Equals(profile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || !IsInstalled(server))
        {
            throw new InvalidOperationException("This folder is not an Arma Reforger server install. Nothing was deleted.");
        }

        if (Directory.Exists(root))
            Directory.Delete(root, true);

        // The pointer is deleted only if it names this install, either as stored or as the full
        // path, so removing some other folder leaves the remembered install in place.
        if (!File.Exists(LastPath))
            return;
        var remembered = File.ReadAllText(LastPath).Trim();
        if (remembered.Equals(server.InstallRoot, StringComparison.OrdinalIgnoreCase)
            || remembered.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(LastPath);
        }
    }

    /// <summary>
    /// Returns the message for the first failing check, in the order written, or null when all
    /// pass; WriteFiles and InstallAsync throw that message as an InvalidOperationException. Ranges
    /// are inclusive, so a port of 65535 passes and 0 fails.
    /// </summary>
    public static string? Validate(ReforgerServer server)
    {
        if (server.Name.Length > 100) return "The server name can be at most 100 characters.";
        if (server.PasswordAdmin.Contains(' ') || server.PasswordAdmin.Contains('\n'))
            return "The admin password cannot contain a space.";
        if (server.PublicPort is < 1 or > 65535) return "The public port must be from 1 to 65535.";
        if (server.A2sPort is < 1 or > 65535) return "The query port must be from 1 to 65535.";
        if (server.RconPort is < 1 or > 65535) return "The RCON port must be from 1 to 65535.";
        // A blank RCON password is allowed and means RCON off, matching WriteConfig dropping the
        // rcon block; a non-blank one needs 3 or more characters and no space, so "ab" fails.
        if (server.RconPassword.Length > 0 && (server.RconPassword.Length < 3 || server.RconPassword.Contains(' ')))
            return "The RCON password must be at least 3 characters and cannot contain a space. Leave it blank to leave RCON off.";
        if (server.MaxPlayers is < 1 or > 128) return "The player cap must be from 1 to 128.";
        if (server.MaxFps is < 1 or > 300) return "The FPS cap must be from 1 to 300. Bohemia recommends 60 to 120.";
        if (server.ViewDistance is < 500 or > 10000) return "View distance must be from 500 to 10000.";
        if (server.GrassDistance is < 50 or > 150)
            return "Grass distance must be from 50 to 150. Server build 1.9.0.42 rejects 0, which the wiki still describes.";
        if (server.NetworkViewDistance is < 500 or > 5000) return "Network view distance must be from 500 to 5000.";
        // 0 turns the queue off.
        if (server.JoinQueue is < 0 or > 50) return "The join queue must be from 0 to 50. 0 turns it off.";
        if (server.AutoSaveInterval is < 0 or > 60) return "The save interval must be from 0 to 60 minutes. 0 turns timed saves off.";
        // Only a lower bound is checked here, so any large value passes.
        if (server.PlayerSaveTime < 1) return "Player save time must be at least 1 second. Bohemia prints 120 and does not print a maximum.";
        if (string.IsNullOrWhiteSpace(server.ScenarioId)) return "Choose a scenario.";
        foreach (var mod in server.Mods)
        {
            // Ids are checked after trimming, the same form WriteConfig writes, so surrounding
            // spaces pass but an inner space or a double quote fails.
            var id = mod.ModId.Trim();
            if (id.Length == 0 || id.Contains(' ') || id.Contains('"'))
                return "A mod id is the Workshop GUID, with no spaces.";
        }
        // The comparison ignores case, so "Stable" passes.
        if (!server.Branch.Equals("stable", StringComparison.OrdinalIgnoreCase)
            && !server.Branch.Equals("experimental", StringComparison.OrdinalIgnoreCase))
            return "The branch must be stable or experimental.";
        return null;
    }

    /// <summary>
    /// Single writer for the install-side files. Validation and the root check run before any
    /// folder or file is touched, so an invalid model writes nothing. The pointer is updated last,
    /// only when remember is true, after the other files are written.
    /// </summary>
    public static void WriteFiles(ReforgerServer server, bool remember)
    {
        var error = Validate(server);
        if (error is not null) throw new InvalidOperationException(error);
        if (string.IsNullOrWhiteSpace(server.InstallRoot)) throw new InvalidOperationException("Choose an install folder.");

        Directory.CreateDirectory(server.InstallRoot);
        Directory.CreateDirectory(server.ServerDir);
        Directory.CreateDirectory(server.ProfileDir);
        File.WriteAllText(server.SettingsPath, JsonSerializer.Serialize(server, JsonOpts()));
        WriteConfig(server);
        WriteBat(server);
        if (remember) RememberRoot(server.InstallRoot);
    }

    // ---------------------------------------------------------------------
    // server.json
    //
    // Round-trip editing. Only the keys this app manages are written;
    // everything else is left as found.
    // ---------------------------------------------------------------------

    public static void WriteConfig(ReforgerServer server)
    {
        // Parses the existing config and edits it in place. Malformed JSON makes JsonNode.Parse
        // throw before anything is written; valid JSON whose root is not an object is replaced by
        // an empty object, so its content is lost on write.
        JsonObject doc;
        if (File.Exists(server.ConfigPath))
        {
            doc = JsonNode.Parse(File.ReadAllText(server.ConfigPath)) as JsonObject ?? new JsonObject();
        }
        else
        {
            doc = new JsonObject();
        }

        // publicPort replaces any bindPort left in the file.
        doc.Remove("bindPort");
        doc["publicPort"] = server.PublicPort;

        var a2s = Child(doc, "a2s");
        // The address is filled only when missing, empty or not a string, so a hand-set bind
        // address is kept; the port is always overwritten from the model.
        if (string.IsNullOrEmpty(Text(a2s, "address"))) a2s["address"] = "0.0.0.0";
        a2s["port"] = server.A2sPort;

        // RCON only listens if a password is given, and the key is omitted
        // when it is blank.
        if (server.RconPassword.Length == 0)
        {
            doc.Remove("rcon");
        }
        else
        {
            var rcon = Child(doc, "rcon");
            if (string.IsNullOrEmpty(Text(rcon, "address"))) rcon["address"] = "0.0.0.0";
            rcon["port"] = server.RconPort;
            rcon["password"] = server.RconPassword;
            // Permission is defaulted only if the key is absent, so a hand-set permission
            // survives.
            if (!rcon.ContainsKey("permission")) rcon["permission"] = "monitor";
        }

        var game = Child(doc, "game");
        game["name"] = server.Name;
        game["password"] = server.Password;
        game["passwordAdmin"] = server.PasswordAdmin;
        game["scenarioId"] = server.ScenarioId;
        game["maxPlayers"] = server.MaxPlayers;
        game["visible"] = server.Visible;
        game["crossPlatform"] = server.CrossPlatform;
        game["modsRequiredByDefault"] = server.ModsRequiredByDefault;

        // The mods array is rebuilt from the model on every write: extra keys on mod entries in
        // the old file are dropped, ids are trimmed, and name and version are left out when blank.
        var mods = new JsonArray();
        foreach (var mod in server.Mods)
        {
            var entry = new JsonObject { ["modId"] = mod.ModId.Trim() };
            if (!string.IsNullOrWhiteSpace(mod.Name)) entry["name"] = mod.Name;
            if (!string.IsNullOrWhiteSpace(mod.Version)) entry["version"] = mod.Version.Trim();
            entry["required"] = mod.Required;
            mods.Add(entry);
        }
        game["mods"] = mods;

        var props = Child(game, "gameProperties");
        props["serverMaxViewDistance"] = server.ViewDistance;
        props["serverMinGrassDistance"] = server.GrassDistance;
        props["fastValidation"] = server.FastValidation;
        props["networkViewDistance"] = server.NetworkViewDistance;
        props["battlEye"] = server.BattlEye;
        props["disableThirdPerson"] = server.DisableThirdPerson;
        props["VONDisableUI"] = server.VonDisableUi;
        props["VONDisableDirectSpeechUI"] = server.VonDisableDirectSpeech;
        props["VONCanTransmitCrossFaction"] = server.VonCrossFaction;
        // Child creates missionHeader if needed so it can be inspected. With persistence off
        // m_eSaveTypes is set to 0; with it on, a 0 is removed but any other value is kept. An
        // object left empty is removed again, so the file does not gain an empty missionHeader.
        var header = Child(props, "missionHeader");
        if (server.PersistenceOff)
            header["m_eSaveTypes"] = 0;
        else if (header["m_eSaveTypes"]?.GetValue<int>() == 0)
            header.Remove("m_eSaveTypes");
        if (header.Count == 0) props.Remove("missionHeader");
        var persistence = Child(props, "persistence");
        persistence["autoSaveInterval"] = server.AutoSaveInterval;
        persistence["loadSessionSave"] = server.LoadSessionSave;
        persistence["keepSessionSave"] = server.KeepSessionSave;

        var operating = Child(doc, "operating");
        operating["disableAI"] = server.DisableAi;
        operating["playerSaveTime"] = server.PlayerSaveTime;
        operating["aiLimit"] = server.AiLimit;
        // Child creates operating.joinQueue when missing, or replaces a non-object value, before
        // maxSize is set.
        Child(operating, "joinQueue")["maxSize"] = server.JoinQueue;

        // Written indented with a trailing newline.
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(server.ConfigPath, doc.ToJsonString(options) + Environment.NewLine);
    }

    /// <summary>
    /// Overlays values from the server config onto the model; a missing file or a non-object root
    /// leaves it unchanged. Most fields keep their current value when a key is absent or
    /// unreadable, but passwords read as empty when missing. Without a game object the method stops
    /// after ports and RCON, leaving game, world and operating fields as they were.
    /// </summary>
    public static void ReadConfig(ReforgerServer server)
    {
        if (!File.Exists(server.ConfigPath)) return;
        if (JsonNode.Parse(File.ReadAllText(server.ConfigPath)) is not JsonObject doc) return;

        server.PublicPort = Int(doc, "publicPort", server.PublicPort);
        if (doc["a2s"] is JsonObject a2s)
            server.A2sPort = Int(a2s, "port", server.A2sPort);
        if (doc["rcon"] is JsonObject rcon)
        {
            server.RconPort = Int(rcon, "port", server.RconPort);
            // A present rcon block without a password clears the password; no rcon block at all
            // keeps the model's current one.
            server.RconPassword = Text(rcon, "password");
        }
        if (doc["game"] is not JsonObject game) return;
        server.Name = Text(game, "name", server.Name);
        server.Password = Text(game, "password");
        server.PasswordAdmin = Text(game, "passwordAdmin");
        server.ScenarioId = Text(game, "scenarioId", server.ScenarioId);
        server.MaxPlayers = Int(game, "maxPlayers", server.MaxPlayers);
        server.Visible = Bool(game, "visible", server.Visible);
        server.CrossPlatform = Bool(game, "crossPlatform", server.CrossPlatform);
        server.ModsRequiredByDefault = Bool(game, "modsRequiredByDefault", server.ModsRequiredByDefault);

        // Start from an empty list rather than the constructor's default, so a
        // config that declares no mods still reads as no mods.
        server.Mods = new List<ReforgerMod>();
        if (game["mods"] is JsonArray mods)
        {
            foreach (var node in mods)
            {
                // Non-object entries are skipped, and a missing required flag reads as true.
                if (node is not JsonObject mod) continue;
                server.Mods.Add(new ReforgerMod
                {
                    ModId = Text(mod, "modId"),
                    Name = Text(mod, "name"),
                    Version = Text(mod, "version"),
                    Required = Bool(mod, "required", true),
                });
            }
        }

        if (game["gameProperties"] is JsonObject props)
        {
            server.ViewDistance = Int(props, "serverMaxViewDistance", server.ViewDistance);
            server.GrassDistance = Int(props, "serverMinGrassDistance", server.GrassDistance);
            server.FastValidation = Bool(props, "fastValidation", server.FastValidation);
            server.NetworkViewDistance = Int(props, "networkViewDistance", server.NetworkViewDistance);
            server.BattlEye = Bool(props, "battlEye", server.BattlEye);
            server.DisableThirdPerson = Bool(props, "disableThirdPerson", server.DisableThirdPerson);
            server.VonDisableUi = Bool(props, "VONDisableUI", server.VonDisableUi);
            server.VonDisableDirectSpeech = Bool(props, "VONDisableDirectSpeechUI", server.VonDisableDirectSpeech);
            server.VonCrossFaction = Bool(props, "VONCanTransmitCrossFaction", server.VonCrossFaction);
            // True only when missionHeader.m_eSaveTypes reads as 0; the -1 fallback keeps a
            // missing key from counting as off. Every other case sets it false, matching how
            // WriteConfig writes the key.
            server.PersistenceOff = props["missionHeader"] is JsonObject mh && Int(mh, "m_eSaveTypes", -1) == 0;
            if (props["persistence"] is JsonObject persistence)
            {
                server.AutoSaveInterval = Int(persistence, "autoSaveInterval", server.AutoSaveInterval);
                server.LoadSessionSave = Bool(persistence, "loadSessionSave", server.LoadSessionSave);
                server.KeepSessionSave = Bool(persistence, "keepSessionSave", server.KeepSessionSave);
            }
        }
        if (doc["operating"] is JsonObject operating)
        {
            server.DisableAi = Bool(operating, "disableAI", server.DisableAi);
            server.PlayerSaveTime = Int(operating, "playerSaveTime", server.PlayerSaveTime);
            server.AiLimit = Int(operating, "aiLimit", server.AiLimit);
            if (operating["joinQueue"] is JsonObject jq)
                server.JoinQueue = Int(jq, "maxSize", server.JoinQueue);
        }
    }

    /// <summary>
    /// Returns the named child object, creating it when absent; a key holding a non-object value is
    /// overwritten with an empty object.
    /// </summary>
    static JsonObject Child(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject existing) return existing;
        var node = new JsonObject();
        parent[name] = node;
        return node;
    }

    /// <summary>
    /// Returns the string value, or the fallback when the key is absent, null or holds a non-string
    /// such as a number.
    /// </summary>
    static string Text(JsonObject obj, string name, string fallback = "")
    {
        var node = obj[name];
        if (node is null) return fallback;
        try { return node.GetValue<string>(); }
        catch { return fallback; }
    }

    /// <summary>
    /// A JSON integer is read directly; anything else, such as a quoted "30", is parsed from the
    /// node's text with invariant culture, and unparseable text gives the fallback.
    /// </summary>
    static int Int(JsonObject obj, string name, int fallback)
    {
        var node = obj[name];
        if (node is null) return fallback;
        try { return node.GetValue<int>(); }
        catch
        {
            return int.TryParse(node.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : fallback;
        }
    }

    /// <summary>
    /// A JSON boolean is read directly; otherwise the node's text decides, and only "1", "true" or
    /// "True" give true. That branch returns false rather than the fallback for other text, so a
    /// quoted "yes" reads as false.
    /// </summary>
    static bool Bool(JsonObject obj, string name, bool fallback)
    {
        var node = obj[name];
        if (node is null) return fallback;
        try { return node.GetValue<bool>(); }
        catch
        {
            var text = node.ToString();
            return text is "1" or "true" or "True";
        }
    }

    /// <summary>
    /// Shared by the batch file and StartAttached so both launch with the same arguments; paths are
    /// quoted to survive spaces, and the FPS cap is formatted with invariant digits.
    /// </summary>
    public static string LaunchArguments(ReforgerServer server)
    {
        return $"-config \"{server.ConfigPath}\" -profile \"{server.ServerDir}\" -maxFPS {server.MaxFps.ToString(CultureInfo.InvariantCulture)}";
    }

    static void WriteBat(ReforgerServer server)
    {
        // cd /d to the batch file's own folder lets the bare exe name resolve wherever the batch
        // is started from; lines end in CRLF.
        var script = "@echo off\r\n"
            + "cd /d \"%~dp0\"\r\n"
            + $"ArmaReforgerServer.exe {LaunchArguments(server)}\r\n";
        File.WriteAllText(server.StartBat, script);
    }

    /// <summary>
    /// Add or remove a mod and write the files that serve it.
    /// </summary>
    public static void AddMod(ReforgerServer server, string modId, string name, string version, bool required)
    {
        // The trimmed id is compared case-insensitively against the list, so "abc" is refused when
        // "ABC" is already present; WriteFiles then validates and persists the whole model, and a
        // mod it refuses is taken off the list again.
        var id = modId.Trim();
        if (server.Mods.Any(mod => mod.ModId.Equals(id, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("That mod id is already on the server.");
        var added = new ReforgerMod
        {
            ModId = id,
            Name = name.Trim(),
            Version = version.Trim(),
            Required = required,
        };
        server.Mods.Add(added);
        try
        {
            WriteFiles(server, false);
        }
        catch
        {
            server.Mods.Remove(added);
            throw;
        }
    }

    public static void RemoveMod(ReforgerServer server, string modId)
    {
        // Every entry matching the id, ignoring case, is removed; the id is not trimmed here, and
        // the files are rewritten even if nothing matched.
        server.Mods.RemoveAll(mod => mod.ModId.Equals(modId, StringComparison.OrdinalIgnoreCase));
        WriteFiles(server, false);
    }

    // ---------------------------------------------------------------------
    // Install
    // ---------------------------------------------------------------------
    public static async Task InstallAsync(ReforgerServer server, IProgress<string> log, CancellationToken cancel)
    {
        // Wizard entries are saved before validation, so a rejected setup can still be prefilled
        // next time.
        RememberWizard(server);
        var error = Validate(server);
        if (error is not null) throw new InvalidOperationException(error);

        Directory.CreateDirectory(server.InstallRoot);
        // A server left in the download tool's folder by an earlier run is adopted before deciding
        // whether to download.
        if (AdoptDownloadedServer(server))
            log.Report("Found the downloaded server and moved it next to SteamCMD.");
        var state = new SetupState
        {
            InstallRoot = server.InstallRoot,
            ServerDirectory = server.ServerDir,
        };

        if (!IsInstalled(server))
        {
            var installer = new ServerInstaller();
            // The download tool is fetched only when its exe is missing from SteamCmdDir.
            if (!File.Exists(Path.Combine(server.SteamCmdDir, "steamcmd.exe")))
            {
                log.Report("Downloading SteamCMD…");
                await installer.DownloadSteamCmdAsync(state, log, cancel).ConfigureAwait(false);
            }
            // Chooses the title handed to the installer from AppId: the compared id gets the
            // experimental wording, any other id the dedicated one.
            var title = server.AppId == "1890870"
                ? "Arma Reforger experimental server"
                : "Arma Reforger dedicated server";
            await installer.InstallAppAsync(state, server.AppId, title, "", log, cancel).ConfigureAwait(false);
            // SteamCMD may have put the server next to itself; move it into place.
            AdoptDownloadedServer(server);
        }

        // Checked again after the download, since adoption returns false when the server folder
        // already has files in it.
        if (!IsInstalled(server))
            throw new FileNotFoundException(
                $"SteamCMD finished without ArmaReforgerServer.exe. SteamCMD will not install the game into a folder that contains steamcmd. The server folder is {server.ServerDir}.",
                server.ExePath);

        // Config and launch files are written only once the binary is present, and the root is
        // remembered; the server is not started here.
        WriteFiles(server, remember: true);
        log.Report("Server files are ready. The server was not started.");
    }

    // ---------------------------------------------------------------------
    // Start
    // ---------------------------------------------------------------------

    /// <summary>
    /// Start the server through its batch file, in its own window.
    /// </summary>
    public static void StartExternal(ReforgerServer server)
    {
        if (!IsInstalled(server)) throw new FileNotFoundException("Install the Arma Reforger server first.", server.ExePath);
        // Files are rewritten before launching so the batch file and config match the current
        // model. Shell execute runs the batch in its own console window, and nothing is returned,
        // so there is no Process to pass to StopAsync.
        WriteFiles(server, false);
        Process.Start(new ProcessStartInfo
        {
            FileName = server.StartBat,
            WorkingDirectory = server.ServerDir,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Start the server as a hidden child process with its streams redirected.
    /// </summary>
    public static Process StartAttached(ReforgerServer server)
    {
        if (!IsInstalled(server)) throw new FileNotFoundException("Install the Arma Reforger server first.", server.ExePath);
        // Same file rewrite as StartExternal, so both launch paths use the current settings.
        WriteFiles(server, false);

        // Shell execute is off so the streams can be redirected; the caller should keep reading
        // standard output and error, since a full pipe can stall the server. EnableRaisingEvents
        // lets the Exited event fire.
        var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = server.ExePath,
            Arguments = LaunchArguments(server),
            WorkingDirectory = server.ServerDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        process.EnableRaisingEvents = true;
        if (!process.Start()) throw new InvalidOperationException("Could not start ArmaReforgerServer.exe.");
        return process;
    }

    /// <summary>
    /// Stop the server: CTRL+C first, then CTRL+BREAK, and if it is still
    /// running after waitMs, kill it.
    /// </summary>
    public static async Task StopAsync(Process process, Action<string> log, int waitMs = 20_000)
    {
        log("The documented stop is #shutdown in the game chat or over RCON. This window does not send it. Trying CTRL+C.");

        // With the default waitMs of 20000: 2 s after CTRL+C, then CTRL+BREAK and up to 18 s more,
        // then kill the process tree and wait up to 5 s. With waitMs of 2000 or less the second
        // wait is 0 and only checks HasExited.
        var sentCtrlC = false;
        // Failures to signal are logged rather than thrown, so the later steps still run.
        try { sentCtrlC = TrySendCtrl(process, CtrlCEvent); } catch (Exception ex) { log(ex.Message); }
        log(sentCtrlC ? "Sent CTRL+C." : "Could not send CTRL+C.");

        var exited = await WaitExit(process, 2000).ConfigureAwait(false);
        if (!exited)
        {
            try
            {
                if (TrySendCtrl(process, CtrlBreakEvent)) log("Sent CTRL+BREAK.");
            }
            catch (Exception ex) { log(ex.Message); }
            exited = await WaitExit(process, Math.Max(0, waitMs - 2000)).ConfigureAwait(false);
        }

        if (exited)
        {
            log("The server exited.");
            return;
        }

        try
        {
            // Killing the whole tree ends child processes of the server too; errors such as the
            // process having exited in the meantime are logged.
            process.Kill(entireProcessTree: true);
            try { process.WaitForExit(5000); } catch { }
            log("CTRL+C did not finish. Stopped the process.");
        }
        catch (Exception ex)
        {
            log(ex.Message);
        }
    }

    /// <summary>
    /// Runs the blocking WaitForExit on a pool thread so the caller's thread is not held; a
    /// non-positive wait only reports HasExited, and an exception from WaitForExit also falls back
    /// to HasExited.
    /// </summary>
    static async Task<bool> WaitExit(Process process, int milliseconds)
    {
        if (milliseconds <= 0) return process.HasExited;
        return await Task.Run(() =>
        {
            try { return process.WaitForExit(milliseconds); }
            catch { return process.HasExited; }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Signature for a console control handler; returning true marks the event as handled.
    /// </summary>
    delegate bool ConsoleCtrl(uint ctrlType);

    /// <summary>
    /// Windows console functions used only by TrySendCtrl.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(ConsoleCtrl handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    /// <summary>
    /// Handled and ignored, so the default handler, which would end this process, doesn't run while
    /// it shares the server's console.
    /// </summary>
    static bool IgnoreCtrl(uint ctrlType) => true;

    /// <summary>
    /// Attach to the process's console and signal it. This process leaves its
    /// own console first and ignores the signal itself while attached.
    /// </summary>
    public static bool TrySendCtrl(Process process, uint ctrlEvent)
    {
        // Returns false without touching consoles if the server already exited, and also when
        // attaching fails.
        if (process.HasExited) return false;
        // A process can attach to only one console, so any console this app has is released first.
        FreeConsole();
        if (!AttachConsole((uint)process.Id)) return false;
        SetConsoleCtrlHandler(IgnoreCtrl, true);
        // Process group 0 signals every process attached to the console, this one included, which
        // is why the ignoring handler is installed first.
        var sent = GenerateConsoleCtrlEvent(ctrlEvent, 0);
        // Handlers run on their own thread, so the pause gives the signal time to arrive before
        // this process detaches and removes its handler.
        Thread.Sleep(400);
        FreeConsole();
        SetConsoleCtrlHandler(IgnoreCtrl, false);
        return sent;
    }

    // ---------------------------------------------------------------------
    // Firewall
    // ---------------------------------------------------------------------
    /// <summary>
    /// Open the server's UDP ports in Windows Firewall with an elevated netsh.
    /// </summary>
    public static void OpenFirewall(ReforgerServer server)
    {
        // All three ports go into one rule, even when RCON is off; the name includes the public
        // port, so re-running for the same port replaces that rule.
        var ports = $"{server.PublicPort},{server.A2sPort},{server.RconPort}";
        var name = $"Solvirel Reforger {server.PublicPort.ToString(CultureInfo.InvariantCulture)}";
        // The & runs the add even when the delete fails because no rule exists yet, so a first run
        // and a rerun both end with one rule.
        var rule = $"netsh advfirewall firewall delete rule name=\"{name}\" & "
                 + $"netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=UDP localport={ports}";
        // runas with shell execute asks for elevation; the call returns without waiting for netsh
        // to finish.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c {rule}",
            UseShellExecute = true,
            Verb = "runas",
        });
    }

    /// <summary>
    /// Read the value of one server.json key by the names in Fields.
    /// </summary>
    public static string ReadValue(ReforgerServer server, string key) => key switch
    {
        "name" => server.Name,
        "password" => server.Password,
        "passwordAdmin" => server.PasswordAdmin,
        "rconPassword" => server.RconPassword,
        "rconPort" => server.RconPort.ToString(CultureInfo.InvariantCulture),
        "maxPlayers" => server.MaxPlayers.ToString(CultureInfo.InvariantCulture),
        "visible" => server.Visible ? "true" : "false",
        "crossPlatform" => server.CrossPlatform ? "true" : "false",
        "scenarioId" => server.ScenarioId,
        "publicPort" => server.PublicPort.ToString(CultureInfo.InvariantCulture),
        "a2sPort" => server.A2sPort.ToString(CultureInfo.InvariantCulture),
        "maxFps" => server.MaxFps.ToString(CultureInfo.InvariantCulture),
        "fastValidation" => server.FastValidation ? "true" : "false",
        "battlEye" => server.BattlEye ? "true" : "false",
        "disableThirdPerson" => server.DisableThirdPerson ? "true" : "false",
        "viewDistance" => server.ViewDistance.ToString(CultureInfo.InvariantCulture),
        "grassDistance" => server.GrassDistance.ToString(CultureInfo.InvariantCulture),
        "networkViewDistance" => server.NetworkViewDistance.ToString(CultureInfo.InvariantCulture),
        "vonDisableUi" => server.VonDisableUi ? "true" : "false",
        "vonDisableDirectSpeech" => server.VonDisableDirectSpeech ? "true" : "false",
        "vonCrossFaction" => server.VonCrossFaction ? "true" : "false",
        "modsRequiredByDefault" => server.ModsRequiredByDefault ? "true" : "false",
        "joinQueue" => server.JoinQueue.ToString(CultureInfo.InvariantCulture),
        "aiLimit" => server.AiLimit.ToString(CultureInfo.InvariantCulture),
        "autoSaveInterval" => server.AutoSaveInterval.ToString(CultureInfo.InvariantCulture),
        "loadSessionSave" => server.LoadSessionSave ? "true" : "false",
        "keepSessionSave" => server.KeepSessionSave ? "true" : "false",
        "disableAi" => server.DisableAi ? "true" : "false",
        "playerSaveTime" => server.PlayerSaveTime.ToString(CultureInfo.InvariantCulture),
        "persistenceOff" => server.PersistenceOff ? "true" : "false",
        "branch" => server.Branch,
        "mods" => JsonSerializer.Serialize(server.Mods),
        _ => "",
    };

    /// <summary>
    /// Parses the strings ReadValue produces: booleans are true only for exact "true", numbers use
    /// int.Parse with invariant culture and throw on bad text, and mods is a JSON list. Unknown
    /// keys are ignored. Nothing is validated or written here; WriteFiles does that.
    /// </summary>
    public static void WriteValue(ReforgerServer server, string key, string value)
    {
        switch (key)
        {
            case "name": server.Name = value; break;
            case "password": server.Password = value; break;
            case "passwordAdmin": server.PasswordAdmin = value; break;
            case "rconPassword": server.RconPassword = value; break;
            case "rconPort": server.RconPort = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "maxPlayers": server.MaxPlayers = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "visible": server.Visible = value == "true"; break;
            case "crossPlatform": server.CrossPlatform = value == "true"; break;
            case "scenarioId": server.ScenarioId = value; break;
            case "publicPort": server.PublicPort = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "a2sPort": server.A2sPort = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "maxFps": server.MaxFps = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "fastValidation": server.FastValidation = value == "true"; break;
            case "battlEye": server.BattlEye = value == "true"; break;
            case "disableThirdPerson": server.DisableThirdPerson = value == "true"; break;
            case "viewDistance": server.ViewDistance = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "grassDistance": server.GrassDistance = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "networkViewDistance": server.NetworkViewDistance = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "vonDisableUi": server.VonDisableUi = value == "true"; break;
            case "vonDisableDirectSpeech": server.VonDisableDirectSpeech = value == "true"; break;
            case "vonCrossFaction": server.VonCrossFaction = value == "true"; break;
            case "modsRequiredByDefault": server.ModsRequiredByDefault = value == "true"; break;
            case "joinQueue": server.JoinQueue = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "aiLimit": server.AiLimit = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "autoSaveInterval": server.AutoSaveInterval = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "loadSessionSave": server.LoadSessionSave = value == "true"; break;
            case "keepSessionSave": server.KeepSessionSave = value == "true"; break;
            case "disableAi": server.DisableAi = value == "true"; break;
            case "playerSaveTime": server.PlayerSaveTime = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "persistenceOff": server.PersistenceOff = value == "true"; break;
            case "branch": server.Branch = value; break;
            case "mods": server.Mods = JsonSerializer.Deserialize<List<ReforgerMod>>(value) ?? new List<ReforgerMod>(); break;
        }
    }

    /// <summary>
    /// A copy of the configuration, serialized and re-read into a fresh object.
    /// </summary>
    static ReforgerServer Clone(ReforgerServer server)
    {
        // The JSON round trip gives a copy whose Mods entries are new objects, so blanking
        // passwords on it leaves the original untouched; InstallRoot is copied by hand and a null
        // Mods list replaced.
        var copy = JsonSerializer.Deserialize<ReforgerServer>(JsonSerializer.Serialize(server)) ?? new ReforgerServer();
        copy.InstallRoot = server.InstallRoot;
        copy.Mods ??= new List<ReforgerMod>();
        return copy;
    }

    /// <summary>
    /// A new options object on each call, indented so the written files stay readable.
    /// </summary>
    static JsonSerializerOptions JsonOpts() => new() { WriteIndented = true };

    /// <summary>One row per editable key: group, key, label and whether the value is secret.</summary>
    public static readonly (string Group, string Key, string Label, bool Secret)[] Fields =
    {
        ("Server", "name", "Server name", false),
        ("Server", "password", "Join password", true),
        ("Server", "passwordAdmin", "Admin password", true),
        ("Server", "scenarioId", "Scenario", false),
        ("Server", "maxPlayers", "Player cap", false),
        ("Server", "visible", "Listed in the browser", false),
        ("Server", "crossPlatform", "Crossplay", false),
        ("Server", "publicPort", "Public port", false),
        ("Server", "a2sPort", "Query port", false),
        ("Server", "maxFps", "FPS cap", false),
        ("Server", "branch", "Branch", false),
        ("RCON", "rconPassword", "RCON password", true),
        ("RCON", "rconPort", "RCON port", false),
        ("World", "fastValidation", "Fast validation", false),
        ("World", "battlEye", "BattlEye", false),
        ("World", "disableThirdPerson", "First person only", false),
        ("World", "viewDistance", "View distance", false),
        ("World", "grassDistance", "Grass distance", false),
        ("World", "networkViewDistance", "Network distance", false),
        ("World", "vonDisableUi", "Hide voice UI", false),
        ("World", "vonDisableDirectSpeech", "Hide direct speech UI", false),
        ("World", "vonCrossFaction", "Cross-faction voice", false),
        ("World", "persistenceOff", "Turn persistence off", false),
        ("World", "autoSaveInterval", "Save interval", false),
        ("World", "loadSessionSave", "Load the last save", false),
        ("World", "keepSessionSave", "Keep saves after the mission", false),
        ("World", "disableAi", "Turn AI off", false),
        ("World", "aiLimit", "AI limit", false),
        ("World", "playerSaveTime", "Player save seconds", false),
        ("World", "joinQueue", "Join queue", false),
        ("Mods", "modsRequiredByDefault", "Mods required by default", false),
        ("Mods", "mods", "Mod list", false),
    };
}
