/*
 * Backs one mods page that works either on the dedicated server or on the local game, with the
 * mode fixed when the object is built. Load rebuilds a private row list from disk scans and server
 * settings, and Publish copies that list into the bound Mods collection while keeping the
 * selection when it can. Commands reorder, remove, flag or enable rows in that private list, and
 * WriteServerList turns the enabled rows into the server's mod settings file and saves the server
 * config. Installs started from the finder go through InstallAsync and end with a fresh Load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forms = System.Windows.Forms;

namespace DorroZo;

/// <summary>Server and client Palworld mods.</summary>
public partial class PalworldModsViewModel : ObservableObject
{
    /// <summary>
    /// Chosen once in the constructor; every command branches on it to pick between server paths
    /// and local game paths.
    /// </summary>
    private readonly bool _client;
    /// <summary>
    /// The working list and its order; the order here is what WriteServerList writes out, while
    /// Mods is only a copy for the view, refreshed by Publish.
    /// </summary>
    private readonly List<PalModRow> _rows = new();
    /// <summary>
    /// Handed to each finder created by CreateFinder; nothing in this class adds to it.
    /// </summary>
    private readonly List<WorkshopMod> _workshop = new();
    /// <summary>
    /// Re-read on every Load and may be null, so each use checks it again before touching server
    /// files.
    /// </summary>
    private PalworldServer? _server;

    public ObservableCollection<PalModRow> Mods { get; } = new();
    [ObservableProperty] private PalModRow? _selected;
    [ObservableProperty] private string _heading = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _workshopRoot = "";
    [ObservableProperty] private string _fileNote = "";
    [ObservableProperty] private bool _modsEnabled;
    [ObservableProperty] private bool _noMods;
    /// <summary>
    /// True while Load copies saved values into the bound properties, so OnNoModsChanged does not
    /// save them back or overwrite Status.
    /// </summary>
    private bool _loading;

    public PalworldModsViewModel(bool client) { _client = client; }

    public System.Windows.Window? DialogOwner { get; set; }
    public IntPtr OwnerHandle { get; set; }
    public bool IsServerMode => !_client;

    public void Load()
    {
        // Cleared first so a second Load, which runs after each install, does not add duplicate
        // rows.
        _rows.Clear();
        _server = PalworldInstaller.Load();

        if (_client)
        {
            Heading = "Client mods";
            var gameRoot = PalworldModFiles.FindGameRoot();
            FileNote = gameRoot == null ? "Palworld is not installed in Steam on this PC." : "Game: " + gameRoot;
            _rows.AddRange(PalworldModFiles.ScanClient());
            Status = "Workshop items land in Steam's Palworld workshop folder. Restart the game after adding mods. Players joining a modded server need Allow modded clients turned on.";
        }
        else if (!PalworldInstaller.IsInstalled(_server))
        {
            Heading = "Mods";
            Status = "Install the Palworld server first.";
            FileNote = "";
        }
        else
        {
            Heading = "Mods on this server";
            var path = PalworldModFiles.SettingsPath(_server);
            // Only the global enable flag is used here; the rows themselves come from ScanServer
            // below.
            var (enabled, _) = PalworldModFiles.ReadSettings(path);
            ModsEnabled = enabled;
            FileNote = path;
            // Set around NoMods so reading the saved value does not run the save in
            // OnNoModsChanged.
            _loading = true;
            WorkshopRoot = PalworldModFiles.GetValue(path, "WorkshopRootDir");
            NoMods = _server.NoMods;
            _loading = false;
            _rows.AddRange(PalworldModFiles.ScanServer(_server));
            Status = "Server mods work on the Windows dedicated server only. "
                + "Put a Workshop package in Mods\\Workshop, then turn it on here. "
                + "The name in the list is PackageName from Info.json, and Info.json must say the mod is for a server. "
                + "Restart so the server copies it into place. WorkshopRootDir in PalModSettings.ini, or -workshopdir, can point at a Workshop folder instead. "
                + "-NoMods turns every mod off. bGlobalEnableMod off does the same.";
        }

        Publish();
    }

    [RelayCommand]
    private void Save()
    {
        // Saving only applies to an installed server; in client mode there is no settings file to
        // write, so it returns without a message.
        if (_client || _server == null || !PalworldInstaller.IsInstalled(_server)) return;
        try
        {
            WriteServerList();
            Status = "Saved PalModSettings.ini. Restart the Palworld server to deploy these mods.";
            System.Windows.MessageBox.Show(DialogOwner, Status + "\r\n\r\n" + PalworldModFiles.SettingsPath(_server),
                "Mods saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception e)
        {
            System.Windows.MessageBox.Show(DialogOwner, e.Message, "Could not save", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    public FindModsViewModel CreateFinder()
    {
        // The finder gets the shared workshop list, an empty callback, the dialog owner and
        // handle, the button label, InstallAsync for each chosen item, and a message format where
        // {0} receives what was added.
        return new FindModsViewModel(_workshop, () => { }, DialogOwner, OwnerHandle,
            _client ? "Add selected to this PC" : "Add selected to this server",
            InstallAsync, 1623730, false,
            _client ? "Added {0} for the Palworld game on this PC." : "Added {0}. Restart the Palworld server so it deploys the mod.");
    }

    /// <summary>
    /// Called by the finder for each selected result; it downloads, installs for the current mode,
    /// then reloads so the new mod shows in the list.
    /// </summary>
    private async Task InstallAsync(WorkshopMod mod, IProgress<string> progress)
    {
        if (!mod.HasWorkshopId) throw new InvalidOperationException("That result has no workshop id.");
        // Passing null instead of the server sends the download to the client location, as chosen
        // by the helper.
        var downloaded = await PalworldModFiles.DownloadWorkshopAsync(_client ? null : _server, mod.WorkshopId, progress);
        if (_client)
        {
            progress.Report(PalworldModFiles.InstallForClient(downloaded, mod.WorkshopId));
        }
        else
        {
            // The server is checked here, after the download, so the message surfaces from this
            // install step.
            if (_server == null || !PalworldInstaller.IsInstalled(_server)) throw new InvalidOperationException("Install the Palworld server first.");
            progress.Report(PalworldModFiles.InstallDownloaded(downloaded, _server, mod.WorkshopId));
        }
        // Load rescans from disk, which also resets Status and rebuilds the rows.
        Load();
    }

    [RelayCommand]
    private void Remove()
    {
        // Removal needs a row; a row whose Folder is empty or no longer on disk is dropped from
        // the list without any prompt or deletion.
        if (Selected == null) { Status = "Select a mod first."; return; }
        var row = Selected;
        if (row.Folder.Length > 0 && (Directory.Exists(row.Folder) || File.Exists(row.Folder)))
        {
            // The prompt defaults to No, so pressing Enter keeps the files.
            if (System.Windows.MessageBox.Show(DialogOwner, "Remove " + row.Folder + "?", "Remove mod",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                return;
            try
            {
                // Folder can name a single pak file rather than a directory, so files are checked
                // first and removed with their companion files.
                if (File.Exists(row.Folder)) DeletePakSet(row.Folder);
                else Directory.Delete(row.Folder, true);
            }
            catch (Exception e) { Status = e.Message; return; }
        }
        _rows.Remove(row);
        // The server list is rewritten at once so the removed mod no longer appears in the saved
        // settings.
        if (!_client && _server != null && PalworldInstaller.IsInstalled(_server)) WriteServerList();
        Publish();
        Status = "Removed " + row.Title + ".";
    }

    [RelayCommand] private void MoveUp() => Move(-1);
    [RelayCommand] private void MoveDown() => Move(1);

    /// <summary>
    /// Swaps the selected row with its neighbour: with rows A, B, C and B selected, delta -1 gives
    /// index 1, next 0, and the list becomes B, A, C. Moving past either end does nothing, and the
    /// new order is not written until Save.
    /// </summary>
    private void Move(int delta)
    {
        if (Selected == null) { Status = "Select a mod to move it."; return; }
        var row = Selected;
        var index = _rows.IndexOf(row);
        var next = index + delta;
        if (index < 0 || next < 0 || next >= _rows.Count) return;
        _rows.RemoveAt(index);
        _rows.Insert(next, row);
        Publish();
        Selected = row;
        Status = "Order updated. Save mods to keep this ActiveModList order.";
    }

    /// <summary>
    /// When the chosen path is empty, OpenTarget shows a message instead of opening a folder.
    /// </summary>
    [RelayCommand] private void OpenWorkshopFolder() => OpenTarget(ServerOrClient(s => PalworldModFiles.WorkshopDir(s), PalworldModFiles.ClientWorkshopDir() ?? ""));
    [RelayCommand] private void OpenPakFolder() => OpenTarget(ServerOrClient(s => PalworldModFiles.PakDir(s), GameChild("Pal", "Content", "Paks", "~mods")));
    [RelayCommand] private void OpenLogicFolder() => OpenTarget(ServerOrClient(s => PalworldModFiles.LogicDir(s), GameChild("Pal", "Content", "Paks", "LogicMods")));
    [RelayCommand] private void OpenUe4ssFolder() => OpenTarget(ServerOrClient(s => PalworldModFiles.Ue4ssDir(s), GameChild("Pal", "Binaries", "Win64")));

    [RelayCommand]
    private void AddPakFiles()
    {
        // The target is empty when neither a ready server nor a local game install was found.
        var folder = ServerOrClient(s => PalworldModFiles.PakDir(s), GameChild("Pal", "Content", "Paks", "~mods"));
        if (folder.Length == 0) { Status = "Install the server, or install Palworld in Steam, before adding pak files."; return; }
        // The filter also allows .ucas and .utoc so the companion files of a pak can be copied
        // with it.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Pak files", Filter = "Pak files|*.pak;*.ucas;*.utoc", Multiselect = true };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        PalworldModFiles.CopyPakFiles(dialog.FileNames, folder);
        // Load rescans so the copied paks show as rows; Status is set afterwards because Load
        // overwrites it.
        Load();
        Status = "Copied pak files into " + folder + ". Restart to load them.";
    }

    [RelayCommand]
    private void AddUe4ss()
    {
        var bin = ServerOrClient(s => PalworldModFiles.Ue4ssDir(s), GameChild("Pal", "Binaries", "Win64"));
        if (bin.Length == 0) { Status = "Install the server, or install Palworld in Steam, before adding UE4SS."; return; }
        var source = ShellDialogs.PickFolder(DialogOwner, "Folder that contains UE4SS", null);
        if (string.IsNullOrWhiteSpace(source)) return;
        // The search is recursive, so a picked folder that wraps UE4SS one or more levels deep
        // still works; only the first match is used.
        var dll = Directory.EnumerateFiles(source, "UE4SS.dll", SearchOption.AllDirectories).FirstOrDefault();
        if (dll == null) { Status = "That folder does not contain UE4SS.dll."; return; }
        // The whole folder holding UE4SS.dll is copied into the binaries folder; no rescan
        // follows.
        ClientModsForm.CopyTree(Path.GetDirectoryName(dll)!, bin);
        Status = "Copied UE4SS into " + bin + ". Restart to load it.";
    }

    [RelayCommand]
    private async Task CheckUpdates()
    {
        if (!ServerReady()) return;
        // The length test matters because All is true for an empty string, so an empty id would
        // otherwise pass as all digits.
        var rows = _rows.Where(row => row.WorkshopId.Length > 0 && row.WorkshopId.All(char.IsDigit)).ToList();
        if (rows.Count == 0) { Status = "None of these mods have a Workshop id, so there is no catalog date to compare."; return; }
        Status = "Checking Workshop for newer files…";
        try
        {
            var changed = await WorkshopClient.DetailsAsync(rows.Select(row => row.WorkshopId).ToList(), CancellationToken.None);
            var updates = 0;
            // Earlier marks from this check or the dependency check are cleared before new ones
            // are set.
            foreach (var row in rows) row.Extra = "";
            foreach (var item in changed)
            {
                var row = rows.FirstOrDefault(mod => mod.WorkshopId == item.WorkshopId);
                // Rows with no Workshop date, or with no folder on disk, cannot be compared and
                // are left unmarked.
                if (row == null || item.Updated == null || row.Folder.Length == 0 || !Directory.Exists(row.Folder)) continue;
                DateTime? newestLocal = null;
                foreach (var path in Directory.EnumerateFiles(row.Folder, "*", SearchOption.AllDirectories))
                {
                    var modified = File.GetLastWriteTime(path);
                    if (newestLocal == null || modified > newestLocal) newestLocal = modified;
                }
                // Two minutes of slack avoids flagging files written just before the Workshop
                // date: Workshop 10:05 with newest local file 10:04 is not flagged, but a newest
                // file of 10:01 gives a limit of 10:03 and is flagged.
                if (newestLocal != null && item.Updated.Value > newestLocal.Value.AddMinutes(2))
                {
                    row.Extra = "update available";
                    row.ShowExtra();
                    updates++;
                }
            }
            Status = updates == 0
                ? "The downloaded Palworld files match Workshop. Restart the server after you replace one."
                : updates + " mod(s) have a newer Workshop file. Find that mod again to download it, then restart the server.";
        }
        catch (Exception error) { Status = "Could not check Workshop: " + error.Message; }
    }

    [RelayCommand]
    private void CheckDependencies()
    {
        if (!ServerReady()) return;
        // Only enabled rows with a package name count as present, compared without regard to case.
        var enabled = new HashSet<string>(_rows.Where(row => row.Enabled && row.PackageName.Length > 0).Select(row => row.PackageName), StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        // Tracks whether any Info.json named a dependency at all, so the status can tell no
        // dependencies apart from none missing.
        var any = false;
        foreach (var row in _rows)
        {
            row.Extra = "";
            if (row.Folder.Length == 0 || !Directory.Exists(row.Folder)) continue;
            var rowMissing = false;
            // Every Info.json under the mod folder is read, including nested ones.
            foreach (var info in Directory.EnumerateFiles(row.Folder, "Info.json", SearchOption.AllDirectories))
            {
                foreach (var need in PalworldInfoRequires(info))
                {
                    any = true;
                    if (enabled.Contains(need)) continue;
                    rowMissing = true;
                    // Each missing name is listed once, ignoring case, even when several mods need
                    // it.
                    if (!missing.Contains(need, StringComparer.OrdinalIgnoreCase)) missing.Add(need);
                }
            }
            if (rowMissing) { row.Extra = "missing dependency"; row.ShowExtra(); }
        }
        Status = !any
            ? "These Info.json files do not name a dependency."
            : missing.Count == 0
                ? "No missing dependencies."
                : "Missing: " + string.Join(", ", missing) + ". Add missing dependencies, then Save mods.";
    }

    [RelayCommand]
    private void AddMissing()
    {
        // Runs the check first so the row marks and status are current before dependencies are
        // turned on.
        CheckDependencies();
        if (_server == null) return;
        var wanted = new HashSet<string>(_rows.Where(row => row.Enabled && row.PackageName.Length > 0).Select(row => row.PackageName), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var row in _rows.Where(row => row.Folder.Length > 0 && Directory.Exists(row.Folder)))
        {
            foreach (var info in Directory.EnumerateFiles(row.Folder, "Info.json", SearchOption.AllDirectories))
            {
                foreach (var need in PalworldInfoRequires(info))
                {
                    if (wanted.Contains(need)) continue;
                    // A dependency can only be turned on when a row with that package name already
                    // exists on disk.
                    var other = _rows.FirstOrDefault(item => item.PackageName.Equals(need, StringComparison.OrdinalIgnoreCase));
                    if (other == null) continue;
                    other.Enabled = true;
                    // Adding the name stops the same dependency from being counted again for
                    // another mod.
                    wanted.Add(need);
                    added++;
                }
            }
        }
        if (added == 0) { Status = "Nothing on disk matched a missing package name. Download that mod with Find new mods."; return; }
        // The list is written before Load, because Load rescans and rebuilds the rows from disk
        // and settings; Status is set after Load, which would overwrite it.
        WriteServerList();
        Load();
        Status = "Turned on " + added + " dependency mod(s). Restart the server.";
    }

    [RelayCommand]
    private void CopyToClient()
    {
        if (!ServerReady()) return;
        // Only enabled rows whose folder still exists are copied.
        var mods = _rows.Where(row => row.Enabled && row.Folder.Length > 0 && Directory.Exists(row.Folder)).ToList();
        if (mods.Count == 0) { Status = "Turn on a downloaded mod before copying it to the player."; return; }
        // Copying needs either the game folder or the client Workshop folder; the install helper
        // chooses between them.
        if (PalworldModFiles.FindGameRoot() == null && PalworldModFiles.ClientWorkshopDir() == null)
        {
            Status = "Palworld is not installed in Steam on this PC, so there is nowhere to copy the mods.";
            return;
        }
        var copied = 0;
        var problems = new List<string>();
        foreach (var row in mods)
        {
            // Each failure is recorded and the loop goes on, so one broken mod does not stop the
            // others.
            try
            {
                PalworldModFiles.InstallForClient(row.Folder, row.WorkshopId);
                copied++;
            }
            catch (Exception error) { problems.Add(row.Title + " (" + error.Message + ")"); }
        }
        Status = "Copied " + copied + " mod(s) to the Palworld game. Restart the game. Players also need Allow modded clients." + (problems.Count == 0 ? "" : " Could not copy: " + string.Join("; ", problems) + ".");
    }

    /// <summary>
    /// Used as the guard for server-only commands; on failure it sets the status so the user sees
    /// why nothing happened.
    /// </summary>
    private bool ServerReady()
    {
        if (!_client && _server != null && PalworldInstaller.IsInstalled(_server)) return true;
        Status = "Install the Palworld server first.";
        return false;
    }

    /// <summary>
    /// Collects dependency names from three keys, each either a string or an array of strings;
    /// empty strings and non-string items are skipped. For example,
    /// {"Dependencies":"A","RequiredMods":["B",1,""]} gives A and B. An unreadable or malformed
    /// file yields whatever was collected before the error.
    /// </summary>
    private static List<string> PalworldInfoRequires(string infoPath)
    {
        var found = new List<string>();
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(infoPath));
            foreach (var name in new[] { "Dependencies", "RequiredMods", "Require" })
            {
                if (!json.RootElement.TryGetProperty(name, out var value)) continue;
                if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var need = value.GetString() ?? "";
                    if (need.Length > 0) found.Add(need);
                }
                else if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var item in value.EnumerateArray())
                        if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var need = item.GetString() ?? "";
                            if (need.Length > 0) found.Add(need);
                        }
            }
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Builds the active list from the rows in their current order, keeping only rows that can be
    /// toggled, are enabled and have a package name, and skipping names already added in any case.
    /// </summary>
    private void WriteServerList()
    {
        if (_server == null) return;
        var names = new List<string>();
        foreach (var row in _rows)
            if (row.CanToggle && row.Enabled && row.PackageName.Length > 0 && !names.Contains(row.PackageName, StringComparer.OrdinalIgnoreCase))
                names.Add(row.PackageName);
        var path = PalworldModFiles.SettingsPath(_server);
        // The global enable flag is written with the list, then the Workshop root is trimmed and
        // stored as its own key.
        PalworldModFiles.WriteSettings(path, ModsEnabled, names);
        PalworldModFiles.SetValue(path, "WorkshopRootDir", WorkshopRoot.Trim());
        // NoMods belongs to the server config rather than the settings file, so the server object
        // is saved too.
        _server.NoMods = NoMods;
        PalworldInstaller.Save(_server);
    }

    private void Publish()
    {
        // The selection is captured before the collection is cleared, and kept only if that same
        // row is still in the list.
        var keep = Selected;
        Mods.Clear();
        foreach (var row in _rows) Mods.Add(row);
        Selected = keep != null && _rows.Contains(keep) ? keep : null;
        Detail = Selected?.Describe() ?? "";
    }

    partial void OnSelectedChanged(PalModRow? value)
    {
        Detail = value?.Describe() ?? "";
    }

    /// <summary>
    /// Changes take effect right away by saving the server config, without waiting for Save; they
    /// are skipped during Load and in client mode.
    /// </summary>
    partial void OnNoModsChanged(bool value)
    {
        if (_loading || _client || _server == null) return;
        _server.NoMods = value;
        PalworldInstaller.Save(_server);
        Status = value ? "The next start uses -NoMods, which turns every mod off." : "The next start loads mods again.";
    }

    /// <summary>
    /// Returns the server path only when in server mode with an installed server; in every other
    /// case, including server mode without an install, it returns the client path.
    /// </summary>
    private string ServerOrClient(Func<PalworldServer, string> serverPath, string clientPath)
    {
        if (!_client && _server != null && PalworldInstaller.IsInstalled(_server)) return serverPath(_server);
        return clientPath;
    }

    /// <summary>
    /// Returns an empty string when the game root is not found, which callers treat as no target.
    /// </summary>
    private static string GameChild(params string[] parts)
    {
        var root = PalworldModFiles.FindGameRoot();
        return root == null ? "" : Path.Combine(new[] { root }.Concat(parts).ToArray());
    }

    private void OpenTarget(string path)
    {
        if (path.Length == 0)
        {
            // The message depends on the mode, since an empty path means no game install in client
            // mode and no server install in server mode.
            Status = _client ? "Palworld is not installed in Steam on this PC." : "Install the Palworld server first.";
            return;
        }
        PalworldModFiles.OpenFolder(path);
    }

    /// <summary>
    /// Deletes the given file and any .ucas or .utoc beside it with the same base name: for Foo.pak
    /// it also removes Foo.ucas and Foo.utoc when they exist.
    /// </summary>
    private static void DeletePakSet(string pak)
    {
        File.Delete(pak);
        var beside = Path.Combine(Path.GetDirectoryName(pak)!, Path.GetFileNameWithoutExtension(pak));
        foreach (var extension in new[] { ".ucas", ".utoc" })
        {
            var other = beside + extension;
            if (File.Exists(other)) File.Delete(other);
        }
    }
}
