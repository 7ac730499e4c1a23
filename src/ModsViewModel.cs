/*
 * Keeps an editable list of a server's workshop items, built from the ini's WorkshopItems= and
 * Mods= keys, filled in with online details, and written back to WorkshopItems=, Mods= and
 * optionally Map=. Every command edits the private _installed list and then calls Publish, which
 * copies it into the bound Installed collection and restores the selection. Mod ids with no
 * workshop item behind them are kept in _extraModIds and shown as one row with an empty
 * WorkshopId. Remove, AddMissing and WriteToIni each handle that row specially.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public sealed partial class ModsViewModel : ObservableObject
{
    /// <summary>
    /// Read and written by LoadAsync, WriteToIni and OrderedMaps; its file name without extension
    /// also serves as the server name in InstallerDirectory.
    /// </summary>
    private readonly string _iniPath;
    private readonly string _serverDir;

    /// <summary>
    /// Working list whose order becomes the order written to WorkshopItems= and Mods=; Installed is
    /// only a copy of it, rebuilt by Publish.
    /// </summary>
    private readonly List<WorkshopMod> _installed = [];
    /// <summary>
    /// Map folders of items removed in this session; OrderedMaps drops them from Map= unless a
    /// remaining item still supplies them. Nothing here clears it, so entries last for the life of
    /// this object.
    /// </summary>
    private readonly List<string> _removedMaps = [];
    /// <summary>Ids in Mods= that have no workshop entry, kept so saving does not lose them.</summary>
    private readonly List<string> _extraModIds = [];

    /// <summary>
    /// Bound to the view and rebuilt wholesale by Publish, so direct edits to it are lost on the
    /// next Publish.
    /// </summary>
    public ObservableCollection<WorkshopMod> Installed { get; } = [];

    [ObservableProperty] private WorkshopMod? selected;
    [ObservableProperty] private string detail = "";
    [ObservableProperty] private string status = "Loading the mods on this server…";
    /// <summary>
    /// Gates whether WriteToIni rewrites Map= at all.
    /// </summary>
    [ObservableProperty] private bool addMaps = true;

    public ModsViewModel(string iniPath, string serverDir)
    {
        _iniPath = iniPath;
        _serverDir = serverDir;
        // Static, so it is shared by every WorkshopMod and read by Describe and the status text; 0
        // means the version could not be read.
        WorkshopMod.InstalledGameBuild = WorkshopClient.ReadInstalledGameBuild();
    }

    /// <summary>Owner for message boxes and dialogs.</summary>
    public Window? DialogOwner { get; set; }

    /// <summary>Window handle owner for native Windows dialogs.</summary>
    public IntPtr OwnerHandle { get; set; }
    public string IniPath => _iniPath;
    public string ServerDir => _serverDir;

    partial void OnSelectedChanged(WorkshopMod? value) => Detail = Describe(value);

    public async Task LoadAsync()
    {
        // Split trims entries and drops empty ones, so "1;;2 " becomes ["1", "2"].
        var workshop = Split(ConfigText.GetIniValue(_iniPath, "WorkshopItems"));
        var modIds = Split(ConfigText.GetIniValue(_iniPath, "Mods"));

        _installed.Clear();
        _extraModIds.Clear();
        foreach (var id in workshop)
        {
            _installed.Add(new WorkshopMod { WorkshopId = id, Title = "Looking up…" });
        }
        // Published before the await so the list shows placeholder titles while the online lookup
        // runs.
        Publish();

        Status = WorkshopMod.InstalledGameBuild == 0
            ? "Could not read your game version from Zomboid\\version.txt. Launch Project Zomboid once, then open this screen again."
            : $"Your game is Build {WorkshopMod.InstalledGameBuild}. Mods for an older build are shown in red.";

        try
        {
            var details = await WorkshopClient.DetailsAsync(workshop);

            // Case-insensitive set of every mod id supplied by a looked-up item; any Mods= id
            // outside it becomes an extra id below.
            var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in details)
            {
                // Matching is an exact string comparison on WorkshopId, and returned items with no
                // matching row are skipped.
                var mod = _installed.FirstOrDefault(m => m.WorkshopId == item.WorkshopId);
                if (mod != null)
                {
                    mod.Title = item.Title;
                    mod.ModIds.Clear();
                    mod.ModIds.AddRange(item.ModIds);
                    mod.MapFolders.AddRange(item.MapFolders);
                    mod.BuildLabel = item.BuildLabel;
                    mod.BuildNumber = item.BuildNumber;
                    mod.Updated = item.Updated;
                    mod.Blurb = item.Blurb;
                    WorkshopClient.ApplyInstalledFiles(mod);
                    foreach (var id in mod.ModIds)
                    {
                        enabled.Add(id);
                    }
                }
            }

            // A workshop item whose title never came back.
            foreach (var mod in _installed.Where(m => m.Title == "Looking up…"))
            {
                mod.Title = "Workshop item";
            }

            // Ids written to Mods= with no workshop entry behind them.
            foreach (var id in modIds)
            {
                // Example: with Mods=A;B;C, if the items supply A and B, then C is recorded as an
                // extra id and shown in the synthetic row.
                if (!enabled.Contains(id))
                {
                    _extraModIds.Add(id);
                }
            }

            // An empty WorkshopId marks the synthetic row; WriteToIni leaves it out of
            // WorkshopItems= and takes its ids from _extraModIds instead.
            RebuildExtraRow();

            Publish();
            Status = $"{workshop.Count} workshop item(s) on this server. Advanced: {_iniPath}";
        }
        catch (Exception ex)
        {
            // On failure rows that were not looked up keep the "Looking up…" title, and Mods= ids
            // no row supplies are kept as extra ids so saving does not lose them.
            _installed.RemoveAll(m => m.WorkshopId.Length == 0);
            _extraModIds.Clear();
            var supplied = EnabledIds();
            _extraModIds.AddRange(modIds.Where(id => !supplied.Contains(id)));
            RebuildExtraRow();
            Publish();
            Status = $"Could not look up names: {ex.Message}";
        }
    }

    /// <summary>
    /// The finder receives the live _installed list and WriteToIni as its save callback, so its
    /// additions are already written. Republishing here makes them visible in Installed.
    /// </summary>
    public void NoteReturnedFromFind()
    {
        Publish();
        Status = $"{_installed.Count} mod(s) on this server. Added mods are already saved.";
    }

    public FindModsViewModel CreateFinder()
    {
        // Passes the same list object, not a copy, so the finder's changes land directly in this
        // view model's working list.
        return new FindModsViewModel(
            _installed,
            WriteToIni,
            DialogOwner,
            OwnerHandle ,
            addLabel: "Add selected to this server");
    }

    [RelayCommand]
    private void Remove()
    {
        if (Selected == null)
        {
            Status = "Select a mod on the server first.";
            return;
        }

        var mod = Selected;
        _installed.Remove(mod);
        foreach (var map in mod.MapFolders)
        {
            // A map folder is recorded once, compared case-insensitively.
            if (!_removedMaps.Contains(map, StringComparer.OrdinalIgnoreCase))
            {
                _removedMaps.Add(map);
            }
        }

        // Removing the synthetic row discards every extra id, so the next save leaves them out of
        // Mods=.
        if (mod.WorkshopId.Length == 0)
        {
            _extraModIds.Clear();
        }

        Publish();
        Status = $"Removed {mod.Summary}. Save mods to keep this change.";
    }

    [RelayCommand]
    private void MoveUp() => Move(-1);

    [RelayCommand]
    private void MoveDown() => Move(1);

    [RelayCommand]
    private async Task CopyToClient()
    {
        // Only rows passing HasWorkshopId are copied, and Distinct means an id listed twice is
        // copied once.
        var ids = _installed.Where(m => m.HasWorkshopId).Select(m => m.WorkshopId).Distinct().ToList();
        if (ids.Count == 0)
        {
            Status = "No workshop mods on this server.";
            return;
        }

        var clientFolder = AppSettings.Load().ClientModsFolder;
        // An empty setting falls back to the Zomboid\mods folder under the user profile.
        var modsDir = string.IsNullOrWhiteSpace(clientFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "mods")
            : clientFolder;

        if (!EditorDialogs.Confirm(DialogOwner,
                $"Copy {ids.Count} workshop mod(s) into the player's folder?\r\n{modsDir}\r\n\r\nMods that are not already on this PC are downloaded with SteamCMD. Then enable the same mods in the Project Zomboid main menu.",
                "Copy to the player's game", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes))
        {
            return;
        }

        Directory.CreateDirectory(modsDir);
        var copied = 0;
        var failed = new List<string>();
        foreach (var id in ids)
        {
            var title = _installed.FirstOrDefault(m => m.WorkshopId == id)?.Title;
            // A blank or missing title falls back to the workshop id, so status and failure
            // messages still name the item.
            if (string.IsNullOrWhiteSpace(title))
            {
                title = id;
            }

            try
            {
                Status = $"Copying {title}…";
                // An existing download is reused; otherwise the item is downloaded first, with
                // each progress line shown in Status.
                var source = WorkshopClient.FindDownloaded(id);
                if (source == null)
                {
                    Status = $"Downloading {title}…";
                    source = await ClientModsForm.DownloadWorkshopAsync(id, new Progress<string>(line => Status = line));
                }

                var copiedFolders = CopyWorkshopInto(modsDir, source);
                // A source with no folder containing mod.info counts as a failure rather than
                // throwing.
                if (copiedFolders.Count == 0)
                {
                    failed.Add(title);
                    continue;
                }

                copied += copiedFolders.Count;
            }
            catch (Exception ex)
            {
                failed.Add($"{title} ({ex.Message})");
            }
        }

        Status = $"Copied {copied} mod folder(s) into {modsDir}."
            + " Enable those mods in the Project Zomboid main menu."
            + (failed.Count == 0 ? "" : $" Could not copy: {string.Join("; ", failed)}.");
    }

    /// <summary>Copies every mod folder that has a mod.info into the client folder.</summary>
    private static List<string> CopyWorkshopInto(string modsDir, string source)
    {
        // Prefers a "mods" subfolder of the source when it exists, otherwise the source root. Each
        // immediate subfolder that has a mod.info anywhere beneath it is copied under its own
        // folder name.
        Directory.CreateDirectory(modsDir);
        var sourceMods = Path.Combine(source, "mods");
        var from = Directory.Exists(sourceMods) ? sourceMods : source;

        var copiedFolders = new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            if (!Directory.EnumerateFiles(dir, "mod.info", SearchOption.AllDirectories).Any())
            {
                continue;
            }

            var target = Path.Combine(modsDir, Path.GetFileName(dir));
            if (Directory.Exists(target))
            {
                // The target is deleted first so files missing from the source do not linger. Two
                // items with the same folder name therefore end with the later one's copy.
                Directory.Delete(target, true);
            }

            ClientModsForm.CopyTree(dir, target);
            copiedFolders.Add(Path.GetFileName(dir));
        }

        return copiedFolders;
    }

    [RelayCommand]
    private void CheckDependencies()
    {
        var enabled = EnabledIds();
        var missingCount = 0;
        var notDownloaded = 0;
        foreach (var mod in _installed)
        {
            // Cleared before recomputing so repeated checks do not pile up entries.
            mod.MissingRequires.Clear();
            // Counts downloadable items that list no requirements and have no local files, since
            // their requirements could not be read at all.
            if (mod.HasWorkshopId && mod.Requires.Count == 0 && WorkshopClient.FindDownloaded(mod.WorkshopId) == null)
            {
                notDownloaded++;
            }

            foreach (var need in mod.Requires)
            {
                // A requirement counts as met when the mod itself supplies it or any row or extra
                // id enables it. Example: a need "X" that sits only in _extraModIds is not
                // missing.
                if (!mod.ModIds.Contains(need, StringComparer.OrdinalIgnoreCase) && !enabled.Contains(need))
                {
                    mod.MissingRequires.Add(need);
                    missingCount++;
                }
            }
        }

        Publish();
        Status = missingCount == 0
            ? "No missing dependencies in the downloaded mod.info files."
              + (notDownloaded == 0 ? "" : $" {notDownloaded} mod(s) are not downloaded yet, so their requirements could not be read.")
            : $"{missingCount} required mod(s) are not on this server. Add missing dependencies, then Save mods.";
    }

    [RelayCommand]
    private void AddMissing()
    {
        // Recomputes MissingRequires so the list below reflects the current rows.
        CheckDependencies();
        // Distinct, so a requirement shared by several mods is handled once.
        var missing = _installed.SelectMany(m => m.MissingRequires).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        var known = WorkshopClient.IndexDownloadedMods();
        var added = 0;
        var enabledWithoutItem = 0;
        foreach (var id in missing)
        {
            // known maps mod id to the workshop id of a downloaded item. A new row is added only
            // when that workshop item is not already listed; otherwise the id falls through to the
            // extra ids.
            if (known.TryGetValue(id, out var workshop)
                && !_installed.Any(item => item.WorkshopId == workshop))
            {
                var item = new WorkshopMod { WorkshopId = workshop, Title = id };
                item.ModIds.Add(id);
                WorkshopClient.ApplyInstalledFiles(item);
                if (item.Title == id)
                {
                    item.Title = id;
                }

                _installed.Add(item);
                added++;
            }
            else if (!_extraModIds.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                _extraModIds.Add(id);
                enabledWithoutItem++;
            }
        }

        RebuildExtraRow();

        // Runs again so MissingRequires reflects the rows and ids just added.
        CheckDependencies();
        Status = $"Added {added} workshop mod(s)."
                 + (enabledWithoutItem == 0 ? "" : $" {enabledWithoutItem} id(s) were enabled without a workshop file, so a new machine will not download them.")
                 + " Save mods to keep this.";
    }

    /// <summary>
    /// The synthetic row is removed and rebuilt so it holds the current _extraModIds and stays last
    /// in the list; with no extra ids there is none.
    /// </summary>
    private void RebuildExtraRow()
    {
        _installed.RemoveAll(m => m.WorkshopId.Length == 0);
        if (_extraModIds.Count > 0)
        {
            var row = new WorkshopMod { WorkshopId = "", Title = "Mod ids with no matching workshop item" };
            row.ModIds.AddRange(_extraModIds);
            _installed.Add(row);
        }
    }

    /// <summary>
    /// Case-insensitive union of every row's mod ids and the extra ids, used as the enabled set by
    /// CheckDependencies.
    /// </summary>
    private HashSet<string> EnabledIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in _installed)
        {
            foreach (var id in mod.ModIds)
            {
                ids.Add(id);
            }
        }

        foreach (var id in _extraModIds)
        {
            ids.Add(id);
        }

        return ids;
    }

    [RelayCommand]
    private async Task CheckUpdates()
    {
        var ids = _installed.Where(m => m.HasWorkshopId).Select(m => m.WorkshopId).ToList();
        if (ids.Count == 0)
        {
            Status = "No workshop mods on this server.";
            return;
        }

        Status = "Checking Workshop for newer files…";
        try
        {
            var details = await WorkshopClient.DetailsAsync(ids);
            var updates = 0;
            var notDownloaded = 0;
            foreach (var item in details)
            {
                var local = _installed.FirstOrDefault(m => m.WorkshopId == item.WorkshopId);
                // Returned items with no matching row are skipped without being counted.
                if (local == null)
                {
                    continue;
                }

                local.Updated = item.Updated;
                local.UpdateAvailable = false;
                // A null time means no local files, which is counted as not downloaded rather than
                // compared.
                var modified = WorkshopClient.LocalFilesUpdated(local.WorkshopId);
                if (modified == null)
                {
                    notDownloaded++;
                    continue;
                }

                // Two minutes of slack before a Workshop file counts as newer.
                if (item.Updated > modified.Value.AddMinutes(2))
                {
                    local.UpdateAvailable = true;
                    updates++;
                }
            }

            Publish();
            Status = updates == 0
                ? "The downloaded files match Workshop."
                  + (notDownloaded == 0 ? "" : $" {notDownloaded} mod(s) are not on disk yet. Start the server once so Project Zomboid downloads them.")
                : $"{updates} mod(s) have a newer Workshop file. Restart the server and Project Zomboid will download them.";
        }
        catch (Exception ex)
        {
            Status = $"Could not check Workshop: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Any exception from writing the ini is shown in the error box instead of propagating.
            WriteToIni();
            MessageBox.Show(DialogOwner,
                "Saved the mod list.\r\nRestart the server so Project Zomboid downloads new workshop files.\r\nPlayers need the same mods.\r\n\r\nAdvanced:\r\n"
                + _iniPath,
                "Mods saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Folder this server is installed in.</summary>
    public string? InstallerDirectory()
    {
        // A configured server folder wins. Otherwise the installed server whose name matches the
        // ini file name is used, and null is returned when none matches.
        var dir = _serverDir;
        if (!string.IsNullOrWhiteSpace(dir))
        {
            return dir;
        }

        var name = Path.GetFileNameWithoutExtension(_iniPath);
        return ServerFiles.ListInstalled()
            .FirstOrDefault(s => s.State.ServerName.Equals(name, StringComparison.OrdinalIgnoreCase))?.State
            .ServerDir;
    }

    private void Move(int delta)
    {
        if (Selected == null)
        {
            Status = "Select a mod on the server to move it.";
            return;
        }

        var item = Selected;
        var index = _installed.IndexOf(item);
        var target = index + delta;
        // index is -1 when the selection is no longer in the list. Moving the first row up gives
        // target -1, which is ignored.
        if (index < 0 || target < 0 || target >= _installed.Count)
        {
            return;
        }

        _installed.RemoveAt(index);
        _installed.Insert(target, item);
        Publish();
        // The selection is set again after the rebuild so the moved row stays selected for
        // repeated moves.
        Selected = item;
        Status = "Order updated in the list. Click Save mods to keep this order.";
    }

    private void WriteToIni()
    {
        // Only non-empty, all-digit ids are written, which keeps the synthetic row's empty id out
        // of WorkshopItems=.
        var ids = _installed.Select(m => m.WorkshopId).Where(id => id.Length > 0 && id.All(char.IsDigit)).ToList();
        var modIds = new List<string>();
        // Extra ids come first, then each row's ids in list order, skipping case-insensitive
        // repeats. Example: extras [C] and rows supplying [A, c, B] give Mods=C;A;B.
        foreach (var id in _extraModIds)
        {
            modIds.Add(id);
        }

        foreach (var mod in _installed)
        {
            foreach (var id in mod.ModIds)
            {
                if (!modIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    modIds.Add(id);
                }
            }
        }

        ConfigText.SetIniValue(_iniPath, "WorkshopItems", string.Join(";", ids));
        ConfigText.SetIniValue(_iniPath, "Mods", string.Join(";", modIds));
        if (AddMaps)
        {
            // Map= lists the base map plus every map the mods add, mods first.
            ConfigText.SetIniValue(_iniPath, "Map", string.Join(";", OrderedMaps()));
        }
    }

    private List<string> OrderedMaps()
    {
        // Starts from the existing Map= entries so maps not tied to any row keep their place.
        var current = Split(ConfigText.GetIniValue(_iniPath, "Map"));

        var wanted = _installed.SelectMany(m => m.MapFolders).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var removed in _removedMaps)
        {
            if (!wanted.Contains(removed, StringComparer.OrdinalIgnoreCase))
            {
                // A removed map is dropped only when no remaining row still supplies it.
                current.RemoveAll(item => item.Equals(removed, StringComparison.OrdinalIgnoreCase));
            }
        }

        foreach (var folder in wanted)
        {
            // Wanted folders are taken out so they can be reinserted as one block.
            current.RemoveAll(item => item.Equals(folder, StringComparison.OrdinalIgnoreCase));
        }

        // Example: Map=A;Muldraugh, KY with wanted [B, C] becomes A;B;C;Muldraugh, KY. When that
        // entry is absent, the wanted folders are appended and it is added last.
        var vanilla = current.FindIndex(item => item.Equals("Muldraugh, KY", StringComparison.OrdinalIgnoreCase));
        if (vanilla < 0)
        {
            current.AddRange(wanted);
            current.Add("Muldraugh, KY");
        }
        else
        {
            current.InsertRange(vanilla, wanted);
        }

        return current;
    }

    private void Publish()
    {
        // The selection is captured first and restored only if that item is still in the list;
        // otherwise it becomes null.
        var selected = Selected;
        Installed.Clear();
        foreach (var mod in _installed)
        {
            Installed.Add(mod);
        }

        Selected = selected != null && _installed.Contains(selected) ? selected : null;
        Detail = Describe(Selected);
    }

    private static string Describe(WorkshopMod? mod)
    {
        if (mod == null)
        {
            // With no selection the detail shows only the build line, or nothing when the build is
            // unknown.
            return WorkshopMod.InstalledGameBuild == 0
                ? ""
                : $"Your game is Build {WorkshopMod.InstalledGameBuild}.";
        }

        var build = WorkshopMod.InstalledGameBuild == 0
            ? "Your game version was not found. Launch Project Zomboid once so version.txt is written."
            : $"Your game is Build {WorkshopMod.InstalledGameBuild}.";
        return $"{build}{Environment.NewLine}{mod.Details()}";
    }

    /// <summary>
    /// Splits on semicolons, trims each entry and drops empty ones, returning a new mutable list.
    /// </summary>
    private static List<string> Split(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
