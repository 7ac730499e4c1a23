/*
 * Runs a window for finding and adding workshop mods. The popular list, a keyword search or a
 * single lookup each fill the private _found list, and ShowFound filters that list into Results,
 * which the view binds to. Selecting an item fills Detail and PageUri. AddSelected either calls
 * the supplied install delegate, or copies the item into the caller's installed list and runs the
 * save callback. Build checks are fixed at construction; when they are on, the static
 * InstalledGameBuild is read, and filtering and messages depend on it. Nothing in this class calls
 * LoadPopularAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class FindModsViewModel : ObservableObject
{
    /// <summary>
    /// Holds only the _found items that passed the older-mod filter; ShowFound clears and rebuilds
    /// it on every refresh.
    /// </summary>
    public ObservableCollection<WorkshopMod> Results { get; } = new();
    public bool ShowGameBuild { get; }

    /// <summary>
    /// This is the caller's own list, so AddSelected's additions show up there immediately, even if
    /// the save callback later throws.
    /// </summary>
    private readonly List<WorkshopMod> _installed;
    private readonly Action _save;
    /// <summary>
    /// When non-null, AddSelected runs in install mode: it skips the duplicate check and the
    /// copy-and-save path.
    /// </summary>
    private readonly Func<WorkshopMod, IProgress<string>, Task>? _install;
    /// <summary>
    /// Keeps the last unfiltered result set so that toggling HideOlder can refilter without a new
    /// request.
    /// </summary>
    private List<WorkshopMod> _found = new();
    /// <summary>
    /// Set to true only by a lookup, so the one item that was asked for is shown even when it is
    /// older than the game.
    /// </summary>
    private bool _showLookup;
    private readonly int _appId;
    /// <summary>
    /// Used as a format string, with {0} replaced by the mod title once an install succeeds.
    /// </summary>
    private readonly string? _doneText;

    [ObservableProperty] private string search = "";
    [ObservableProperty] private string lookup = "";
    [ObservableProperty] private string heading = "All-time most subscribed";
    [ObservableProperty] private bool hideOlder = true;
    [ObservableProperty] private WorkshopMod? selected;
    [ObservableProperty] private string detail = "";
    [ObservableProperty] private string status = "Loading the all-time most subscribed workshop mods…";
    [ObservableProperty] private Uri? pageUri;
    [ObservableProperty] private bool busy;

    public FindModsViewModel(List<WorkshopMod> installed, Action save, System.Windows.Window owner, nint handle,
        string addLabel = "Add selected to this server", Func<WorkshopMod, IProgress<string>, Task>? install = null,
        int appId = WorkshopClient.GameAppId, bool checkGameBuild = true, string? doneText = null)
    {
        _installed = installed;
        _save = save;
        _install = install;
        _appId = appId;
        _doneText = doneText;
        ShowGameBuild = checkGameBuild;
        DialogOwner = owner;
        OwnerHandle = handle;
        AddLabel = addLabel;
        // Install mode (install supplied) uses the plain "Back" label; add mode refers back to the
        // server's mods.
        BackLabel = install == null ? "Back to server mods" : "Back";
        // InstalledGameBuild is static, so reading it here changes the value seen by every
        // WorkshopMod, not just by this window.
        if (checkGameBuild)
            WorkshopMod.InstalledGameBuild = WorkshopClient.ReadInstalledGameBuild();
    }

    public System.Windows.Window DialogOwner { get; }
    public nint OwnerHandle { get; }
    public string AddLabel { get; }
    public string BackLabel { get; }

    public async Task LoadPopularAsync()
    {
        Status = "Loading the all-time most subscribed workshop mods…";
        _showLookup = false;
        Busy = true;
        try
        {
            // The request passes CancellationToken.None, so it cannot be cancelled.
            var popular = await WorkshopClient.PopularAsync(CancellationToken.None, _appId);
            if (ShowGameBuild)
                foreach (var mod in popular)
                    WorkshopClient.ApplyInstalledFiles(mod);
            _found = popular;
            Heading = "All-time most subscribed";
            // ShowFound writes its own count status; the empty-list check that follows overwrites
            // it with a failure message.
            ShowFound("Select one to read the page, then add it.");
            if (popular.Count == 0)
                Status = "Could not load the popular list.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task SearchMods()
    {
        var text = Search.Trim();
        // The check uses the trimmed length, so " a " becomes "a" and is rejected before Busy is
        // set or anything is cleared.
        if (text.Length < 2)
        {
            Status = "Type at least two characters.";
            return;
        }
        Heading = "Search results — select a mod to open its page";
        Status = "Searching the workshop…";
        _showLookup = false;
        Busy = true;
        try
        {
            var found = await WorkshopClient.SearchAsync(text, CancellationToken.None, _appId);
            if (ShowGameBuild)
                foreach (var mod in found)
                    WorkshopClient.ApplyInstalledFiles(mod);
            _found = found;
            ShowFound("Select one to read the page, then add it.");
            if (found.Count == 0)
                Status = "No workshop items matched.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task LookupId()
    {
        // On an unparsable input, the early return leaves _found, Results and _showLookup
        // unchanged. Unlike the other two loads, this call passes no app id.
        Status = "Looking up that workshop id…";
        Busy = true;
        try
        {
            var mod = await WorkshopClient.LookupAsync(Lookup, CancellationToken.None);
            if (mod == null)
            {
                Status = "Paste a numeric workshop id or a steamcommunity.com file link.";
                return;
            }
            if (ShowGameBuild)
                WorkshopClient.ApplyInstalledFiles(mod);
            Heading = "Workshop lookup";
            _showLookup = true;
            _found = new List<WorkshopMod> { mod };
            ShowFound("");
            // Setting Selected runs OnSelectedChanged, which fills Detail and the page address for
            // the found item.
            Selected = Results.FirstOrDefault();
            // Replaces the count text that ShowFound just wrote with the item's ids, or with a
            // note when build checks are on but the page listed no Mod ID.
            Status = !ShowGameBuild
                ? $"{mod.Title} — workshop id {mod.WorkshopId}."
                : mod.ModIds.Count == 0
                    ? $"{mod.Title} — workshop id {mod.WorkshopId}. The page did not list a Mod ID."
                    : $"{mod.Title} — workshop {mod.WorkshopId}, mod {string.Join(", ", mod.ModIds)}";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void OpenWorkshop() =>
        ModUi.OpenUrl($"https://steamcommunity.com/workshop/browse/?appid={_appId}");

    [RelayCommand]
    private async Task AddSelected()
    {
        if (Selected == null)
        {
            Status = "Select a search result first.";
            return;
        }
        var mod = Selected;
        // Only add mode checks for duplicates, and only for non-empty ids; entries with empty
        // workshop ids never count as already added.
        if (_install == null && _installed.Any(item => item.WorkshopId == mod.WorkshopId && mod.WorkshopId.Length > 0))
        {
            Status = $"{mod.Title} is already on the server.";
            return;
        }
        // Declining the confirmation returns without adding or installing anything.
        if (ShowGameBuild && mod.Build41Only
            && !EditorDialogs.Confirm(DialogOwner,
                $"{mod.Title} is tagged for Build {mod.BuildNumber}. Your game is Build {WorkshopMod.InstalledGameBuild}, so this mod is older than the game you have.\r\n\r\nAdd it anyway?",
                "Older than your game"))
            return;

        if (_install != null)
        {
            try
            {
                Status = $"Installing {mod.Title}…";
                // Progress<string> captures the current synchronization context when it is
                // created, so each reported line replaces Status through that context.
                await _install(mod, new Progress<string>(line => Status = line));
                Status = _doneText == null
                    ? $"Installed {mod.Title} in the client mods folder."
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, _doneText, mod.Title);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            return;
        }

        // Adds a separate object rather than the search result itself, so the saved entry does not
        // share the result's ModIds or MapFolders lists.
        var copy = new WorkshopMod
        {
            WorkshopId = mod.WorkshopId,
            Title = mod.Title,
            BuildLabel = mod.BuildLabel,
            BuildNumber = mod.BuildNumber,
            Updated = mod.Updated,
            Blurb = mod.Blurb,
        };
        copy.ModIds.AddRange(mod.ModIds);
        copy.MapFolders.AddRange(mod.MapFolders);
        WorkshopClient.ApplyInstalledFiles(copy);
        if (copy.ModIds.Count == 0)
        {
            // A null answer cancels the whole add. A blank answer stores the entry with only its
            // workshop id.
            var answer = EditorDialogs.AskText(DialogOwner, "Mod id",
                $"{mod.Title} did not list a Mod ID. Open the mod’s mod.info and enter the id= value. Leave this blank to store only the workshop id.");
            if (answer == null)
                return;
            if (answer.Trim().Length > 0)
                copy.ModIds.Add(answer.Trim());
        }
        // The entry is added before saving, so if _save throws it stays in the list in memory, and
        // the message says it was not saved.
        _installed.Add(copy);
        try
        {
            _save();
            Status = $"Added {mod.Title} and saved the mod list. Restart the server so it downloads the workshop item.";
        }
        catch (Exception ex)
        {
            Status = $"Added {mod.Title} to the list, but it was not saved: {ex.Message}";
        }
    }

    private void ShowFound(string? next)
    {
        // Keeps the selection only if the item is still shown; otherwise Selected becomes null,
        // which clears Detail and PageUri.
        var keep = Selected;
        Results.Clear();
        var hidden = 0;
        foreach (var mod in _found)
        {
            if (HideOlder && !_showLookup && mod.Build41Only)
            {
                hidden++;
                continue;
            }
            Results.Add(mod);
        }
        Selected = keep != null && Results.Contains(keep) ? keep : null;
        // A null argument refilters without touching Status, as the HideOlder toggle does.
        if (next == null)
            return;
        var build = !ShowGameBuild || WorkshopMod.InstalledGameBuild == 0
            ? "" : $" Game is Build {WorkshopMod.InstalledGameBuild}.";
        var extra = hidden == 0 ? "" : $" {hidden} older mod(s) hidden.";
        // For example, 20 found with 3 older hidden and no detected build gives "17 shown. 3 older
        // mod(s) hidden. Select one to read the page, then add it."
        Status = Results.Count + " shown." + extra + build + (next.Length == 0 ? "" : " " + next);
    }

    /// <summary>
    /// Refilters the cached _found list rather than reloading, and passes null so the current
    /// Status stays.
    /// </summary>
    partial void OnHideOlderChanged(bool value) => ShowFound(null);

    partial void OnSelectedChanged(WorkshopMod? value)
    {
        if (value == null)
        {
            Detail = "";
            PageUri = null;
            return;
        }
        // Without build checks, Detail holds only the title, the id and any blurb; with them, it
        // starts with a line about the game version.
        if (!ShowGameBuild)
        {
            Detail = $"{value.Title}{Environment.NewLine}Workshop id: {value.WorkshopId}"
                     + (value.Blurb.Length == 0 ? "" : Environment.NewLine + value.Blurb);
        }
        else
        {
            var status = WorkshopMod.InstalledGameBuild == 0
                ? "Your game version was not found."
                : $"Your game is Build {WorkshopMod.InstalledGameBuild}.";
            Detail = status + Environment.NewLine + value.Details();
        }
        // Items without a workshop id get no page address, so PageUri goes back to null.
        PageUri = value.HasWorkshopId
            ? new Uri($"https://steamcommunity.com/sharedfiles/filedetails/?id={value.WorkshopId}")
            : null;
    }
}
