/*
 * Keeps an Arma 3 dedicated server's install, settings and launch files in step, and installs,
 * starts, stops and firewalls it. A one-line pointer file names the install root; Load reads it,
 * then the settings JSON in the root, then overlays the values found in server.cfg. WriteFiles
 * rewrites the managed server.cfg lines at the top level and keeps every other line, such as a
 * Missions class, then writes the start script and the settings JSON. Arma 3's server app needs a
 * Steam account, so the install logs in with the given user, or with the login saved for that
 * folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorroZo;

internal static class Arma3Installer
{
    public const string AppId = "233780";

    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo");
    private static string LastPath => Path.Combine(AppData, "arma3-install.txt");
    private static string WizardPath => Path.Combine(AppData, "arma3-wizard.json");

    /// <summary>
    /// Every setting the settings screen, catalog and transfer know: category, key, description,
    /// the Arma3Server property and whether it is a password. Keys in LaunchKeys go on the command
    /// line or into motd[], not into a server.cfg line of their own.
    /// </summary>
    public static readonly (string Category, string Key, string Description, string Property, bool Secret)[] Fields =
    [
        ("Server", "hostname", "Name shown in the server browser.", nameof(Arma3Server.Hostname), false),
        ("Server", "maxPlayers", "Most players at once.", nameof(Arma3Server.MaxPlayers), false),
        ("Server", "port", "Game port (-port); the next four ports are used too.", nameof(Arma3Server.Port), false),
        ("Server", "world", "Map loaded at start (-world).", nameof(Arma3Server.World), false),
        ("Server", "motd1", "First welcome line (motd[]).", nameof(Arma3Server.Motd1), false),
        ("Server", "motd2", "Second welcome line (motd[]).", nameof(Arma3Server.Motd2), false),
        ("Server", "motdInterval", "Seconds between welcome lines.", nameof(Arma3Server.MotdInterval), false),
        ("Access", "password", "Password players need to join.", nameof(Arma3Server.Password), true),
        ("Access", "passwordAdmin", "Password for #login as admin.", nameof(Arma3Server.PasswordAdmin), true),
        ("Access", "serverCommandPassword", "Password that scripts use for serverCommand.", nameof(Arma3Server.ServerCommandPassword), true),
        ("Access", "BattlEye", "BattlEye anti-cheat.", nameof(Arma3Server.BattlEye), false),
        ("Access", "verifySignatures", "Signature check of addons: 2 on, 0 off.", nameof(Arma3Server.VerifySignatures), false),
        ("Access", "allowedFilePatching", "File patching: 0 nobody, 1 headless clients, 2 everyone.", nameof(Arma3Server.AllowedFilePatching), false),
        ("Access", "equalModRequired", "Players must run exactly the server's mods.", nameof(Arma3Server.EqualModRequired), false),
        ("Access", "kickDuplicate", "Kick a player whose ID is already connected.", nameof(Arma3Server.KickDuplicate), false),
        ("Access", "loopback", "LAN only: only this computer can join.", nameof(Arma3Server.Loopback), false),
        ("Access", "upnp", "Open the router ports through UPnP.", nameof(Arma3Server.Upnp), false),
        ("Access", "requiredBuild", "Lowest game build a player needs; 0 for any.", nameof(Arma3Server.RequiredBuild), false),
        ("Access", "maxPing", "Players above this ping are kicked.", nameof(Arma3Server.MaxPing), false),
        ("Access", "disconnectTimeout", "Seconds before a silent player is dropped.", nameof(Arma3Server.DisconnectTimeout), false),
        ("Voice", "disableVoN", "Turn voice over network off.", nameof(Arma3Server.DisableVoN), false),
        ("Voice", "vonCodec", "Voice codec: 0 SPEEX, 1 OPUS.", nameof(Arma3Server.VonCodec), false),
        ("Voice", "vonCodecQuality", "Voice quality.", nameof(Arma3Server.VonCodecQuality), false),
        ("Voting", "voteThreshold", "Share of players a vote needs.", nameof(Arma3Server.VoteThreshold), false),
        ("Voting", "voteMissionPlayers", "Players needed before mission voting starts.", nameof(Arma3Server.VoteMissionPlayers), false),
        ("Session", "missionsToServerRestart", "Missions played before the server restarts.", nameof(Arma3Server.MissionsToServerRestart), false),
        ("Session", "missionsToShutdown", "Missions played before the server shuts down.", nameof(Arma3Server.MissionsToShutdown), false),
        ("Session", "persistent", "Keep the mission running with no players.", nameof(Arma3Server.Persistent), false),
        ("Session", "drawingInMap", "Players may draw on the map.", nameof(Arma3Server.DrawingInMap), false),
        ("Session", "skipLobby", "Players skip the role lobby.", nameof(Arma3Server.SkipLobby), false),
        ("Session", "forcedDifficulty", "Difficulty every mission uses; blank lets the mission choose.", nameof(Arma3Server.ForcedDifficulty), false),
        ("Session", "timeStampFormat", "Time stamps in the server log.", nameof(Arma3Server.TimeStampFormat), false),
        ("Session", "forceRotorLibSimulation", "Helicopter flight model: 0 player's choice, 1 advanced, 2 standard.", nameof(Arma3Server.ForceRotorLibSimulation), false),
        ("Mods", "mod", "Mod folders loaded at start (-mod).", nameof(Arma3Server.ModLine), false),
    ];

    private static readonly HashSet<string> LaunchKeys = new(StringComparer.OrdinalIgnoreCase) { "port", "world", "mod", "motd1", "motd2" };

    private static JsonSerializerOptions Json() => new() { WriteIndented = true };

    public static Arma3Server Load()
    {
        var server = new Arma3Server();
        if (File.Exists(LastPath)) server.InstallRoot = File.ReadAllText(LastPath).Trim();
        if (server.InstallRoot.Length == 0 || !File.Exists(server.SettingsPath)) return server;
        try
        {
            var saved = JsonSerializer.Deserialize<Arma3Server>(File.ReadAllText(server.SettingsPath));
            if (saved == null) return server;
            saved.InstallRoot = server.InstallRoot;
            if (File.Exists(saved.ConfigPath)) ReadConfig(saved);
            return saved;
        }
        catch { return server; }
    }

    /// <summary>The setup wizard's draft, or null when none was saved.</summary>
    public static Arma3Server? LoadWizard()
    {
        if (!File.Exists(WizardPath)) return null;
        try { return JsonSerializer.Deserialize<Arma3Server>(File.ReadAllText(WizardPath)); }
        catch { return null; }
    }

    /// <summary>Saves the wizard's entries without the passwords, which stay on the caller's object.</summary>
    public static void RememberWizard(Arma3Server server)
    {
        var copy = JsonSerializer.Deserialize<Arma3Server>(JsonSerializer.Serialize(server))!;
        copy.Password = copy.PasswordAdmin = copy.ServerCommandPassword = "";
        Directory.CreateDirectory(AppData);
        File.WriteAllText(WizardPath, JsonSerializer.Serialize(copy, Json()));
    }

    public static void RememberRoot(string root)
    {
        Directory.CreateDirectory(AppData);
        File.WriteAllText(LastPath, root);
    }

    public static bool HasSavedSteamLogin(Arma3Server server) => SteamLoginVault.Has(server.InstallRoot);

    public static bool IsInstalled(Arma3Server server) => !string.IsNullOrWhiteSpace(server.InstallRoot) && File.Exists(server.ExePath());

    /// <summary>The first problem that stops the settings from being written, or null.</summary>
    public static string? Validate(Arma3Server server)
    {
        if (string.IsNullOrWhiteSpace(server.InstallRoot)) return "Choose the folder for the server.";
        if (string.IsNullOrWhiteSpace(server.Hostname)) return "Enter a hostname.";
        if (server.Port < 1 || server.Port > 65531) return "The port must be between 1 and 65531, since the next four ports are used too.";
        if (server.MaxPlayers < 1) return "Max players must be at least 1.";
        if (server.MissionsToServerRestart > 0 && server.MissionsToShutdown > 0)
            return "Mission restart count and mission shutdown count cannot both be above 0.";
        if (server.VoteThreshold < 0 || server.VoteThreshold > 1) return "The vote threshold must be between 0 and 1.";
        return null;
    }

    /// <summary>One setting's value as text, by its key in Fields.</summary>
    public static string ReadValue(Arma3Server server, string key)
    {
        var value = Property(key).GetValue(server);
        return value switch
        {
            bool flag => flag ? "1" : "0",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    /// <summary>Sets one setting from text; "true" and "1" turn a switch on. Text that does not parse throws.</summary>
    public static void WriteValue(Arma3Server server, string key, string value)
    {
        var property = Property(key);
        value = value.Trim();
        object parsed = property.PropertyType == typeof(bool) ? value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            : property.PropertyType == typeof(int) ? int.Parse(value, CultureInfo.InvariantCulture)
            : property.PropertyType == typeof(double) ? double.Parse(value, CultureInfo.InvariantCulture)
            : value;
        property.SetValue(server, parsed);
    }

    private static System.Reflection.PropertyInfo Property(string key)
    {
        var field = Fields.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        return typeof(Arma3Server).GetProperty(field.Property ?? "") ?? throw new ArgumentException("Unknown setting " + key, nameof(key));
    }

    /// <summary>Reads the managed top-level values of server.cfg into the server; other keys are left alone.</summary>
    public static void ReadConfig(Arma3Server server)
    {
        if (!File.Exists(server.ConfigPath)) throw new FileNotFoundException("server.cfg was not found.", server.ConfigPath);
        var depth = 0;
        foreach (var line in File.ReadAllLines(server.ConfigPath))
        {
            var match = depth == 0 ? Regex.Match(line, @"^\s*(\w+)(\[\])?\s*=\s*(.*?);?\s*$") : Match.Empty;
            depth += line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
            if (!match.Success) continue;
            var key = match.Groups[1].Value;
            var raw = match.Groups[3].Value.Trim();
            if (key.Equals("motd", StringComparison.OrdinalIgnoreCase))
            {
                var lines = Regex.Matches(raw, "\"([^\"]*)\"").Select(item => item.Groups[1].Value).ToList();
                server.Motd1 = lines.ElementAtOrDefault(0) ?? "";
                server.Motd2 = lines.ElementAtOrDefault(1) ?? "";
                continue;
            }
            if (LaunchKeys.Contains(key) || !Fields.Any(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase))) continue;
            try { WriteValue(server, key, raw.Trim('"')); }
            catch (FormatException) { }
        }
        server.ServerName = server.Hostname;
    }

    /// <summary>
    /// Writes server.cfg, the start script and the settings JSON. With create the folders are made
    /// and the root is remembered.
    /// </summary>
    public static void WriteFiles(Arma3Server server, bool create)
    {
        var problem = Validate(server);
        if (problem != null) throw new InvalidOperationException(problem);
        if (create)
        {
            Directory.CreateDirectory(server.ProfilesDir);
            Directory.CreateDirectory(server.MissionsDir);
            RememberRoot(server.InstallRoot);
        }
        Directory.CreateDirectory(server.InstallRoot);
        var managed = new List<string>();
        foreach (var field in Fields.Where(item => !LaunchKeys.Contains(item.Key)))
        {
            var value = ReadValue(server, field.Key);
            var text = Property(field.Key).PropertyType == typeof(string) ? "\"" + value.Replace("\"", "'") + "\"" : value;
            managed.Add(field.Key + " = " + text + ";");
        }
        var motd = new[] { server.Motd1, server.Motd2 }.Where(line => line.Length > 0).Select(line => "\"" + line.Replace("\"", "'") + "\"");
        managed.Add("motd[] = {" + string.Join(", ", motd) + "};");
        var kept = new List<string>();
        var depth = 0;
        if (File.Exists(server.ConfigPath))
        {
            foreach (var line in File.ReadAllLines(server.ConfigPath))
            {
                var key = depth == 0 ? Regex.Match(line, @"^\s*(\w+)(\[\])?\s*=").Groups[1].Value : "";
                depth += line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
                if (key.Length > 0 && (key.Equals("motd", StringComparison.OrdinalIgnoreCase) || Fields.Any(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))) continue;
                kept.Add(line);
            }
        }
        File.WriteAllText(server.ConfigPath, string.Join("\r\n", managed.Concat(kept)) + "\r\n");
        File.WriteAllText(server.StartBat, "@echo off\r\ncd /d \"%~dp0\"\r\narma3server_x64.exe " + LaunchArguments(server) + "\r\n", Encoding.ASCII);
        File.WriteAllText(server.SettingsPath, JsonSerializer.Serialize(server, Json()));
    }

    /// <summary>
    /// Adds the mod folder @name, or a folder's path from the server root such as
    /// !Workshop\@name, to the mod line once and saves the settings.
    /// </summary>
    public static void EnableMod(Arma3Server server, string name)
    {
        var folder = name.IndexOfAny(['\\', '/']) >= 0 ? name.Trim() : "@" + name.Trim().TrimStart('@');
        var mods = server.ModLine.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (!mods.Contains(folder, StringComparer.OrdinalIgnoreCase)) mods.Add(folder);
        server.ModLine = string.Join(";", mods);
        WriteFiles(server, false);
    }

    public static string LaunchArguments(Arma3Server server)
    {
        var arguments = "-port=" + server.Port + " -config=server.cfg -profiles=profiles -name=server -world=" + server.World;
        return server.ModLine.Trim().Length == 0 ? arguments : arguments + " \"-mod=" + server.ModLine.Trim() + "\"";
    }

    /// <summary>
    /// Installs or updates app 233780 with SteamCMD under the given Steam login, or the login saved
    /// for this folder when no password is given, then writes the server's files.
    /// </summary>
    public static async Task InstallAsync(Arma3Server server, string steamPassword, bool rememberSteam, IProgress<string> log, CancellationToken cancel)
    {
        var user = server.SteamUser;
        var password = steamPassword;
        if (password.Length == 0 && !SteamLoginVault.TryRead(server.InstallRoot, out user, out password))
            throw new InvalidOperationException("A Steam username and password are required.");
        Directory.CreateDirectory(server.InstallRoot);
        var setup = new SetupState { InstallRoot = Path.GetDirectoryName(WorkshopClient.SteamCmdDir)! };
        var steamCmd = Path.Combine(setup.SteamCmdDir, "steamcmd.exe");
        if (!File.Exists(steamCmd)) await new ServerInstaller().DownloadSteamCmdAsync(setup, log, cancel).ConfigureAwait(false);
        var beta = server.Beta.Trim().Length > 0 ? " -beta " + server.Beta.Trim() : "";
        var code = await ServerInstaller.RunSteamCmdAsync(setup.SteamCmdDir,
            $"+force_install_dir \"{server.InstallRoot}\" +login \"{user}\" \"{password}\" +app_update {AppId}{beta} validate +quit", log.Report, cancel).ConfigureAwait(false);
        if (!IsInstalled(server))
            throw new FileNotFoundException("SteamCMD finished without arma3server_x64.exe (exit code " + code + ").", server.ExePath());
        if (rememberSteam && steamPassword.Length > 0) SteamLoginVault.Save(server.InstallRoot, user, steamPassword);
        WriteFiles(server, true);
        log.Report("Server files are ready. The server was not started.");
    }

    public static void StartExternal(Arma3Server server)
    {
        if (!IsInstalled(server)) throw new FileNotFoundException("Install the Arma 3 server first.", server.ExePath());
        WriteFiles(server, false);
        Process.Start(new ProcessStartInfo { FileName = server.StartBat, WorkingDirectory = server.InstallRoot, UseShellExecute = true });
    }

    /// <summary>Starts the server hidden with its streams redirected; the caller owns the process.</summary>
    public static Process StartAttached(Arma3Server server)
    {
        if (!IsInstalled(server)) throw new FileNotFoundException("Install the Arma 3 server first.", server.ExePath());
        WriteFiles(server, false);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = server.ExePath(), Arguments = LaunchArguments(server), WorkingDirectory = server.InstallRoot,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        if (!process.Start()) throw new InvalidOperationException("Could not start arma3server_x64.exe.");
        return process;
    }

    /// <summary>The same staged stop as the other console servers: CTRL+C, CTRL+BREAK, then a kill.</summary>
    public static Task StopAsync(Process process, Action<string> log, int waitMs = 20_000) => ReforgerInstaller.StopAsync(process, log, waitMs);

    public static bool TrySendCtrl(Process process, uint ctrlEvent) => ReforgerInstaller.TrySendCtrl(process, ctrlEvent);

    /// <summary>Allows UDP on the game port and the four after it, in one elevated netsh call.</summary>
    public static void OpenFirewall(Arma3Server server)
    {
        var name = "Arma 3 " + server.Port;
        var rule = $"netsh advfirewall firewall delete rule name=\"{name}\" & netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=UDP localport={server.Port}-{server.Port + 4}";
        Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + rule, UseShellExecute = true, Verb = "runas" });
    }
}
