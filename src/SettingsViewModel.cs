/*
 * Backs the settings screen. Load copies stored AppSettings into observable properties, clamping
 * the line count and defaulting colors, while _loading keeps change handlers from acting during
 * that copy. Most edits stay in memory until the Save command writes them onto freshly loaded
 * settings, applies font scale and Windows startup, then raises Saved. Font-size changes and the
 * update check are the exceptions, since both write settings at once. The launch list is rebuilt
 * from installed servers and re-sorted whenever the sort choice changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _startServerOnLaunch;
    [ObservableProperty] private bool _phoneMode;

    [ObservableProperty] private bool _steamOnThisPc = true;
    [ObservableProperty] private bool _useEmbeddedConsole;
    [ObservableProperty] private double _consoleMaxLines = 25;
    [ObservableProperty] private string _textColor = "#FFFFFF";
    [ObservableProperty] private string _backColor = "#000000";
    [ObservableProperty] private Brush _textSwatch = Brushes.White;
    [ObservableProperty] private Brush _backSwatch = Brushes.Black;
    [ObservableProperty] private FontChoice _selectedFontSize;
    [ObservableProperty] private string _updateUrl = "";
    [ObservableProperty] private string _updateStatus = "Enter the address of latest.json on your server.";

    public ObservableCollection<LaunchPick> LaunchServers { get; } = new();

    public IReadOnlyList<string> LaunchSorts { get; } = ["Game", "Server name"];

    [ObservableProperty] private string _launchSort = "Game";

    /// <summary>
    /// True only while Load runs, so OnSelectedFontSizeChanged and OnLaunchSortChanged do nothing
    /// while stored values are copied in.
    /// </summary>
    private bool _loading;
    public event Action? Saved;

    public bool HasLaunchServers => LaunchServers.Count > 0;
    public IReadOnlyList<FontChoice> FontChoices => FontChoice.All;
    public string SteamNote =>
        "Steam is installed on this computer. Turn this off on a dedicated server. Client mods stay hidden.";

    public void Load()
    {
        _loading = true;
        var settings = AppSettings.Load();
        StartWithWindows = settings.StartWithWindows;
        StartServerOnLaunch = settings.StartServerOnLaunch;
        FillLaunchList(settings);
        PhoneMode = settings.PhoneMode;
        // Comparing with false makes an unset nullable value read as on; only a stored false turns
        // it off.
        SteamOnThisPc = settings.SteamOnThisPc != false;
        UseEmbeddedConsole = settings.UseEmbeddedConsole;
        // Stored values are forced into 25 to 2000, e.g. 0 becomes 25 and 5000 becomes 2000.
        ConsoleMaxLines = Math.Clamp(settings.ConsoleMaxLines < 25 ? 25 : settings.ConsoleMaxLines, 25, 2000);
        TextColor = string.IsNullOrWhiteSpace(settings.ConsoleTextColor) ? "#FFFFFF" : settings.ConsoleTextColor;
        BackColor = string.IsNullOrWhiteSpace(settings.ConsoleBackColor) ? "#000000" : settings.ConsoleBackColor;
        TextSwatch = Swatch(TextColor, Colors.White);
        BackSwatch = Swatch(BackColor, Colors.Black);
        // With _loading set, this selection is neither saved again nor applied by the change
        // handler.
        SelectedFontSize = FontChoice.Closest(settings.FontScale);
        UpdateUrl = settings.UpdateUrl ?? "";
        UpdateStatus = string.IsNullOrWhiteSpace(UpdateUrl)
            ? "Enter the address of latest.json on your server."
            : "Checks " + UpdateUrl;
        // SteamNote has no backing field, so its change must be raised by hand.
        OnPropertyChanged(nameof(SteamNote));
        _loading = false;
    }

    /// <summary>
    /// The text is stored as given; only the swatch falls back to white when it cannot be parsed.
    /// </summary>
    public void SetTextColor(string html)
    {
        TextColor = html;
        TextSwatch = Swatch(html, Colors.White);
    }

    public void SetBackColor(string html)
    {
        BackColor = html;
        BackSwatch = Swatch(html, Colors.Black);
    }

    [RelayCommand]
    private void ResetConsoleLines() => ConsoleMaxLines = 25;

    /// <summary>
    /// Through OnSelectedFontSizeChanged this saves and applies scale 1.0 at once, without waiting
    /// for Save.
    /// </summary>
    [RelayCommand]
    private void ResetFont() => SelectedFontSize = FontChoice.Closest(1.0);

    [RelayCommand]
    private async Task CheckUpdate()
    {
        // Reloads stored settings and writes only the trimmed address, so other unsaved edits on
        // this screen are not saved here; assigning UpdateUrl back shows the trimmed form.
        var saved = AppSettings.Load();
        saved.UpdateUrl = (UpdateUrl ?? "").Trim();
        UpdateUrl = saved.UpdateUrl;
        saved.Save();
        if (saved.UpdateUrl.Length == 0)
        {
            UpdateStatus = "Enter the address of latest.json on your server.";
            return;
        }

        UpdateStatus = "Checking…";
        try
        {
            // A null result means no newer version; any exception from lookup, download or swap
            // lands in the catch and its message becomes the status.
            var found = await AppUpdate.LookAsync();
            if (found == null)
            {
                UpdateStatus = "This is the newest version (" + AppUpdate.Current + ").";
                return;
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            var asks = "Version " + found.Version + " is ready."
                     + (string.IsNullOrWhiteSpace(found.Notes) ? "" : "\r\n\r\n" + found.Notes)
                     + "\r\n\r\nReplace this copy and reopen Solvirel?";
            // Warns when any catalog profile reports a running server.
            if (ServerIsRunning()) asks += "\r\n\r\nA server running in this window will stop.";
            // Any answer other than Yes leaves the update unapplied and reports it as available.
            if (System.Windows.MessageBox.Show(
                    owner, asks, "Update",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                != System.Windows.MessageBoxResult.Yes)
            {
                UpdateStatus = "Version " + found.Version + " is available.";
                return;
            }

            UpdateStatus = "Downloading " + found.Version + "…";
            AppUpdate.SwapAndRestart(await AppUpdate.DownloadAsync(found));
        }
        catch (Exception err)
        {
            UpdateStatus = err.Message;
        }
    }

    /// <summary>
    /// Scans every profile in GameCatalog.All and stops at the first running one; a profile whose
    /// check throws counts as not running.
    /// </summary>
    internal static bool ServerIsRunning()
    {
        foreach (var profile in GameCatalog.All)
        {
            try
            {
                if (profile.ServerRunning) return true;
            }
            catch
            {
            }
        }
        return false;
    }

    [RelayCommand]
    private void Save()
    {
        // Starting from stored settings keeps fields this screen does not edit.
        var settings = AppSettings.Load();
        settings.StartWithWindows = StartWithWindows;
        settings.StartServerOnLaunch = StartServerOnLaunch;
        // Stores only ticked rows' keys and replaces the old list, so unticked servers drop out.
        settings.AutoStartServers = LaunchServers.Where(row => row.Checked).Select(row => row.Key).ToList();
        settings.PhoneMode = PhoneMode;
        settings.SteamOnThisPc = SteamOnThisPc;
        settings.UseEmbeddedConsole = UseEmbeddedConsole;
        // Rounds then clamps, e.g. 137.6 becomes 138 and 3000 becomes 2000.
        settings.ConsoleMaxLines = (int)Math.Clamp(Math.Round(ConsoleMaxLines), 25, 2000);
        settings.ConsoleTextColor = TextColor;
        settings.ConsoleBackColor = BackColor;
        // No selection saves the default scale 1.0.
        settings.FontScale = SelectedFontSize?.Scale ?? 1.0;
        settings.UpdateUrl = (UpdateUrl ?? "").Trim();
        settings.Save();
        UiFont.ApplyAll(settings.FontScale);
        AppSettings.SetWindowsStartup(settings.StartWithWindows);
        Saved?.Invoke();
    }

    private void FillLaunchList(AppSettings settings)
    {
        LaunchServers.Clear();
        var chosen = settings.AutoStartServers;
        // When no list was ever stored and StartServerOnLaunch is on, the key from
        // LaunchCatalog.SelectedKey is ticked so that server still counts as chosen.
        var lastOne = chosen == null && settings.StartServerOnLaunch ? LaunchCatalog.SelectedKey(settings) : null;
        chosen ??= new List<string>();
        // Case-insensitive, so keys differing only in case match; stored keys with no installed
        // row are simply not shown.
        var ticked = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
        foreach (var row in LaunchCatalog.Installed())
        {
            LaunchServers.Add(new LaunchPick
            {
                Key = row.Key,
                Game = row.Game,
                Name = row.Name,
                Label = row.Game + "  —  " + row.Name,
                Checked = ticked.Contains(row.Key)
                          || (lastOne != null && row.Key.Equals(lastOne, StringComparison.OrdinalIgnoreCase))
            });
        }
        ApplyLaunchSort();
        // HasLaunchServers is computed from the count and raises nothing by itself.
        OnPropertyChanged(nameof(HasLaunchServers));
    }

    private void ApplyLaunchSort()
    {
        var rows = LaunchServers.ToList();
        // Any value other than "Server name" sorts by game, then name, both ignoring case.
        var ordered = LaunchSort == "Server name"
            ? rows.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                  .ThenBy(row => row.Game, StringComparer.OrdinalIgnoreCase)
            : rows.OrderBy(row => row.Game, StringComparer.OrdinalIgnoreCase)
                  .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase);

        // The same row objects are re-added, so their Checked state survives the re-sort.
        LaunchServers.Clear();
        foreach (var row in ordered)
            LaunchServers.Add(row);
    }

    /// <summary>
    /// Parses the text with WPF's ColorConverter; any failure, including null or malformed text,
    /// yields a brush of the fallback color.
    /// </summary>
    private static Brush Swatch(string html, System.Windows.Media.Color fallback)
    {
        try
        {
            var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(html));
            // A frozen brush is read-only and can be shared across threads.
            brush.Freeze();
            return brush;
        }
        catch
        {
            var brush = new SolidColorBrush(fallback);
            brush.Freeze();
            return brush;
        }
    }

    partial void OnConsoleMaxLinesChanged(double value)
    {
        // Snaps slider values, e.g. 57.4 becomes 57 and 10 becomes 25; reassigning only when off
        // by more than 0.001 lets the re-entrant call see an in-range whole number and stop.
        var snapped = Math.Clamp(Math.Round(value), 25, 2000);
        if (Math.Abs(snapped - value) > 0.001)
            ConsoleMaxLines = snapped;
    }

    partial void OnSelectedFontSizeChanged(FontChoice? value)
    {
        // Skipped during Load and when cleared; otherwise the scale is saved and applied at once.
        if (_loading || value == null) return;
        var settings = AppSettings.Load();
        settings.FontScale = value.Scale;
        settings.Save();
        UiFont.ApplyAll(value.Scale);
    }

    partial void OnLaunchSortChanged(string? value)
    {
        // During Load, FillLaunchList sorts the list itself.
        if (_loading) return;
        ApplyLaunchSort();
    }
}
