/*
 * Two view models serve one workshop game: an install page and a settings page. Each loads the
 * stored server record with WorkshopFiles.Load, applies the page's text fields to it through its
 * own private Read, and writes the result back with WorkshopFiles.Save. The install page saves
 * first, then runs InstallAsync and streams its progress lines into Log. The settings page copies
 * the settings file to a ".bak" beside it before each save or import, so Undo can copy it back.
 * Save and Import both refuse while HomeView reports the server as running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace DorroZo;

/// <summary>
/// Install page for a game installed through SteamCMD.
/// </summary>
internal partial class WorkshopSetupViewModel : ObservableObject
{
    private readonly WorkshopProfile _game;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Holds earlier log lines; InstallLog.Push gets this queue with each new line, and its return
    /// value becomes the Log text.
    /// </summary>
    private readonly Queue<string> _logLines = new();

    [ObservableProperty] private string _installRoot = "";
    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _port = "";
    [ObservableProperty] private string _maxPlayers = "16";
    [ObservableProperty] private string _heading = "";
    [ObservableProperty] private string _welcome = "";
    [ObservableProperty] private string _log = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _installed;

    public WorkshopSetupViewModel(WorkshopProfile game)
    {
        _game = game;
        // Fills the text fields from the stored record; Read parses these strings back into
        // numbers later.
        var server = WorkshopFiles.Load(game.Spec);
        InstallRoot = server.InstallRoot;
        ServerName = server.ServerName;
        Password = server.Password;
        Port = server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MaxPlayers = server.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Heading = game.Spec.Name;
        Welcome = $"SteamCMD app {game.Spec.ServerAppId}, anonymous login. " +
                  $"Workshop app {game.Spec.WorkshopAppId}. The start file is {game.Spec.StartFiles[0]}.";
        // Sets Installed at once, so the page opens showing whether the loaded folder already
        // holds an install.
        Refresh();
    }

    public void Refresh()
    {
        // Read applies the current fields, so Installed is checked against the folder typed on the
        // page, not only the saved one.
        var server = Read();
        Installed = WorkshopFiles.IsInstalled(_game.Spec, server);
    }

    [RelayCommand]
    private void Browse()
    {
        var picked = ShellDialogs.PickFolder(System.Windows.Application.Current?.MainWindow, "Install folder");
        if (!string.IsNullOrWhiteSpace(picked)) InstallRoot = picked;
    }

    [RelayCommand]
    private async Task Install()
    {
        // Busy is set before the first await, so a second click during an install returns here
        // instead of starting another run.
        if (Busy) return;
        Busy = true;
        _cancel = new CancellationTokenSource();
        try
        {
            var server = Read();
            // Saving first makes the stored settings match the folder and values this install
            // uses.
            WorkshopFiles.Save(_game.Spec, server);
            // Progress<string> posts each line to the context it was created on, so Log is set on
            // the UI thread.
            var progress = new Progress<string>(line => Log = InstallLog.Push(_logLines, line));
            await WorkshopFiles.InstallAsync(_game.Spec, server, progress, _cancel.Token);
            // Runs only when the install finishes without throwing; it updates Installed and
            // reloads the home view.
            Refresh();
            _game.HomeView.Load();
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, becomes one log line; the finally block then
            // clears Busy.
            Log = InstallLog.Push(_logLines, ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    private WorkshopServer Read()
    {
        var server = WorkshopFiles.Load(_game.Spec);
        server.InstallRoot = InstallRoot.Trim();
        // A blank name falls back to the spec name, e.g. "Foo" becomes "Foo Server".
        server.ServerName = ServerName.Trim().Length == 0 ? _game.Spec.Name + " Server" : ServerName.Trim();
        server.Password = Password ?? "";
        // Typed values are clamped, not rejected: "70000" gives 65535 and "0" gives 1. Text that
        // does not parse falls back to the spec's port.
        server.Port = int.TryParse(Port, out var port) ? Math.Clamp(port, 1, 65535) : _game.Spec.Port;
        // "500" gives 200; a blank or non-numeric value gives 16.
        server.MaxPlayers = int.TryParse(MaxPlayers, out var max) ? Math.Clamp(max, 1, 200) : 16;
        return server;
    }
}

/// <summary>The single settings page for a workshop game, plus save, undo, export and import.</summary>
internal partial class WorkshopSettingsViewModel : ObservableObject
{
    private readonly WorkshopProfile _game;

    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _port = "";
    [ObservableProperty] private string _queryPort = "";
    [ObservableProperty] private string _maxPlayers = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _includePasswords;

    public WorkshopSettingsViewModel(WorkshopProfile game)
    {
        _game = game;
        var server = WorkshopFiles.Load(game.Spec);
        ServerName = server.ServerName;
        Password = server.Password;
        Port = server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        QueryPort = server.QueryPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MaxPlayers = server.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Note = game.Spec.ModNote;
    }

    [RelayCommand]
    private void Save()
    {
        if (_game.HomeView.IsRunning)
        {
            MessageBox.Show(System.Windows.Application.Current?.MainWindow,
                "Stop the server before saving. A running process keeps the settings it started with.",
                "Server settings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Passing true writes the password field as well.
        var server = Read(true);
        var path = server.SettingsPath;
        // Each save overwrites the previous .bak, so Undo reaches back only one save.
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        WorkshopFiles.Save(_game.Spec, server);
        // Reloads the home view so it shows the values just written.
        _game.HomeView.Load();
        MessageBox.Show(System.Windows.Application.Current?.MainWindow, "Saved.",
            "Server settings", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Undo()
    {
        // The settings path comes from the stored record, so Undo targets the same file that Save
        // writes.
        var server = WorkshopFiles.Load(_game.Spec);
        var backup = server.SettingsPath + ".bak";
        if (!File.Exists(backup))
        {
            MessageBox.Show(System.Windows.Application.Current?.MainWindow, "There is no saved copy to put back.",
                "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The page's fields are not reloaded, which is why the message asks the user to reopen it.
        // The .bak file is kept, so another Undo restores the same copy.
        File.Copy(backup, server.SettingsPath, true);
        MessageBox.Show(System.Windows.Application.Current?.MainWindow,
            "Restored the last saved settings. Open this page again.",
            "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Solvirel export (*.solvirel.json)|*.solvirel.json",
            FileName = _game.Spec.Id + ".solvirel.json"
        };
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) return;
        // The warning appears only when passwords are included; answering No cancels the whole
        // export, even after a file name was chosen.
        if (IncludePasswords &&
            MessageBox.Show(System.Windows.Application.Current?.MainWindow,
                "This file will contain the join password. Share it only with people who should have it.",
                "Include passwords", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var server = Read(IncludePasswords);
        // Read(false) keeps the stored password, so it is blanked here to keep it out of the file.
        if (!IncludePasswords) server.Password = "";
        // Writes the whole record as indented JSON, including its InstallRoot.
        File.WriteAllText(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(server,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    [RelayCommand]
    private void Import()
    {
        if (_game.HomeView.IsRunning)
        {
            MessageBox.Show(System.Windows.Application.Current?.MainWindow,
                "Stop the server before importing.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFileDialog { Filter = "Solvirel export (*.solvirel.json)|*.solvirel.json" };
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) return;
        // Deserialize returns null when the file holds the JSON literal null, which the next check
        // rejects.
        WorkshopServer? incoming;
        try { incoming = System.Text.Json.JsonSerializer.Deserialize<WorkshopServer>(File.ReadAllText(dialog.FileName)); }
        catch (System.Text.Json.JsonException) { incoming = null; }
        // The GameId must equal this spec's Id, so an export made for another game is turned away.
        if (incoming == null || incoming.GameId != _game.Spec.Id)
        {
            MessageBox.Show(System.Windows.Application.Current?.MainWindow,
                $"That file is not a {_game.Spec.Name} export.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Keep this machine's install folder; the rest comes from the file.
        var current = WorkshopFiles.Load(_game.Spec);
        // Backs up the current file first, so Undo can put back what the import replaced.
        if (File.Exists(current.SettingsPath))
            File.Copy(current.SettingsPath, current.SettingsPath + ".bak", true);
        incoming.InstallRoot = current.InstallRoot;
        WorkshopFiles.Save(_game.Spec, incoming);
        MessageBox.Show(System.Windows.Application.Current?.MainWindow,
            "Imported. Open this page again to see it. Undo puts back the previous file.",
            "Import", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Unlike the install page's Read, blank or unparsable fields fall back to the stored values,
    /// not to defaults. The password is copied only when includePassword is true; otherwise the
    /// stored one stays.
    /// </summary>
    private WorkshopServer Read(bool includePassword)
    {
        var server = WorkshopFiles.Load(_game.Spec);
        server.ServerName = ServerName.Trim().Length == 0 ? server.ServerName : ServerName.Trim();
        if (includePassword) server.Password = Password ?? "";
        server.Port = int.TryParse(Port, out var port) ? Math.Clamp(port, 1, 65535) : server.Port;
        server.QueryPort = int.TryParse(QueryPort, out var query) ? Math.Clamp(query, 1, 65535) : server.QueryPort;
        // Clamped to 1–200, e.g. "0" becomes 1; text that does not parse keeps the stored limit.
        server.MaxPlayers = int.TryParse(MaxPlayers, out var max) ? Math.Clamp(max, 1, 200) : server.MaxPlayers;
        return server;
    }
}
