/*
 * Reads the server's settings file into one editable row per catalog field, shows the rows of the
 * selected tab that match the search, and writes them back. Load must run first: it fetches the
 * server record, keeps the file's text and encoding, and enables saving only if the read succeeds.
 * Save refuses while the server runs, checks every row, and asks before keeping values that would
 * be ignored. It then writes the file, copies core values onto the record, and rereads the file.
 * ShowRows rebuilds the visible list whenever the tab or filter changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>One tab at the top of the dialog.</summary>
public partial class PalSettingTab : ObservableObject
{
    public required string Title { get; init; }
    public required string Tip { get; init; }
    /// <summary>
    /// OnSelectedTabChanged keeps this in step with SelectedTab, so only the selected tab is
    /// marked.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One setting, in whatever editor its kind calls for.</summary>
public partial class PalSettingRow : ObservableObject
{
    public required string Group { get; init; }
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string Help { get; init; }
    public required PalValueKind Kind { get; init; }
    /// <summary>
    /// These are the options offered by the toggle editor; Load may add the file's own value to
    /// them.
    /// </summary>
    public string[] Choices { get; init; } = [];
    public double? Min { get; init; }
    public double? Max { get; init; }

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty] private bool _flag;

    public bool IsBool => Kind == PalValueKind.Bool;
    public bool IsChoice => Kind == PalValueKind.Choice;
    /// <summary>
    /// Every kind other than bool and choice gets a free text editor.
    /// </summary>
    public bool IsText => !IsBool && !IsChoice;
}

/// <summary>
/// Edits the settings the game itself writes to PalWorldSettings.ini. Same
/// key names, same file, nothing of ours in it.
/// </summary>
public partial class PalworldSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The encoding and _original hold the file as last read, and both are passed back to
    /// PalworldSettingsFile.Save.
    /// </summary>
    private PalworldTextEncoding _encoding;
    /// <summary>
    /// This is null until Load runs, and Save returns early while it is null.
    /// </summary>
    private PalworldServer? _server;

    public ObservableCollection<PalSettingTab> Tabs { get; } = new();
    /// <summary>
    /// Visible is a filtered subset of _rows rebuilt by ShowRows; both hold the same row objects,
    /// so an edit in one shows in the other.
    /// </summary>
    public ObservableCollection<PalSettingRow> Visible { get; } = new();

    [ObservableProperty]
    private PalSettingTab? _selectedTab;

    [ObservableProperty]
    private string _filter = "";

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private bool _canSave;

    /// <summary>
    /// Holds one row per catalog field, in catalog order, filled by Load.
    /// </summary>
    private readonly List<PalSettingRow> _rows = new();
    private string _original = "";

    public PalworldSettingsViewModel()
    {
        Tabs.Add(new PalSettingTab { Title = "Server", Tip = "Name, passwords, who can join, ports, backups, RCON, and the REST API." });
        Tabs.Add(new PalSettingTab { Title = "Features", Tip = "Travel, PvP, voice, guilds, hardcore, and the randomizer." });
        Tabs.Add(new PalSettingTab { Title = "Balance", Tip = "Rates, death, hunger, damage, and drops." });
        Tabs.Add(new PalSettingTab { Title = "Performance", Tip = "Bases, workers, buildings, and how far Pals stay in sync." });

        // Setting the tab runs OnSelectedTabChanged, which marks it and calls ShowRows; that shows
        // nothing until Load fills _rows.
        SelectedTab = Tabs[0];
        SelectedTab.IsSelected = true;
    }

    /// <summary>Read the file and build the editors. Called when the page opens.</summary>
    public void Load()
    {
        // Clearing first and disabling save means a failed read leaves an empty editor that cannot
        // write.
        _rows.Clear();
        Visible.Clear();
        CanSave = false;

        // The record is replaced before the try, so after a failed read it stays set, but CanSave
        // still keeps Save from running.
        _server = PalworldInstaller.Load();

        try
        {
            var document = PalworldSettingsFile.Load(_server);
            _original = document.Text;
            _encoding = document.Encoding;
            FilePath = _server.IniPath;

            foreach (var setting in PalworldSettingsCatalog.Fields)
            {
                // A key missing from the file falls back to the catalog default, so every catalog
                // field gets a row.
                string raw = document.Values.TryGetValue(setting.Key, out var value)
                    ? value
                    : setting.Default;

                // A file written by an older or newer game may carry a value
                // the toggle does not offer, and it still has to be shown as
                // what it is.
                var choices = setting.Choices ?? Array.Empty<string>();
                // Display turns the raw value into the form the editor shows, and that form is
                // what gets compared against the choices.
                string shown = PalworldSettingsFile.Display(setting.Kind, raw);
                // For example, choices {A, B} and a value shown as C give the row {A, B, C}; an
                // empty shown value adds nothing.
                if (setting.Kind == PalValueKind.Choice && shown.Length > 0 && !choices.Contains(shown))
                {
                    choices = [.. choices, shown];
                }

                // A bool row is on only for True in any case or for 1; any other value, including
                // a missing one, shows as off.
                _rows.Add(new PalSettingRow
                {
                    Group = setting.Group,
                    Key = setting.Key,
                    Label = setting.Label,
                    Help = setting.Help,
                    Kind = setting.Kind,
                    Choices = choices,
                    Min = setting.Min,
                    Max = setting.Max,
                    Text = setting.Kind == PalValueKind.Bool ? "" : shown,
                    Flag = setting.Kind == PalValueKind.Bool
                        && (raw.Equals("True", StringComparison.OrdinalIgnoreCase) || raw == "1")
                });
            }

            // Saving is enabled only after every row is built.
            CanSave = true;
            // This message reflects whether the server was running at load time and is not
            // refreshed afterward.
            Status = Running()
                ? "The server is running. Stop it before saving. Palworld writes this file back when it stops, and a save made while it is running gets replaced."
                : "Stop the server before you save. Start it again afterward. Palworld reads this file once, at startup.";
            ShowRows();
        }
        catch (Exception ex)
        {
            // On failure there are no rows, and the exception message becomes the status.
            FilePath = "";
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void SelectTab(PalSettingTab? tab)
    {
        // A null tab from the view is ignored, keeping the current one.
        if (tab is not null)
        {
            SelectedTab = tab;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Nothing is saved before a successful Load.
        if (_server is null || !CanSave)
        {
            return;
        }

        // Palworld saves this file again when it shuts down, so anything
        // written while the server is running is simply replaced.
        if (Running())
        {
            MessageBox.Show(Host(), "Stop the Palworld server first. It writes PalWorldSettings.ini back when it stops, so a change made while it is running is replaced.", "Server is running", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rows are checked in order, and the first failure stops with its message, so nothing is
        // written until all pass.
        foreach (var row in _rows)
        {
            if (!PalworldSettingsFile.TryCheck(row, out string problem))
            {
                MessageBox.Show(Host(), problem, "Check that setting", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        // Work out what each value should be, and warn before one of them is
        // thrown away.
        var proposed = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each key maps to the text Format would write; Warn gets these values with the server
        // port, and any non-null result is shown.
        foreach (var row in _rows)
        {
            proposed[row.Key] = PalworldSettingsFile.Format(row);
        }

        string? warning = PalworldProfile.Instance.Blocks.Warn(proposed, _server.Port);
        // Only Yes continues; any other answer ends without writing.
        if (warning is not null
            && MessageBox.Show(Host(), warning + "\r\n\r\nSave these changes anyway?",
                   "Some settings are ignored", MessageBoxButton.YesNo, MessageBoxImage.Information)
               != MessageBoxResult.Yes)
        {
            return;
        }

        // These values come from the same rows and Format calls as proposed.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in _rows)
        {
            values[row.Key] = PalworldSettingsFile.Format(row);
        }

        try
        {
            // The file is written first, so if this throws, the server record is left untouched
            // and the error is shown in a box.
            PalworldSettingsFile.Save(_server, _original, _encoding, values);

            // The values the file also carries live on the server record, and
            // have to agree or the next install writes them over these.
            _server.ServerName = TextOf("ServerName");
            _server.Description = TextOf("ServerDescription");
            _server.AdminPassword = TextOf("AdminPassword");
            _server.ServerPassword = TextOf("ServerPassword");
            _server.PublicIp = TextOf("PublicIP");
            // A player count that does not parse leaves MaxPlayers unchanged instead of failing
            // the save.
            if (int.TryParse(TextOf("ServerPlayerMaxNum"), out int max))
            {
                _server.MaxPlayers = max;
            }

            // The record is saved and WriteBats runs only after the fields are copied, so both use
            // the new values.
            PalworldInstaller.Save(_server);
            PalworldInstaller.WriteBats(_server);

            // Rereading sets _original and _encoding to the file now on disk, so a second save
            // starts from it rather than the text loaded earlier.
            var reread = PalworldSettingsFile.Load(_server);
            _original = reread.Text;
            _encoding = reread.Encoding;
            Status = "Saved " + _server.IniPath + ". Start the server to use these settings.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(Host(), ex.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Reload() => Load();

    partial void OnSelectedTabChanged(PalSettingTab? value)
    {
        // A null value unmarks every tab, and ShowRows then skips the group test and shows all
        // groups.
        foreach (var tab in Tabs)
        {
            tab.IsSelected = tab == value;
        }

        ShowRows();
    }

    partial void OnFilterChanged(string value) => ShowRows();

    /// <summary>
    /// A row shows when it belongs to the selected tab's group and, if the trimmed filter is not
    /// empty, its label, key or help contains the filter, ignoring case; a filter of " rcon "
    /// matches any of these containing "RCON".
    /// </summary>
    private void ShowRows()
    {
        Visible.Clear();
        string? group = SelectedTab?.Title;
        string query = Filter.Trim();

        foreach (var row in _rows)
        {
            if (group is not null && row.Group != group)
            {
                continue;
            }

            if (query.Length > 0
                && !row.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !row.Key.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !row.Help.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Visible.Add(row);
        }
    }

    /// <summary>
    /// Returns the trimmed Text of the first row with that key, or an empty string if no row has
    /// it; bool rows give an empty string.
    /// </summary>
    private string TextOf(string key)
    {
        foreach (var row in _rows)
        {
            if (row.Key == key)
            {
                return row.Text.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Asks the main window's Palworld home view; a missing main window or one of another type
    /// counts as not running.
    /// </summary>
    private static bool Running()
        => (Application.Current?.MainWindow as MainWindow)?.PalworldHome.IsRunning == true;

    /// <summary>
    /// The main window owns the message boxes and may be null.
    /// </summary>
    private static Window? Host() => Application.Current?.MainWindow;
}
