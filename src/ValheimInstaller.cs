/*
 * Keeps the settings for one dedicated game server install and turns them into files, command
 * lines and running processes. `ValheimServer` holds the settings, and its folder and file paths
 * are all derived from `InstallRoot`. The installer remembers the root in a per-user text file and
 * stores the settings as JSON inside the root. Launch files are built from the shipped
 * start_headless_server.bat, so that file must exist before `WriteLaunchFiles`, `Start` or
 * `StartAttached` will run. An attached server is stopped in stages: a typed command, CTRL+C,
 * CTRL+BREAK, and finally a kill, all through console signals sent by attaching to the server's
 * console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorroZo;

/// <summary>
/// Settings for one install, serialized as a whole to JSON. The path properties below are marked
/// `JsonIgnore`, so they are recomputed from `InstallRoot` and never stored.
/// </summary>
public sealed class ValheimServer
{
    public string InstallRoot { get; set; } = "";
    public string ServerName { get; set; } = "Valheim Server";
    public string WorldName { get; set; } = "Dedicated";
    public string Password { get; set; } = "";
    /// <summary>
    /// `Load` resets any value outside 1–65533 to 2456. The firewall rules also use `Port`+1 and
    /// `Port`+2, so the top value of 65533 gives 65535.
    /// </summary>
    public int Port { get; set; } = 2456;
    public bool Public { get; set; } = true;
    public string Branch { get; set; } = "public";
    public string SaveDir { get; set; } = "";
    /// <summary>
    /// These four numbers are written as they are after their flags in `LaunchArguments`, with no
    /// range check.
    /// </summary>
    public int SaveInterval { get; set; } = 1800;
    public int Backups { get; set; } = 4;
    public int BackupShort { get; set; } = 7200;
    public int BackupLong { get; set; } = 43200;
    /// <summary>
    /// `LogFile` and `InstanceId` are trimmed, and they are left off the command line when they are
    /// blank.
    /// </summary>
    public string LogFile { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public bool Crossplay { get; set; }
    /// <summary>
    /// The preset and modifier strings go on the command line only when `ValheimSettings` accepts
    /// them, so an empty or unknown value drops that flag.
    /// </summary>
    public string Preset { get; set; } = "";
    public string Combat { get; set; } = "";
    public string DeathPenalty { get; set; } = "";
    public string Resources { get; set; } = "";
    public string Raids { get; set; } = "";
    public string Portals { get; set; } = "";
    /// <summary>
    /// Each true flag adds one `-setkey` argument.
    /// </summary>
    public bool NoBuildCost { get; set; }
    public bool PlayerEvents { get; set; }
    public bool PassiveMobs { get; set; }
    public bool NoMap { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string SteamCmdDir => Path.Combine(InstallRoot, "steamcmd");

    [System.Text.Json.Serialization.JsonIgnore]
    public string ServerDir => Path.Combine(InstallRoot, "server");

    [System.Text.Json.Serialization.JsonIgnore]
    public string SettingsPath => Path.Combine(InstallRoot, "valheim-settings.json");

    /// <summary>
    /// The shipped script that `IsInstalled` tests for. It is read, never written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StartFile => Path.Combine(ServerDir, "start_headless_server.bat");

    /// <summary>
    /// The generated start script, rewritten by `WriteLaunchFiles` on every call.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StartBat => Path.Combine(ServerDir, "Start-Valheim.bat");

    [System.Text.Json.Serialization.JsonIgnore]
    public string UpdateBat => Path.Combine(InstallRoot, "Update-Valheim.bat");

    /// <summary>
    /// A non-empty `SaveDir` overrides the default `saves` folder under the root. It is passed as
    /// `-savedir` and created before each launch.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string WorldsDir => SaveDir.Length > 0 ? SaveDir : Path.Combine(InstallRoot, "saves");
}

internal static class ValheimInstaller
{
    public const string AppId = "896660";

    /// <summary>
    /// Event codes for `GenerateConsoleCtrlEvent`: 0 is a CTRL+C event and 1 is a CTRL+BREAK event.
    /// </summary>
    private static class ControlSignals
    {
        public const uint CtrlC = 0;
        public const uint CtrlBreak = 1;
    }

    /// <summary>
    /// A per-user file that holds only the last install root as plain text. It is separate from the
    /// JSON so that a root can be found before its settings are read.
    /// </summary>
    private static string LastPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "valheim-install.txt");

    /// <summary>
    /// Uses the folder under the user profile unless that path contains a space. For example, a
    /// profile such as C:\Users\a b gives C:\Users\a b\ValheimServer, which contains a space, so
    /// the fixed C:\ValheimServer is returned instead.
    /// </summary>
    public static string DefaultRoot()
    {
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ValheimServer");
        if (!user.Contains(' '))
        {
            return user;
        }
        return @"C:\ValheimServer";
    }

    /// <summary>
    /// Resolves the root from the remembered file, or from `DefaultRoot` when that file is missing
    /// or blank. It then reads the JSON found under that root. If the JSON is missing, unreadable
    /// or lacks `InstallRoot`, it returns defaults at the resolved path.
    /// </summary>
    public static ValheimServer Load()
    {
        string path = "";
        if (File.Exists(LastPath))
        {
            path = File.ReadAllText(LastPath).Trim();
        }
        if (path.Length == 0)
        {
            path = DefaultRoot();
        }
        ValheimServer server = new ValheimServer { InstallRoot = path };
        if (!File.Exists(server.SettingsPath))
        {
            return server;
        }
        try
        {
            // The returned object takes its `InstallRoot` from the JSON itself, which can differ
            // from the remembered path.
            ValheimServer? loaded = JsonSerializer.Deserialize<ValheimServer>(File.ReadAllText(server.SettingsPath));
            if (loaded is null || string.IsNullOrWhiteSpace(loaded.InstallRoot))
            {
                return server;
            }
            // For example, a stored port of 70000 or 0 becomes 2456. A port of 65533 is kept.
            if (loaded.Port < 1 || loaded.Port > 65533)
            {
                loaded.Port = 2456;
            }
            if (string.IsNullOrWhiteSpace(loaded.ServerName))
            {
                loaded.ServerName = "Valheim Server";
            }
            if (string.IsNullOrWhiteSpace(loaded.WorldName))
            {
                loaded.WorldName = "Dedicated";
            }
            if (string.IsNullOrWhiteSpace(loaded.Branch))
            {
                loaded.Branch = "public";
            }
            return loaded;
        }
        catch
        {
            // Any read or parse failure falls back to defaults rather than throwing.
            return server;
        }
    }

    /// <summary>
    /// The installed state rests only on the shipped start script. No executable or other file is
    /// checked.
    /// </summary>
    public static bool IsInstalled(ValheimServer server)
    {
        return File.Exists(server.StartFile);
    }

    /// <summary>
    /// Returns null both when no root was ever remembered and when the remembered root no longer
    /// holds an install.
    /// </summary>
    public static ValheimServer? Remembered()
    {
        if (!File.Exists(LastPath))
        {
            return null;
        }
        ValheimServer server = Load();
        if (!IsInstalled(server))
        {
            return null;
        }
        return server;
    }

    /// <summary>
    /// Deletes the whole install tree only after guard checks. The remembered-root file is cleared
    /// only when it points at this same install.
    /// </summary>
    public static void Remove(ValheimServer server)
    {
        string root = Path.GetFullPath(server.InstallRoot);
        string? drive = Path.GetPathRoot(root);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Refuses a drive root such as C:\, the user profile itself, or any folder that lacks
        // server\start_headless_server.bat. Nothing is deleted in any of these cases.
        if (string.IsNullOrEmpty(drive)
            || root.TrimEnd('\\').Equals(drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || root.TrimEnd('\\').Equals(home.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(root, "server", "start_headless_server.bat")))
        {
            throw new InvalidOperationException("This folder is not a Valheim install. Nothing was deleted.");
        }
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
        if (!File.Exists(LastPath))
        {
            return;
        }
        string remembered = File.ReadAllText(LastPath).Trim();
        // Compares against both the raw and the full-path form of the root, since either form may
        // have been written by `Save` or `RememberRoot`.
        if (remembered.Equals(server.InstallRoot, StringComparison.OrdinalIgnoreCase) || remembered.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(LastPath);
        }
    }

    /// <summary>
    /// Creates the root first, so that writing the settings file inside it cannot fail on a missing
    /// folder. The remembered-root file is written before the JSON.
    /// </summary>
    public static void Save(ValheimServer server)
    {
        Directory.CreateDirectory(server.InstallRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        File.WriteAllText(LastPath, server.InstallRoot);
        string json = JsonSerializer.Serialize(server, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(server.SettingsPath, json);
    }

    public static void RememberRoot(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        File.WriteAllText(LastPath, root);
    }

    /// <summary>
    /// Copies only the root and server folder into a `SetupState`. No other setting is carried
    /// over.
    /// </summary>
    public static SetupState AsSetup(ValheimServer server)
    {
        return new SetupState { InstallRoot = server.InstallRoot, ServerDirectory = server.ServerDir };
    }

    /// <summary>
    /// Keeps only letters, digits and the characters '-', '_' and '.', so the value is safe to
    /// place in the update batch line. For example, " my-beta; " becomes " -beta my-beta". An empty
    /// result or "Public" gives "", so the default branch adds no flag.
    /// </summary>
    public static string BetaArgument(ValheimServer server)
    {
        string branch = new string((server.Branch ?? "").Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.').ToArray());
        if (branch.Length == 0 || branch.Equals("public", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        return " -beta " + branch;
    }

    /// <summary>
    /// Rebuilds Start-Valheim.bat from the shipped script plus the current settings, writes
    /// Update-Valheim.bat, and then saves the settings.
    /// </summary>
    public static void WriteLaunchFiles(ValheimServer server)
    {
        if (!IsInstalled(server))
        {
            throw new FileNotFoundException("start_headless_server.bat was not found. Install the dedicated server first.", server.StartFile);
        }
        Directory.CreateDirectory(server.WorldsDir);
        string exe = "valheim_server";
        List<string> lines = new();
        lines.Add("@echo off");
        lines.Add("cd /d \"%~dp0\"");
        // Only `set SteamAppId=` lines are copied. The executable name comes from the last line
        // that mentions the server executable.
        foreach (string line in File.ReadAllLines(server.StartFile))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("set SteamAppId=", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(trimmed);
            }
            if (trimmed.Contains("valheim_server", StringComparison.OrdinalIgnoreCase))
            {
                exe = ExeToken(trimmed);
            }
        }
        // The generated scripts use CRLF line ends and are written as ASCII. Characters outside
        // ASCII in the name, world or password become '?'.
        string startText = string.Join("\r\n", lines);
        startText += "\r\n";
        startText += "echo Starting the Valheim dedicated server. Press CTRL+C to stop.\r\n";
        startText += "echo Closing this window with the X may leave the server running.\r\n";
        // The password is included here, so the start script holds it in plain text.
        startText += exe + " " + LaunchArguments(server).Replace("%", "%%") + "\r\n";
        File.WriteAllText(server.StartBat, startText, Encoding.ASCII);
        string beta = BetaArgument(server);
        // Runs the update in the steamcmd folder, installing into the server folder next to it. If
        // the first run sets errorlevel 1 or higher, the same command runs once more. The final
        // `pause` keeps the window open.
        string updateText = "@echo off\r\ncd /d \"%~dp0steamcmd\"\r\nsteamcmd.exe +force_install_dir \"%~dp0server\" +login anonymous +app_update " + AppId + beta + " validate +quit\r\nif errorlevel 1 steamcmd.exe +force_install_dir \"%~dp0server\" +login anonymous +app_update " + AppId + beta + " validate +quit\r\necho.\r\necho Update finished.\r\npause\r\n";
        File.WriteAllText(server.UpdateBat, updateText, Encoding.ASCII);
        Save(server);
    }

    /// <summary>
    /// Splits on spaces and tabs, strips quotes, and returns the first piece that mentions the
    /// server executable. For example, `"valheim_server.exe" -nographics` gives valheim_server.exe.
    /// A line with no such piece gives the bare name.
    /// </summary>
    public static string ExeToken(string line)
    {
        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string item = part.Trim('"');
            if (item.Contains("valheim_server", StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return "valheim_server";
    }

    /// <summary>
    /// Copies only the `-nographics` and `-batchmode` switches from the shipped script, and builds
    /// everything else from the settings. Pass false for `includePassword` to get a command line
    /// without the password, for example one meant for display.
    /// </summary>
    public static string LaunchArguments(ValheimServer server, bool includePassword = true)
    {
        List<string> parts = new();
        if (File.Exists(server.StartFile))
        {
            foreach (string line in File.ReadAllLines(server.StartFile))
            {
                string trimmed = line.Trim();
                if (!trimmed.Contains("valheim_server", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A switch is added once for each matching line, so a script that names the
                // executable on two lines with the same switch repeats that switch.
                if (trimmed.Contains("-nographics", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("-nographics");
                }
                if (trimmed.Contains("-batchmode", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("-batchmode");
                }
            }
        }
        parts.Add("-name");
        parts.Add(Quote(server.ServerName));
        parts.Add("-port");
        parts.Add(server.Port.ToString());
        parts.Add("-world");
        parts.Add(Quote(server.WorldName));
        if (includePassword)
        {
            parts.Add("-password");
            parts.Add(Quote(server.Password));
        }
        parts.Add("-public");
        parts.Add(server.Public ? "1" : "0");
        parts.Add("-savedir");
        parts.Add(Quote(server.WorldsDir));
        parts.Add("-saveinterval");
        parts.Add(server.SaveInterval.ToString());
        parts.Add("-backups");
        parts.Add(server.Backups.ToString());
        parts.Add("-backupshort");
        parts.Add(server.BackupShort.ToString());
        parts.Add("-backuplong");
        parts.Add(server.BackupLong.ToString());
        if (server.LogFile.Trim().Length > 0)
        {
            parts.Add("-logFile");
            parts.Add(Quote(server.LogFile.Trim()));
        }
        if (server.InstanceId.Trim().Length > 0)
        {
            parts.Add("-instanceid");
            parts.Add(Quote(server.InstanceId.Trim()));
        }
        if (server.Crossplay)
        {
            parts.Add("-crossplay");
        }
        if (ValheimSettings.IsPreset(server.Preset))
        {
            parts.Add("-preset");
            parts.Add(server.Preset);
        }
        AddModifier(parts, "combat", server.Combat);
        AddModifier(parts, "deathpenalty", server.DeathPenalty);
        AddModifier(parts, "resources", server.Resources);
        AddModifier(parts, "raids", server.Raids);
        AddModifier(parts, "portals", server.Portals);
        // Each setkey entry is a single list item containing a space. After the join it becomes
        // two command-line words.
        if (server.NoBuildCost)
        {
            parts.Add("-setkey nobuildcost");
        }
        if (server.PlayerEvents)
        {
            parts.Add("-setkey playerevents");
        }
        if (server.PassiveMobs)
        {
            parts.Add("-setkey passivemobs");
        }
        if (server.NoMap)
        {
            parts.Add("-setkey nomap");
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Adds the `-modifier` flag, the name and the value as three words, but only when
    /// `ValheimSettings` accepts that name and value pair.
    /// </summary>
    private static void AddModifier(List<string> parts, string name, string value)
    {
        if (!ValheimSettings.IsModifier(name, value))
        {
            return;
        }
        parts.Add("-modifier");
        parts.Add(name);
        parts.Add(value);
    }

    /// <summary>
    /// Removes embedded double quotes rather than escaping them. For example, ab"c becomes "abc",
    /// so a value can never end the quoted argument early.
    /// </summary>
    private static string Quote(string value)
    {
        string text = value.Replace("\"", "");
        int trailing = text.Length - text.TrimEnd('\\').Length;
        return "\"" + text + new string('\\', trailing) + "\"";
    }

    /// <summary>
    /// Prefers valheim_server.exe in the server folder. Otherwise it tries each executable token
    /// named in the shipped script, adding ".exe" when the token lacks it. If none of these exist,
    /// it returns the default path anyway, and the caller must check that it exists.
    /// </summary>
    public static string ServerExe(ValheimServer server)
    {
        string fallback = Path.Combine(server.ServerDir, "valheim_server.exe");
        if (File.Exists(fallback))
        {
            return fallback;
        }
        if (!File.Exists(server.StartFile))
        {
            return fallback;
        }
        foreach (string line in File.ReadAllLines(server.StartFile))
        {
            if (!line.Contains("valheim_server", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string token = ExeToken(line);
            string path = Path.Combine(server.ServerDir, token.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? token : token + ".exe");
            if (File.Exists(path))
            {
                return path;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Runs the generated script through the shell, so the server gets its own console window and
    /// nothing is captured. The script is generated only when missing, so settings changed since
    /// then take effect only after a call to `WriteLaunchFiles`.
    /// </summary>
    public static void Start(ValheimServer server)
    {
        if (!IsInstalled(server))
        {
            throw new FileNotFoundException("start_headless_server.bat was not found. Install the dedicated server first.", server.StartFile);
        }
        if (!File.Exists(server.StartBat))
        {
            WriteLaunchFiles(server);
        }
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = server.StartBat,
            WorkingDirectory = server.ServerDir,
            UseShellExecute = true
        };
        Process.Start(info);
    }

    /// <summary>
    /// Starts the executable directly with output and input redirected and no window. The caller
    /// owns the returned `Process` and uses it for logs and for `StopAsync`.
    /// </summary>
    public static Process StartAttached(ValheimServer server)
    {
        if (!IsInstalled(server))
        {
            throw new FileNotFoundException("start_headless_server.bat was not found. Install the dedicated server first.", server.StartFile);
        }
        string exe = ServerExe(server);
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException("valheim_server.exe was not found.", exe);
        }
        Directory.CreateDirectory(server.WorldsDir);
        Process process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = LaunchArguments(server),
            WorkingDirectory = server.ServerDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Makes the `Exited` event fire on the returned process.
        process.EnableRaisingEvents = true;
        // This value is set only for this child process. It is the same setting that the copied
        // `set SteamAppId=` line supplies in the script path.
        process.StartInfo.Environment["SteamAppId"] = "892970";
        if (!process.Start())
        {
            throw new InvalidOperationException("Could not start " + Path.GetFileName(exe));
        }
        // Runs after `Start`, because the console must already exist for it to be hidden.
        TryHideConsole(process);
        return process;
    }

    /// <summary>
    /// Stops in stages: it writes "save" to standard input, sends CTRL+C, and waits 2 s. If the
    /// server is still running, it sends CTRL+BREAK and waits the rest of `waitMs`, then kills the
    /// whole process tree. With the default of 20000, the waits are 2000 and 18000 ms. Any `waitMs`
    /// of 2000 or less makes the second wait a single `HasExited` check.
    /// </summary>
    public static async Task StopAsync(Process process, Action<string> log, int waitMs = 20000)
    {
        log("No save command is documented for this window. The world saves on its own. Stopping with CTRL+C.");
        try
        {
            // Only a process started with redirected input, as `StartAttached` does, can receive
            // the typed command. A window started by `Start` skips straight to the signals.
            if (!process.HasExited && process.StartInfo.RedirectStandardInput)
            {
                await process.StandardInput.WriteLineAsync("save").ConfigureAwait(false);
                await process.StandardInput.FlushAsync().ConfigureAwait(false);
                log("Sent save. That word is not on the dedicated-server guide.");
            }
        }
        catch (Exception ex)
        {
            log(ex.Message);
        }
        bool sentCtrl = false;
        try
        {
            sentCtrl = TrySendCtrl(process, ControlSignals.CtrlC);
        }
        catch (Exception ex)
        {
            log(ex.Message);
        }
        log(sentCtrl ? "Sent CTRL+C." : "Could not send CTRL+C to the server window.");
        bool exited = await WaitExit(process, 2000).ConfigureAwait(false);
        if (!exited)
        {
            bool sentBreak = false;
            try
            {
                sentBreak = TrySendCtrl(process, ControlSignals.CtrlBreak);
            }
            catch (Exception ex)
            {
                log(ex.Message);
            }
            if (sentBreak)
            {
                log("Sent CTRL+BREAK.");
            }
            exited = await WaitExit(process, Math.Max(0, waitMs - 2000)).ConfigureAwait(false);
        }
        if (exited)
        {
            log("The server exited.");
            return;
        }
        try
        {
            process.Kill(true);
            log("CTRL+C did not finish. Stopped the process.");
        }
        catch (Exception ex)
        {
            log(ex.Message);
        }
    }

    /// <summary>
    /// Runs the blocking `WaitForExit` on a pool thread so the caller is not blocked. If waiting
    /// throws, the current `HasExited` state is the answer.
    /// </summary>
    private static async Task<bool> WaitExit(Process process, int milliseconds)
    {
        if (milliseconds <= 0)
        {
            return process.HasExited;
        }
        return await Task.Run(() =>
        {
            try
            {
                return process.WaitForExit(milliseconds);
            }
            catch
            {
                return process.HasExited;
            }
        }).ConfigureAwait(false);
    }

    private delegate bool ConsoleCtrlHandler(uint ctrlType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(ConsoleCtrlHandler handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    /// <summary>
    /// The delegate is held in a static field, so it is not garbage-collected while native code
    /// still holds it as a registered handler.
    /// </summary>
    private static readonly ConsoleCtrlHandler IgnoreCtrlHandler = IgnoreCtrl;

    /// <summary>
    /// Detaches from any current console, attaches to the server's console, and raises the event
    /// for process group 0. Group 0 means every process sharing that console, including this one.
    /// The ignore handler is installed first, so this process survives its own signal. The 400 ms
    /// pause keeps this process attached and ignoring the event while it is delivered. Only after
    /// that does it detach and remove the handler.
    /// </summary>
    public static bool TrySendCtrl(Process process, uint ctrlEvent)
    {
        if (process.HasExited)
        {
            return false;
        }
        FreeConsole();
        if (!AttachConsole((uint)process.Id))
        {
            return false;
        }
        SetConsoleCtrlHandler(IgnoreCtrlHandler, true);
        bool sent = GenerateConsoleCtrlEvent(ctrlEvent, 0);
        Thread.Sleep(400);
        FreeConsole();
        SetConsoleCtrlHandler(IgnoreCtrlHandler, false);
        return sent;
    }

    /// <summary>
    /// Makes up to five attach attempts, 50 ms apart, which is about 250 ms in all. On the first
    /// success it hides the console window with show command 0, detaches, and stops. If any attempt
    /// throws, it gives up quietly.
    /// </summary>
    private static void TryHideConsole(Process process)
    {
        for (int n = 0; n < 5; n++)
        {
            try
            {
                FreeConsole();
                if (AttachConsole((uint)process.Id))
                {
                    IntPtr window = GetConsoleWindow();
                    if (window != IntPtr.Zero)
                    {
                        ShowWindow(window, 0);
                    }
                    FreeConsole();
                    return;
                }
            }
            catch
            {
                return;
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Returning true marks the signal as handled, so the default handler, which would end this
    /// process, does not run.
    /// </summary>
    private static bool IgnoreCtrl(uint ctrlType)
    {
        return true;
    }

    /// <summary>
    /// Does nothing when crossplay is on. Otherwise it adds three inbound UDP rules for `Port`
    /// through `Port`+2; for example, 2456 gives 2456, 2457 and 2458. The commands run in one
    /// elevated cmd window that first shows the system's elevation prompt. Each rule name includes
    /// its port, and the final `pause` keeps the messages visible.
    /// </summary>
    public static void OpenFirewall(ValheimServer server)
    {
        if (server.Crossplay)
        {
            return;
        }
        // These ports stay at 65535 or below because `Load` caps `Port` at 65533.
        int second = server.Port + 1;
        int third = server.Port + 2;
        string script = "netsh advfirewall firewall add rule name=\"Valheim " + server.Port + "\" dir=in action=allow protocol=UDP localport=" + server.Port
            + " & netsh advfirewall firewall add rule name=\"Valheim " + second + "\" dir=in action=allow protocol=UDP localport=" + second
            + " & netsh advfirewall firewall add rule name=\"Valheim " + third + "\" dir=in action=allow protocol=UDP localport=" + third
            + " & echo Firewall rules added for UDP " + server.Port + ", " + second + ", and " + third + "."
            + " & echo The shipped start script says to forward 2456-2458. The website guide says 2456-2457."
            + " & echo Forward those ports on your router if friends connect from the internet."
            + " & pause";
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + script,
            UseShellExecute = true,
            Verb = "runas"
        };
        Process.Start(info);
    }
}
