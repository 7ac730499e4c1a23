/*
 * Runs the home screen for one Arma Reforger server install. Load reads the install through
 * ReforgerInstaller and fills Servers with one row or none, and the commands act on that selected
 * row. Starting uses either a separate window or an attached process. For an attached process,
 * stdout and stderr lines go through Note, which hides passwords, keeps a bounded line queue and
 * raises ConsoleChanged. Exited is sent back to the UI thread as OnProcessExited, which reads the
 * _stopRequested and _restartWhenStopped flags set by StopServer and Restart. A one-second timer
 * repaints the boot or uptime caption between BeginBoot and EndBoot.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class ReforgerHomeViewModel : ObservableObject, IHomeScreen
{
    /// <summary>
    /// Dispatcher of the thread that built this object; process output and Exited arrive on other
    /// threads and are sent back through it.
    /// </summary>
    private readonly Dispatcher _ui;
    /// <summary>
    /// Runs only while the boot or uptime panel is live: BeginBoot starts it, and EndBoot and
    /// ShutdownProcess stop it.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Console lines, oldest first, trimmed to _maxConsoleLines both in Note and when the limit
    /// changes.
    /// </summary>
    private readonly Queue<string> _lines = new();
    /// <summary>
    /// Set only by an attached start and still held after the process exits, so every check also
    /// tests HasExited.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Set by StopServer so OnProcessExited adds "Stopped the server." and clears it; an exit with
    /// no request adds no such line.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Set by Restart before stopping; OnProcessExited clears it and starts the server again.
    /// </summary>
    private bool _restartWhenStopped;
    /// <summary>
    /// False during boot and true after the first non-empty note; it picks which caption
    /// PaintCaption draws.
    /// </summary>
    private bool _uptime;
    /// <summary>
    /// Set at boot start, then reset when uptime mode begins, so uptime counts from that moment.
    /// </summary>
    private DateTime _startedUtc;
    private string _statusText = "";
    private int _maxConsoleLines = 25;

    public ReforgerHomeViewModel()
    {
        // Taken from the constructing thread, so the object must be built on the UI thread for the
        // marshalling to reach it.
        _ui = Dispatcher.CurrentDispatcher;
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => PaintCaption();
        ApplyConsoleAppearance();
    }

    public ObservableCollection<ReforgerHomeServer> Servers { get; } = [];

    public ObservableCollection<string> Online { get; } = [];

    [ObservableProperty]
    private ReforgerHomeServer? _selectedServer;

    [ObservableProperty]
    private bool _hasServers;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string _startButtonText = "Start server";

    [ObservableProperty]
    private bool _bootVisible;

    [ObservableProperty]
    private bool _uptimeMode;

    [ObservableProperty]
    private bool _bootIndeterminate = true;

    [ObservableProperty]
    private double _bootPercent;

    [ObservableProperty]
    private string _bootStatus = "";

    [ObservableProperty]
    private string _bootPercentText = "…";

    [ObservableProperty]
    private string _bootDetail = "";

    [ObservableProperty]
    private string _statusTextLine = "No server";

    [ObservableProperty]
    private string _attentionText = "Needs attention: no server is installed. Use Install.";

    [ObservableProperty]
    private string _consoleHint =
        "Admin commands are #lines in chat or over RCON. This window does not send them.";

    [ObservableProperty]
    private string _consoleInput = "";

    [ObservableProperty]
    private string _onlineStatus =
        "#players lists players in chat or over RCON. This window does not send it.";

    [ObservableProperty]
    private bool _steamFeatures = true;

    [ObservableProperty]
    private bool _consoleVisible = true;

    [ObservableProperty]
    private Brush _consoleBackground = Brushes.Black;

    [ObservableProperty]
    private Brush _consoleForeground = Brushes.White;

    public bool ShowTowns => false;

    public bool ShowClientLagFix => false;

    public bool ShowMemory => false;

    public double RamGb { get; set; }

    public string RamText => "";

    public event Action? FocusInputRequested;
    public event Action? FullConsoleRequested;
    public event Action? OnlineRequested;
    public event Action<string, int>? ConsoleChanged;

    private CommandsViewModel? _commandPage;

    public ReforgerServer? CurrentServer() => SelectedServer?.Server;

    /// <summary>
    /// A downloaded server is adopted first, so the install check below can already see it.
    /// </summary>
    public void Load()
    {
        var server = ReforgerInstaller.Load();
        if (ReforgerInstaller.AdoptDownloadedServer(server))
        {
            try
            {
                ReforgerInstaller.WriteFiles(server, true);
            }
            catch
            {
                // If writing the files throws, the root is still remembered, so later loads find
                // the adopted install.
                ReforgerInstaller.RememberRoot(server.InstallRoot);
            }
        }

        var installed = ReforgerInstaller.IsInstalled(server);
        // Cleared on every call, so repeated loads never leave more than one row.
        Servers.Clear();
        if (installed)
        {
            var row = new ReforgerHomeServer { Server = server };
            Servers.Add(row);
            SelectedServer = row;
        }
        else
        {
            SelectedServer = null;
        }

        HasServers = installed;
        var settings = AppSettings.Load();
        // Only an explicit false turns Steam features off; true and an unset value both keep them
        // on.
        SteamFeatures = settings.SteamOnThisPc is not false;
        ApplyConsoleAppearance();
        UpdateStatus();
    }

    /// <summary>
    /// Re-reads saved settings on each call; it runs from the constructor, Load and
    /// OnProcessExited.
    /// </summary>
    public void ApplyConsoleAppearance()
    {
        var settings = AppSettings.Load();
        ConsoleBackground = Brush(settings.ConsoleBackColor, Colors.Black);
        ConsoleForeground = Brush(settings.ConsoleTextColor, Colors.White);
        var lines = settings.ConsoleMaxLines;
        // Values below 25 become 25 and values above 2000 become 2000; for example 10 gives 25,
        // 5000 gives 2000 and 300 stays 300.
        _maxConsoleLines = lines < 25 ? 25 : Math.Clamp(lines, 25, 2000);
        // Lowering the limit drops the oldest lines at once; 400 buffered lines with a new limit
        // of 100 keeps the newest 100.
        while (_lines.Count > _maxConsoleLines)
            _lines.Dequeue();
        ConsoleChanged?.Invoke(ConsoleLogText(), -1);
        RefreshRunning();
        // The console stays visible while an attached server runs, even when the embedded console
        // is switched off.
        ConsoleVisible = settings.UseEmbeddedConsole || IsRunning;
    }

    public void ApplyRam()
    {
    }

    /// <summary>
    /// Stops the caption timer, then only acts on an attached process that is still alive.
    /// </summary>
    public void ShutdownProcess()
    {
        _clock.Stop();
        var process = _process;
        if (process is null || process.HasExited) return;
        try
        {
            // A control signal is tried first; a failure here is ignored and falls through to the
            // wait and kill.
            ReforgerInstaller.TrySendCtrl(process, 0u);
        }
        catch
        {
        }

        try
        {
            // Allows 3000 ms to exit, then kills the process with its child processes.
            if (!process.WaitForExit(3000)) process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    public void StopCollectingHomePlayers()
    {
    }

    /// <summary>
    /// A trailing newline is added when there are lines; for lines "a" and "b" the result is "a",
    /// newline, "b", newline, and an empty queue gives "".
    /// </summary>
    public string ConsoleLogText() => _lines.Count == 0
        ? ""
        : string.Join(Environment.NewLine, _lines) + Environment.NewLine;

    public CommandsViewModel? CommandPage
    {
        get
        {
            // Built once; the hint text and command list are fixed at first access.
            _commandPage ??= new CommandsViewModel(
                ReforgerProfile.Instance.Commands,
                "These lines are typed in chat with #, or sent over RCON. This window does not send them." +
                " #players is the roster. RCON is not connected.");
            // ClaimSent and Accept are set again on every get.
            _commandPage.ClaimSent = false;
            // A chosen command is only placed in the input box with a note, then the view switches
            // to home and focuses the input.
            _commandPage.Accept = (line, _) =>
            {
                ConsoleInput = line;
                Note("Not sent. Type this in chat, or use RCON. #shutdown stops the server.");
                (Application.Current?.MainWindow as MainWindow)?.ShowHome();
                FocusInputRequested?.Invoke();
            };
            return _commandPage;
        }
    }

    public void SendInputNow()
    {
        // The box is cleared before the empty check, so whitespace-only input just empties it.
        var line = ConsoleInput.Trim();
        ConsoleInput = "";
        if (line.Length == 0) return;
        var process = _process;
        // The line is only echoed in a note; nothing is written to the process.
        Note(process is not null && !process.HasExited
            ? "Not sent. " + line + " — admin commands are chat #lines or RCON, " +
              "and Bohemia does not document this window's input."
            : "The server is not running.");
    }

    public void StartIfRequested()
    {
        var server = SelectedServer?.Server;
        // Returns without starting when nothing is selected, the install is missing, or an
        // attached process is still alive.
        if (server is null || !ReforgerInstaller.IsInstalled(server) || _process is { HasExited: false })
            return;
        // LaunchCatalog decides from the settings, using a key built from the game id, install
        // root and server name.
        if (!LaunchCatalog.ShouldStart(AppSettings.Load(),
                LaunchCatalog.Key("arma-reforger", server.InstallRoot, server.Name)))
            return;
        StartSelected();
    }

    [RelayCommand]
    private void ToggleServer()
    {
        // IsRunning reflects only the attached process, so a server started in its own window
        // still shows as stopped here.
        if (IsRunning) StopServer();
        else StartSelected();
    }

    [RelayCommand]
    private void OpenServerSettings()
    {
        if (EnsureInstalled()) Open(ScreenId.ServerSettings);
    }

    [RelayCommand]
    private void OpenMods()
    {
        if (EnsureInstalled()) Open(ScreenId.Mods);
    }

    [RelayCommand]
    private void OpenClientMods()
    {
        if (EnsureInstalled()) Open(ScreenId.ClientMods);
    }

    [RelayCommand]
    private void OpenCommandList()
    {
        if (EnsureInstalled()) Open(ScreenId.Commands);
    }

    [RelayCommand]
    private void OpenSpawns()
    {
        Note("Arma Reforger has no starting-towns list.");
    }

    [RelayCommand]
    private void ImportServer()
    {
        var picked = ShellDialogs.PickFolder(Host(), "Choose the Arma Reforger server folder", null);
        if (string.IsNullOrWhiteSpace(picked)) return;
        // Both the install root and its server subfolder are accepted; any other folder is
        // rejected with a message.
        var root = InstallRootFromPick(picked);
        if (root is null)
        {
            MessageBox.Show(Host(), "Pick the install folder, or the server folder that contains " +
                                    "ArmaReforgerServer.exe.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ReforgerInstaller.RememberRoot(root);
        // Reloading after remembering the root shows the imported install at once.
        Load();
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (!EnsureInstalled()) return;
        var server = SelectedServer?.Server;
        if (server is null || !Directory.Exists(server.InstallRoot)) return;
        // Shell execution opens the folder in the system file browser.
        Process.Start(new ProcessStartInfo { FileName = server.InstallRoot, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        if (!EnsureInstalled() || SelectedServer?.Server is null) return;
        try
        {
            ReforgerInstaller.OpenFirewall(SelectedServer.Server);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Host(), ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void BackupWorld()
    {
        if (!EnsureInstalled()) return;
        // Copying is refused while the attached server runs; the backup destination returned by
        // Backup is shown in the note.
        if (IsRunning)
        {
            Note("Stop the server before backing up. Nothing was copied.");
            return;
        }

        if (SelectedServer?.Server is not { } server) return;
        try
        {
            Note("Copied the profile folder and config.json to " + ReforgerTransfer.Backup(server));
        }
        catch (Exception ex)
        {
            Note(ex.Message);
        }
    }

    [RelayCommand]
    private void SaveWorld()
    {
        Note("There is no documented save chat command. Timed saves use persistence.autoSaveInterval." +
             " #shutdown is the documented stop and was not sent.");
    }

    [RelayCommand]
    private void Stop()
    {
        StopServer();
    }

    [RelayCommand]
    private void Restart()
    {
        var process = _process;
        // When nothing attached is running, restart is the same as start.
        if (process is null || process.HasExited)
        {
            StartSelected();
            return;
        }

        // The flag is set after StopServer, which clears it for a plain stop; the relaunch happens
        // in OnProcessExited, which the dispatcher runs after this command.
        StopServer();
        _restartWhenStopped = true;
    }

    [RelayCommand]
    private void SendInput()
    {
        SendInputNow();
    }

    [RelayCommand]
    private void ResetRam()
    {
    }

    [RelayCommand]
    private void OpenFullConsole()
    {
        // The full console needs an attached process.
        if (!IsRunning)
        {
            Note("Start the server in this window before opening the full console.");
            return;
        }

        FullConsoleRequested?.Invoke();
    }

    [RelayCommand]
    private void ShowOnline()
    {
        if (!EnsureInstalled()) return;
        // The list is cleared and only the status text changes; nothing fills Online here.
        Online.Clear();
        OnlineStatus = "#players lists players in chat or over RCON. It was not sent. RCON is not connected.";
        OnlineRequested?.Invoke();
    }

    private void StartSelected()
    {
        // Falls back to a fresh load when no row is selected.
        var server = SelectedServer?.Server ?? ReforgerInstaller.Load();
        if (!ReforgerInstaller.IsInstalled(server))
        {
            EnsureInstalled();
            return;
        }

        if (_process is { HasExited: false })
        {
            Note("A server is already running in this window.");
            return;
        }

        // A start in its own window tracks no process and shows no boot panel.
        if (!AppSettings.Load().UseEmbeddedConsole)
        {
            try
            {
                ReforgerProfile.Instance.Launch.StartExternal();
                Note("The server is opening in its own window.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Host(), ex.Message, "Could not start", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        try
        {
            // Resets the boot panel and starts the timer before the process launches.
            BeginBoot();
            Note("Starting " + server.Name + "…");
            var process = ReforgerProfile.Instance.Launch.StartAttached();
            // Output handlers run off the UI thread; Note sends them back and drops the null data
            // that ends a stream.
            process.OutputDataReceived += (_, e) => Note(e.Data);
            process.ErrorDataReceived += (_, e) => Note(e.Data);
            process.Exited += (_, _) =>
            {
                try
                {
                    // Any exception raised while queueing the exit handler is ignored.
                    _ui.BeginInvoke(OnProcessExited);
                }
                catch
                {
                }
            };
            // Stored before RefreshRunning so IsRunning and the button text see the new process.
            _process?.Dispose();
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            RefreshRunning();
            // Queued on the dispatcher so focus is requested after the current work finishes.
            _ui.BeginInvoke(() => FocusInputRequested?.Invoke());
        }
        catch (Exception ex)
        {
            // A failed launch hides the panel and stops the timer instead of showing "Server
            // stopped".
            EndBoot(hide: true);
            MessageBox.Show(Host(), ex.Message, "Could not start", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnProcessExited()
    {
        // ApplyConsoleAppearance also calls RefreshRunning, so console visibility is worked out
        // again now that the process has exited.
        ApplyConsoleAppearance();
        if (_stopRequested)
        {
            _stopRequested = false;
            Note("Stopped the server.");
        }

        RefreshRunning();
        if (!_restartWhenStopped)
        {
            EndBoot(hide: false);
            UpdateStatus();
            return;
        }

        _restartWhenStopped = false;
        Note("Starting the server again…");
        // StartSelected calls BeginBoot again, which resets the panel left by the stop.
        StartSelected();
    }

    private void StopServer()
    {
        var process = _process;
        if (process is null || process.HasExited)
        {
            Note("The server is not running.");
            return;
        }

        _restartWhenStopped = false;
        _stopRequested = true;
        // Not awaited: this returns at once, with progress reported through Note within a 20000 ms
        // budget, and the exit path finishes the work.
        ReforgerInstaller.StopAsync(process, Note, 20000);
    }

    private void BeginBoot()
    {
        _startedUtc = DateTime.UtcNow;
        _uptime = false;
        _statusText = "Starting the server";
        UptimeMode = false;
        BootVisible = true;
        BootIndeterminate = true;
        BootPercent = 0;
        BootPercentText = "…";
        BootStatus = _statusText;
        BootDetail = "Bohemia does not publish a ready line for this window.";
        _clock.Start();
    }

    private void EndBoot(bool hide)
    {
        _clock.Stop();
        _uptime = false;
        UptimeMode = false;
        BootVisible = !hide;
        if (hide) return;
        BootIndeterminate = false;
        BootStatus = "Server stopped";
        BootDetail = "The process ended.";
        BootPercentText = "";
    }

    private void PaintCaption()
    {
        if (_uptime)
        {
            var span = DateTime.UtcNow - _startedUtc;
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            // Uptime example: 90061 seconds shows "1 days  1 hours  1 minutes  1 seconds".
            BootStatus = span.Days + " days  " + span.Hours + " hours  " + span.Minutes + " minutes  " +
                         span.Seconds + " seconds";
            return;
        }

        BootStatus = _statusText;
        var elapsed = DateTime.UtcNow - _startedUtc;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Under an hour, 75 seconds shows "1:15"; from an hour on, 3725 seconds shows "1:02:05".
        var text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss");
        BootDetail = "Still working · elapsed " + text + " · no published ready line";
    }

    private void RefreshRunning()
    {
        var process = _process;
        // Sets IsRunning, updates the button text and rebuilds the status line.
        IsRunning = process is { HasExited: false };
        StartButtonText = IsRunning ? "Stop server" : "Start server";
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var row = SelectedServer;
        // Without an installed selected row, the status falls back to the no-server texts.
        if (row is null || !ReforgerInstaller.IsInstalled(row.Server))
        {
            StatusTextLine = "No server";
            AttentionText = "Needs attention: no server is installed. Use Install.";
            return;
        }

        // The player count is always shown as a dash.
        StatusTextLine = (IsRunning ? "Running" : "Stopped") + "    ·    Players —    ·    " + row.NameText;
        // Asks for attention only when the installed server has no config file.
        AttentionText = File.Exists(row.Server.ConfigPath)
            ? ""
            : "Needs attention: config.json is missing. Open Server settings and save.";
    }

    private bool EnsureInstalled()
    {
        // Returns false even when the user chooses to install, so the calling action never goes
        // ahead.
        if (ReforgerInstaller.IsInstalled(SelectedServer?.Server ?? ReforgerInstaller.Load())) return true;
        if (MessageBox.Show(Host(), "No Arma Reforger server is installed. Install one now?",
                "Arma Reforger", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Open(ScreenId.Install);
        return false;
    }

    private static string? InstallRootFromPick(string picked)
    {
        // Picking the folder that holds server\ArmaReforgerServer.exe returns that folder as the
        // root.
        if (File.Exists(Path.Combine(picked, "server", "ArmaReforgerServer.exe"))) return picked;

        if (File.Exists(Path.Combine(picked, "ArmaReforgerServer.exe")) &&
            Path.GetFileName(picked.TrimEnd('\\', '/')).Equals("server", StringComparison.OrdinalIgnoreCase))
        {
            // The chooser lands one folder deep. The install is the parent.
            return Path.GetDirectoryName(picked);
        }

        return null;
    }

    private static Window? Host() => Application.Current?.MainWindow;

    private static void Open(ScreenId id)
    {
        (Application.Current?.MainWindow as MainWindow)?.ShowScreen(id);
    }

    private void Note(string? text)
    {
        if (text is null) return;
        // Callable from any thread; calls from other threads are queued back and handled there.
        if (!_ui.CheckAccess())
        {
            _ui.BeginInvoke(() => Note(text));
            return;
        }

        // Each set password of three or more characters is replaced; with password "abc", "pass
        // abc" becomes "pass (set)".
        foreach (var secret in new[] { SelectedServer?.Server.Password, SelectedServer?.Server.PasswordAdmin,
                     SelectedServer?.Server.RconPassword })
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 3)
                text = text.Replace(secret, "(set)", StringComparison.Ordinal);
        _lines.Enqueue(text);
        while (_lines.Count > _maxConsoleLines) _lines.Dequeue();
        // The first non-empty note while the boot panel is up switches to uptime mode and restarts
        // the clock from now.
        if (!_uptime && BootVisible && text.Length > 0 && _process is { HasExited: false })
        {
            _uptime = true;
            UptimeMode = true;
            _startedUtc = DateTime.UtcNow;
            BootIndeterminate = false;
            BootPercent = 100;
            BootDetail = "Output started. Bohemia does not publish a ready line for this window.";
            BootPercentText = "";
        }

        // A case-insensitive match that only updates the detail line, and it can fire more than
        // once.
        if (text.Contains("Entered online game state", StringComparison.OrdinalIgnoreCase))
            BootDetail = "Entered online game state.";
        // Every note sends the whole buffer, with -1 as the second argument as elsewhere in this
        // class.
        ConsoleChanged?.Invoke(ConsoleLogText(), -1);
    }

    /// <summary>
    /// Any exception while parsing the color string gives the fallback color; both brushes are
    /// frozen, which makes them read-only.
    /// </summary>
    private static Brush Brush(string html, Color fallback)
    {
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(html));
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
}
