/*
 * Keeps one dedicated server per game, described by a WorkshopSpec, as a WorkshopServer that is
 * saved as JSON, plus a small per-game pointer file naming the last install root. It installs the
 * server and Workshop items through SteamCMD, writes each game's mod-list files and builds the
 * launch command line. Load reads the pointer file, falls back to DefaultRoot, then lays the saved
 * settings over the defaults; Save writes the pointer and settings back and rebuilds the mod
 * lists. InstallAsync and DownloadWorkshopAsync both call EnsureSteamCmd before Run, which streams
 * SteamCMD output line by line to the caller's progress log. Remembered and Remove treat a folder
 * as a real install only when StartExe finds one of the spec's start files there.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace DorroZo;

/// <summary>Steam Workshop support: SteamCMD downloads, mod-list files, and a save of each server with the item ids in it.</summary>
internal static class WorkshopFiles
{
    /// <summary>
    /// Indented so the saved settings file stays readable and editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Pointer file holding only the install root, kept under local app data rather than in the
    /// install, so Load can find a server wherever it was put.
    /// </summary>
    public static string LastPath(WorkshopSpec spec) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "workshop", spec.Id + ".txt");

    public static string DefaultRoot(WorkshopSpec spec)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), spec.Id + "-server");
        // A profile path containing a space is swapped for a folder on C:; for example, a profile
        // at C:\Users\A B gives C:\{id}-server.
        return root.Contains(' ') ? Path.Combine("C:\\", spec.Id + "-server") : root;
    }

    public static WorkshopServer Load(WorkshopSpec spec)
    {
        var root = "";
        var last = LastPath(spec);
        if (File.Exists(last))
        {
            root = File.ReadAllText(last).Trim();
        }
        if (root.Length == 0)
        {
            root = DefaultRoot(spec);
        }
        // A spec QueryPort of 0 means the game port is reused, so Port 27015 with QueryPort 0
        // gives 27015 for both.
        var server = new WorkshopServer { GameId = spec.Id, InstallRoot = root, ServerName = spec.Name + " Server", Port = spec.Port, QueryPort = spec.QueryPort == 0 ? spec.Port : spec.QueryPort };
        if (!File.Exists(server.SettingsPath))
        {
            return server;
        }
        try
        {
            // SettingsPath comes from InstallRoot, which is why the pointer file has to be read
            // before the saved settings can be found.
            var saved = JsonSerializer.Deserialize<WorkshopServer>(File.ReadAllText(server.SettingsPath));
            if (saved is null || string.IsNullOrWhiteSpace(saved.InstallRoot))
            {
                return server;
            }
            // GameId always comes from the spec, whatever the file holds.
            saved.GameId = spec.Id;
            // Each out-of-range field is repaired on its own; a saved Port of 0 or 70000 becomes
            // spec.Port while the other saved values are kept.
            if (saved.Port is < 1 or > 65535) saved.Port = spec.Port;
            if (saved.QueryPort is < 1 or > 65535) saved.QueryPort = server.QueryPort;
            if (saved.MaxPlayers < 1) saved.MaxPlayers = 16;
            // A null list in the file becomes empty, since WriteModList and Arguments enumerate
            // it.
            saved.WorkshopIds ??= [];
            return saved;
        }
        catch
        {
            // Unreadable or malformed JSON gives the defaults instead of an exception.
            return server;
        }
    }

    public static void Save(WorkshopSpec spec, WorkshopServer server)
    {
        Directory.CreateDirectory(server.InstallRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath(spec))!);
        // Order matters: pointer, then settings, then mod lists, so the files on disk match
        // WorkshopIds after every save.
        File.WriteAllText(LastPath(spec), server.InstallRoot);
        File.WriteAllText(server.SettingsPath, JsonSerializer.Serialize(server, Json));
        WriteModList(spec, server);
    }

    /// <summary>The last server built with this tool, if it still has a start file.</summary>
    public static WorkshopServer? Remembered(WorkshopSpec spec)
    {
        // With no pointer file this returns null without trying the default root.
        if (!File.Exists(LastPath(spec)))
        {
            return null;
        }
        var server = Load(spec);
        return IsInstalled(spec, server) ? server : null;
    }

    public static bool IsInstalled(WorkshopSpec spec, WorkshopServer server) => StartExe(spec, server) is not null;

    /// <summary>The start file SteamCMD put there, looking in the few places each game uses.</summary>
    public static string? StartExe(WorkshopSpec spec, WorkshopServer server)
    {
        // Start files are tried in spec order and the first one that exists wins.
        foreach (var name in spec.StartFiles)
        {
            var found = Path.Combine(server.ServerDir, name);
            if (File.Exists(found))
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Deletes a server install. Only one with a start file in place, and never a drive root or the user's home folder.</summary>
    public static void Remove(WorkshopSpec spec, WorkshopServer server)
    {
        // Resolving the full path means SafeRoot compares the real target, not a relative form.
        var root = Path.GetFullPath(server.InstallRoot);
        // Both checks must pass; throwing here leaves everything on disk untouched.
        if (!SafeRoot(root) || !IsInstalled(spec, server))
        {
            throw new InvalidOperationException("This folder is not a " + spec.Name + " install. Nothing was deleted.");
        }
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
        var last = LastPath(spec);
        // The pointer is only deleted when it names this same root, ignoring case, so removing
        // another folder keeps the remembered server.
        if (File.Exists(last) && File.ReadAllText(last).Trim().Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(last);
        }
    }

    /// <summary>
    /// Rejects a drive root or the user profile folder itself, comparing with trailing backslashes
    /// trimmed and ignoring case; C:\ trims to C:, matching drive C:\, so it returns false, while
    /// any folder below the profile passes.
    /// </summary>
    private static bool SafeRoot(string root)
    {
        var drive = Path.GetPathRoot(root);
        if (string.IsNullOrEmpty(drive) || root.TrimEnd('\\').Equals(drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !root.TrimEnd('\\').Equals(home.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes the ids into the game's own mod-list file, so the server starts them with no launch options.</summary>
    public static void WriteModList(WorkshopSpec spec, WorkshopServer server)
    {
        // Empty ids are dropped and repeated ids kept once before any file is written.
        var ids = server.WorkshopIds.Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        Directory.CreateDirectory(server.ServerDir);
        // This plain list is written for every kind, ahead of the game-specific file.
        File.WriteAllLines(Path.Combine(server.ServerDir, "solvirel-workshop.txt"), ids);
        // Kinds without a case here get only the plain list.
        switch (spec.Kind)
        {
            case WorkshopKind.Ark:
                WriteArkMods(server, ids);
                break;
            case WorkshopKind.Dst:
                var modsDir = Path.Combine(server.ServerDir, "mods");
                Directory.CreateDirectory(modsDir);
                // One ServerModSetup call per id, one per line; ids 5 and 7 give two lines.
                var lua = string.Join(Environment.NewLine, ids.Select(id => "ServerModSetup(\"" + id + "\")"));
                File.WriteAllText(Path.Combine(modsDir, "dedicated_server_mods_setup.lua"), lua + Environment.NewLine);
                break;
            case WorkshopKind.Unturned:
                // The folder is named with Safe(ServerName), the same name Arguments passes after
                // +InternetServer/, so the config sits in the server folder the game is started
                // with.
                var serversDir = Path.Combine(server.ServerDir, "Servers", Safe(server.ServerName));
                Directory.CreateDirectory(serversDir);
                // Ids go into File_IDs exactly as written, with no quotes added, and Query_IDs is
                // always empty.
                var json = "{\"File_IDs\":[" + string.Join(",", ids) + "],\"Query_IDs\":[]}";
                File.WriteAllText(Path.Combine(serversDir, "WorkshopDownloadConfig.json"), json);
                break;
            case WorkshopKind.Conan:
                var conanModsDir = Path.Combine(server.ServerDir, "ConanSandbox", "Mods");
                Directory.CreateDirectory(conanModsDir);
                File.WriteAllLines(Path.Combine(conanModsDir, "modlist.txt"), ids);
                break;
        }
    }

    /// <summary>
    /// Edits GameUserSettings.ini in place: other lines are kept, a [ServerSettings] header is made
    /// sure of, and the first ActiveMods= line is replaced or a new one added under that header.
    /// </summary>
    private static void WriteArkMods(WorkshopServer server, List<string> ids)
    {
        var saved = Path.Combine(server.ServerDir, "ShooterGame", "Saved", "Config", "WindowsServer");
        Directory.CreateDirectory(saved);
        var ini = Path.Combine(saved, "GameUserSettings.ini");
        // A new file starts with just the header.
        var lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : ["[ServerSettings]"];
        var hasGroup = lines.Any(line => line.Trim().Equals("[ServerSettings]", StringComparison.OrdinalIgnoreCase));
        if (!hasGroup)
        {
            // The header goes at the top, so in this case the appended ActiveMods line falls under
            // it.
            lines.Insert(0, "[ServerSettings]");
        }
        var modsLine = "ActiveMods=" + string.Join(",", ids);
        var replaced = false;
        // Only the first ActiveMods line is replaced; the loop stops there.
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].TrimStart().StartsWith("ActiveMods=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = modsLine;
                replaced = true;
                break;
            }
        }
        if (!replaced)
        {
            var group = lines.FindIndex(line => line.Trim().Equals("[ServerSettings]", StringComparison.OrdinalIgnoreCase));
            lines.Insert(group + 1, modsLine);
        }
        File.WriteAllLines(ini, lines);
    }

    /// <summary>The command line that starts a server, built for each game's start file.</summary>
    public static string Arguments(WorkshopSpec spec, WorkshopServer server)
    {
        var name = Quote(server.ServerName);
        var password = Quote(server.Password);
        // Uses the raw WorkshopIds, without the filtering WriteModList applies.
        var modList = string.Join(",", server.WorkshopIds);
        // The Srcds case passes only the first id, as a collection id.
        var collection = server.WorkshopIds.FirstOrDefault() ?? "";
        // The Ark options form one quoted ?-separated string, hence Plain on name and password; a
        // name A?B becomes AB. Kinds without an arm get an empty string.
        return spec.Kind switch
        {
            WorkshopKind.Ark => "\"TheIsland?listen?SessionName=" + Plain(server.ServerName) + "?ServerPassword=" + Plain(server.Password) + "?Port=" + server.Port + "?QueryPort=" + server.QueryPort + "?MaxPlayers=" + server.MaxPlayers + "\" -server -log -servergamelog -NoBattlEye" + (modList.Length > 0 ? " -mods=" + modList : ""),
            WorkshopKind.Srcds => "-console -game " + (spec.Id == "l4d2" ? "left4dead2" : "garrysmod") + " -port " + server.Port + " +map " + spec.Map + " +hostname " + name + " +sv_password " + password + " +maxplayers " + server.MaxPlayers + (collection.Length > 0 ? " +host_workshop_collection " + collection : ""),
            WorkshopKind.Dst => "-console -cluster Solvirel -shard Master -port " + server.Port,
            WorkshopKind.Unturned => "-batchmode -nographics +InternetServer/" + Safe(server.ServerName) + " -Port:" + server.Port,
            WorkshopKind.Conan => "-log -Port=" + server.Port + " -QueryPort=" + server.QueryPort + " -MaxPlayers=" + server.MaxPlayers,
            WorkshopKind.SpaceEngineers => SpaceEngineersArguments(server),
            WorkshopKind.Sandstorm => spec.Map + "?listen?Port=" + server.Port + "?QueryPort=" + server.QueryPort + "?MaxPlayers=" + server.MaxPlayers + (modList.Length > 0 ? " -ModList=" + modList : ""),
            WorkshopKind.Squad => "Port=" + server.Port + " QueryPort=" + server.QueryPort,
            WorkshopKind.Barotrauma => "-server",
            WorkshopKind.Soulmask => "Level01_Main -server -log -UTF8Output -MULTIHOME=0.0.0.0 -EchoPort=18888 -forcepassthrough -port=" + server.Port + " -QueryPort=" + server.QueryPort + " -MaxPlayers=" + server.MaxPlayers,
            WorkshopKind.Abiotic => "-log -port=" + server.Port + " -QueryPort=" + server.QueryPort + " -MaxPlayers=" + server.MaxPlayers,
            _ => ""
        };
    }

    /// <summary>Installs the dedicated server with SteamCMD and returns once it's on disk.</summary>
    public static async Task InstallAsync(WorkshopSpec spec, WorkshopServer server, IProgress<string> log, CancellationToken cancel)
    {
        // Saving first leaves the pointer, settings and mod lists on disk even if the download
        // fails.
        Save(spec, server);
        await EnsureSteamCmd(server, log, cancel);
        var steam = Path.Combine(server.SteamCmdDir, "steamcmd.exe");
        // Anonymous login; validate makes SteamCMD check the files it already has.
        var args = "+force_install_dir \"" + server.ServerDir + "\" +login anonymous +app_update " + spec.ServerAppId + " validate +quit";
        log.Report("Installing " + spec.Name + " (app " + spec.ServerAppId + ")…");
        var code = await Run(steam, args, server.SteamCmdDir, log, cancel);
        if (code != 0)
        {
            log.Report("SteamCMD exited " + code + ". Trying once more. The download cache is left in place.");
            // A single retry; a second failure throws below.
            code = await Run(steam, args, server.SteamCmdDir, log, cancel);
        }
        if (code != 0)
        {
            throw new InvalidOperationException("SteamCMD exited " + code + ".");
        }
        // A missing start file is only logged, not treated as a failure.
        if (StartExe(spec, server) is null)
        {
            log.Report("SteamCMD finished, and the start file was not found yet. Expected one of: " + string.Join(", ", spec.StartFiles));
        }
        else
        {
            log.Report("Installed. Start file: " + StartExe(spec, server));
        }
    }

    /// <summary>Downloads the workshop items with one SteamCMD call for all of them, then rewrites the mod list.</summary>
    public static async Task DownloadWorkshopAsync(WorkshopSpec spec, WorkshopServer server, IReadOnlyList<string> ids, IProgress<string> log, CancellationToken cancel)
    {
        // An empty list returns before SteamCMD is fetched or the mod list is rewritten.
        if (ids.Count == 0)
        {
            return;
        }
        await EnsureSteamCmd(server, log, cancel);
        var steam = Path.Combine(server.SteamCmdDir, "steamcmd.exe");
        // One +workshop_download_item per id, so ids 5 and 7 give +login anonymous
        // +workshop_download_item APP 5 +workshop_download_item APP 7 +quit, where APP is
        // spec.WorkshopAppId.
        var items = string.Join(" ", ids.Select(id => "+workshop_download_item " + spec.WorkshopAppId + " " + id));
        var args = "+login anonymous " + items + " +quit";
        log.Report("Downloading " + ids.Count + " workshop item" + (ids.Count == 1 ? "" : "s") + "…");
        var code = await Run(steam, args, server.SteamCmdDir, log, cancel);
        if (code != 0)
        {
            throw new InvalidOperationException("Workshop download exited " + code + ".");
        }
        WriteModList(spec, server);
    }

    /// <summary>Steam's own details of an item, no login. Returns when it last changed or null, the ids of its children, and its name.</summary>
    public static async Task<(DateTime? Updated, List<string> Ids, string Title)> DetailsAsync(string workshopId, CancellationToken cancel)
    {
        // A new client per call with a 30 second timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The form asks the Steam Web API for exactly one item, index 0.
        using var response = await http.PostAsync(WebHosts.SteamApi + "/ISteamRemoteStorage/GetPublishedFileDetails/v1/",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["itemcount"] = "1", ["publishedfileids[0]"] = workshopId }), cancel);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
        // GetProperty and the indexer throw when the reply lacks this shape, rather than giving
        // defaults.
        var item = doc.RootElement.GetProperty("response").GetProperty("publishedfiledetails")[0];
        var title = item.TryGetProperty("title", out var titleNode) ? titleNode.GetString() : null;
        // With no title the id itself is used as the name.
        var name = title ?? workshopId;
        DateTime? updated = null;
        // time_updated is Unix seconds turned into UTC; a missing, non-integer or zero value
        // leaves Updated null.
        if (item.TryGetProperty("time_updated", out var stamp) && stamp.TryGetInt64(out var seconds) && seconds > 0)
        {
            updated = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }
        var ids = new List<string>();
        if (item.TryGetProperty("children", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                if (child.TryGetProperty("publishedfileid", out var idNode))
                {
                    // A child id may come as a string or a number; numbers use their raw text, and
                    // any quotes are trimmed.
                    var id = idNode.ValueKind == JsonValueKind.String ? idNode.GetString() : idNode.GetRawText();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        ids.Add(id.Trim('"'));
                    }
                }
            }
        }
        return (updated, ids, name);
    }

    /// <summary>Where an item was downloaded to, if SteamCMD has it already.</summary>
    public static string? LocalWorkshopFolder(WorkshopServer server, string workshopApp, string id)
    {
        // SteamCMD keeps items under workshop/content, then the app id, then the item id.
        var path = Path.Combine(server.SteamCmdDir, "steamapps", "workshop", "content", workshopApp, id);
        return Directory.Exists(path) ? path : null;
    }

    private static async Task EnsureSteamCmd(WorkshopServer server, IProgress<string> log, CancellationToken cancel)
    {
        // The exe existing is the only check; nothing is downloaded when it is there.
        if (File.Exists(Path.Combine(server.SteamCmdDir, "steamcmd.exe")))
        {
            return;
        }
        Directory.CreateDirectory(server.SteamCmdDir);
        var zipPath = Path.Combine(server.SteamCmdDir, "steamcmd.zip");
        log.Report("Downloading SteamCMD…");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DorroZo/1.0");
        var bytes = await http.GetByteArrayAsync(ServerInstaller.SteamCmdUrl, cancel);
        await File.WriteAllBytesAsync(zipPath, bytes, cancel);
        // Overwrite is on, so files from an earlier extraction don't make this throw.
        ZipFile.ExtractToDirectory(zipPath, server.SteamCmdDir, true);
        // A failed zip delete is ignored; SteamCMD is already extracted.
        try { File.Delete(zipPath); } catch { }
    }

    /// <summary>
    /// Runs a program without a window and forwards each stdout and stderr line to the log,
    /// returning its exit code.
    /// </summary>
    private static async Task<int> Run(string file, string args, string work, IProgress<string> log, CancellationToken cancel)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                WorkingDirectory = work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // A null Data marks the end of a stream and is not reported.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) log.Report(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) log.Report(e.Data); };
        process.Start();
        // Asynchronous reads can only begin after Start, and the handlers must be attached before
        // them.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            throw;
        }
        return process.ExitCode;
    }

    public static string Quote(string value) => "\"" + Plain(value) + "\"";

    /// <summary>
    /// Null becomes empty; double quotes and question marks are removed, as they would break the
    /// quoted or ?-separated arguments built above.
    /// </summary>
    public static string Plain(string value) => (value ?? "").Replace("\"", "").Replace("?", "");

    /// <summary>
    /// Writes the dedicated config file on every call, so building arguments for this kind also
    /// touches disk.
    /// </summary>
    public static string SpaceEngineersArguments(WorkshopServer server)
    {
        var data = Path.Combine(server.ServerDir, "se-data");
        Directory.CreateDirectory(data);
        var world = Path.Combine(server.ServerDir, "Content", "CustomWorlds", "Star System", "Sandbox.sbc");
        var save = Path.Combine(data, "Saves");
        // The first Sandbox.sbc found anywhere under Saves is loaded; with none, IgnoreLastSession
        // is true and LoadWorld is empty, so the server starts from the premade world path.
        var existing = Directory.Exists(save) ? Directory.EnumerateFiles(save, "Sandbox.sbc", SearchOption.AllDirectories).FirstOrDefault() : null;
        var loadWorld = existing ?? "";
        var ignore = existing is null ? "true" : "false";
        var cfg = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<MyConfigDedicated>\r\n  <ServerName>" + Xml(server.ServerName) + "</ServerName>\r\n  <WorldName>Star System</WorldName>\r\n  <Pause>false</Pause>\r\n  <IgnoreLastSession>" + ignore + "</IgnoreLastSession>\r\n  <ServerPort>" + server.Port + "</ServerPort>\r\n  <Scenario>Star System</Scenario>\r\n  <PremadeCheckpointPath>" + Xml(world) + "</PremadeCheckpointPath>\r\n  <LoadWorld>" + Xml(loadWorld) + "</LoadWorld>\r\n  <Mods />\r\n  <Banned />\r\n  <Administrators />\r\n</MyConfigDedicated>\r\n";
        File.WriteAllText(Path.Combine(data, "SpaceEngineers-Dedicated.cfg"), cfg);
        return "-console -path " + Quote(data) + " -port " + server.Port + " -maxPlayers " + server.MaxPlayers;
    }

    /// <summary>
    /// Ampersands are escaped first so the entities added by the later replacements aren't escaped
    /// twice.
    /// </summary>
    private static string Xml(string value) => (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public static string Safe(string name)
    {
        // Characters not allowed in file names become underscores and the result is trimmed; A/B
        // becomes A_B and a blank name becomes Server.
        var cleaned = new string(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
        return cleaned.Length > 0 ? cleaned : "Server";
    }

    /// <summary>Opens the server's ports in Windows Firewall, asking for admin rights.</summary>
    public static void OpenFirewall(WorkshopSpec spec, WorkshopServer server)
    {
        // Every netsh command is joined with " & " into one elevated cmd.exe, so a single admin
        // prompt covers all rules.
        var rules = new List<string>();
        void add(string protocol, int port)
        {
            // The rule name combines game name, protocol and port, e.g. "Name UDP 27015".
            rules.Add("netsh advfirewall firewall add rule name=\"" + spec.Name + " " + protocol + " " + port + "\" dir=in action=allow protocol=" + protocol + " localport=" + port);
        }
        add(spec.Protocol, server.Port);
        // The query port rule is always UDP and is skipped when the query port is 0 or equals the
        // main port.
        if (server.QueryPort > 0 && server.QueryPort != server.Port)
        {
            add("UDP", server.QueryPort);
        }
        // A few games have more than one port away from the main one.
        foreach (var extra in spec.ExtraPorts)
        {
            // Item2 is the protocol and Item3 the port; Item1 is not used here.
            add(extra.Item2, extra.Item3);
        }
        rules.Add("echo Firewall rules added. Forward the same ports on the router for internet play.");
        // pause keeps the window open so the result can be read.
        rules.Add("pause");
        // The runas verb needs UseShellExecute; Process.Start returns without waiting for the
        // rules to be added.
        Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + string.Join(" & ", rules), UseShellExecute = true, Verb = "runas" });
    }
}
