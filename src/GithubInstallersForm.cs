/*
 * The PZO installers. LatestAssetAsync reads the latest GitHub release of the repository that
 * PzoReleaseRepo in the app settings names (owner/name; no repository is built in) and returns the
 * download address of one asset. PatchJson and PatchBat put a -javaagent jar on the Java command
 * of ProjectZomboid64.json and StartServer64.bat. InstallClientFilesAsync puts the client release
 * into the game folder. The dialog runs the same server and client installs as the Installers page.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DorroZo;

internal sealed class GithubInstallersForm : Form
{
    private const string Agent = "-javaagent:PZOServerEngine.jar";

    public GithubInstallersForm(string? serverDir)
    {
        Text = "PZO installers"; StartPosition = FormStartPosition.CenterParent; ClientSize = new(720, 200);
        Font = FormLayout.Ui();
        var installers = new InstallersViewModel(serverDir ?? "");
        var status = new Label { Dock = DockStyle.Fill, Padding = new(8), Text = installers.Status };
        installers.PropertyChanged += (_, _) => status.Text = installers.Status;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new(8) };
        buttons.Controls.Add(ModUi.MakeButton("Install PZO server", async (_, _) => await installers.InstallServerCommand.ExecuteAsync(null)));
        buttons.Controls.Add(ModUi.MakeButton("Install PZO client", async (_, _) => await installers.InstallClientCommand.ExecuteAsync(null)));
        buttons.Controls.Add(ModUi.MakeButton("Close", (_, _) => Close()));
        Controls.Add(status);
        Controls.Add(buttons);
        UiScale.Apply(this);
    }

    /// <summary>The tag of the latest release and the download address of its asset with this name.</summary>
    public static async Task<(string Tag, string Url)> LatestAssetAsync(string assetName)
    {
        var repo = (AppSettings.Load().PzoReleaseRepo ?? "").Trim();
        if (repo.Length == 0) throw new InvalidOperationException("Set PzoReleaseRepo (owner/name of the PZO GitHub repository) in the app settings first.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DorroZo");
        using var doc = JsonDocument.Parse(await http.GetStringAsync(WebHosts.GitHubApi + "/repos/" + repo + "/releases/latest"));
        var tag = doc.RootElement.GetProperty("tag_name").GetString() ?? "";
        foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
            if (asset.GetProperty("name").GetString() == assetName) return (tag, asset.GetProperty("browser_download_url").GetString() ?? "");
        throw new FileNotFoundException("The latest release " + tag + " has no " + assetName + ".");
    }

    /// <summary>Puts the agent first in vmArgs unless it is there already.</summary>
    public static void PatchJson(string json, string agent = Agent)
    {
        var root = JsonNode.Parse(File.ReadAllText(json)) as JsonObject ?? throw new InvalidDataException(json + " is not a JSON object.");
        if (root["vmArgs"] is not JsonArray args) root["vmArgs"] = args = new JsonArray();
        if (args.Any(arg => arg?.GetValue<string>() == agent)) return;
        args.Insert(0, agent);
        File.WriteAllText(json, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Adds the agent after java.exe on the line that starts the server; false when it was there or no such line is found.</summary>
    public static bool PatchBat(string bat)
    {
        var text = File.ReadAllText(bat);
        if (text.Contains(Agent, StringComparison.OrdinalIgnoreCase)) return false;
        var patched = Regex.Replace(text, @"(java(?:\.exe)?""?)(\s)", "$1 " + Agent + "$2", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        if (patched == text) return false;
        File.WriteAllText(bat, patched);
        return true;
    }

    /// <summary>The Project Zomboid game folder in a Steam library, or null.</summary>
    public static string? FindGameFolder() => ClientTweaks.LocateClientJson() is { } json ? Path.GetDirectoryName(json) : null;

    /// <summary>Copies the files of the latest PZO-Client-Windows.zip into the game folder and puts each jar it holds on ProjectZomboid64.json.</summary>
    public static async Task<string> InstallClientFilesAsync(string game, Action<string> report)
    {
        report("Checking the latest PZO release…");
        var (tag, url) = await LatestAssetAsync("PZO-Client-Windows.zip");
        report("Downloading " + tag + "…");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DorroZo");
        using var zip = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync(url)));
        var copied = 0;
        foreach (var entry in zip.Entries.Where(entry => entry.Name.Length > 0))
        {
            var target = Path.Combine(game, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
            copied++;
            if (entry.FullName == entry.Name && entry.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                PatchJson(Path.Combine(game, "ProjectZomboid64.json"), "-javaagent:" + entry.Name);
        }
        report("Installed " + tag + ".");
        return "Copied " + copied + " file(s) of " + tag + " into " + game + ". Start the game to use it.";
    }
}
