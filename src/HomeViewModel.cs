/*
 * Runs the home screen: it loads the installed servers, keeps the chosen server's RAM and status
 * line current, and starts, restarts or kills one server process attached to this window. Process
 * output arrives on background threads through AppendConsole. That method queues the lines and
 * schedules one FlushConsole at a time on the UI dispatcher. The flush trims the console buffer,
 * publishes text through ConsoleChanged, feeds boot progress and collects player names. A
 * one-second timer repaints the boot caption, which turns into an uptime counter once progress
 * reaches 100. Other pages open by raising events, and one-shot flags are read back through the
 * Consume methods.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using System.Threading;

namespace DorroZo;

public partial class HomeViewModel : ObservableObject, IHomeScreen
{
	/// <summary>
	/// This is captured on the thread that builds the object, so the view model must be created on
	/// the UI thread; process callbacks post work back through it.
	/// </summary>
	private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
	/// <summary>
	/// This runs from BeginBootProgress until EndBoot or ShutdownProcess stops it, and each tick
	/// repaints the elapsed time or the uptime.
	/// </summary>
	private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// This holds the names from the last players reply and is filled only while a home request is
	/// open; it is cleared on each new request and when the process exits.
	/// </summary>
	private readonly ObservableCollection<string> _online = [];

	/// <summary>
	/// This stays set after the process exits, so liveness checks test HasExited as well as null.
	/// </summary>
	private Process? _process;
	private ServerBootProgress? _boot;
	private CommandsViewModel? _commands;
	/// <summary>
	/// This is true while LoadServers rebuilds the list, so the selection handler neither saves
	/// settings nor refreshes halfway through.
	/// </summary>
	private bool _suspend;
	/// <summary>
	/// This is true while ShowSelected loads RAM from disk, so the value read is not written back
	/// or echoed into RamText twice.
	/// </summary>
	private bool _ramLoading;
	/// <summary>
	/// RestartServer sets this, and OnProcessExited clears it and starts the server again once the
	/// quit command has ended the process.
	/// </summary>
	private bool _restartWhenStopped;
	/// <summary>
	/// Each collection window is open only while its flag is set and the current UTC time is at or
	/// before its deadline.
	/// </summary>
	private bool _collectPlayers;
	private bool _collectHomePlayers;
	private DateTime _collectPlayersUntil;
	private DateTime _collectHomePlayersUntil;
	/// <summary>
	/// Until a players reply has been seen, UpdateStatus shows "Players —" instead of a count.
	/// </summary>
	private bool _playersKnown;
	/// <summary>
	/// _tracked means a progress line has given a percent, _uptime means progress reached 100, and
	/// _freezeDetail keeps the failure text from being overwritten with elapsed time.
	/// </summary>
	private bool _tracked;
	private bool _uptime;
	private bool _freezeDetail;
	private DateTime _startedUtc;
	/// <summary>
	/// This holds 0 or 1 and is swapped atomically, so at most one FlushConsole is queued on the
	/// dispatcher.
	/// </summary>
	private int _consoleFlushQueued;
	private bool _editorOpened;
	private bool _modsOpened;
	private bool _spawnsOpened;
	// Set when the user agrees to install: the setup page then stands in for the screen asked for.
	private bool _installAsked;
	private CommandsViewModel? _commandPage;
	private string _statusText = "";
	private string _detailText = "";
	/// <summary>
	/// Only the UI thread touches _consoleLines. _consolePending is filled from process threads and
	/// guarded by a lock on itself.
	/// </summary>
	private readonly Queue<string> _consoleLines = [];
	private readonly Queue<string> _consolePending = [];
	private int _maxConsoleLines = 25;

	public ObservableCollection<KnownServer> Servers { get; } = [];

	[ObservableProperty]
	private KnownServer? _selectedServer;

	[ObservableProperty]
	private bool _hasServers;

	[ObservableProperty]
	private string _startButtonText = "Start server";

	[ObservableProperty]
	private bool _isRunning;

	[ObservableProperty]
	private string _statusTextLine = "No server";

	[ObservableProperty]
	private string _attentionText = "";

	[ObservableProperty]
	private double _ramGb = 4;

	[ObservableProperty]
	private string _ramText = "Server RAM   4 GB";

	[ObservableProperty]
	private string _consoleInput = "";

	[ObservableProperty]
	private bool _consoleVisible = true;

	[ObservableProperty]
	private Brush _consoleBackground = Brushes.Black;

	[ObservableProperty]
	private Brush _consoleForeground = Brushes.White;

	[ObservableProperty]
	private bool _bootVisible;

	[ObservableProperty]
	private bool _bootIndeterminate = true;

	[ObservableProperty]
	private bool _uptimeMode;

	[ObservableProperty]
	private double _bootPercent;

	[ObservableProperty]
	private string _bootStatus = "";

	[ObservableProperty]
	private string _bootPercentText = "…";

	[ObservableProperty]
	private string _bootDetail = "";

	[ObservableProperty]
	private string _onlineStatus = "";

	[ObservableProperty]
	private bool _steamFeatures = true;

	[ObservableProperty]
	private bool _showMemory;

	public HomeViewModel()
	{
		_clock.Tick += (_, _) => PaintCaption();
		ReadConsoleLimit();
	}

	public ObservableCollection<string> Online => _online;

	public System.Windows.Forms.IWin32Window? Owner { get; set; }

	public event Action? FocusInputRequested;

	public void FocusConsole() => FocusInputRequested?.Invoke();
	public event Action? FullConsoleRequested;

	public event Action? OnlineRequested;

	public event Action<string, string?>? EditorRequested;

	public event Action<string, string?>? ModsRequested;

	public event Action? ClientModsRequested;

	public event Action<string?>? InstallersRequested;

	public event Action<string>? SpawnsRequested;

	public event Action? CommandsRequested;

	public event Action? InstallRequested;

	public event Action? ConsoleLineReady;

	public event Action<string, int>? ConsoleChanged;

	public bool ShowTowns => true;

	public bool ShowClientLagFix => SteamFeatures;

	public string ConsoleHint => "Type a command, then Send. quit stops the server.";

	public void SendInputNow() => SendInput();

	/// <summary>
	/// Rebuilds the list and restores the saved choice by server name and install root, both
	/// compared without case. If there is no match, the first server is chosen. Because _suspend
	/// blocks the selection handler, ShowSelected is called explicitly afterwards.
	/// </summary>
	public void LoadServers()
	{
		AppSettings saved = AppSettings.Load();
		if (saved.StartWithWindows)
		{
			AppSettings.SetWindowsStartup(true);
		}
		_suspend = true;
		Servers.Clear();
		foreach (KnownServer server in ServerFiles.ListInstalled())
		{
			Servers.Add(server);
		}

		HasServers = Servers.Count > 0;
		ShowMemory = HasServers;
		SelectedServer = Servers.FirstOrDefault(server =>
			server.State.ServerName.Equals(saved.ServerName, StringComparison.OrdinalIgnoreCase) &&
			server.State.InstallRoot.Equals(saved.InstallRoot, StringComparison.OrdinalIgnoreCase)) ??
			Servers.FirstOrDefault();
		_suspend = false;
		ShowSelected();
		ApplyConsoleAppearance();
		ApplySteamChoice();
	}

	/// <summary>
	/// Only an explicit false turns the features off; an unset value counts as on.
	/// </summary>
	public void ApplySteamChoice() => SteamFeatures = AppSettings.Load().SteamOnThisPc != false;

	/// <summary>
	/// Settings are reloaded on every call. RefreshRunning runs before visibility is set, so the
	/// console stays visible while a process runs even when the embedded console is switched off.
	/// </summary>
	public void ApplyConsoleAppearance()
	{
		AppSettings saved = AppSettings.Load();
		ConsoleBackground = BrushFrom(saved.ConsoleBackColor, Colors.Black);
		ConsoleForeground = BrushFrom(saved.ConsoleTextColor, Colors.White);
		ReadConsoleLimit(saved.ConsoleMaxLines);
		TrimConsole();
		RefreshRunning();
		ConsoleVisible = saved.UseEmbeddedConsole || IsRunning;
	}

	[RelayCommand]
	private void ResetRam()
	{
		RamGb = 4;
		ApplyRam();
	}

	/// <summary>
	/// Rounds the slider, stores the value on the server state, patches the memory setting and
	/// saves; for example, 5.6 gives 6. On failure a warning is shown, but MemoryGb already holds
	/// the new value.
	/// </summary>
	public void ApplyRam()
	{
		if (_ramLoading) return;
		KnownServer? server = SelectedServer;
		if (server == null) return;

		int gb = (int)Math.Round(RamGb);
		server.State.MemoryGb = gb;
		try
		{
			// The progress reporter discards every message.
			new ServerInstaller().PatchMemory(server.State, new Progress<string>(_ => { }));
			ServerInstaller.Save(server.State);
			RamText = "Server RAM   " + gb + " GB";
			if (IsRunning)
			{
				RamText += "   (next start)";
			}
		}
		catch (Exception ex)
		{
			Ask(ex.Message, "Could not set RAM", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Kills the whole process tree when the process is still alive and ignores any error from the
	/// kill.
	/// </summary>
	public void ShutdownProcess()
	{
		_clock.Stop();
		if (_process is { HasExited: false })
		{
			try
			{
				_process.Kill(entireProcessTree: true);
			}
			catch { }
		}
	}

	/// <summary>
	/// Fills the console and boot panel with fixed sample values without starting a process.
	/// </summary>
	public void SeedPreview()
	{
		_consoleLines.Clear();
		_consoleLines.Enqueue("Starting preview…");
		_consoleLines.Enqueue("LOG  : General> version=41.78.19");
		_consoleLines.Enqueue("LOG  : General> Loading networking libraries...");
		TrimConsole();
		BootVisible = true;
		UptimeMode = false;
		BootIndeterminate = false;
		BootPercent = 44;
		BootPercentText = "44.0%";
		BootStatus = "Starting server systems";
		BootDetail = "elapsed 0:12";
		StatusTextLine = "Stopped    ·    Players —    ·    preview";
		AttentionText = "";
		ConsoleVisible = true;
	}

	public void SeedUptimePreview()
	{
		BootVisible = true;
		UptimeMode = true;
		BootIndeterminate = false;
		BootStatus = "0 days  0 hours  12 minutes  4 seconds";
		BootDetail = "";
		BootPercentText = "";
	}

	[RelayCommand]
	private void ToggleServer()
	{
		if (IsRunning)
		{
			StopServer();
			return;
		}
		if (!EnsureInstalled("start it")) return;
		StartSelected();
	}

	[RelayCommand]
	private void OpenFolder()
	{
		if (!EnsureInstalled("open the server folder")) return;
		KnownServer? server = SelectedServer;
		if (server == null) return;
		// Uses the server folder when it exists, otherwise the install root; the shell then opens
		// that folder.
		string path = Directory.Exists(server.State.ServerDir)
			? server.State.ServerDir
			: server.State.InstallRoot;
		if (!Directory.Exists(path))
		{
			Ask("That folder is not on this PC:\r\n" + path, "Could not open folder", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
	}

	[RelayCommand]
	private void OpenFirewall()
	{
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			Ask("Install the server first.", "Firewall");
			return;
		}

		try
		{
			ServerInstaller.OpenFirewall(server.State);
		}
		catch (Exception ex)
		{
			Ask(ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	[RelayCommand]
	private void OpenGameplay() => OpenEditor("Gameplay rules");

	[RelayCommand]
	private void OpenServerSettings() => OpenEditor(null);

	[RelayCommand]
	private void OpenMods()
	{
		if (!EnsureInstalled("add mods")) return;
		// A false result means a message was already shown to the user.
		if (!TrySelectedIni(out string? ini)) return;
		ini ??= PickConfig("Manage mods");
		if (ini == null) return;
		_modsOpened = true;
		ModsRequested?.Invoke(ini, SelectedServer?.State.ServerDir);
	}

	/// <summary>
	/// Returns the flag and clears it, so a second call returns false until the next open.
	/// </summary>
	public bool ConsumeModsOpen()
	{
		bool open = _modsOpened || _installAsked;
		_modsOpened = _installAsked = false;
		return open;
	}

	[RelayCommand]
	private void OpenClientMods() => ClientModsRequested?.Invoke();

	[RelayCommand]
	private void OpenInstallers() => InstallersRequested?.Invoke(SelectedServer?.State.ServerDir);

	[RelayCommand]
	private void OpenSpawns()
	{
		if (!EnsureInstalled("change starting towns")) return;
		if (!TrySelectedIni(out string? ini)) return;
		ini ??= PickConfig("Edit starting towns");
		if (ini == null) return;
		_spawnsOpened = true;
		SpawnsRequested?.Invoke(ini);
	}

	public bool ConsumeSpawnsOpen()
	{
		bool open = _spawnsOpened || _installAsked;
		_spawnsOpened = _installAsked = false;
		return open;
	}

	/// <summary>
	/// The page is created once, but Accept is rewired on every get so chosen commands always
	/// return to this view model.
	/// </summary>
	public CommandsViewModel CommandPage
	{
		get
		{
			_commandPage ??= new CommandsViewModel();
			_commandPage.Accept = ApplyChosenCommand;
			return _commandPage;
		}
	}

	[RelayCommand]
	private void RunInstall() => InstallRequested?.Invoke();

	[RelayCommand]
	private void ImportServer()
	{
		Window? owner = Application.Current?.MainWindow;
		if (owner != null && ShellDialogs.Import(owner))
		{
			LoadServers();
		}
	}

	[RelayCommand]
	private void UninstallServer()
	{
		Window? owner = Application.Current?.MainWindow;
		if (owner != null && ShellDialogs.Uninstall(owner, SelectedServer?.State, null))
		{
			LoadServers();
		}
	}

	/// <summary>
	/// The running state is passed so the dialog knows the server is live. UpdateStatus then
	/// rechecks the files on disk that feed the attention text.
	/// </summary>
	[RelayCommand]
	private void BackupWorld()
	{
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			EnsureInstalled("back up the world");
			return;
		}

		Window? owner = Application.Current?.MainWindow;
		if (owner != null)
		{
			ShellDialogs.Backup(owner, server.State, IsRunning);
		}
		UpdateStatus();
	}

	[RelayCommand]
	private void ShowOnline()
	{
		if (SelectedServer == null)
		{
			EnsureInstalled("see who's online");
			return;
		}

		if (!IsRunning)
		{
			Ask("The server is stopped. Start it to see who is online.", "Who's online");
			return;
		}

		// The list is cleared and an eight-second window opens before the players command goes
		// out, so NotePlayer fills _online from the reply.
		_online.Clear();
		_playersKnown = false;
		_collectHomePlayers = true;
		_collectHomePlayersUntil = DateTime.UtcNow.AddSeconds(8);
		OnlineStatus = "Asking the server…";
		SendLine(ProjectZomboidProfile.Instance.Console.PlayersCommand);
		OnlineRequested?.Invoke();
	}

	public void StopCollectingHomePlayers() => _collectHomePlayers = false;

	[RelayCommand]
	private void SendInput()
	{
		string line = ConsoleInput;
		ConsoleInput = "";
		SendLine(line);
	}

	/// <summary>
	/// This opens a six-second window in which player names from the reply are passed to the
	/// command page.
	/// </summary>
	public void PrepareCommandList()
	{
		_commands = CommandPage;
		_collectPlayers = true;
		_collectPlayersUntil = DateTime.UtcNow.AddSeconds(6);
		if (IsRunning)
		{
			SendLine(ProjectZomboidProfile.Instance.Console.PlayersCommand);
		}
		else
		{
			AppendConsole("The server is not running, so player names cannot be listed.");
		}
	}

	[RelayCommand]
	private void OpenCommandList()
	{
		PrepareCommandList();
		CommandsRequested?.Invoke();
	}

	/// <summary>
	/// With sendNow the line goes straight to the server. Otherwise it is put in the input box, and
	/// the view is told to show it and focus the input.
	/// </summary>
	private void ApplyChosenCommand(string line, bool sendNow)
	{
		if (sendNow)
		{
			SendLine(line);
			return;
		}

		ConsoleInput = line;
		ConsoleLineReady?.Invoke();
		FocusInputRequested?.Invoke();
	}

	[RelayCommand]
	private void SaveWorld() => SendLine(ProjectZomboidProfile.Instance.Console.SaveCommand);

	[RelayCommand]
	private void Stop() => StopServer();

	[RelayCommand]
	private void Restart() => RestartServer();

	[RelayCommand]
	private void OpenFullConsole()
	{
		if (!IsRunning)
		{
			AppendConsole("Start the server in this window before opening the full console.");
			return;
		}
		FullConsoleRequested?.Invoke();
	}

	[RelayCommand]
	private void AskPlayers() => SendLine(ProjectZomboidProfile.Instance.Console.PlayersCommand);

	[RelayCommand]
	private void QuitServer() => SendLine(ProjectZomboidProfile.Instance.Console.QuitCommand);

	/// <summary>
	/// With an AutoStartServers list, the keys are tried in order and the first key that matches an
	/// installed server wins. Without a list, the first server that ShouldStart accepts is started.
	/// Keys come from a fixed id, the install root and the server name, and are compared without
	/// case.
	/// </summary>
	public void StartIfRequested()
	{
		AppSettings settings = AppSettings.Load();
		if (!settings.StartServerOnLaunch)
		{
			return;
		}

		KnownServer? server = null;
		if (settings.AutoStartServers != null)
		{
			foreach (string key in settings.AutoStartServers)
			{
				server = Servers.FirstOrDefault(server => LaunchCatalog.Key("project-zomboid", server.State.InstallRoot, server.State.ServerName)
					.Equals(key, StringComparison.OrdinalIgnoreCase));
				if (server != null)
				{
					break;
				}
			}
		}
		else
		{
			server = Servers.FirstOrDefault(server => LaunchCatalog.ShouldStart(settings,
				LaunchCatalog.Key("project-zomboid", server.State.InstallRoot, server.State.ServerName)));
		}
		if (server == null)
		{
			return;
		}

		SelectedServer = server;
		StartSelected();
	}

	/// <summary>
	/// A null tab opens the server settings; any other value names the tab to open.
	/// </summary>
	private void OpenEditor(string? tab)
	{
		if (!EnsureInstalled(tab == null ? "change server settings" : "change gameplay rules")) return;
		if (!TrySelectedIni(out string? ini)) return;
		ini ??= PickConfig(tab == null ? "Edit this server" : "Edit gameplay rules");
		if (ini == null) return;
		_editorOpened = true;
		EditorRequested?.Invoke(ini, tab);
	}

	public bool ConsumeEditorOpen()
	{
		bool open = _editorOpened || _installAsked;
		_editorOpened = _installAsked = false;
		return open;
	}

	/// <summary>
	/// Returns false even when the user agrees to install, so the caller stops; the install itself
	/// goes through InstallRequested.
	/// </summary>
	private bool EnsureInstalled(string action)
	{
		_installAsked = false;
		if (SelectedServer != null)
		{
			return true;
		}

		var choice = Ask(
			"No server is installed.\r\n\r\nInstall one now so you can " + action + "?",
			"Install a server", MessageBoxButton.YesNo);
		if (choice == MessageBoxResult.Yes)
		{
			_installAsked = true;
			RunInstall();
		}
		return false;
	}

	private string? PickConfig(string okText)
	{
		Window? owner = Application.Current?.MainWindow;
		return owner == null ? null : ShellDialogs.PickConfig(owner, okText);
	}

	/// <summary>
	/// When no server is selected this returns true with a null path. When the settings file does
	/// not exist yet, it shows a message and returns false.
	/// </summary>
	private bool TrySelectedIni(out string? ini)
	{
		ini = null;
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			return true;
		}

		if (!File.Exists(server.State.IniPath))
		{
			Ask("This server has not written its settings yet. Start it once, set the admin password, type quit, then edit.", "No settings file");
			return false;
		}
		ini = server.State.IniPath;
		return true;
	}

	/// <summary>
	/// RAM read from disk is clamped to 2 to 32 GB, so a batch file saying -Xmx48g shows 32;
	/// _ramLoading keeps the load from patching files.
	/// </summary>
	private void ShowSelected()
	{
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			UpdateStatus();
			return;
		}

		int memory = ReadMemoryGb(server.State);
		_ramLoading = true;
		RamGb = Math.Clamp(memory, 2, 32);
		_ramLoading = false;
		RamText = "Server RAM   " + (int)Math.Round(RamGb) + " GB";
		UpdateStatus();
	}

	/// <summary>
	/// Refuses to start while a live process exists. With the embedded console off, it launches
	/// externally and returns without tracking anything. Boot progress begins before the launch so
	/// the earliest output lines are tracked.
	/// </summary>
	private void StartSelected()
	{
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			return;
		}

		if (_process is { HasExited: false })
		{
			AppendConsole("A server is already running in this window. Stop it before starting another.");
			return;
		}

		if (!AppSettings.Load().UseEmbeddedConsole)
		{
			try
			{
				ProjectZomboidProfile.Instance.Launch.StartExternal();
			}
			catch (Exception ex)
			{
				Ask(ex.Message, "Could not start", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return;
		}

		try
		{
			BeginBootProgress();
			AppendConsole("Starting " + server.State.ServerName + "…");
			Process process = ProjectZomboidProfile.Instance.Launch.StartAttached();
			_process?.Dispose();
			_process = process;
			ServerSession.Running = true;
			// These handlers run on background threads, which is why AppendConsole only queues and
			// never touches UI state directly.
			process.OutputDataReceived += (_, e) => AppendConsole(e.Data);
			process.ErrorDataReceived += (_, e) => AppendConsole(e.Data);
			process.Exited += (_, _) =>
			{
				ServerSession.Running = false;
				AppendConsole("Server process ended.");
				// The exit handling is posted to the UI thread because it changes bound properties
				// and may start a new process.
				_ui.BeginInvoke(OnProcessExited);
			};
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// This refreshes IsRunning and the button text now that a live process exists.
			ApplyConsoleAppearance();
		}
		catch (Exception ex)
		{
			// EndBoot(true) hides the panel and stops the clock after a failed launch.
			EndBoot(true);
			Ask(ex.Message, "Could not start", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Without a pending restart, EndBoot(false) leaves a "Server stopped" note unless the boot had
	/// already finished.
	/// </summary>
	private void OnProcessExited()
	{
		_playersKnown = false;
		_online.Clear();
		ApplyConsoleAppearance();
		if (!_restartWhenStopped)
		{
			EndBoot(false);
			return;
		}

		_restartWhenStopped = false;
		AppendConsole("Starting the server again…");
		StartSelected();
	}

	/// <summary>
	/// Kills the process tree at once instead of sending the quit command.
	/// </summary>
	private void StopServer()
	{
		if (_process == null || _process.HasExited)
		{
			AppendConsole("The server is not running.");
			return;
		}

		try
		{
			_restartWhenStopped = false;
			_process.Kill(entireProcessTree: true);
			ServerSession.Running = false;
			AppendConsole("Stopped the server.");
		}
		catch (Exception ex)
		{
			AppendConsole(ex.Message);
		}
	}

	/// <summary>
	/// Sends the quit command and flags a restart, and OnProcessExited starts the server again when
	/// the process ends. With no live process it simply starts one.
	/// </summary>
	private void RestartServer()
	{
		if (_process == null || _process.HasExited)
		{
			StartSelected();
			return;
		}

		_restartWhenStopped = true;
		AppendConsole("Saving and stopping so the server can start again…");
		SendLine(ProjectZomboidProfile.Instance.Console.QuitCommand);
	}

	private void SendLine(string line)
	{
		if (_process == null || _process.HasExited)
		{
			AppendConsole("The server is not running.");
			return;
		}

		try
		{
			string prepared = ProjectZomboidProfile.Instance.Console.Prepare(line);
			ProjectZomboidProfile.Instance.Console.Send(_process, prepared);
			// The echo is prefixed with "> ", and NotePlayer skips lines that start with '>', so
			// echoed commands are never read as player names.
			AppendConsole("> " + prepared);
		}
		catch (Exception ex)
		{
			AppendConsole(ex.Message);
		}
	}

	/// <summary>
	/// Safe to call from any thread. Null lines from the data events are dropped. When the exchange
	/// returns 1, a flush is already queued, so the line is only enqueued.
	/// </summary>
	private void AppendConsole(string? line)
	{
		if (line == null) return;
		lock (_consolePending) _consolePending.Enqueue(line);
		if (Interlocked.Exchange(ref _consoleFlushQueued, 1) == 1) return;
		_ui.BeginInvoke(DispatcherPriority.Background, FlushConsole);
	}

	/// <summary>
	/// Drains the pending lines under the lock, then appends each line and runs boot tracking and
	/// player parsing on it; only the last progress hit in a batch is applied.
	/// </summary>
	private void FlushConsole()
	{
		List<string> batch;
		lock (_consolePending)
		{
			batch = new List<string>(_consolePending.Count);
			while (_consolePending.Count > 0) batch.Add(_consolePending.Dequeue());
		}

		string? boot = null;
		double bootPercent = 0;
		string? bootDetail = null;
		int oldCount = _consoleLines.Count;
		foreach (string line in batch)
		{
			_consoleLines.Enqueue(line);
			if (_boot != null && BootVisible &&
				_boot.Observe(line, out string status, out double percent, out string detail))
			{
				boot = status;
				bootPercent = percent;
				bootDetail = detail;
			}
			NotePlayer(line);
		}

		// For example, with a limit of 25, 24 lines held and 3 new lines, the count is 27, so 2
		// old lines are dropped and the view is told to append 3 and remove 2.
		int dropped = Math.Max(0, _consoleLines.Count - _maxConsoleLines);
		while (_consoleLines.Count > _maxConsoleLines) _consoleLines.Dequeue();
		// The whole text is resent when the batch alone fills the buffer or the console was empty,
		// because an append would not match the view.
		if (batch.Count >= _maxConsoleLines || oldCount == 0)
		{
			PublishConsole(ConsoleLogText(), true);
		}
		else
		{
			PublishConsole(string.Join(Environment.NewLine, batch) + Environment.NewLine, false, dropped);
		}
		if (boot != null) ApplyBoot(boot, bootPercent, bootDetail ?? "");
		// The flag is reset before the pending queue is rechecked, and the requeue uses a
		// compare-exchange. A line enqueued in between is therefore picked up by this requeue or
		// by the producer's own schedule, and never by both.
		Interlocked.Exchange(ref _consoleFlushQueued, 0);

		bool again;
		lock (_consolePending) again = _consolePending.Count > 0;
		if (again && Interlocked.CompareExchange(ref _consoleFlushQueued, 1, 0) == 0)
		{
			_ui.BeginInvoke(DispatcherPriority.Background, FlushConsole);
		}
	}

	private void ReadConsoleLimit(int? saved = null)
	{
		int lines = saved ?? AppSettings.Load().ConsoleMaxLines;
		// Values below 25 become 25 and values above 2000 become 2000; for example, 10 gives 25
		// and 5000 gives 2000.
		_maxConsoleLines = lines < 25 ? 25 : Math.Clamp(lines, 25, 2000);
	}

	public string ConsoleLogText()
	{
		return _consoleLines.Count == 0 ? "" : string.Join(Environment.NewLine, _consoleLines) + Environment.NewLine;
	}

	private void TrimConsole()
	{
		while (_consoleLines.Count > _maxConsoleLines)
		{
			_consoleLines.Dequeue();
		}
		PublishConsole(ConsoleLogText(), true);
	}

	/// <summary>
	/// A value of -1 tells the view to replace everything; any other value is the number of old
	/// lines to remove before appending.
	/// </summary>
	private void PublishConsole(string text, bool replace, int dropLines = 0)
	{
		ConsoleChanged?.Invoke(text, replace ? -1 : dropLines);
	}

	/// <summary>
	/// Resets all caption state for a new launch and starts the one-second repaint.
	/// </summary>
	private void BeginBootProgress()
	{
		_boot = new ServerBootProgress();
		_startedUtc = DateTime.UtcNow;
		_tracked = false;
		_uptime = false;
		_freezeDetail = false;
		_statusText = "Starting the server";
		_detailText = "";
		UptimeMode = false;
		BootVisible = true;
		BootIndeterminate = true;
		BootPercent = 0;
		BootPercentText = "…";
		BootStatus = _statusText;
		PaintCaption();
		_clock.Start();
	}

	/// <summary>
	/// When hide is set or the boot finished, the panel is hidden. Otherwise it stays up with a
	/// frozen stop message, so the user sees that the process died during boot.
	/// </summary>
	private void EndBoot(bool hide)
	{
		bool ready = _boot?.Finished == true;
		_boot?.Stop();
		if (hide || ready)
		{
			_clock.Stop();
			BootVisible = false;
			return;
		}

		_uptime = false;
		UptimeMode = false;
		_freezeDetail = true;
		_statusText = "Server stopped";
		_detailText = "The process ended before the server was up.";
		BootVisible = true;
		BootStatus = _statusText;
		BootDetail = _detailText;
		_clock.Stop();
	}

	private void ApplyBoot(string status, double percent, string detail)
	{
		_tracked = true;
		BootIndeterminate = false;
		BootPercent = percent;
		_statusText = status;
		_detailText = detail;

		// At 100 or more the panel switches to uptime, and _startedUtc is reset so uptime counts
		// from readiness rather than from launch; PaintCaption writes the uptime into BootStatus.
		if (percent >= 100)
		{
			_uptime = true;
			UptimeMode = true;
			_startedUtc = DateTime.UtcNow;
			BootDetail = "";
			BootPercentText = "";
			PaintCaption();
			return;
		}

		UptimeMode = false;
		BootStatus = status;
		BootPercentText = percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
		PaintCaption();
	}

	/// <summary>
	/// In uptime mode it shows days, hours, minutes and seconds. Otherwise it shows the status, the
	/// percent or "…", and a detail such as "Still working · elapsed 1:15" for 75 seconds with no
	/// progress yet. Negative spans from clock changes are clamped to zero.
	/// </summary>
	private void PaintCaption()
	{
		if (_uptime)
		{
			TimeSpan elapsed = DateTime.UtcNow - _startedUtc;
			if (elapsed < TimeSpan.Zero)
			{
				elapsed = TimeSpan.Zero;
			}

			BootStatus = FormatUptime(elapsed);
			return;
		}

		BootStatus = _statusText;
		if (_tracked)
		{
			BootIndeterminate = false;
			BootPercentText = BootPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
		}
		else
		{
			BootIndeterminate = true;
			BootPercentText = "…";
		}

		if (_freezeDetail)
		{
			BootDetail = _detailText;
			return;
		}

		TimeSpan time = DateTime.UtcNow - _startedUtc;
		if (time < TimeSpan.Zero)
		{
			time = TimeSpan.Zero;
		}
		// Under an hour the format is m:ss, and from one hour up it is h:mm:ss.
		string text = time.TotalHours >= 1 ? time.ToString("h\\:mm\\:ss") : time.ToString("m\\:ss");
		var parts = new List<string>();
		if (BootVisible && !_tracked && _detailText.Length == 0)
		{
			parts.Add("Still working");
		}
		if (_detailText.Length > 0)
		{
			parts.Add(_detailText);
		}
		if (BootVisible)
		{
			parts.Add("elapsed " + text);
		}
		BootDetail = string.Join(" · ", parts);
	}

	private void NotePlayer(string line)
	{
		bool commandList = _collectPlayers && DateTime.UtcNow <= _collectPlayersUntil && _commands != null;
		bool home = _collectHomePlayers && DateTime.UtcNow <= _collectHomePlayersUntil;
		if (!commandList && !home)
		{
			return;
		}

		string text = line.Trim();
		if (text.Length == 0 || text.StartsWith('>'))
		{
			return;
		}

		// A "Players connected (N)" header resets the home list to "Nobody is online."; name lines
		// after it replace that text with a count.
		if (Regex.IsMatch(text, @"Players connected\s*\(\d+\)", RegexOptions.IgnoreCase))
		{
			if (home)
			{
				_online.Clear();
				_playersKnown = true;
				OnlineStatus = "Nobody is online.";
				UpdateStatus();
			}
			return;
		}

		// A name line is a "-" or "*" bullet, or a number followed by "." or ")", then whitespace,
		// an optional quote and the name up to a quote or "(". For example, "3) player2 (x)"
		// yields "player2".
		Match matched = Regex.Match(text, @"^(?:[-*]|\d+[.)])\s+""?([^""(]+)");
		if (!matched.Success)
		{
			return;
		}

		string name = matched.Groups[1].Value.Trim();
		if (name.Length == 0)
		{
			return;
		}
		if (commandList)
		{
			_commands!.AddPlayer(name);
		}
		// Duplicates are ignored without case for the home list, but the command page gets every
		// match.
		if (home && !_online.Contains(name, StringComparer.OrdinalIgnoreCase))
		{
			_online.Add(name);
			_playersKnown = true;
			OnlineStatus = _online.Count + " online.";
			UpdateStatus();
		}
	}

	private void RefreshRunning()
	{
		IsRunning = _process is { HasExited: false };
		StartButtonText = IsRunning ? "Stop server" : "Start server";
		UpdateStatus();
	}

	private void UpdateStatus()
	{
		KnownServer? server = SelectedServer;
		if (server == null)
		{
			StatusTextLine = "No server";
			// With no server selected, existing config files tell apart a missing program folder
			// from no install at all.
			List<string> existing = ServerFiles.ListConfigs();
			AttentionText = existing.Count > 0
				? "Needs attention: settings exist, but the server program folder was not found."
				: "Needs attention: no server is installed. Use Install or Import.";
			return;
		}

		string players = !IsRunning || !_playersKnown ? "Players —" : _online.Count + " online";
		StatusTextLine = (IsRunning ? "Running" : "Stopped") + "    ·    " + players + "    ·    " + server.VersionText;
		var problems = new List<string>();
		// The gameplay rules file sits beside the settings file with "_SandboxVars.lua" added to
		// its base name, so servertest.ini maps to servertest_SandboxVars.lua.
		string sandbox = Path.Combine(Path.GetDirectoryName(server.State.IniPath) ?? "", Path.GetFileNameWithoutExtension(server.State.IniPath) + "_SandboxVars.lua");
		if (!File.Exists(server.State.IniPath))
		{
			problems.Add("server settings are not written yet");
		}
		else if (!File.Exists(sandbox))
		{
			problems.Add("gameplay rules are not written yet");
		}
		// The world save is checked only once the settings file exists, so a fresh install reports
		// only the missing settings.
		if (File.Exists(server.State.IniPath) && !Directory.Exists(ServerMaintenance.WorldSaveDir(server.State)))
		{
			problems.Add("no world save yet");
		}
		AttentionText = problems.Count == 0 ? "" : "Needs attention: " + string.Join("; ", problems) + ".";
	}

	/// <summary>
	/// Reads -Xmx from the start batch file. Megabyte values use integer division by 1024 with a
	/// floor of 2, so -Xmx3072m gives 3 and -Xmx1024m gives 2. Without a match it falls back to the
	/// saved value, or 4 when none is saved.
	/// </summary>
	private static int ReadMemoryGb(SetupState state)
	{
		string bat = Path.Combine(state.ServerDir, "StartServer64.bat");
		if (File.Exists(bat))
		{
			Match matched = Regex.Match(File.ReadAllText(bat), @"-Xmx(\d+)([gGmM])");
			if (matched.Success && int.TryParse(matched.Groups[1].Value, out int number))
			{
				string unit = matched.Groups[2].Value;
				return unit is "m" or "M" ? Math.Max(2, number / 1024) : number;
			}
		}
		return state.MemoryGb > 0 ? state.MemoryGb : 4;
	}

	private MessageBoxResult Ask(string text, string title,
		MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
	{
		// The main window owns the box when there is one, so the message stays on top of the app.
		Window? owner = Application.Current?.MainWindow;
		return owner == null ? MessageBox.Show(text, title, buttons, image) : MessageBox.Show(owner, text, title, buttons, image);
	}

	/// <summary>
	/// Any conversion failure falls back to the given color. Both brushes are frozen, which makes
	/// them read-only.
	/// </summary>
	private static Brush BrushFrom(string html, Color fallback)
	{
		try
		{
			Brush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(html));
			brush.Freeze();
			return brush;
		}
		catch
		{
			Brush brush = new SolidColorBrush(fallback);
			brush.Freeze();
			return brush;
		}
	}

	/// <summary>
	/// The days component is not capped; for example, 26 hours and 5 seconds reads "1 day  2 hours
	/// 0 minutes  5 seconds".
	/// </summary>
	private static string FormatUptime(TimeSpan elapsed) =>
		Unit(elapsed.Days, "day") + "  " +
		Unit(elapsed.Hours, "hour") + "  " +
		Unit(elapsed.Minutes, "minute") + "  " +
		Unit(elapsed.Seconds, "second");

	private static string Unit(int count, string name) => count + " " + (count == 1 ? name : name + "s");

	/// <summary>
	/// Persists the choice by install root and server name, storing empty strings when the
	/// selection is cleared, and then reloads the RAM and status.
	/// </summary>
	partial void OnSelectedServerChanged(KnownServer? value)
	{
		if (_suspend)
		{
			return;
		}

		AppSettings settings = AppSettings.Load();
		settings.InstallRoot = value?.State.InstallRoot ?? "";
		settings.ServerName = value?.State.ServerName ?? "";
		settings.Save();
		ShowSelected();
	}

	/// <summary>
	/// An unrounded or out-of-range value is reassigned, which re-enters this handler with the
	/// clamped value; for example, 33.4 becomes 32. Files change only through ApplyRam.
	/// </summary>
	partial void OnRamGbChanged(double value)
	{
		double clamped = Math.Clamp(Math.Round(value), 2, 32);
		if (Math.Abs(clamped - value) > 0.001)
		{
			RamGb = clamped;
			return;
		}
		if (_ramLoading)
		{
			return;
		}

		RamText = "Server RAM   " + (int)clamped + " GB";
	}

	/// <summary>
	/// ShowClientLagFix is computed from SteamFeatures, so bindings have to be told when the source
	/// changes.
	/// </summary>
	partial void OnSteamFeaturesChanged(bool value) => OnPropertyChanged(nameof(ShowClientLagFix));
}
