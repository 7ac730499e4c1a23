/*
 * Installs PZO on the server. It fetches the release asset PZO-Server-Windows.zip, extracts it
 * into a temporary folder and copies PZOServerEngine.jar into the server folder. It then patches
 * ProjectZomboid64.json and StartServer64.bat when they exist, and collects notes into one message
 * box. The client install goes through the same ShellDialogs.InstallPzoClient call the client mods
 * page uses. Busy is set for the duration of either install.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>Installs PZO: the server jar from its latest release, wired into the server's launch files, and the client copy.</summary>
public partial class InstallersViewModel : ObservableObject
{
    /// <summary>
    /// May be empty or point to a missing folder; in both cases InstallServer asks for a folder
    /// instead.
    /// </summary>
    readonly string _serverDir;

    [ObservableProperty] string status = "";
    [ObservableProperty] bool busy;

    public Window? DialogOwner { get; set; }

    /// <summary>Window handle of the owning dialog. 0 when not hosted in one.</summary>
    public nint OwnerHandle { get; set; }

    public InstallersViewModel(string serverDir)
    {
        _serverDir = serverDir;
        Status = string.IsNullOrWhiteSpace(_serverDir)
            ? "No server folder is selected. Install still asks you to pick the folder with StartServer64.bat."
            : "Installs into " + _serverDir;
    }

    [RelayCommand]
    async Task InstallServer()
    {
        string dir = _serverDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            // The picked folder is used for this run only, since _serverDir is readonly.
            string? picked = ShellDialogs.PickFolder(DialogOwner, "Pick the dedicated server folder (the one with StartServer64.bat).");
            if (string.IsNullOrWhiteSpace(picked))
            {
                return;
            }

            dir = picked;
        }

        Busy = true;
        try
        {
            Status = "Checking the latest PZO release…";
            (string tag, string downloadUrl) = await GithubInstallersForm.LatestAssetAsync("PZO-Server-Windows.zip");
            Status = "Downloading " + tag + "…";
            // The five-minute timeout covers the whole download, and every request carries the
            // DorroZo user agent.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DorroZo");
            byte[] bytes = await http.GetByteArrayAsync(downloadUrl);

            // The "N" format gives 32 hex digits with no dashes, so each run gets its own
            // temporary folder.
            string temp = Path.Combine(Path.GetTempPath(), "solvirel-pzo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                string zipPath = Path.Combine(temp, "PZO-Server-Windows.zip");
                await File.WriteAllBytesAsync(zipPath, bytes);
                // The jar is looked for only at the root of the archive, so a jar nested in a
                // subfolder counts as missing.
                ZipFile.ExtractToDirectory(zipPath, temp);
                string jarInZip = Path.Combine(temp, "PZOServerEngine.jar");
                if (!File.Exists(jarInZip))
                {
                    throw new FileNotFoundException("PZO-Server-Windows.zip did not contain PZOServerEngine.jar.", jarInZip);
                }

                // Overwrites any jar already in the server folder.
                File.Copy(jarInZip, Path.Combine(dir, "PZOServerEngine.jar"), true);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the install result or an
                // earlier exception.
                try { Directory.Delete(temp, true); } catch { }
            }

            var notes = new List<string> { "Copied PZOServerEngine.jar into " + dir + "." };
            string json = Path.Combine(dir, "ProjectZomboid64.json");
            if (File.Exists(json))
            {
                GithubInstallersForm.PatchJson(json);
                notes.Add("Added -javaagent:PZOServerEngine.jar to ProjectZomboid64.json.");
            }

            string bat = Path.Combine(dir, "StartServer64.bat");
            // PatchBat's result decides whether a note is added, while the json note is added
            // whenever that file exists.
            if (File.Exists(bat) && GithubInstallersForm.PatchBat(bat))
            {
                notes.Add("Added -javaagent:PZOServerEngine.jar to StartServer64.bat.");
            }

            // A count of one means only the copy note exists: the json is absent, and the bat is
            // absent or PatchBat returned false.
            if (notes.Count == 1)
            {
                notes.Add("The launch files were not found, so the jar is in place but the server will not load it until -javaagent:PZOServerEngine.jar is on the Java command.");
            }

            notes.Add("Restart the server to use " + tag + ".");
            Status = "Installed " + tag + ".";
            MessageBox.Show(DialogOwner, string.Join("\r\n", notes), "PZO installed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Status = "Install failed.";
            MessageBox.Show(DialogOwner, ex.Message, "Could not install PZO", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    async Task InstallClient()
    {
        Busy = true;
        try
        {
            await ShellDialogs.InstallPzoClient(DialogOwner, line => Status = line);
        }
        finally
        {
            Busy = false;
        }
    }
}
