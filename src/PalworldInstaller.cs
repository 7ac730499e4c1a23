/*
 * Keeps one Palworld dedicated server install: it remembers the root in a per-user text file,
 * stores the PalworldServer as JSON inside the root, writes the setup's values into
 * PalWorldSettings.ini through PalworldSettingsFile, writes the start script and starts PalServer.exe
 * either in its own window or attached with redirected output.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DorroZo;

internal static class PalworldInstaller
{
    private static string LastPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "palworld-install.txt");

    private static string SettingsPath(PalworldServer server) => Path.Combine(server.InstallRoot, "palworld-settings.json");

    private static string StartBat(PalworldServer server) => Path.Combine(server.ServerDir, "Start-Palworld.bat");

    private static string Exe(PalworldServer server) => Path.Combine(server.ServerDir, "PalServer.exe");

    /// <summary>
    /// The user profile folder unless its path holds a space, as the other installers choose.
    /// </summary>
    public static string DefaultRoot()
    {
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PalworldServer");
        return user.Contains(' ') ? @"C:\PalworldServer" : user;
    }

    /// <summary>
    /// The remembered root, or the default one, with the JSON saved under it when it reads.
    /// </summary>
    public static PalworldServer Load()
    {
        string root = File.Exists(LastPath) ? File.ReadAllText(LastPath).Trim() : "";
        PalworldServer server = new PalworldServer { InstallRoot = root.Length > 0 ? root : DefaultRoot() };
        if (!File.Exists(SettingsPath(server)))
        {
            return server;
        }
        try
        {
            PalworldServer? loaded = JsonSerializer.Deserialize<PalworldServer>(File.ReadAllText(SettingsPath(server)));
            return loaded is null || string.IsNullOrWhiteSpace(loaded.InstallRoot) ? server : loaded;
        }
        catch
        {
            return server;
        }
    }

    public static bool IsInstalled(PalworldServer server) => File.Exists(Exe(server));

    /// <summary>
    /// Null when no root was ever remembered or the remembered root holds no install.
    /// </summary>
    public static PalworldServer? Remembered()
    {
        if (!File.Exists(LastPath))
        {
            return null;
        }
        PalworldServer server = Load();
        return IsInstalled(server) ? server : null;
    }

    public static void Save(PalworldServer server)
    {
        Directory.CreateDirectory(server.InstallRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        File.WriteAllText(LastPath, server.InstallRoot);
        File.WriteAllText(SettingsPath(server), JsonSerializer.Serialize(server, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deletes the install tree only when it holds PalServer.exe and is neither a drive root nor
    /// the user profile, and forgets the root when it was the remembered one.
    /// </summary>
    public static void Remove(PalworldServer server)
    {
        string root = Path.GetFullPath(server.InstallRoot).TrimEnd('\\', '/');
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
        string drive = (Path.GetPathRoot(root) ?? "").TrimEnd('\\', '/');
        if (root.Equals(drive, StringComparison.OrdinalIgnoreCase)
            || root.Equals(home, StringComparison.OrdinalIgnoreCase) || !IsInstalled(server))
        {
            throw new InvalidOperationException("This folder is not a Palworld install. Nothing was deleted.");
        }
        Directory.Delete(root, true);
        if (File.Exists(LastPath) && Path.GetFullPath(File.ReadAllText(LastPath).Trim()).TrimEnd('\\', '/').Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(LastPath);
        }
    }

    public static SetupState AsSetup(PalworldServer server)
    {
        return new SetupState { InstallRoot = server.InstallRoot, ServerDirectory = server.ServerDir };
    }

    /// <summary>
    /// Writes the setup's values into PalWorldSettings.ini, then saves the server and its start
    /// script.
    /// </summary>
    public static void WriteSettings(PalworldServer server)
    {
        PalworldIniDocument document = PalworldSettingsFile.Load(server);
        Dictionary<string, string> values = new()
        {
            ["ServerName"] = Quoted(server.ServerName),
            ["ServerDescription"] = Quoted(server.Description),
            ["AdminPassword"] = Quoted(server.AdminPassword),
            ["ServerPassword"] = Quoted(server.ServerPassword),
            ["PublicIP"] = Quoted(server.PublicIp),
            ["PublicPort"] = server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ServerPlayerMaxNum"] = server.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        PalworldSettingsFile.Save(server, document.Text, document.Encoding, values);
        Save(server);
        WriteBats(server);
    }

    private static string Quoted(string value) => "\"" + (value ?? "").Replace("\r", "").Replace("\n", "").Replace("\"", "'").Trim() + "\"";

    /// <summary>
    /// The listen port and player cap, with -publiclobby for Community Servers and -NoMods when
    /// mods are turned off.
    /// </summary>
    public static string LaunchArguments(PalworldServer server)
    {
        string arguments = "-port=" + server.Port + " -players=" + server.MaxPlayers;
        if (server.PublicLobby)
        {
            arguments += " -publiclobby";
        }
        if (server.NoMods)
        {
            arguments += " -NoMods";
        }
        return arguments;
    }

    public static void WriteBats(PalworldServer server)
    {
        Directory.CreateDirectory(server.ServerDir);
        string text = "@echo off\r\ncd /d \"%~dp0\"\r\necho Starting the Palworld dedicated server. Press CTRL+C to stop.\r\nPalServer.exe " + LaunchArguments(server) + "\r\n";
        File.WriteAllText(StartBat(server), text, Encoding.ASCII);
    }

    public static void Start(PalworldServer server)
    {
        if (!IsInstalled(server))
        {
            throw new FileNotFoundException("PalServer.exe was not found. Install the dedicated server first.", Exe(server));
        }
        WriteBats(server);
        Process.Start(new ProcessStartInfo { FileName = StartBat(server), WorkingDirectory = server.ServerDir, UseShellExecute = true });
    }

    /// <summary>
    /// Starts PalServer.exe with no window and its output and input redirected; the caller owns the
    /// process.
    /// </summary>
    public static Process StartAttached(PalworldServer server)
    {
        if (!IsInstalled(server))
        {
            throw new FileNotFoundException("PalServer.exe was not found. Install the dedicated server first.", Exe(server));
        }
        Process process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Exe(server),
                Arguments = LaunchArguments(server),
                WorkingDirectory = server.ServerDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        if (!process.Start())
        {
            throw new InvalidOperationException("Could not start PalServer.exe");
        }
        return process;
    }

    /// <summary>
    /// Turns RESTAPIEnabled on in PalWorldSettings.ini; true when the file had it off.
    /// </summary>
    public static bool EnableRestApi(PalworldServer server)
    {
        PalworldIniDocument document = PalworldSettingsFile.Load(server);
        if (document.Values.TryGetValue("RESTAPIEnabled", out string? value) && value.Trim().Equals("True", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        PalworldSettingsFile.Save(server, document.Text, document.Encoding, new Dictionary<string, string> { ["RESTAPIEnabled"] = "True" });
        return true;
    }

    /// <summary>
    /// Adds an inbound UDP rule for the game port in one elevated cmd window.
    /// </summary>
    public static void OpenFirewall(PalworldServer server)
    {
        string script = "netsh advfirewall firewall add rule name=\"Palworld " + server.Port + "\" dir=in action=allow protocol=UDP localport=" + server.Port
            + " & echo Firewall rule added for UDP " + server.Port + ". & pause";
        Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + script, UseShellExecute = true, Verb = "runas" });
    }
}
