/*
 * Palworld mod files. The dedicated server takes Workshop packages from Mods\Workshop (or the
 * WorkshopRootDir that Mods\PalModSettings.ini names), each with an Info.json whose PackageName is
 * listed in ActiveModList when it is on; bGlobalEnableMod turns them all on or off. Pak mods sit in
 * Pal\Content\Paks\~mods, blueprint mods in LogicMods, UE4SS beside the Win64 binaries. On this PC
 * the game and its Workshop folder are found through the Steam libraries.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DorroZo;

internal static class PalworldModFiles
{
    private const int AppId = 1623730;
    private const string Section = "[PalModSettings]";

    public static string SettingsPath(PalworldServer server) => Path.Combine(server.ServerDir, "Mods", "PalModSettings.ini");
    public static string WorkshopDir(PalworldServer server) => Path.Combine(server.ServerDir, "Mods", "Workshop");
    public static string PakDir(PalworldServer server) => Path.Combine(server.ServerDir, "Pal", "Content", "Paks", "~mods");
    public static string LogicDir(PalworldServer server) => Path.Combine(server.ServerDir, "Pal", "Content", "Paks", "LogicMods");
    public static string Ue4ssDir(PalworldServer server) => Path.Combine(server.ServerDir, "Pal", "Binaries", "Win64");

    /// <summary>The Palworld game folder in a Steam library of this PC, or null.</summary>
    public static string? FindGameRoot() =>
        ClientTweaks.SteamLibraryRoots().Select(root => Path.Combine(root, "steamapps", "common", "Palworld")).FirstOrDefault(Directory.Exists);

    /// <summary>Steam's Workshop content folder for Palworld on this PC, or null.</summary>
    public static string? ClientWorkshopDir() =>
        ClientTweaks.SteamLibraryRoots().Select(root => Path.Combine(root, "steamapps", "workshop", "content", AppId.ToString())).FirstOrDefault(Directory.Exists);

    /// <summary>bGlobalEnableMod and the ActiveModList names, in file order; a missing file gives off and none.</summary>
    public static (bool Enabled, List<string> Names) ReadSettings(string path)
    {
        var names = new List<string>();
        var enabled = false;
        foreach (var (key, value) in Pairs(path))
        {
            if (key.Equals("bGlobalEnableMod", StringComparison.OrdinalIgnoreCase)) enabled = value.Equals("true", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("ActiveModList", StringComparison.OrdinalIgnoreCase) && value.Length > 0) names.Add(value);
        }
        return (enabled, names);
    }

    public static string GetValue(string path, string key) =>
        Pairs(path).Where(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value).LastOrDefault() ?? "";

    /// <summary>Replaces the switch and the list, one ActiveModList line per name, keeping every other line.</summary>
    public static void WriteSettings(string path, bool enabled, IEnumerable<string> names)
    {
        var lines = Lines(path).Where(line => !IsKey(line, "bGlobalEnableMod") && !IsKey(line, "ActiveModList")).ToList();
        lines.Add("bGlobalEnableMod=" + (enabled ? "true" : "false"));
        lines.AddRange(names.Select(name => "ActiveModList=" + name));
        Write(path, lines);
    }

    public static void SetValue(string path, string key, string value)
    {
        var lines = Lines(path).Where(line => !IsKey(line, key)).ToList();
        lines.Add(key + "=" + value);
        Write(path, lines);
    }

    /// <summary>Workshop packages (on when ActiveModList names them), then pak and blueprint mods.</summary>
    public static List<PalModRow> ScanServer(PalworldServer server)
    {
        var path = SettingsPath(server);
        var active = ReadSettings(path).Names;
        var root = GetValue(path, "WorkshopRootDir");
        var rows = Packages(root.Length > 0 ? root : WorkshopDir(server), true, active);
        rows.AddRange(Paks(PakDir(server), "pak"));
        rows.AddRange(Paks(LogicDir(server), "logic mod"));
        return rows;
    }

    /// <summary>The game's Workshop items and its pak and blueprint mods on this PC.</summary>
    public static List<PalModRow> ScanClient()
    {
        var rows = ClientWorkshopDir() is { } workshop ? Packages(workshop, false, []) : new();
        if (FindGameRoot() is { } game)
        {
            rows.AddRange(Paks(Path.Combine(game, "Pal", "Content", "Paks", "~mods"), "pak"));
            rows.AddRange(Paks(Path.Combine(game, "Pal", "Content", "Paks", "LogicMods"), "logic mod"));
        }
        return rows;
    }

    /// <summary>
    /// Downloads one Workshop item with SteamCMD: the server's own SteamCMD for a server, the
    /// shared one for this PC when server is null. Returns the item's folder.
    /// </summary>
    public static Task<string> DownloadWorkshopAsync(PalworldServer? server, string workshopId, IProgress<string> progress) =>
        ClientModsForm.DownloadWorkshopAsync(workshopId, progress, AppId, server?.InstallRoot);

    /// <summary>Copies a downloaded item into Mods\Workshop\&lt;id&gt; on the server.</summary>
    public static string InstallDownloaded(string downloaded, PalworldServer server, string workshopId)
    {
        var target = Path.Combine(WorkshopDir(server), workshopId);
        ClientModsForm.CopyTree(downloaded, target);
        return "Copied workshop item " + workshopId + " into " + target + ". Turn it on and save mods.";
    }

    /// <summary>Copies a mod folder into the game's Workshop folder, or into the game's Mods\Workshop when Steam has none.</summary>
    public static string InstallForClient(string folder, string workshopId)
    {
        var root = ClientWorkshopDir() ?? (FindGameRoot() is { } game ? Path.Combine(game, "Mods", "Workshop")
            : throw new InvalidOperationException("Palworld is not installed in Steam on this PC."));
        var target = Path.Combine(root, workshopId.Length > 0 ? workshopId : Path.GetFileName(folder.TrimEnd('\\', '/')));
        ClientModsForm.CopyTree(folder, target);
        return "Copied the mod into " + target + ".";
    }

    public static void CopyPakFiles(IEnumerable<string> files, string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in files) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
    }

    public static void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private static List<PalModRow> Packages(string folder, bool server, List<string> active)
    {
        var rows = new List<PalModRow>();
        if (!Directory.Exists(folder)) return rows;
        foreach (var dir in Directory.GetDirectories(folder))
        {
            var info = Directory.EnumerateFiles(dir, "Info.json", SearchOption.AllDirectories).FirstOrDefault();
            using var json = info == null ? null : JsonDocument.Parse(File.ReadAllText(info));
            JsonElement? Property(string name) => json != null && json.RootElement.TryGetProperty(name, out var value) ? value : null;
            var package = Property("PackageName")?.GetString() ?? "";
            var id = Path.GetFileName(dir);
            rows.Add(new PalModRow
            {
                Title = Property("ModName")?.GetString() ?? id,
                PackageName = package, WorkshopId = id.All(char.IsDigit) ? id : "", Folder = dir, Kind = "Workshop",
                Note = info == null ? "No Info.json, so the server cannot list it." : "",
                ServerReady = Property("InstallRule") is { ValueKind: JsonValueKind.Array } rules
                    && rules.EnumerateArray().Any(rule => rule.TryGetProperty("IsServer", out var isServer) && isServer.ValueKind == JsonValueKind.True),
                CanToggle = server && package.Length > 0,
                Enabled = package.Length > 0 && active.Contains(package, StringComparer.OrdinalIgnoreCase)
            });
        }
        return rows;
    }

    private static IEnumerable<PalModRow> Paks(string folder, string kind) =>
        !Directory.Exists(folder) ? [] : Directory.GetFiles(folder, "*.pak", SearchOption.AllDirectories)
            .Select(pak => new PalModRow { Title = Path.GetFileNameWithoutExtension(pak), Folder = pak, Kind = kind });

    private static bool IsKey(string line, string key) =>
        line.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase);

    private static List<string> Lines(string path) => File.Exists(path) ? File.ReadAllLines(path).ToList() : new() { Section };

    private static IEnumerable<KeyValuePair<string, string>> Pairs(string path) =>
        Lines(path).Where(line => line.Contains('=')).Select(line => new KeyValuePair<string, string>(line[..line.IndexOf('=')].Trim(), line[(line.IndexOf('=') + 1)..].Trim()));

    private static void Write(string path, List<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }
}
