/*
 * Valheim server mods from Thunderstore: BepInExPack Valheim unpacked next to valheim_server.exe,
 * and each plugin package unpacked into BepInEx\plugins\<Namespace>-<Name>, its manifest.json
 * kept, so the folder name carries the catalog identity and the manifest the version and the
 * dependencies. Loose dlls go straight into BepInEx\plugins. Downloads are kept in mod-cache.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace DorroZo;

/// <summary>
/// Reads and changes a Valheim server's BepInEx files and queries Thunderstore. The only state
/// shared between calls is the cached package listing in _listing; every other method works
/// straight from the disk or the network.
/// </summary>
internal static class ValheimModFiles
{
    /// <summary>
    /// Together with PackName, this is the Thunderstore identity of the BepInEx pack. It lets a
    /// dependency on the pack be checked against the server folder, and lets InstallFromStoreAsync
    /// route the pack to InstallPackAsync.
    /// </summary>
    private const string PackNamespace = "denikson";
    private const string PackName = "BepInExPack_Valheim";
    /// <summary>
    /// The task that downloads and parses the whole Valheim package listing, started by the first
    /// SearchAsync and reused by later searches. SearchAsync sets it back to null when awaiting it
    /// fails or is cancelled, so the next search starts a new download.
    /// </summary>
    private static Task<JsonDocument>? _listing;

    public static string PluginsDir(ValheimServer server) => Path.Combine(server.ServerDir, "BepInEx", "plugins");

    /// <summary>The log BepInEx writes on each start.</summary>
    public static string LogPath(ValheimServer server) => Path.Combine(server.ServerDir, "BepInEx", "LogOutput.log");

    /// <summary>
    /// All three must exist: winhttp.dll and doorstop_config.ini beside the server, and a BepInEx
    /// folder. A leftover BepInEx folder alone does not count as the pack.
    /// </summary>
    public static bool PackInstalled(ValheimServer server) =>
        File.Exists(Path.Combine(server.ServerDir, "winhttp.dll")) && File.Exists(Path.Combine(server.ServerDir, "doorstop_config.ini"))
        && Directory.Exists(Path.Combine(server.ServerDir, "BepInEx"));

    /// <summary>Package folders and loose dlls in BepInEx\plugins, by name.</summary>
    public static List<string> PluginNames(ValheimServer server)
    {
        var folder = PluginsDir(server);
        // A server without a plugins folder yields an empty list instead of an exception.
        if (!Directory.Exists(folder)) return new();
        // Folder names and loose dll file names are merged into one list and sorted
        // case-insensitively, so "abc.dll" and "ABC-Mod" sort together.
        return Directory.GetDirectories(folder).Concat(Directory.GetFiles(folder, "*.dll"))
            .Select(path => Path.GetFileName(path)).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Package folders named Namespace-Name, with the version their manifest.json names.</summary>
    public static List<(string Namespace, string Name, string Version)> InstalledPackages(ValheimServer server)
    {
        var found = new List<(string, string, string)>();
        var folder = PluginsDir(server);
        if (!Directory.Exists(folder)) return found;
        foreach (var dir in Directory.GetDirectories(folder))
        {
            var name = Path.GetFileName(dir);
            var dash = name.IndexOf('-');
            // Skips folders without a dash, or with one only at the start or end. The split is at
            // the first dash, so "Owner-Some-Mod" gives Namespace "Owner" and Name "Some-Mod".
            if (dash <= 0 || dash == name.Length - 1) continue;
            // The version is "" when the folder has no manifest.json or the manifest has no
            // version_number.
            found.Add((name[..dash], name[(dash + 1)..], Manifest(dir) is { } manifest && manifest.RootElement.TryGetProperty("version_number", out var version) ? version.GetString() ?? "" : ""));
        }
        return found;
    }

    /// <summary>Owner-Name of each dependency in the saved manifests that is not installed.</summary>
    public static Task<List<string>> MissingDependencyNames(ValheimServer server) => Task.Run(() =>
    {
        var folder = PluginsDir(server);
        var missing = new List<string>();
        if (!Directory.Exists(folder)) return missing;
        foreach (var dir in Directory.GetDirectories(folder))
        {
            if (Manifest(dir) is not { } manifest || !manifest.RootElement.TryGetProperty("dependencies", out var dependencies)) continue;
            foreach (var item in dependencies.EnumerateArray())
            {
                // Dependencies read Owner-Name-1.2.3; the version is dropped.
                var text = item.GetString() ?? "";
                // Cuts at the last dash, so "denikson-BepInExPack_Valheim-5.4.2202" gives
                // "denikson-BepInExPack_Valheim". Text with no dash, or with a dash only at the
                // start, is kept whole.
                var key = text.LastIndexOf('-') > 0 ? text[..text.LastIndexOf('-')] : text;
                // Empty entries are skipped, as are names already reported, compared
                // case-insensitively. Each missing dependency is therefore listed once even when
                // several plugins need it.
                if (key.Length == 0 || missing.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
                // The pack unpacks beside the server rather than into plugins, so it is checked
                // with PackInstalled. Any other dependency counts as installed when plugins holds
                // a folder with exactly that Owner-Name.
                var installed = key.Equals(PackNamespace + "-" + PackName, StringComparison.OrdinalIgnoreCase)
                    ? PackInstalled(server) : Directory.Exists(Path.Combine(folder, key));
                if (!installed) missing.Add(key);
            }
        }
        return missing;
    });

    public static void RemoveInstalled(ValheimServer server, string name)
    {
        // A name with directory parts, such as "sub\x.dll", differs from its own file name and is
        // rejected. Only direct children of the plugins folder are removed.
        if (name.Length == 0 || name != Path.GetFileName(name)) throw new InvalidOperationException("That is not a plugin name.");
        var path = Path.Combine(PluginsDir(server), name);
        // A folder is deleted with everything in it, otherwise a file. When neither exists,
        // FileNotFoundException is thrown.
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
        else throw new FileNotFoundException(name + " is not in BepInEx\\plugins.", path);
    }

    public static void InstallPluginDll(ValheimServer server, string path)
    {
        // Only the extension is checked. A dll with the same file name already in plugins is
        // overwritten.
        if (!path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Pick a plugin .dll file.");
        Directory.CreateDirectory(PluginsDir(server));
        File.Copy(path, Path.Combine(PluginsDir(server), Path.GetFileName(path)), true);
    }

    /// <summary>Unpacks the folder of the pack that holds winhttp.dll next to the server.</summary>
    public static void InstallPackZip(ValheimServer server, string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var loader = zip.Entries.FirstOrDefault(entry => entry.Name.Equals("winhttp.dll", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("This zip holds no winhttp.dll, so it is not BepInExPack Valheim.");
        // This is the path of winhttp.dll inside the zip minus its file name. For
        // "BepInExPack_Valheim/winhttp.dll" it is "BepInExPack_Valheim/", and that prefix is
        // stripped so the folder's contents land directly in ServerDir.
        var prefix = loader.FullName[..^loader.Name.Length];
        // Entries outside the loader's folder are ignored. Entries with an empty Name are
        // directory entries and are skipped.
        foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal) && entry.Name.Length > 0))
            Extract(entry, Path.Combine(server.ServerDir, entry.FullName[prefix.Length..]));
    }

    /// <summary>Unpacks a plugin package into its own folder under BepInEx\plugins and returns how many dlls it held.</summary>
    public static int InstallPluginZip(ValheimServer server, string zipPath, string? folderName = null)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // Without folderName, the folder is named after the zip file. InstallPluginAsync passes
        // Namespace-Name, the form InstalledPackages and MissingDependencyNames read back.
        var target = Path.Combine(PluginsDir(server), folderName ?? Path.GetFileNameWithoutExtension(zipPath));
        // The old folder is removed first, so files dropped by a newer version do not remain.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        var dlls = 0;
        foreach (var entry in zip.Entries.Where(entry => entry.Name.Length > 0))
        {
            // Entry paths are kept as they are, so a manifest.json at the zip root ends up at the
            // folder root where Manifest looks for it.
            Extract(entry, Path.Combine(target, entry.FullName));
            if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) dlls++;
        }
        return dlls;
    }

    /// <summary>Downloads the latest BepInExPack Valheim, unpacks it and returns its version.</summary>
    public static async Task<string> InstallPackAsync(ValheimServer server, Action<string> progress, CancellationToken cancel = default)
    {
        var (version, url) = await LatestAsync(PackNamespace, PackName, cancel);
        progress("Downloading BepInExPack Valheim " + version + "…");
        // The cache file is always pack.zip, so each pack download overwrites the last one.
        var zip = await DownloadAsync(server, url, "pack.zip", cancel);
        InstallPackZip(server, zip);
        progress("Installed BepInExPack Valheim " + version + ". Restart the server.");
        return version;
    }

    /// <summary>Downloads the latest version of one plugin package into BepInEx\plugins\Namespace-Name.</summary>
    public static async Task InstallPluginAsync(ValheimServer server, string ns, string name, Action<string> progress, CancellationToken cancel = default)
    {
        var (version, url) = await LatestAsync(ns, name, cancel);
        progress("Downloading " + ns + "-" + name + " " + version + "…");
        var zip = await DownloadAsync(server, url, ns + "-" + name + ".zip", cancel);
        var dlls = InstallPluginZip(server, zip, ns + "-" + name);
        progress("Installed " + ns + "-" + name + " " + version + " (" + dlls + " dll). Restart the server.");
    }

    /// <summary>Installs the pack itself, or a plugin after the pack when the pack is missing.</summary>
    public static async Task InstallFromStoreAsync(ValheimServer server, string ns, string name, Action<string> progress, CancellationToken cancel = default)
    {
        // A request for the pack itself installs only the pack. Any other package first gets the
        // pack when PackInstalled is false.
        if (ns.Equals(PackNamespace, StringComparison.OrdinalIgnoreCase) && name.Equals(PackName, StringComparison.OrdinalIgnoreCase))
        {
            await InstallPackAsync(server, progress, cancel);
            return;
        }
        if (!PackInstalled(server)) await InstallPackAsync(server, progress, cancel);
        await InstallPluginAsync(server, ns, name, progress, cancel);
    }

    public static async Task<string> LatestVersionAsync(string ns, string name) => (await LatestAsync(ns, name, CancellationToken.None)).Version;

    /// <summary>
    /// Searches the Valheim package list for the text in names, owners and descriptions, 50 a
    /// page; "most-downloaded" sorts by the downloads of all versions, otherwise the list's order stays.
    /// </summary>
    public static async Task<(List<StoreHit> Hits, int Total)> SearchAsync(string query, int page, CancellationToken cancel, string ordering = "")
    {
        // The first search starts the download. Later searches, including other pages, reuse the
        // same task until a failure clears it.
        _listing ??= ListingAsync();
        JsonDocument listing;
        // WaitAsync stops only this wait on cancel. The catch still drops the cached task, so the
        // next search fetches the listing again.
        try { listing = await _listing.WaitAsync(cancel); }
        catch { _listing = null; throw; }
        var hits = new List<StoreHit>();
        foreach (var item in listing.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("is_deprecated", out var deprecated) && deprecated.ValueKind == JsonValueKind.True) continue;
            var versions = item.GetProperty("versions");
            // The first entry of versions is read as the latest. With no versions, the element
            // stays default and the description becomes "".
            var latest = versions.GetArrayLength() > 0 ? versions[0] : default;
            var hit = new StoreHit
            {
                Name = Text(item, "name"), Namespace = Text(item, "owner"),
                Description = latest.ValueKind == JsonValueKind.Object ? Text(latest, "description") : "",
                Downloads = versions.EnumerateArray().Sum(version => version.TryGetProperty("downloads", out var count) ? count.GetInt64() : 0),
                Page = Uri.TryCreate(Text(item, "package_url"), UriKind.Absolute, out var uri) ? uri : null
            };
            // An empty query keeps every package. Otherwise it is a case-insensitive substring
            // match over name, owner and description joined with spaces.
            if (query.Length == 0 || (hit.Name + " " + hit.Namespace + " " + hit.Description).Contains(query, StringComparison.OrdinalIgnoreCase)) hits.Add(hit);
        }
        // Any other ordering value leaves the hits in listing order.
        if (ordering == "most-downloaded") hits = hits.OrderByDescending(hit => hit.Downloads).ToList();
        // A page below 1 counts as 1; page 3 skips 100 and takes 50. Total is the number of
        // matches before paging.
        return (hits.Skip((Math.Max(page, 1) - 1) * 50).Take(50).ToList(), hits.Count);
    }

    private static async Task<JsonDocument> ListingAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        await using var stream = await http.GetStreamAsync(WebHosts.Thunderstore + "/c/valheim/api/v1/package/");
        return await JsonDocument.ParseAsync(stream);
    }

    private static async Task<(string Version, string Url)> LatestAsync(string ns, string name, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Owner and name are escaped as path segments. The answer's "latest" object supplies the
        // version and download url that the install methods use.
        using var doc = JsonDocument.Parse(await http.GetStringAsync(WebHosts.Thunderstore + "/api/experimental/package/" + Uri.EscapeDataString(ns) + "/" + Uri.EscapeDataString(name) + "/", cancel));
        var latest = doc.RootElement.GetProperty("latest");
        return (Text(latest, "version_number"), Text(latest, "download_url"));
    }

    private static async Task<string> DownloadAsync(ValheimServer server, string url, string fileName, CancellationToken cancel)
    {
        // Downloads land in InstallRoot\mod-cache under the given name, replacing any earlier file
        // of that name.
        var path = Path.Combine(server.InstallRoot, "mod-cache", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The whole download is held in memory before being written.
        await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(url, cancel), cancel);
        return path;
    }

    private static void Extract(ZipArchiveEntry entry, string path)
    {
        // Creates the parent folders that nested entries need. Existing files are then
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        entry.ExtractToFile(path, true);
    }

    private static JsonDocument? Manifest(string dir)
    {
        var path = Path.Combine(dir, "manifest.json");
        // Returns null when the folder has no manifest.json; malformed JSON makes the parse throw.
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// A missing property, or one holding JSON null, gives "".
    /// </summary>
    private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
}
