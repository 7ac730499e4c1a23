/*
 * Runs the home screen for one Arma 3 server install. It loads the install, starts the server
 * either in its own window or attached with redirected output, and copies that output into a
 * bounded, redacted line queue that the view receives through ConsoleChanged. A one-second
 * dispatcher timer repaints the boot caption: first the elapsed waiting time, then the uptime once
 * a non-empty line is noted. Start, stop and restart share _process, _stopRequested and
 * _restartWhenStopped. The Exited handler hands control back to the UI thread, where a pending
 * restart starts the server again. Command lines typed or picked here are only echoed as notes and
 * are never written to the process.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace DorroZo;

public partial class Arma3HomeViewModel : ObservableObject, IHomeScreen
{
    public ObservableCollection<Arma3HomeServer> Servers { get; } = new();
    public ObservableCollection<string> Online { get; } = new();

    /// <summary>
    /// When this is null, StartSelected and EnsureInstalled fall back to Arma3Installer.Load, while
    /// UpdateStatus and most commands return early.
    /// </summary>
    [ObservableProperty] private Arma3HomeServer? _selectedServer;
    [ObservableProperty] private bool _hasServers;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _startButtonText = "Start server";
    [ObservableProperty] private bool _bootVisible;
    [ObservableProperty] private bool _bootIndeterminate = true;
    [ObservableProperty] private bool _uptimeMode;
    [ObservableProperty] private string _bootStatus = "";
    [ObservableProperty] private double _bootPercent;
    [ObservableProperty] private string _bootPercentText = "…";
    [ObservableProperty] private string _bootDetail = "";
    [ObservableProperty] private string _statusTextLine = "No server";
    [ObservableProperty] private string _attentionText = "Needs attention: no server is installed. Use Install.";
    [ObservableProperty] private string _consoleHint = "Admin commands are typed in the game chat with #. This window does not send them.";
    [ObservableProperty] private string _consoleInput = "";
    [ObservableProperty] private string _onlineStatus = "#userlist lists players in the game. This window does not send it.";
    [ObservableProperty] private bool _steamFeatures = true;
    [ObservableProperty] private bool _consoleVisible = true;
    [ObservableProperty] private Brush _consoleBackground = Brushes.Black;
    [ObservableProperty] private Brush _consoleForeground = Brushes.White;

    /// <summary>
    /// Captured in the constructor, so the view model has to be created on the UI thread. Note and
    /// the Exited handler use it to get back onto that thread from process worker threads.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly System.Windows.Threading.DispatcherTimer _clock;
    /// <summary>
    /// Console buffer with the oldest line first. It is trimmed to _maxConsoleLines on every add
    /// and whenever the appearance settings are applied again.
    /// </summary>
    private readonly Queue<string> _lines = new();
    private Process? _process;
    /// <summary>
    /// Set by StopServer and cleared in OnProcessExited, so the "Stopped the server." note appears
    /// only for a stop that this view asked for.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Set by Restart while a process runs. OnProcessExited consumes it and starts the server
    /// again.
    /// </summary>
    private bool _restartWhenStopped;
    private string _statusText = "";
    /// <summary>
    /// False while booting and true after the first noted line. It decides which caption
    /// PaintCaption writes, and UptimeMode mirrors it for binding.
    /// </summary>
    private bool _uptime;
    /// <summary>
    /// Holds the boot start time first. NoteReady resets it, so uptime counts from the first noted
    /// line rather than from launch.
    /// </summary>
    private DateTime _startedUtc;
    /// <summary>
    /// Holds 25 until ApplyConsoleAppearance reads the settings, which the constructor does right
    /// away.
    /// </summary>
    private int _maxConsoleLines = 25;
    private CommandsViewModel? _commandPage;

    public Arma3HomeViewModel()
    {
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer ticks on the dispatcher thread, so PaintCaption can set bound properties
        // directly.
        _clock.Tick += (_, _) => PaintCaption();
        ApplyConsoleAppearance();
    }

    public bool ShowTowns => false;
    public bool ShowClientLagFix => false;
    public bool ShowMemory => false;
    public double RamGb { get; set; }
    public string RamText => "";

    public event Action? FocusInputRequested;
    public event Action? FullConsoleRequested;
    public event Action? OnlineRequested;
    public event Action<string, int>? ConsoleChanged;

    public Arma3Server? CurrentServer() => SelectedServer?.Server;

    public void Load()
    {
        // The installer returns one remembered server, so Servers holds at most one entry after
        // this.
        var server = Arma3Installer.Load();
        var installed = Arma3Installer.IsInstalled(server);
        Servers.Clear();
        if (installed)
        {
            var item = new Arma3HomeServer { Server = server };
            Servers.Add(item);
            SelectedServer = item;
        }
        else
            SelectedServer = null;
        HasServers = installed;
        // Steam features stay on unless the setting is exactly false.
        SteamFeatures = AppSettings.Load().SteamOnThisPc != false;
        ApplyConsoleAppearance();
        UpdateStatus();
    }

    public void ApplyConsoleAppearance()
    {
        var settings = AppSettings.Load();
        ConsoleBackground = Brush(settings.ConsoleBackColor, Colors.Black);
        ConsoleForeground = Brush(settings.ConsoleTextColor, Colors.White);
        // Values below 25, including zero or negative ones, become 25, and values above 2000
        // become 2000. For example, 10 gives 25, 5000 gives 2000, and 300 stays 300.
        _maxConsoleLines = settings.ConsoleMaxLines < 25 ? 25 : Math.Clamp(settings.ConsoleMaxLines, 25, 2000);
        // Lowering the limit drops the oldest lines at once, and then the view receives the whole
        // text again.
        while (_lines.Count > _maxConsoleLines)
            _lines.Dequeue();
        ConsoleChanged?.Invoke(ConsoleLogText(), -1);
        RefreshRunning();
        // The console panel stays visible while an attached process runs, even when the embedded
        // console is turned off in settings.
        ConsoleVisible = settings.UseEmbeddedConsole || IsRunning;
    }

    public void ApplyRam()
    {
    }

    public void ShutdownProcess()
    {
        // The caption timer stops even when no process is attached.
        _clock.Stop();
        var process = _process;
        if (process is null || process.HasExited)
            return;
        try
        {
            // First asks the process to close through the installer, then allows it three seconds
            // before killing the whole process tree. Failures in either step are swallowed so
            // closing the app can continue.
            Arma3Installer.TrySendCtrl(process, 0);
        }
        catch
        {
        }
        try
        {
            if (!process.WaitForExit(3_000))
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    public void StopCollectingHomePlayers()
    {
    }

    public string ConsoleLogText()
    {
        if (_lines.Count == 0)
            return "";
        // Joins the lines from oldest to newest and adds a trailing newline. An empty buffer gives
        // an empty string rather than a lone newline.
        return string.Join(Environment.NewLine, _lines) + Environment.NewLine;
    }

    public CommandsViewModel CommandPage
    {
        get
        {
            // Created once and reused. ClaimSent and Accept are set again on every get, so a
            // reused page still sends its choices back here.
            _commandPage ??= new CommandsViewModel(
                Arma3Profile.Instance.Commands,
                "These lines are typed in the game chat with # in front. BattlEye RCon is the remote admin path. This window does not send them. #userlist lists players in the game, not here.");
            _commandPage.ClaimSent = false;
            _commandPage.Accept = ApplyChosenCommand;
            return _commandPage;
        }
    }

    public void ApplyChosenCommand(string line, bool sendNow)
    {
        // sendNow is not read. The chosen line only goes into the input box, then the home screen
        // is shown and focus is requested.
        ConsoleInput = line;
        Note("Not sent. Type this in the game chat. #missions can end the mission, and #shutdown stops the server.");
        if (System.Windows.Application.Current?.MainWindow is MainWindow host)
            host.ShowHome();
        FocusInputRequested?.Invoke();
    }

    public void SendInputNow()
    {
        var text = ConsoleInput.Trim();
        // The box is cleared before any check, so even rejected text disappears from it.
        ConsoleInput = "";
        if (text.Length == 0)
            return;
        var process = _process;
        if (process is null || process.HasExited)
        {
            Note("The server is not running.");
            return;
        }

        // This passes through Redact inside Note, so a configured password typed here appears as
        // (set).
        Note("Not sent. " + text);
        Note("Admin commands are typed in the game chat with #, or through BattlEye RCon. This window does not write them to the server.");
    }

    public void StartIfRequested()
    {
        var server = SelectedServer?.Server;
        if (server is null || !Arma3Installer.IsInstalled(server))
            return;
        // The launch key combines the game id, install root and server name, so auto-start is
        // decided per install.
        if (!LaunchCatalog.ShouldStart(AppSettings.Load(), LaunchCatalog.Key("arma3", server.InstallRoot, server.ServerName)))
            return;
        // An attached process that is still alive is never started twice.
        if (_process is { HasExited: false })
            return;
        StartSelected();
    }

    [RelayCommand]
    private void ToggleServer()
    {
        // IsRunning is the value from the last RefreshRunning, not a live check of the process.
        if (IsRunning)
            StopServer();
        else
            StartSelected();
    }

    [RelayCommand]
    private void OpenServerSettings()
    {
        if (!EnsureInstalled())
            return;
        Open(ScreenId.ServerSettings);
    }

    [RelayCommand]
    private void OpenMods()
    {
        if (!EnsureInstalled())
            return;
        Open(ScreenId.Mods);
    }

    [RelayCommand]
    private void OpenClientMods()
    {
        if (!EnsureInstalled())
            return;
        Open(ScreenId.ClientMods);
    }

    [RelayCommand]
    private void OpenCommandList()
    {
        if (!EnsureInstalled())
            return;
        Open(ScreenId.Commands);
    }

    [RelayCommand]
    private void OpenSpawns()
    {
        Note("Arma 3 has no starting-towns list.");
    }

    [RelayCommand]
    private void ImportServer()
    {
        var folder = ShellDialogs.PickFolder(Host(), "Choose the Arma 3 server folder", null);
        if (string.IsNullOrWhiteSpace(folder))
            return;
        // Either server executable is accepted. The folder is remembered and Load then reads the
        // install from it again.
        if (!File.Exists(Path.Combine(folder, "arma3server_x64.exe")) &&
            !File.Exists(Path.Combine(folder, "arma3server.exe")))
        {
            Tell("Pick the folder that contains arma3server_x64.exe or arma3server.exe.", "Import");
            return;
        }

        Arma3Installer.RememberRoot(folder);
        Load();
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (!EnsureInstalled())
            return;
        var server = SelectedServer?.Server;
        if (server is null || !Directory.Exists(server.InstallRoot))
            return;
        // With UseShellExecute the shell opens the folder itself.
        Process.Start(new ProcessStartInfo { FileName = server.InstallRoot, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        if (!EnsureInstalled())
            return;
        var server = SelectedServer?.Server;
        if (server is null)
            return;
        try
        {
            Arma3Installer.OpenFirewall(server);
        }
        catch (Exception ex)
        {
            Tell(ex.Message, "Firewall");
        }
    }

    [RelayCommand]
    private void BackupWorld()
    {
        if (!EnsureInstalled())
            return;
        // The backup is refused while the attached process runs, and nothing is copied.
        if (IsRunning)
        {
            Note("Stop the server before backing up. Nothing was copied.");
            return;
        }

        var server = SelectedServer?.Server;
        if (server is null)
            return;
        try
        {
            var path = Arma3Transfer.Backup(server);
            Note("Copied profiles, missions, and server.cfg to " + path);
        }
        catch (Exception ex)
        {
            Note(ex.Message);
        }
    }

    [RelayCommand]
    private void SaveWorld()
    {
        Note("There is no documented save command for this window. persistent in server.cfg keeps a base or instant-respawn mission running after everyone leaves.");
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
        // With no live process, Restart is a plain start. Otherwise it stops and then sets the
        // flag, which StopServer clears for a plain stop, and OnProcessExited performs the start.
        if (process is null || process.HasExited)
        {
            StartSelected();
            return;
        }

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
        if (!EnsureInstalled())
            return;
        Online.Clear();
        OnlineStatus = "#userlist lists players in the game client. It was not sent. BattlEye RCon is not connected.";
        OnlineRequested?.Invoke();
    }

    private void StartSelected()
    {
        // Falls back to the installer's stored server when nothing is selected. Without an
        // install, EnsureInstalled shows its install prompt.
        var server = SelectedServer?.Server ?? Arma3Installer.Load();
        if (!Arma3Installer.IsInstalled(server))
        {
            EnsureInstalled();
            return;
        }

        if (_process is not null && !_process.HasExited)
        {
            Note("A server is already running in this window. Stop it before starting another.");
            return;
        }

        // When the embedded console is off, the server starts in its own window and _process is
        // left unchanged. This view then cannot stop it or see its output.
        if (!AppSettings.Load().UseEmbeddedConsole)
        {
            try
            {
                Arma3Profile.Instance.Launch.StartExternal();
                Note("The server is opening in its own window. Bohemia’s Windows steps say to close that console to stop.");
            }
            catch (Exception ex)
            {
                Tell(ex.Message, "Could not start");
            }
            return;
        }

        try
        {
            // BeginBoot runs before the launch so the caption and timer start at once. If the
            // launch throws, the catch hides the caption again with EndBoot(hide: true).
            Note("Starting " + server.Hostname + "…");
            BeginBoot();
            var process = Arma3Profile.Instance.Launch.StartAttached();
            // Output and error lines arrive on worker threads. Note posts itself onto the UI
            // thread and drops the null that marks the end of a stream.
            process.OutputDataReceived += (_, e) => Note(e.Data);
            process.ErrorDataReceived += (_, e) => Note(e.Data);
            process.Exited += (_, _) =>
            {
                // BeginInvoke can fail once the dispatcher has shut down, and that failure is
                // swallowed.
                try { _ui.BeginInvoke(OnProcessExited); }
                catch { }
            };
            _process?.Dispose();
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            RefreshRunning();
            // The focus request is queued on the dispatcher rather than raised at once.
            _ui.BeginInvoke(() => FocusInputRequested?.Invoke());
        }
        catch (Exception ex)
        {
            EndBoot(hide: true);
            Tell(ex.Message, "Could not start");
        }
    }

    private void OnProcessExited()
    {
        // Applying the appearance again also calls RefreshRunning, so ConsoleVisible reflects the
        // process that has now exited.
        ApplyConsoleAppearance();
        if (_stopRequested)
        {
            _stopRequested = false;
            Note("Stopped the server.");
        }
        RefreshRunning();
        // Without a pending restart, the caption stays visible and shows "Server stopped".
        if (!_restartWhenStopped)
        {
            EndBoot(hide: false);
            UpdateStatus();
            return;
        }

        // The flag is cleared before starting, so a launch that fails does not restart again.
        _restartWhenStopped = false;
        Note("Starting the server again…");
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
        // StopAsync reports through Note and is not awaited. Cleanup happens later in
        // OnProcessExited.
        Arma3Installer.StopAsync(process, Note, 20000);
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

    /// <summary>
    /// hide is true after a launch that failed and false after a real exit, which keeps a "Server
    /// stopped" caption on screen.
    /// </summary>
    private void EndBoot(bool hide)
    {
        _clock.Stop();
        _uptime = false;
        UptimeMode = false;
        if (hide)
        {
            BootVisible = false;
            return;
        }

        BootVisible = true;
        BootIndeterminate = false;
        BootStatus = "Server stopped";
        BootDetail = "The process ended.";
        BootPercentText = "";
    }

    private void PaintCaption()
    {
        if (_uptime)
        {
            var elapsed = DateTime.UtcNow - _startedUtc;
            // Clamped to zero so that a system clock set backwards never shows a negative time.
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;
            // For example, 90061 seconds gives "1 days  1 hours  1 minutes  1 seconds".
            BootStatus = $"{elapsed.Days} days  {elapsed.Hours} hours  {elapsed.Minutes} minutes  {elapsed.Seconds} seconds";
            return;
        }

        BootStatus = _statusText;
        var waiting = DateTime.UtcNow - _startedUtc;
        if (waiting < TimeSpan.Zero)
            waiting = TimeSpan.Zero;
        // For example, 75 seconds gives "1:15", and 3725 seconds gives "1:02:05".
        var text = waiting.TotalHours >= 1 ? waiting.ToString(@"h\:mm\:ss") : waiting.ToString(@"m\:ss");
        BootDetail = "Still working · elapsed " + text + " · no published ready line";
    }

    private void NoteReady(string line)
    {
        // Only the first non-empty line noted while the caption is visible and uptime is off
        // switches to uptime mode. Later lines return at once.
        if (_uptime || !BootVisible || !_clock.IsEnabled || line.Length == 0)
            return;
        _uptime = true;
        UptimeMode = true;
        _startedUtc = DateTime.UtcNow;
        BootIndeterminate = false;
        BootPercent = 100;
        BootDetail = "Output started. Bohemia does not publish a ready line for this window.";
        BootPercentText = "";
        PaintCaption();
    }

    private void RefreshRunning()
    {
        var process = _process;
        // HasExited is read live here. The result sets both IsRunning and the button text.
        IsRunning = process is { HasExited: false };
        StartButtonText = IsRunning ? "Stop server" : "Start server";
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var item = SelectedServer;
        if (item is null || !Arma3Installer.IsInstalled(item.Server))
        {
            StatusTextLine = "No server";
            AttentionText = "Needs attention: no server is installed. Use Install.";
            return;
        }

        // The players field is a fixed dash, because no player count is read.
        StatusTextLine = (IsRunning ? "Running" : "Stopped") + "    ·    Players —    ·    " + item.NameText;
        // A missing profile folder is reported as needing attention.
        AttentionText = Directory.Exists(item.Server.ProfilesDir)
            ? ""
            : "Needs attention: the profile folder is created the first time the server starts.";
    }

    private bool EnsureInstalled()
    {
        // The install prompt appears only when no install is found.
        if (Arma3Installer.IsInstalled(SelectedServer?.Server ?? Arma3Installer.Load()))
            return true;
        var result = System.Windows.MessageBox.Show(
            Host(),
            "No Arma 3 server is installed. Install one now?",
            "Arma 3",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
            Open(ScreenId.Install);
        // This returns false even when the user answers Yes, because it only opens the install
        // screen.
        return false;
    }

    private static System.Windows.Window? Host() => System.Windows.Application.Current?.MainWindow;

    private static void Open(ScreenId id)
    {
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowScreen(id);
    }

    private static void Tell(string text, string title)
    {
        System.Windows.MessageBox.Show(Host(), text, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private void Note(string? text)
    {
        // Output events deliver null at the end of a stream, and that null is ignored.
        if (text is null)
            return;
        if (!_ui.CheckAccess())
        {
            _ui.BeginInvoke(() => Note(text));
            return;
        }

        // Redaction happens before the line is stored, so the buffer and the view only receive the
        // redacted text.
        text = Redact(text);
        _lines.Enqueue(text);
        while (_lines.Count > _maxConsoleLines)
            _lines.Dequeue();
        NoteReady(text);
        ConsoleChanged?.Invoke(ConsoleLogText(), -1);
    }

    private string Redact(string text)
    {
        var server = SelectedServer?.Server;
        string[] values =
        {
            server?.Password ?? "",
            server?.PasswordAdmin ?? "",
            server?.ServerCommandPassword ?? ""
        };
        foreach (var value in values)
        {
            // Values shorter than 3 characters are not replaced. For example, with an admin
            // password of "abc123", the line "login abc123" becomes "login (set)".
            if (!string.IsNullOrEmpty(value) && value.Length >= 3)
                text = text.Replace(value, "(set)", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Any string that ColorConverter cannot parse falls back to the given color. The brush is
    /// frozen in both paths, so it cannot be changed afterwards.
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
