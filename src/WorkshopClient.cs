/*
 * Steam Workshop access for Project Zomboid mods. Item details come from the Steam Web API's
 * GetPublishedFileDetails, which needs no login; search and the popular list read the item ids
 * from the public Workshop browse page and then ask for their details. Local copies are looked up
 * in the SteamCMD download folder and in every Steam library, and their mod.info files fill in
 * mod ids, map folders and requirements.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorroZo;

internal static class WorkshopClient
{
    public const int GameAppId = 108600;

    /// <summary>The SteamCMD that ClientModsForm downloads Workshop items with.</summary>
    public static string SteamCmdDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "steamcmd");

    /// <summary>
    /// Steam's library index under the saved Steam folder, else under the first Steam install
    /// that has one; null when this PC has no Steam.
    /// </summary>
    public static string? LibraryFile()
    {
        string saved = AppSettings.Load().SteamInstall;
        if (!string.IsNullOrWhiteSpace(saved) && ResolveLibraryFile(saved) is string file)
        {
            return file;
        }
        return ClientTweaks.SteamLibraryRoots().Select(ResolveLibraryFile).FirstOrDefault(path => path != null);
    }

    public static string? ResolveLibraryFile(string steamFolder)
    {
        string path = Path.Combine(steamFolder, "steamapps", "libraryfolders.vdf");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Every Steam library folder: the saved Steam folder, then the ones the registry and index name.</summary>
    private static IEnumerable<string> Libraries()
    {
        string saved = AppSettings.Load().SteamInstall;
        // Steam's install is found through the registry, which only Windows has.
        IEnumerable<string> roots = OperatingSystem.IsWindows() ? ClientTweaks.SteamLibraryRoots() : [];
        if (!string.IsNullOrWhiteSpace(saved))
        {
            roots = roots.Prepend(saved);
        }
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The folder of a downloaded item: the SteamCMD copy first, then Steam's own.</summary>
    public static string? FindDownloaded(string workshopId)
    {
        if (workshopId.Length == 0 || !workshopId.All(char.IsDigit))
        {
            return null;
        }
        return ContentFolders().Select(folder => Path.Combine(folder, workshopId)).FirstOrDefault(Directory.Exists);
    }

    private static IEnumerable<string> ContentFolders()
    {
        yield return Path.Combine(SteamCmdDir, "steamapps", "workshop", "content", GameAppId.ToString());
        foreach (string library in Libraries())
        {
            yield return Path.Combine(library, "steamapps", "workshop", "content", GameAppId.ToString());
        }
    }

    /// <summary>The newest file time in a downloaded item, or null when it is not on this PC.</summary>
    public static DateTime? LocalFilesUpdated(string workshopId)
    {
        string? folder = FindDownloaded(workshopId);
        if (folder == null)
        {
            return null;
        }
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(folder)).Max();
    }

    /// <summary>Maps each mod id found in a downloaded item's mod.info to that item's workshop id.</summary>
    public static Dictionary<string, string> IndexDownloadedMods()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string content in ContentFolders().Where(Directory.Exists))
        {
            foreach (string item in Directory.EnumerateDirectories(content))
            {
                foreach (string info in Directory.EnumerateFiles(item, "mod.info", SearchOption.AllDirectories))
                {
                    string id = ReadInfo(info, "id").FirstOrDefault() ?? "";
                    if (id.Length > 0)
                    {
                        index.TryAdd(id, Path.GetFileName(item));
                    }
                }
            }
        }
        return index;
    }

    /// <summary>
    /// Adds the mod ids, map folders and requirements of a downloaded copy, and its name when the
    /// item has no title yet. An item that is not on this PC is left as it is.
    /// </summary>
    public static void ApplyInstalledFiles(WorkshopMod mod)
    {
        string? folder = FindDownloaded(mod.WorkshopId);
        if (folder == null)
        {
            return;
        }
        foreach (string info in Directory.EnumerateFiles(folder, "mod.info", SearchOption.AllDirectories))
        {
            AddNew(mod.ModIds, ReadInfo(info, "id"));
            AddNew(mod.Requires, ReadInfo(info, "require").SelectMany(line => line.Split(',', ';')).Select(id => id.Trim().TrimStart('\\')));
            if (mod.Title.Length == 0)
            {
                mod.Title = ReadInfo(info, "name").FirstOrDefault() ?? "";
            }
            string maps = Path.Combine(Path.GetDirectoryName(info)!, "media", "maps");
            if (Directory.Exists(maps))
            {
                AddNew(mod.MapFolders, Directory.EnumerateDirectories(maps).Select(Path.GetFileName).OfType<string>());
            }
        }
    }

    private static void AddNew(List<string> list, IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            if (value.Length > 0 && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(value);
            }
        }
    }

    /// <summary>The values of every key=value line with this key in a mod.info file.</summary>
    private static IEnumerable<string> ReadInfo(string path, string key)
    {
        foreach (string line in File.ReadLines(path))
        {
            int equals = line.IndexOf('=');
            if (equals > 0 && line[..equals].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                yield return line[(equals + 1)..].Trim();
            }
        }
    }

    /// <summary>
    /// Client mods on this PC: Steam's copies (subscriptions and server downloads) and the mod
    /// folders in the Zomboid mods and Workshop folders and in the saved client mods folder.
    /// </summary>
    public static List<ClientModHit> EnumerateClientMods()
    {
        var hits = new List<ClientModHit>();
        foreach (string content in ContentFolders().Skip(1).Where(Directory.Exists))
        {
            foreach (string item in Directory.EnumerateDirectories(content))
            {
                foreach (string mod in ModFolders(item))
                {
                    hits.Add(Hit(mod, Path.GetFileName(item), "Steam"));
                }
            }
        }
        string zomboid = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        // The client mods folder chosen on the Client mods page is listed beside the game's own.
        foreach (string folder in new[] { Path.Combine(zomboid, "mods"), Path.Combine(zomboid, "Workshop"), AppSettings.Load().ClientModsFolder }
                     .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (string mod in ModFolders(folder))
            {
                hits.Add(Hit(mod, "", "Local"));
            }
        }
        return hits;
    }

    /// <summary>The folders with a mod.info inside, under root\mods when there is one, else under root.</summary>
    private static IEnumerable<string> ModFolders(string root)
    {
        string mods = Path.Combine(root, "mods");
        return Directory.EnumerateDirectories(Directory.Exists(mods) ? mods : root)
            .Where(dir => Directory.EnumerateFiles(dir, "mod.info", SearchOption.AllDirectories).Any());
    }

    private static ClientModHit Hit(string folder, string workshopId, string source)
    {
        string? info = Directory.EnumerateFiles(folder, "mod.info", SearchOption.AllDirectories).FirstOrDefault();
        string title = info == null ? "" : ReadInfo(info, "name").FirstOrDefault() ?? "";
        return new ClientModHit { Path = folder, Title = title.Length > 0 ? title : Path.GetFileName(folder), WorkshopId = workshopId, Source = source };
    }

    /// <summary>
    /// The major build in Zomboid\version.txt, such as 42 for "42.12.3"; 0 when the game has not
    /// written it.
    /// </summary>
    public static int ReadInstalledGameBuild()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "version.txt");
        if (!File.Exists(path))
        {
            return 0;
        }
        Match match = Regex.Match(File.ReadAllText(path), @"\d+");
        return match.Success && int.TryParse(match.Value, out int build) ? build : 0;
    }

    /// <summary>A numeric id, or the id= of a Workshop link; null for anything else.</summary>
    public static async Task<WorkshopMod?> LookupAsync(string text, CancellationToken cancel)
    {
        string value = (text ?? "").Trim();
        string id = value.Length > 0 && value.All(char.IsDigit) ? value : Regex.Match(value, @"[?&]id=(\d+)").Groups[1].Value;
        if (id.Length == 0)
        {
            return null;
        }
        return (await DetailsAsync([id], cancel)).FirstOrDefault();
    }

    public static Task<List<WorkshopMod>> SearchAsync(string text, CancellationToken cancel, int appId) =>
        BrowseAsync(appId, "browsesort=textsearch&searchtext=" + Uri.EscapeDataString(text ?? ""), cancel);

    public static Task<List<WorkshopMod>> PopularAsync(CancellationToken cancel, int appId) =>
        BrowseAsync(appId, "browsesort=totaluniquesubscribers&actualsort=totaluniquesubscribers&days=-1", cancel);

    /// <summary>Reads the item ids, in page order, from one Workshop browse page and fetches their details.</summary>
    private static async Task<List<WorkshopMod>> BrowseAsync(int appId, string query, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string page = await http.GetStringAsync(WebHosts.SteamCommunity + "/workshop/browse/?appid=" + appId + "&section=readytouseitems&" + query, cancel);
        var ids = Regex.Matches(page, @"filedetails/\?id=(\d+)").Select(match => match.Groups[1].Value).Distinct().ToList();
        List<WorkshopMod> found = await DetailsAsync(ids, cancel);
        return ids.Select(id => found.FirstOrDefault(mod => mod.WorkshopId == id)).OfType<WorkshopMod>().ToList();
    }

    /// <summary>
    /// Steam's details of the items, no login. Items Steam does not return are left out. Mod ids
    /// and map folders come from the "Mod ID:" and "Map Folder:" lines of the description, the
    /// build from the highest "Build N" tag.
    /// </summary>
    public static async Task<List<WorkshopMod>> DetailsAsync(IReadOnlyList<string> ids, CancellationToken cancel = default)
    {
        var mods = new List<WorkshopMod>();
        if (ids.Count == 0)
        {
            return mods;
        }
        var form = new Dictionary<string, string> { ["itemcount"] = ids.Count.ToString() };
        for (int i = 0; i < ids.Count; i++)
        {
            form["publishedfileids[" + i + "]"] = ids[i];
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var response = await http.PostAsync(WebHosts.SteamApi + "/ISteamRemoteStorage/GetPublishedFileDetails/v1/", new FormUrlEncodedContent(form), cancel);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
        foreach (JsonElement item in doc.RootElement.GetProperty("response").GetProperty("publishedfiledetails").EnumerateArray())
        {
            if (!item.TryGetProperty("result", out var result) || result.GetInt32() != 1)
            {
                continue;
            }
            mods.Add(FromDetails(item));
        }
        return mods;
    }

    internal static WorkshopMod FromDetails(JsonElement item)
    {
        string description = item.TryGetProperty("description", out var text) ? text.GetString() ?? "" : "";
        var mod = new WorkshopMod
        {
            WorkshopId = item.GetProperty("publishedfileid").GetString() ?? "",
            Title = item.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
            Blurb = Regex.Replace(description, @"\[[^\]]*\]", "").Trim() is var plain && plain.Length > 300 ? plain[..300] + "…" : plain
        };
        if (item.TryGetProperty("time_updated", out var stamp) && stamp.TryGetInt64(out long seconds) && seconds > 0)
        {
            mod.Updated = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }
        AddNew(mod.ModIds, Regex.Matches(description, @"Mod ?ID:\s*([^\r\n\[]+)", RegexOptions.IgnoreCase).Select(match => match.Groups[1].Value.Trim()));
        AddNew(mod.MapFolders, Regex.Matches(description, @"Map ?Folder:\s*([^\r\n\[]+)", RegexOptions.IgnoreCase).Select(match => match.Groups[1].Value.Trim()));
        if (item.TryGetProperty("tags", out var tags))
        {
            foreach (JsonElement tag in tags.EnumerateArray())
            {
                Match build = Regex.Match(tag.TryGetProperty("tag", out var name) ? name.GetString() ?? "" : "", @"^Build\s*(\d+)", RegexOptions.IgnoreCase);
                if (build.Success && int.Parse(build.Groups[1].Value) > mod.BuildNumber)
                {
                    mod.BuildNumber = int.Parse(build.Groups[1].Value);
                    mod.BuildLabel = "Build " + mod.BuildNumber;
                }
            }
        }
        return mod;
    }
}
