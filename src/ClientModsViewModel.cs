/*
 * Lists the client mods that Steam and the client mods folder hold, and filters that list into the
 * bound Rows collection. It also lets the user change, open or delete folders in the client mods
 * folder. Every method works from _modsDir, which Browse replaces and saves to settings. The
 * constructor does not load the list, so Reload must run before Rows shows anything, and every
 * Reload refills the full list and reapplies the filter. InstallAsync is handed to the finder from
 * CreateFinder: it downloads a workshop item through SteamCMD if no local copy is found, then
 * CopyIntoMods copies the item's mod folders in.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>The client mod list: Steam's copies and the folders in the client mods folder. Find mods copies a workshop item into the folder the game reads mods from.</summary>
public partial class ClientModsViewModel : ObservableObject
{
    /// <summary>
    /// The saved ClientModsFolder, or the mods folder under the user profile when the saved value
    /// is empty or whitespace. Remove only deletes paths that start with this folder.
    /// </summary>
    string _modsDir;

    /// <summary>The whole list, unfiltered. <see cref="Rows"/> is what the box actually shows.</summary>
    List<ClientModHit> _rows = [];
    /// <summary>
    /// ShowRows clears and refills this collection in place and never replaces it, so the view
    /// stays bound to the same instance.
    /// </summary>
    public ObservableCollection<ClientModHit> Rows { get; } = new();

    [ObservableProperty] string heading = "";
    /// <summary>
    /// Each change re-runs ShowRows through OnFilterChanged. The text is matched case-insensitively
    /// against the title, the workshop id and the path.
    /// </summary>
    [ObservableProperty] string filter = "";
    [ObservableProperty] ClientModHit? selected;
    [ObservableProperty] string status = "";
    /// <summary>
    /// Only InstallPzo sets this, and it is reset in a finally block even when the install throws.
    /// </summary>
    [ObservableProperty] bool busy;

    public Window? DialogOwner { get; set; }

    /// <summary>Mods handed to the finder so it can say <c>Already got it</c>.</summary>
    readonly List<WorkshopMod> _installed = new();

    /// <summary>Window handle of the owning dialog. 0 when not hosted in one.</summary>
    public nint OwnerHandle { get; set; }

    public ClientModsViewModel()
    {
        string saved = AppSettings.Load().ClientModsFolder;
        _modsDir = string.IsNullOrWhiteSpace(saved) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "mods") : saved;

        // Stored in a static property, so every WorkshopMod sees the same build value.
        WorkshopMod.InstalledGameBuild = WorkshopClient.ReadInstalledGameBuild();
        Heading = "Steam subscriptions, mods the game downloaded for servers, and folders in " + _modsDir;
    }

    public void Reload()
    {
        // Creates the folder on first use; this does nothing when the folder already exists.
        Directory.CreateDirectory(_modsDir);
        // Sorting ignores case, so "alpha", "Beta" and "gamma" list in that order instead of
        // putting "Beta" first.
        _rows = WorkshopClient.EnumerateClientMods().OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase).ToList();
        ShowRows();
    }

    /// <summary>A finder wired to install copies straight into the client mods folder.</summary>
    public FindModsViewModel CreateFinder() => new(_installed, () => { }, DialogOwner, OwnerHandle, "Add to client mods folder", InstallAsync, WorkshopClient.GameAppId, true, null);

    [RelayCommand]
    void Browse()
    {
        // The folder is offered as the starting point only if it exists; otherwise null is passed.
        string? picked = ShellDialogs.PickFolder(DialogOwner, "Pick the client mods folder. New mods are copied here.", Directory.Exists(_modsDir) ? _modsDir : null);
        // Cancelling leaves _modsDir and the saved settings unchanged.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        _modsDir = picked;
        // The settings are loaded fresh before the change so their other values are saved back as
        // they are.
        var settings = AppSettings.Load();
        settings.ClientModsFolder = _modsDir;
        settings.Save();
        Heading = "Steam subscriptions, mods the game downloaded for servers, and folders in " + _modsDir;
        Reload();
        Status = "Client mods folder saved.";
    }

    [RelayCommand]
    void Remove()
    {
        if (Selected is null)
        {
            Status = "Select a mod folder first.";
            return;
        }

        ClientModHit row = Selected;
        // Rows whose path lies outside the client mods folder, such as Steam's own copies, are
        // refused here instead of deleted.
        if (!row.Path.StartsWith(_modsDir, StringComparison.OrdinalIgnoreCase))
        {
            Status = "That copy lives in Steam. Unsubscribe in Steam, or remove it from the server. Remove here only deletes a folder under " + _modsDir + ".";
            return;
        }

        string name = Path.GetFileName(row.Path);
        // The list is reloaded so the stale row disappears.
        if (!Directory.Exists(row.Path))
        {
            Status = "That folder is already gone.";
            Reload();
            return;
        }

        if (!EditorDialogs.Confirm(DialogOwner, "Remove " + row.Path + "?", "Remove client mod"))
        {
            return;
        }

        // Recursive delete of the mod folder and everything inside it.
        try
        {
            Directory.Delete(row.Path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Reload();
            Status = "Could not remove " + name + ": " + ex.Message;
            return;
        }

        Reload();
        Status = "Removed " + name + ".";
    }

    [RelayCommand]
    void OpenFolder()
    {
        // Opens the selected mod's folder, or the client mods folder when nothing is selected or
        // the selected folder no longer exists.
        string target = Selected is not null && Directory.Exists(Selected.Path) ? Selected.Path : _modsDir;
        if (!Directory.Exists(target))
        {
            // the saved folder has not been made yet, and Explorer refuses to open a path that does not exist
            Directory.CreateDirectory(target);
        }

        // UseShellExecute lets the shell open a directory path. Without it, Process.Start would
        // try to run the folder as a program.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    [RelayCommand]
    async Task InstallPzo()
    {
        // Each progress line from the client install replaces Status as it arrives.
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

    /// <summary>
    /// Gets a workshop item through SteamCMD unless Steam already has it, then copies its mod folders into the client mods folder.
    /// </summary>
    async Task InstallAsync(WorkshopMod mod, IProgress<string> progress)
    {
        // The exception goes back to the finder that called this method.
        if (!mod.HasWorkshopId)
        {
            throw new InvalidOperationException("That result has no workshop id.");
        }

        // A null result means no local copy was found, so the item is downloaded instead.
        string? downloaded = WorkshopClient.FindDownloaded(mod.WorkshopId);
        if (downloaded is null)
        {
            progress.Report("Downloading " + mod.Title + " with SteamCMD…");
            downloaded = await ClientModsForm.DownloadWorkshopAsync(mod.WorkshopId, progress);
        }

        // If nothing was copied, no folder held a mod.info file, and that is reported as a
        // failure.
        List<string> copied = CopyIntoMods(downloaded!);
        if (copied.Count == 0)
        {
            throw new InvalidOperationException("The workshop item downloaded, but it has no mod.info folder to copy.");
        }

        progress.Report("Copied " + string.Join(", ", copied) + " into " + _modsDir);
    }

    /// <summary>Copies every folder of a downloaded item (or of its mods folder) that holds a mod.info somewhere inside into the client mods folder.</summary>
    List<string> CopyIntoMods(string source)
    {
        Directory.CreateDirectory(_modsDir);
        // If the item has a mods subfolder, its children are copied. For example, X/mods/A and
        // X/mods/B give A and B. Otherwise the top-level folders of X itself are checked.
        string w = Path.Combine(source, "mods");
        string wrapped = Directory.Exists(w) ? w : source;

        var copied = new List<string>();
        foreach (string dir in Directory.EnumerateDirectories(wrapped))
        {
            // mod.info is searched for recursively, so a folder counts even when the file sits in
            // a nested subfolder.
            if (!Directory.EnumerateFiles(dir, "mod.info", SearchOption.AllDirectories).Any())
            {
                continue;
            }

            string name = Path.GetFileName(dir);
            string target = Path.Combine(_modsDir, name);
            // An existing copy is deleted first, so the new copy replaces the old files instead of
            // merging with them.
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }

            ClientModsForm.CopyTree(dir, target);
            copied.Add(name);
        }

        return copied;
    }

    /// <summary>Fills <see cref="Rows"/> with the rows matching the filter and keeps the selection when it is still shown.</summary>
    void ShowRows()
    {
        // An empty or whitespace filter matches every row.
        string text = Filter.Trim();
        // The selection is captured before the clear so it can be restored if the same row passes
        // the filter again.
        ClientModHit? keep = Selected;
        Rows.Clear();
        foreach (ClientModHit row in _rows)
        {
            if (text.Length == 0
                || row.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                || row.WorkshopId.Contains(text, StringComparison.OrdinalIgnoreCase)
                || row.Path.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                Rows.Add(row);
            }
        }

        Selected = keep is not null && Rows.Contains(keep) ? keep : null;
        // The counts cover the whole list, not just the shown rows. For example, 10 rows with 4
        // whose Source is "Steam" report 4 from Steam and 6 local, whatever the filter.
        int fromSteam = _rows.Count(row => row.Source == "Steam");
        int local = _rows.Count - fromSteam;
        Status = Rows.Count + " shown. " + fromSteam + " from Steam (subscriptions and server downloads), " + local + " in your Zomboid folders. Find mods copies a workshop item into " + _modsDir + ".";
    }

    partial void OnFilterChanged(string value) => ShowRows();
}
