/*
 * Drives the mod finder. The view model fills Results from a catalogue search, a pasted package
 * name or the download-ranked listing, and turns a selection into detail text and a PageUri.
 * ValheimFindPage binds to that view model and navigates its embedded browser whenever PageUri
 * becomes non-null. It starts the popular listing once, on the first load after Open has supplied
 * the model. Busy is set around each network call and cleared in finally, while Status carries
 * progress, result and error messages.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>The Find a mod page: search Thunderstore (or paste a package name), preview the Thunderstore page, add to this server.</summary>
public partial class ValheimFindViewModel : ObservableObject
{
    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private string _lookup = "";

    [ObservableProperty]
    private string _heading = "Most downloaded";

    public ObservableCollection<StoreHit> Results { get; } = new();

    [ObservableProperty]
    private string _detail = "";

    [ObservableProperty]
    private string _status = "Loading the most downloaded Thunderstore mods…";

    [ObservableProperty]
    private StoreHit? _selected;

    [ObservableProperty]
    private Uri? _pageUri;

    [ObservableProperty]
    private bool _busy;

    public string AddLabel => "Add selected to this server";

    public string BackLabel => "Back to server mods";

    /// <summary>
    /// Clearing the selection blanks Detail and sets PageUri to null, which the page ignores for
    /// navigation. Otherwise Detail is built from the hit: for namespace Foo, name Bar and 12345
    /// downloads it reads "Foo-Bar", then "12,345 downloads" (N0 uses the current culture's group
    /// separator), and a third line only when the description is non-empty.
    /// </summary>
    partial void OnSelectedChanged(StoreHit? value)
    {
        if (value is null)
        {
            Detail = "";
            PageUri = null;
            return;
        }

        Detail = value.Namespace + "-" + value.Name + Environment.NewLine
            + value.Downloads.ToString("N0") + " downloads"
            + (value.Description.Length == 0 ? "" : Environment.NewLine + value.Description);
        PageUri = value.Page;
    }

    /// <summary>Shows the Thunderstore listing ordered by download count.</summary>
    public async Task LoadPopularAsync()
    {
        Status = "Loading the most downloaded Thunderstore mods…";
        Heading = "Most downloaded";
        Busy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so Results and the bound
            // properties are updated on the UI thread.
            var page = await ValheimModFiles.SearchAsync("", 1, CancellationToken.None, "most-downloaded").ConfigureAwait(true);
            Show(page.Hits, "Select one to read the page, then add it.");
            // Show has already written a count, and an empty result replaces it with a failure
            // message.
            if (page.Hits.Count == 0) Status = "Could not load the Thunderstore list.";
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
        var query = Search.Trim();
        // A query that is shorter than two characters after trimming is rejected before Results is
        // touched.
        if (query.Length < 2)
        {
            Status = "Type at least two characters.";
            return;
        }

        Heading = "Search results — select a mod to open its page";
        Status = "Searching Thunderstore…";
        Busy = true;
        try
        {
            var page = await ValheimModFiles.SearchAsync(query, 1, CancellationToken.None).ConfigureAwait(true);
            Show(page.Hits, "Select one to read the page, then add it.");
            if (page.Hits.Count == 0) Status = "No Thunderstore packages matched.";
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
        var parsed = ParseLookup(Lookup);
        if (parsed is null)
        {
            Status = "Paste a package name like denikson-BepInExPack_Valheim, or a thunderstore.io package link.";
            return;
        }

        Status = "Looking up that package…";
        Busy = true;
        try
        {
            var page = await ValheimModFiles.SearchAsync(parsed.Name, 1, CancellationToken.None).ConfigureAwait(true);
            // Only the name is searched, then the hits are matched on both namespace and name,
            // ignoring case. With no match, the parsed stub is shown instead. The stub has only
            // Namespace and Name, but those are all AddSelected needs.
            var hit = page.Hits.FirstOrDefault(item => item.Namespace.Equals(parsed.Namespace, StringComparison.OrdinalIgnoreCase)
                && item.Name.Equals(parsed.Name, StringComparison.OrdinalIgnoreCase)) ?? parsed;
            Heading = "Thunderstore lookup";
            // Show clears Selected and leaves Status alone for this single-hit case. Selecting the
            // only row then fills Detail and PageUri, and the status names the package.
            Show([hit], "");
            Selected = Results.FirstOrDefault();
            Status = hit.Namespace + "-" + hit.Name + ".";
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
    private void OpenWorkshop() => ModUi.OpenUrl("https://thunderstore.io/c/valheim/");

    [RelayCommand]
    private async Task AddSelected()
    {
        if (Selected is not { } hit)
        {
            Status = "Select a search result first.";
            return;
        }

        // This check follows the selection check, so a second click during an install is ignored
        // without changing Status.
        if (Busy) return;
        var server = ValheimInstaller.Load();
        if (!ValheimInstaller.IsInstalled(server))
        {
            Status = "Install the Valheim server first.";
            return;
        }

        Busy = true;
        // Holds the last progress line from the installer. If any line arrived, it becomes the
        // final status; otherwise a generic Installed message is used.
        var done = "";
        try
        {
            Status = "Installing " + hit.Namespace + "-" + hit.Name + "…";
            await ValheimModFiles.InstallFromStoreAsync(server, hit.Namespace, hit.Name, line =>
            {
                done = line;
                Status = line;
            }, CancellationToken.None).ConfigureAwait(true);
            Status = done.Length == 0 ? "Installed " + hit.Namespace + "-" + hit.Name + "." : done;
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

    /// <summary>
    /// Replaces the rows and clears the selection, which blanks Detail and PageUri through
    /// OnSelectedChanged. The count status is skipped only for exactly one hit with empty next
    /// text. For example, 20 hits with next text give "20 shown." followed by that text.
    /// </summary>
    private void Show(IReadOnlyList<StoreHit> hits, string next)
    {
        Results.Clear();
        foreach (var hit in hits) Results.Add(hit);
        Selected = null;
        if (next.Length == 0 && hits.Count == 1) return;
        Status = Results.Count + " shown." + (next.Length == 0 ? "" : " " + next);
    }

    /// <summary>
    /// Tries three forms in order. The first is a thunderstore.io link shaped
    /// /c/{community}/p/{owner}/{name}, with both parts URL-decoded. The second is "owner/name".
    /// The third is "owner-name", split at the first dash, so "a-b-c" gives owner a and name b-c. A
    /// leading or trailing dash, or no separator at all, returns null.
    /// </summary>
    private static StoreHit? ParseLookup(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        var page = System.Text.RegularExpressions.Regex.Match(text, @"thunderstore\.io/c/[^/]+/p/([^/]+)/([^/?#\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (page.Success) return Hit(Uri.UnescapeDataString(page.Groups[1].Value), Uri.UnescapeDataString(page.Groups[2].Value.TrimEnd('/')));
        // Entries are trimmed and empty ones dropped, so " a / b " parses, and exactly two
        // segments are required.
        var parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2) return Hit(parts[0], parts[1]);
        var dash = text.IndexOf('-');
        if (dash > 0 && dash < text.Length - 1) return Hit(text[..dash], text[(dash + 1)..]);
        return null;
    }

    private static StoreHit Hit(string owner, string name) => new() { Namespace = owner, Name = name };
}

/// <summary>The server mods page, from which the mod finder is opened.</summary>
public partial class ValheimModsPage : Page
{
    public ValheimModsPage()
    {
        InitializeComponent();
    }

    /// <summary>Binds the page to the mods view model and loads it.</summary>
    public void Open(ValheimModsViewModel mods)
    {
        DataContext = mods;
        mods.Load();
    }

    private void OnFind(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
            window.ShowValheimFind();
    }
}

/// <summary>The page for finding Thunderstore mods and adding them to this server.</summary>
public partial class ValheimFindPage : Page
{
    private ValheimFindViewModel? _find;
    /// <summary>
    /// Ensures the popular listing is requested at most once per page instance.
    /// </summary>
    private bool _started;

    public ValheimFindPage()
    {
        InitializeComponent();
        PageView.Navigating += (_, _) => HideScriptErrors();
        PageView.LoadCompleted += (_, _) => HideScriptErrors();
        // Every Loaded silences the browser and gives it about:blank when it has no source.
        // _started is set only after the null check on _find, so a Loaded that fires before Open
        // returns early and leaves a later Loaded free to start the listing.
        Loaded += async (_, _) =>
        {
            HideScriptErrors();
            if (PageView.Source is null) PageView.Navigate(new Uri("about:blank"));
            if (_started || _find is null) return;
            _started = true;
            await _find.LoadPopularAsync();
        };
    }

    /// <summary>
    /// Reads the WebBrowser's non-public ActiveXInstance property and sets Silent to true on it,
    /// which suppresses script error dialogs. The call is repeated on navigation, on load
    /// completion and on page load. Any reflection exception is swallowed, leaving the browser
    /// unchanged.
    /// </summary>
    private void HideScriptErrors()
    {
        try
        {
            var web = PageView.GetType().InvokeMember("ActiveXInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty, null, PageView, null);
            web?.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, web, [true]);
        }
        catch (Exception)
        {
        }
    }

    public void Open(ValheimFindViewModel find)
    {
        _find = find;
        DataContext = find;
        find.PropertyChanged += OnFindChanged;
    }

    /// <summary>
    /// Navigates only for non-null PageUri values, so clearing the selection keeps the current page
    /// visible.
    /// </summary>
    private void OnFindChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ValheimFindViewModel.PageUri) && _find?.PageUri is not null)
        {
            HideScriptErrors();
            PageView.Navigate(_find.PageUri);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
            window.BackFromFind();
    }
}
