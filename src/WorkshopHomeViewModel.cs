/*
 * Drives the home page for one server described by a workshop spec. Load reads the saved server,
 * shows at most one row when it is installed, and refreshes the status text, console colours and
 * running state. Starting either launches the spec's executable detached, or with redirected
 * streams so every output line passes through Note. Note keeps the last 2000 lines, raises
 * ConsoleChanged and switches the status panel from boot mode to uptime once the spec's ready line
 * appears. Commands reach the server through SendLine on its standard input; stopping sends the
 * quit line, then kills the process tree after 20 seconds, and OnExit clears the process and
 * honours a pending restart.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Threading;

namespace DorroZo;

// The home page for a workshop game, fed by a WorkshopSpec. Anything a spec
// cannot say is simply left out rather than guessed.
internal partial class WorkshopHomeViewModel : ObservableObject, IHomeScreen
{
    private readonly WorkshopProfile _game;
    /// <summary>
    /// Output, error and exit events arrive on thread-pool threads, so Note and the Exited handler
    /// hand their work to this dispatcher before touching the queue or any bound property.
    /// </summary>
    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Only changed inside Note's dispatched callback, which trims it to 2000 lines, so
    /// ConsoleLogText on the UI thread sees a consistent queue.
    /// </summary>
    private readonly Queue<string> _consoleLines = new();
    /// <summary>
    /// Set only by embedded starts and cleared by OnExit; a detached start never lands here, so it
    /// does not count as running and cannot receive commands.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Set by Restart and read and cleared once by OnExit, so a single restart request triggers at
    /// most one new launch.
    /// </summary>
    private bool _restartWhenStopped;
    /// <summary>
    /// BeginBoot sets this, and Note resets it when the ready line arrives, so the uptime shown
    /// counts from readiness, not from launch.
    /// </summary>
    private DateTime _startedUtc;
    /// <summary>
    /// Becomes true on the first ready line and false again at the next BeginBoot; the clock tick
    /// writes nothing until then, and EndBoot uses it to choose between hiding the panel and
    /// showing "Server stopped".
    /// </summary>
    private bool _uptime;

    public WorkshopHomeViewModel(WorkshopProfile game)
    {
        _game = game;
        // Falls back to the current thread's dispatcher when Application.Current is null.
        _ui = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) =>
        {
            // Three thousand seven hundred and twenty-five seconds after the ready line this shows
            // "Up 1:02:05"; the h specifier is the hours component only, so whole days are not
            // shown.
            if (_uptime) BootStatus = "Up " + (DateTime.UtcNow - _startedUtc).ToString(@"h\:mm\:ss");
        };
        Commands = BuildCommands(game.Spec);
        CommandPage = new CommandsViewModel(Commands, "Lines are sent to the server process when it is running in this window.");
        // Routing a picked command through ConsoleInput and SendInput gives it the same trimming,
        // "not running" note and echo as a typed line.
        CommandPage.Accept = (line, _) => { ConsoleInput = line; SendInput(); };
    }

    public ObservableCollection<WorkshopServerRow> Servers { get; } = new();
    public IReadOnlyList<ConsoleCommand> Commands { get; }
    public CommandsViewModel CommandPage { get; }

    [ObservableProperty] private WorkshopServerRow? _selectedServer;
    [ObservableProperty] private bool _hasServers;
    [ObservableProperty] private string _statusTextLine = "";
    [ObservableProperty] private string _attentionText = "";
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _startButtonText = "Start server";
    [ObservableProperty] private bool _steamFeatures = true;
    [ObservableProperty] private bool _consoleVisible = true;
    [ObservableProperty] private bool _bootVisible;
    [ObservableProperty] private bool _uptimeMode;
    [ObservableProperty] private bool _bootIndeterminate = true;
    [ObservableProperty] private double _bootPercent;
    [ObservableProperty] private string _bootStatus = "";
    [ObservableProperty] private string _bootPercentText = "…";
    [ObservableProperty] private string _bootDetail = "";
    [ObservableProperty] private string _consoleInput = "";
    [ObservableProperty] private double _ramGb = 8;
    [ObservableProperty] private string _ramText = "";
    [ObservableProperty] private System.Windows.Media.Brush _consoleBackground = System.Windows.Media.Brushes.Black;
    [ObservableProperty] private System.Windows.Media.Brush _consoleForeground = System.Windows.Media.Brushes.White;

    // These panels do not apply to a workshop game, so they stay off.
    public bool ShowMemory => false;
    public bool ShowTowns => false;
    public bool ShowClientLagFix => false;
    public string ConsoleHint => "Type a command, then Send.";

    public event Action? FocusInputRequested;
    public event Action? FullConsoleRequested;
    public event Action? OnlineRequested;
    public event Action<string, int>? ConsoleChanged;

    // ---- loading and state ----

    public void Load()
    {
        // The saved server is read even when it is not installed, since its name and port are only
        // shown once the install check below passes.
        var server = WorkshopFiles.Load(_game.Spec);
        Servers.Clear();
        if (WorkshopFiles.IsInstalled(_game.Spec, server))
            Servers.Add(new WorkshopServerRow { Server = server });
        HasServers = Servers.Count > 0;
        // Null when nothing is installed; StartIfRequested, OpenFirewall and BackupWorld all check
        // for that before acting.
        SelectedServer = Servers.FirstOrDefault();
        StatusTextLine = HasServers
            ? server.ServerName + "  ·  " + _game.Spec.Protocol + " " + server.Port
            : "No " + _game.Spec.Name + " server is installed.";
        AttentionText = HasServers ? "" : "Install the server to start it.";
        ApplyConsoleAppearance();
        // An unset value (null) counts as on; only an explicit false turns the features off.
        SteamFeatures = AppSettings.Load().SteamOnThisPc != false;
        // Keeps the button text and console visibility right when the page reloads while an
        // embedded server is still running.
        RefreshRunning();
    }

    public void ApplyRam()
    {
    }

    public void ApplyConsoleAppearance()
    {
        var settings = AppSettings.Load();
        // An unreadable colour string falls back to black background and white text, through
        // Brush.
        ConsoleBackground = Brush(settings.ConsoleBackColor, System.Windows.Media.Colors.Black);
        ConsoleForeground = Brush(settings.ConsoleTextColor, System.Windows.Media.Colors.White);
    }

    public void ShutdownProcess()
    {
        // The clock stops first so no tick rewrites the uptime while the process is being ended.
        _clock.Stop();
        var process = _process;
        if (process is { HasExited: false })
            try { _process!.Kill(entireProcessTree: true); } catch { }
        // _process is not cleared here; that happens in OnExit once the Exited event is marshalled
        // back.
        RefreshRunning();
    }

    public void StopCollectingHomePlayers()
    {
    }

    public void SendInputNow() => SendInput();

    public string ConsoleLogText()
        => _consoleLines.Count == 0
            ? ""
            : string.Join(Environment.NewLine, _consoleLines) + Environment.NewLine;

    public void StartIfRequested()
    {
        if (SelectedServer?.Server is not { } server || !WorkshopFiles.IsInstalled(_game.Spec, server)) return;
        // The saved launch choice is looked up by a key built from the spec id, install root and
        // server name, so each installed server keeps its own choice.
        if (!LaunchCatalog.ShouldStart(AppSettings.Load(), LaunchCatalog.Key(_game.Spec.Id, server.InstallRoot, server.ServerName))) return;
        // Never starts a second embedded process while one is alive.
        if (_process is { HasExited: false }) return;
        StartProcess();
    }

    /// <summary>
    /// Dispose only releases this Process object; the detached server keeps running and _process is
    /// untouched.
    /// </summary>
    public void StartExternal() => StartProcess(embedded: false).Dispose();

    public Process StartProcess() => StartProcess(embedded: true);

    private Process StartProcess(bool embedded)
    {
        // With no selected row, the spec's saved server is loaded so a start is still possible.
        var server = SelectedServer?.Server ?? WorkshopFiles.Load(_game.Spec);
        var exe = WorkshopFiles.StartExe(_game.Spec, server)
                  ?? throw new FileNotFoundException("Install the server first.");
        // The mod list is rewritten before every launch, embedded or detached.
        WorkshopFiles.WriteModList(_game.Spec, server);
        // Redirecting streams requires UseShellExecute to be false, so the two modes are exact
        // opposites: embedded runs hidden with all three streams redirected, detached runs through
        // the shell in its own window.
        var info = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = WorkshopFiles.Arguments(_game.Spec, server),
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            UseShellExecute = !embedded,
            RedirectStandardOutput = embedded,
            RedirectStandardError = embedded,
            RedirectStandardInput = embedded,
            CreateNoWindow = embedded
        };
        var started = Process.Start(info) ?? throw new InvalidOperationException("The server process did not start.");
        var process = started;
        if (!embedded)
            return process;
        // The panel is reset before any handler is attached, so the first output lines cannot
        // arrive into stale boot state.
        BeginBoot();
        Note("Starting " + server.ServerName + "…");
        // e.Data is null when a stream closes; Note drops null and blank lines.
        process.OutputDataReceived += (_, e) => Note(e.Data);
        process.ErrorDataReceived += (_, e) => Note(e.Data);
        // Without EnableRaisingEvents the Exited event never fires, and OnExit would never clear
        // _process or restart.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => _ui.BeginInvoke(OnExit);
        // Stored before reading begins, so SendLine and the log watcher see the live process as
        // soon as output can flow.
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // ARK writes ShooterGame.log; reading that file shows where the
        // server is without changing anything. The ready line still comes
        // from the console.
        if (_game.Spec.Kind == WorkshopKind.Ark)
            WatchArkLog(server);
        RefreshRunning();
        return process;
    }

    private void WatchArkLog(WorkshopServer server)
    {
        var log = Path.Combine(server.ServerDir, "ShooterGame", "Saved", "Logs", "ShooterGame.log");
        Task.Run(async () =>
        {
            // Byte offset already read; each pass resumes from it so only new lines are noted.
            long position = 0;
            var told = false;
            // The field is reread on every pass, so the loop ends once OnExit clears it or the
            // process exits.
            while (_process is { HasExited: false })
            {
                try
                {
                    if (File.Exists(log))
                    {
                        // FileShare.ReadWrite lets the open succeed while the server still holds
                        // the log open for writing.
                        using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // A file shorter than the saved offset has been replaced or truncated, so
                        // reading restarts from the beginning.
                        if (stream.Length < position) position = 0;
                        stream.Seek(position, SeekOrigin.Begin);
                        using var reader = new StreamReader(stream);
                        string? row;
                        while ((row = reader.ReadLine()) is not null)
                            Note(row);
                        position = stream.Position;
                    }

                    // Once the port is actually held by our process, say so
                    // once; but never while it is down.
                    if (!told)
                    {
                        // One local copy is used for both the exit check and the Id, so the two
                        // refer to the same process.
                        var check = _process;
                        if (check is { HasExited: false } && UdpOwned(check.Id, server.Port))
                        {
                            told = true;
                            Note("Listening on UDP " + server.Port + ".");
                        }
                    }
                }
                catch { }
                // Any file or netstat failure is swallowed and simply retried on the next
                // one-second pass.
                await Task.Delay(1000);
            }
        });
    }

    // True when this process owns the port. Without the owner check a second
    // server on another port would claim an answer it did not give.
    private static bool UdpOwned(int pid, int port)
    {
        try
        {
            using var probe = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netstat.exe",
                    Arguments = "-ano -p udp",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            probe.Start();
            var text = probe.StandardOutput.ReadToEnd();
            // Output has already been read to its end, so this wait only covers the process
            // closing.
            probe.WaitForExit(5000);
            foreach (var row in text.Split('\n'))
            {
                var parts = row.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || !parts[0].Equals("UDP", StringComparison.OrdinalIgnoreCase)) continue;
                if (!int.TryParse(parts[^1], out var owner) || owner != pid) continue;
                var at = parts[1].LastIndexOf(':');
                if (at >= 0 && int.TryParse(parts[1][(at + 1)..], out var local) && local == port)
                    return true;
            }
        }
        catch
        {
            // A failure to run or read netstat counts as not owned, so the listening note waits
            // for a later pass.
            return false;
        }
        return false;
    }

    /// <summary>
    /// Runs on the UI thread through the Exited handler's BeginInvoke.
    /// </summary>
    private void OnExit()
    {
        Note("Server process ended.");
        // The restart flag is read and cleared before StartProcess, so the new run does not
        // inherit it.
        var restart = _restartWhenStopped;
        _restartWhenStopped = false;
        // Cleared before EndBoot and RefreshRunning so both see the server as stopped, and before
        // any restart so StartProcess can assign the new process.
        _process?.Dispose();
        _process = null;
        EndBoot();
        RefreshRunning();
        if (restart) StartProcess();
    }

    // ---- the status panel ----

    private void BeginBoot()
    {
        // Only a provisional start time; Note overwrites it when the ready line arrives.
        _startedUtc = DateTime.UtcNow;
        _uptime = false;
        UptimeMode = false;
        BootVisible = true;
        BootIndeterminate = true;
        BootPercent = 0;
        BootPercentText = "…";
        BootStatus = "Starting the server";
        BootDetail = "";
        // The clock runs from launch, but its tick writes nothing until _uptime is set.
        _clock.Start();
    }

    private void EndBoot()
    {
        _clock.Stop();
        // A server that reached its ready line just hides the panel on exit; one that never did
        // leaves the panel up with the stopped message.
        if (_uptime)
        {
            BootVisible = false;
            return;
        }
        BootVisible = true;
        BootIndeterminate = false;
        BootStatus = "Server stopped";
        BootDetail = "The process ended before the ready line.";
    }

    private void Note(string? line)
    {
        // Blank lines are neither queued nor checked for the ready line.
        if (string.IsNullOrWhiteSpace(line)) return;
        _ui.BeginInvoke(() =>
        {
            _consoleLines.Enqueue(line);
            while (_consoleLines.Count > 2000) _consoleLines.Dequeue();
            // A case-insensitive substring match; the _uptime guard means only the first matching
            // line switches modes.
            if (!_uptime && line.Contains(_game.Spec.ReadyLine, StringComparison.OrdinalIgnoreCase))
            {
                _uptime = true;
                UptimeMode = true;
                _startedUtc = DateTime.UtcNow;
                BootIndeterminate = false;
                BootPercent = 100;
                BootPercentText = "";
                BootDetail = "";
                BootStatus = "Up 0:00:00";
            }
            ConsoleChanged?.Invoke(line + Environment.NewLine, 0);
            // Refreshing on every line keeps IsRunning and the button text current as output
            // arrives.
            RefreshRunning();
        });
    }

    private void RefreshRunning()
    {
        var process = _process;
        // Reflects only the embedded process; a detached server never makes this true.
        IsRunning = process is { HasExited: false };
        StartButtonText = IsRunning ? "Stop server" : "Start server";
        // The console shows when the embedded-console setting is on or while a server runs here.
        ConsoleVisible = AppSettings.Load().UseEmbeddedConsole || IsRunning;
    }

    // ---- commands ----

    [RelayCommand]
    private void ToggleServer()
    {
        if (IsRunning) StopServer();
        else StartProcess();
    }

    [RelayCommand]
    private void Stop() => StopServer();

    [RelayCommand]
    private void Restart()
    {
        // OnExit reads this flag when the process ends and launches a fresh one. It is set after
        // StopServer, which clears it for a plain stop.
        var running = _process is { HasExited: false };
        StopServer();
        _restartWhenStopped = running;
    }

    [RelayCommand]
    private void SaveWorld() => SendLine(_game.Spec.SaveLine);

    [RelayCommand]
    private void SendInput() => SendLine(ConsoleInput);

    [RelayCommand]
    private void OpenFullConsole() => FullConsoleRequested?.Invoke();

    [RelayCommand]
    private void OpenCommandList() => Host()?.ShowCommands();

    [RelayCommand]
    private void ShowOnline()
    {
        OnlineRequested?.Invoke();
        // SendLine clears ConsoleInput whatever it sends, so any half-typed input is discarded
        // here too; an empty players line sends nothing.
        SendLine(_game.Spec.PlayersLine);
    }

    [RelayCommand]
    private void OpenServerSettings() => Host()?.ShowWorkshopSettings(_game);

    [RelayCommand]
    private void OpenMods() => Host()?.ShowWorkshopMods(_game);

    [RelayCommand]
    private void OpenClientMods()
    {
        MessageBox.Show(Host(),
            _game.Spec.Name + " does not keep a separate client-mod copy in Solvirel. " +
            "Players download the workshop list from the server.",
            "Client mods", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void OpenSpawns() => MessageBox.Show(Host(),
        _game.Spec.Name + " has no starting-towns list.", "Starting towns",
        MessageBoxButton.OK, MessageBoxImage.Information);

    [RelayCommand]
    private void ResetRam()
    {
        // No RAM page on this console, so there is nothing to reset to.
    }

    [RelayCommand]
    private void OpenFolder()
    {
        var root = SelectedServer?.Server.InstallRoot;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        // Opening the folder through the shell shows it in the system file browser; nothing
        // happens if the root is blank or missing.
        Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        if (SelectedServer?.Server is not { } server || !WorkshopFiles.IsInstalled(_game.Spec, server))
        {
            MessageBox.Show(Host(), "Install the server first.", "Firewall",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        WorkshopFiles.OpenFirewall(_game.Spec, server);
    }

    [RelayCommand]
    private void ImportServer()
    {
        var path = ShellDialogs.PickFolder(Host(), "Choose the " + _game.Spec.Name + " server folder");
        if (string.IsNullOrWhiteSpace(path)) return;
        // Accept the folder that holds the server, or its server subfolder.
        var server = WorkshopFiles.Load(_game.Spec);
        // Choosing a folder that holds a "server" subfolder keeps it as the root; choosing
        // anything else treats it as that subfolder and takes its parent, so picking Games\X or
        // Games\X\server both give Games\X.
        server.InstallRoot = Directory.Exists(Path.Combine(path, "server"))
            ? path
            : Path.GetDirectoryName(path) ?? path;
        if (!WorkshopFiles.IsInstalled(_game.Spec, server))
        {
            MessageBox.Show(Host(), "That folder does not contain the start file.", "Import",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The server is saved only after the install check passes, and Load then rebuilds the row
        // and status text from what was saved.
        WorkshopFiles.Save(_game.Spec, server);
        Load();
    }

    [RelayCommand]
    private void BackupWorld()
    {
        if (SelectedServer?.Server is not { } server || !WorkshopFiles.IsInstalled(_game.Spec, server))
        {
            MessageBox.Show(Host(), "Install the server first.", "Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (IsRunning)
        {
            // Copying a save the server is writing produces a copy of whatever
            // happened to be mid-write, not a save.
            MessageBox.Show(Host(), "Stop the server before copying the save.", "Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var save = Path.Combine(server.ServerDir, _game.Spec.SaveFolder);
        if (!Directory.Exists(save))
        {
            MessageBox.Show(Host(), "No save folder yet: " + save, "Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Named by local time to the minute, so two backups in the same minute share a folder and
        // the later copy overwrites the earlier files.
        var dest = Path.Combine(server.InstallRoot, "backups", DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        CopyTree(save, Path.Combine(dest, "save"));
        // The settings file, when present, is copied beside the save folder under a fixed name.
        if (File.Exists(server.SettingsPath))
            File.Copy(server.SettingsPath, Path.Combine(dest, "solvirel-server.json"), overwrite: true);
        MessageBox.Show(Host(), "Backed up to\r\n" + dest, "Backup",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- process control ----

    private void StopServer()
    {
        var process = _process;
        // Quietly does nothing when no embedded server is running.
        if (process is null || process.HasExited) return;
        _restartWhenStopped = false;
        // Games whose spec has no quit line get no polite request, only the kill after the wait.
        if (_game.Spec.QuitLine.Length > 0)
            SendLine(_game.Spec.QuitLine);
        // Give the quit line time to work, then end the whole process tree.
        Task.Run(() =>
        {
            // The 20-second wait runs on a pool thread so the UI stays responsive; the Exited
            // event, not this task, drives OnExit.
            if (Wait(process, 20000)) return;
            try { process.Kill(entireProcessTree: true); } catch { }
        });
    }

    private static bool Wait(Process process, int milliseconds)
    {
        try
        {
            // True when the process exited within the given time, false when the time ran out
            // first.
            return process.WaitForExit(milliseconds);
        }
        catch
        {
            // WaitForExit can fail where the process is already gone.
            return process.HasExited;
        }
    }

    private void SendLine(string line)
    {
        // Null is treated as empty, and surrounding whitespace is dropped before sending.
        line = (line ?? "").Trim();
        // The input box is cleared even when nothing is sent, so an empty or rejected line leaves
        // it blank.
        ConsoleInput = "";
        if (line.Length == 0) return;
        var process = _process;
        if (process is null || process.HasExited)
        {
            Note("The server is not running.");
            return;
        }
        try
        {
            // WriteLine is used so the server receives a complete line; any write failure is shown
            // as a console line instead of being thrown.
            _process!.StandardInput.WriteLine(line);
            Note("> " + line);
        }
        catch (Exception ex)
        {
            Note(ex.Message);
        }
    }

    /// <summary>
    /// Null when there is no application or the main window is not a MainWindow.
    /// </summary>
    private static MainWindow? Host() => Application.Current?.MainWindow as MainWindow;

    /// <summary>
    /// Recursive copy that creates every folder, including empty ones, and overwrites files that
    /// already exist at the destination.
    /// </summary>
    private static void CopyTree(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var folder in Directory.EnumerateDirectories(source))
            CopyTree(folder, Path.Combine(dest, Path.GetFileName(folder)));
    }

    private static System.Windows.Media.Brush Brush(string html, System.Windows.Media.Color fallback)
    {
        try
        {
            // ColorConverter accepts forms such as "#RRGGBB" or named colours; anything it cannot
            // parse throws and lands in the fallback branch.
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(html));
            // Freezing makes the brush immutable so it can be shared and used from other threads.
            brush.Freeze();
            return brush;
        }
        catch
        {
            var brush = new System.Windows.Media.SolidColorBrush(fallback);
            brush.Freeze();
            return brush;
        }
    }

    private static IReadOnlyList<ConsoleCommand> BuildCommands(WorkshopSpec spec)
    {
        // Yields at most three commands, in the order Quit, Save, Players; Syntax and Template
        // both hold the raw console line.
        var list = new List<ConsoleCommand>();

        // A console command appears only where one was written down for the
        // game in question. No command is sent for a game that takes none.
        void Add(string name, string description, string line)
        {
            if (line.Length == 0) return;
            list.Add(new ConsoleCommand
            {
                Category = "Server",
                Name = name,
                Description = description,
                Syntax = line,
                Template = line
            });
        }

        Add("Quit", "Ask the server to stop.", spec.QuitLine);
        Add("Save", "Save the world, when this game's console accepts it.", spec.SaveLine);
        Add("Players", "Ask who is online, when this game's console accepts it.", spec.PlayersLine);
        return list;
    }
}
