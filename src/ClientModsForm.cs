/*
 * Lists the Project Zomboid mods this PC's game client has: Steam's copies and the folders in the
 * Zomboid mods and Workshop folders. CopyTree copies a mod folder, and DownloadWorkshopAsync gets a
 * Workshop item with a SteamCMD of its own and returns the item's folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DorroZo;

internal sealed class ClientModsForm : Form
{
    readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

    public ClientModsForm()
    {
        Text = "Client mods"; StartPosition = FormStartPosition.CenterParent; ClientSize = new(1200, 800);
        Font = FormLayout.Ui();
        _list.Columns.Add("Title", 420); _list.Columns.Add("Workshop id", 160); _list.Columns.Add("Source", 120); _list.Columns.Add("Folder", 460);
        foreach (ClientModHit hit in WorkshopClient.EnumerateClientMods().OrderBy(hit => hit.Title, StringComparer.OrdinalIgnoreCase))
        {
            _list.Items.Add(new ListViewItem(new[] { hit.Title, hit.WorkshopId, hit.Source, hit.Path }) { Tag = hit });
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new(8) };
        buttons.Controls.Add(ModUi.MakeButton("Open folder", (_, _) =>
        {
            if (_list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is ClientModHit hit) Process.Start(new ProcessStartInfo(hit.Path) { UseShellExecute = true });
        }));
        buttons.Controls.Add(ModUi.MakeButton("Close", (_, _) => Close()));
        Controls.Add(_list);
        Controls.Add(buttons);
        UiScale.Apply(this);
    }

    /// <summary>Copies a folder with everything in it, overwriting files that are already there.</summary>
    public static void CopyTree(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        foreach (string folder in Directory.GetDirectories(source)) CopyTree(folder, Path.Combine(dest, Path.GetFileName(folder)));
    }

    /// <summary>
    /// Downloads one Workshop item of the game (Project Zomboid unless another app id is given)
    /// anonymously with SteamCMD under installRoot (the shared one when null), fetching SteamCMD
    /// first when it is missing, and returns the item's folder.
    /// </summary>
    public static async Task<string> DownloadWorkshopAsync(string workshopId, IProgress<string> progress, int appId = WorkshopClient.GameAppId, string? installRoot = null)
    {
        var setup = new SetupState { InstallRoot = installRoot ?? Path.GetDirectoryName(WorkshopClient.SteamCmdDir)! };
        string exe = Path.Combine(setup.SteamCmdDir, "steamcmd.exe");
        if (!File.Exists(exe))
        {
            await new ServerInstaller().DownloadSteamCmdAsync(setup, progress, CancellationToken.None);
        }
        await ServerInstaller.RunSteamCmdAsync(setup.SteamCmdDir, "+login anonymous +workshop_download_item " + appId + " " + workshopId + " +quit", progress.Report, CancellationToken.None);
        string folder = Path.Combine(setup.SteamCmdDir, "steamapps", "workshop", "content", appId.ToString(), workshopId);
        return (Directory.Exists(folder) ? folder : null)
            ?? throw new InvalidOperationException("SteamCMD did not download workshop item " + workshopId + ".");
    }
}
