/*
 * View model for the settings screen. Load reads the installed server and builds one row per field
 * in ValheimSettings.Fields, and ShowRows copies into Visible the rows that match the selected tab
 * and the search text. Save, SavePreset and ExportSettings first push the row values into the
 * server through ApplyRows, so unsaved edits are included. Preset load, import and undo change
 * settings outside the rows, so they then call Load to rebuild them, and they refuse while the
 * server runs. Nothing acts until a Load has found an installed server, because Save and Ready
 * both check _server and CanSave.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace DorroZo;

public partial class ValheimSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Set by Load. It stays null before the first Load, which makes Save and Ready refuse.
    /// </summary>
    private ValheimServer? _server;
    [ObservableProperty] private ValheimSettingTab _selectedTab = null!;
    /// <summary>
    /// False while Load rebuilds and when no server is installed. It turns true only after every
    /// row is built.
    /// </summary>
    [ObservableProperty] private bool _canSave;
    /// <summary>
    /// Holds the rows of every tab. Visible is the filtered subset that the list shows.
    /// </summary>
    private readonly List<ValheimSettingRow> _rows = [];

    public ObservableCollection<ValheimSettingTab> Tabs { get; } = [];
    public ObservableCollection<ValheimSettingRow> Visible { get; } = [];

    /// <summary>
    /// Any change reruns ShowRows through OnFilterChanged.
    /// </summary>
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _presetName = "";
    /// <summary>
    /// Only a request. ExportSettings still asks for confirmation before it puts the password in a
    /// file.
    /// </summary>
    [ObservableProperty] private bool _includePasswords;

    public ValheimSettingsViewModel()
    {
        Tabs.Add(new ValheimSettingTab { Title = "Server", Tip = "Name, password, world, port, who can see the server, and where files go." });
        Tabs.Add(new ValheimSettingTab { Title = "Saves", Tip = "How often the world saves, and how many backups to keep." });
        Tabs.Add(new ValheimSettingTab { Title = "World", Tip = "Preset, modifiers, and keys. A preset is written first so it does not replace the modifiers below it." });
        // The tab titles must equal the fields' Group strings, because ShowRows compares them
        // exactly. This assignment already runs OnSelectedTabChanged, which filters the list while
        // it is still empty.
        SelectedTab = Tabs[0];
        SelectedTab.IsSelected = true;
    }

    public void Load()
    {
        // State is cleared first, so a failed install check leaves an empty screen that cannot be
        // saved.
        _rows.Clear();
        Visible.Clear();
        CanSave = false;
        // The server is reread from disk, so any row edits that were not saved are dropped.
        _server = ValheimInstaller.Load();

        if (!ValheimInstaller.IsInstalled(_server))
        {
            FilePath = "";
            Status = "Install the Valheim server first.";
            return;
        }

        FilePath = _server.StartBat;
        foreach (var field in ValheimSettings.Fields)
        {
            var value = ValheimSettings.Read(_server, field.Key);
            // A slider value that does not parse falls back to field.Min. For example, an empty
            // value with Min 1 gives 1.
            double number = 0;
            if (field.Kind == ValheimValueKind.Slider)
                number = double.TryParse(value, out var parsed) ? parsed : field.Min;

            // Tick is 60 when Max is over 1000 (a range up to 3600 moves in steps of 60) and 1
            // otherwise. Bool and Slider rows keep their value in Flag or Number, so Text stays
            // empty. Flag is true only for the exact text "true".
            _rows.Add(new ValheimSettingRow
            {
                Group = field.Group,
                Key = field.Key,
                Label = field.Label,
                Help = field.Help,
                Kind = field.Kind,
                Choices = field.Choices ?? [],
                Min = field.Min,
                Max = field.Max,
                Tick = field.Max > 1000 ? 60 : 1,
                Text = field.Kind is ValheimValueKind.Bool or ValheimValueKind.Slider ? "" : value,
                Flag = field.Kind == ValheimValueKind.Bool && value == "true",
                Number = number,
            });
        }

        CanSave = true;
        Status = Running()
            ? "The server is running. Valheim does not write these arguments back when it stops, so a save is kept. The running server keeps the arguments it started with. The next start uses this save."
            : "These arguments are written to Start-Valheim.bat. Steam replaces the shipped start script on update, so that file is left alone. Start the server again to use a change.";
        // Refilters now, because Visible was cleared above.
        ShowRows();
    }

    [RelayCommand]
    private void SelectTab(ValheimSettingTab? tab)
    {
        // A null tab is ignored, so the current tab stays selected.
        if (tab is not null) SelectedTab = tab;
    }

    [RelayCommand]
    private void Save()
    {
        if (_server is null || !CanSave) return;
        if (!ValheimInstaller.IsInstalled(_server))
        {
            Status = "Install the Valheim server first.";
            return;
        }

        // Rows are applied before Validate so the check sees the current edits. If the check
        // fails, WriteLaunchFiles is never reached.
        ApplyRows();
        var problem = ValheimSettings.Validate(_server);
        if (problem is not null)
        {
            MessageBox.Show(Host(), problem, "Check that setting", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // If this throws, the message box reports it and Status keeps its earlier text.
            ValheimInstaller.WriteLaunchFiles(_server);
            Status = $"Saved {_server.StartBat}. The next start uses these arguments." +
                (Running() ? " The server that is running now is unchanged." : "");
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Reload() => Load();

    [RelayCommand]
    private void SavePreset()
    {
        if (!Ready()) return;
        try
        {
            // Applied so the preset holds edits that were not yet saved to the start script.
            ApplyRows();
            ValheimTransfer.SavePreset(_server!, PresetName);
            Status = $"Saved the preset {PresetName.Trim()}. The join password was left out.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not save the preset", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    [RelayCommand]
    private void LoadPreset()
    {
        if (!Ready()) return;
        if (Running())
        {
            Status = "Stop the server before loading a preset. Nothing was changed.";
            return;
        }

        // An empty or blank name lists the presets instead of loading one.
        var name = PresetName.Trim();
        if (name.Length == 0)
        {
            // Listing what exists is more useful than an error when the box is empty.
            var names = ValheimTransfer.PresetNames(_server!);
            Status = names.Count == 0
                ? "There are no presets yet."
                : $"Presets: {string.Join(", ", names)}";
            return;
        }

        try
        {
            ValheimTransfer.LoadPreset(_server!, name);
            // Reloading is the simplest way to show a change this wide.
            Load();
            // Set after Load, because Load overwrites Status with its own message.
            Status = $"Loaded {name}. The current join password was kept.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not load the preset", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    [RelayCommand]
    private void ExportSettings()
    {
        if (!Ready()) return;

        // Whether to include the password is a deliberate choice, made once per export.
        var includePasswords = IncludePasswords;
        if (includePasswords && MessageBox.Show(Host(), "Include the join password in this file?", "Export",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            includePasswords = false;

        var dialog = new SaveFileDialog { Filter = "Solvirel export (*.solvirel)|*.solvirel", FileName = "valheim.solvirel", Title = "Export Valheim settings" };
        // Cancelling the dialog returns before ApplyRows, so nothing is changed.
        if (dialog.ShowDialog(Host()) != true) return;

        try
        {
            ApplyRows();
            ValheimTransfer.Export(_server!, dialog.FileName, includePasswords, null);
            Status = includePasswords
                ? $"Exported {dialog.FileName}. The join password is in the file."
                : $"Exported {dialog.FileName}. The join password was left out.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ImportSettings()
    {
        if (!Ready()) return;
        if (Running())
        {
            Status = "Stop the server before importing. Nothing was changed.";
            return;
        }

        var dialog = new OpenFileDialog { Filter = "Solvirel export (*.solvirel)|*.solvirel", Title = "Import Valheim settings" };
        if (dialog.ShowDialog(Host()) != true) return;

        try
        {
            // The file is only read into a preview here. Nothing changes until Confirm returns
            // true and ApplyImport runs.
            var preview = ValheimTransfer.ReadImport(_server!, dialog.FileName);
            if (!ValheimImportDialog.Confirm(Host(), preview))
            {
                Status = "Import cancelled. Nothing was changed.";
                return;
            }
            ValheimTransfer.ApplyImport(_server!, preview);
            Load();
            // Set after Load, because Load would otherwise overwrite this message.
            Status = "Imported the ticked lines. The previous settings are kept for undo.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not import", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void UndoImport()
    {
        if (!Ready()) return;
        if (Running())
        {
            Status = "Stop the server before undoing an import. Nothing was changed.";
            return;
        }
        try
        {
            // Undo returns false when there is no import to restore, and Load is then skipped.
            if (!ValheimTransfer.Undo(_server!))
            {
                Status = "There is no import to undo.";
                return;
            }
            Load();
            Status = "Restored the settings from before the last import.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(Host(), exception.Message, "Could not undo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes every row, not only the visible ones, so rows on other tabs or hidden by the filter
    /// are saved too. Bool rows pass their value in Flag, since their Text is empty.
    /// </summary>
    private void ApplyRows()
    {
        if (_server is null) return;
        foreach (var row in _rows)
        {
            // Math.Round uses banker's rounding: 29.6 becomes "30" and 2.5 becomes "2".
            var value = row.IsSlider ? Math.Round(row.Number).ToString() : row.Text;
            ValheimSettings.Write(_server, row.Key, value, row.Flag);
        }
    }

    /// <summary>Settings, presets, and export all need an installed server.</summary>
    private bool Ready()
    {
        // Checks that Load has run, that rows exist and that the install is still present on disk.
        if (_server is not null && CanSave && ValheimInstaller.IsInstalled(_server)) return true;
        Status = "Install the Valheim server first.";
        return false;
    }

    private void ShowRows()
    {
        Visible.Clear();
        // Group is null only when no tab is selected, and then every tab's rows pass this check.
        var group = SelectedTab?.Title;
        var search = Filter.Trim();
        foreach (var row in _rows)
        {
            if (group is not null && row.Group != group) continue;
            // Search is case-insensitive and matches the label, key or help text. For example,
            // "port" keeps any row whose help mentions a port.
            if (search.Length > 0 &&
                !row.Label.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !row.Key.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !row.Help.Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
            Visible.Add(row);
        }
    }

    /// <summary>
    /// Reads the running state from the shared profile's home view each time it is called, rather
    /// than caching it.
    /// </summary>
    private static bool Running() => ValheimProfile.Instance.HomeView.IsRunning;
    private static Window? Host() => System.Windows.Application.Current?.MainWindow;

    partial void OnSelectedTabChanged(ValheimSettingTab value)
    {
        // Clears IsSelected on every other tab so that only one tab shows as selected.
        foreach (var tab in Tabs) tab.IsSelected = ReferenceEquals(tab, value);
        ShowRows();
    }

    partial void OnFilterChanged(string value) => ShowRows();
}
