/*
 * Drives a game server's home page. Load reads the saved server, lists it only when installed, and
 * refreshes colours and the status header. Starting goes through StartSelected, which either
 * launches the server on its own or attaches to its output streams. Output lines pass through
 * AppendConsole into a locked pending queue, and FlushConsole drains them on the UI thread into a
 * capped buffer that the view receives through ConsoleChanged. Commands try the REST interface
 * first and fall back to the process input. The Exited handler, posted to the UI thread, resets
 * the page and starts the server again when Restart asked for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>Home for a Palworld server: the same shape as the other game pages.</summary>
public partial class PalworldHomeViewModel : ObservableObject, IHomeScreen
{
	/// <summary>
	/// Dispatcher that every process-thread callback posts to, captured once in the constructor.
	/// </summary>
	private readonly System.Windows.Threading.Dispatcher _ui;
	/// <summary>
	/// Backing list for Online: filled by ShowOnline and cleared whenever the process exits.
	/// </summary>
	private readonly ObservableCollection<string> _online = new();
	/// <summary>
	/// Kept console lines, touched only on the UI thread and capped at _maxConsoleLines, which
	/// stays between 25 and 2000.
	/// </summary>
	private readonly Queue<string> _consoleLines = new();
	/// <summary>
	/// Lines from the output and error reader threads that wait for FlushConsole; every access
	/// locks this queue itself.
	/// </summary>
	private readonly Queue<string> _consolePending = new();
	private readonly System.Windows.Threading.DispatcherTimer _clock;
	private Process? _process;
	/// <summary>
	/// Either 0 or 1, swapped with Interlocked so that at most one FlushConsole is posted at a
	/// time.
	/// </summary>
	private int _consoleFlushQueued;
	private int _maxConsoleLines = 25;
	/// <summary>
	/// Set by Restart and cleared by OnProcessExited, so the second start waits until the old
	/// process has really exited.
	/// </summary>
	private bool _restartWhenStopped;
	/// <summary>
	/// Set by StopServer so that OnProcessExited logs the stop message once.
	/// </summary>
	private bool _stopRequested;
	private string _statusText = "";
	/// <summary>
	/// Becomes true when a ready line is seen, switching PaintCaption from elapsed boot time to
	/// uptime; UptimeMode mirrors it for binding.
	/// </summary>
	private bool _uptime;
	/// <summary>
	/// Set at boot start, then reset at the ready line, so uptime counts from readiness rather than
	/// from launch.
	/// </summary>
	private DateTime _startedUtc;

	/// <summary>One entry per saved server.</summary>
	public ObservableCollection<PalworldHomeServer> Servers { get; } = new();

	/// <summary>Online players last seen.</summary>
	public ObservableCollection<string> Online => _online;

	/// <summary>Selected server.</summary>
	[ObservableProperty] private PalworldHomeServer? _selectedServer;

	/// <summary>True when there is at least one server.</summary>
	[ObservableProperty] private bool _hasServers;

	/// <summary>Centre-top line.</summary>
	[ObservableProperty] private string _statusTextLine = "No server";

	/// <summary>Warning shown when something needs attention.</summary>
	[ObservableProperty] private string _attentionText = "";

	/// <summary>True while the process is alive.</summary>
	[ObservableProperty] private bool _isRunning;

	/// <summary>Label for the start button.</summary>
	[ObservableProperty] private string _startButtonText = "Start server";

	/// <summary>Boot bar visibility.</summary>
	[ObservableProperty] private bool _bootVisible;

	/// <summary>Uptime mode for the caption.</summary>
	[ObservableProperty] private bool _uptimeMode;

	/// <summary>Boot bar value.</summary>
	[ObservableProperty] private double _bootPercent;

	/// <summary>RAM slider.</summary>
	[ObservableProperty] private double _ramGb = 4;

	/// <summary>RAM caption.</summary>
	[ObservableProperty] private string _ramText = "";

	/// <summary>Command box.</summary>
	[ObservableProperty] private string _consoleInput = "";

	/// <summary>Whether the framed console is shown.</summary>
	[ObservableProperty] private bool _consoleVisible = true;

	/// <summary>Inner background.</summary>
	[ObservableProperty] private Brush _consoleBackground = Brushes.Black;

	/// <summary>Inner font colour.</summary>
	[ObservableProperty] private Brush _consoleForeground = Brushes.White;

	/// <summary>Whether the boot bar has no known progress.</summary>
	[ObservableProperty] private bool _bootIndeterminate = true;

	/// <summary>Headline above the boot bar.</summary>
	[ObservableProperty] private string _bootStatus = "";

	/// <summary>Percent text on the bar.</summary>
	[ObservableProperty] private string _bootPercentText = "…";

	/// <summary>Detail under the bar.</summary>
	[ObservableProperty] private string _bootDetail = "";

	/// <summary>Online list message.</summary>
	[ObservableProperty] private string _onlineStatus = "";

	/// <summary>False only when Steam features are turned off on this PC.</summary>
	[ObservableProperty] private bool _steamFeatures = true;

	/// <summary>Nested page for the command buttons.</summary>
	private CommandsViewModel? _commandPage;

	/// <summary>Sets up the dispatcher and the one-second caption clock.</summary>
	public PalworldHomeViewModel()
	{
		// With no running Application, the dispatcher of the constructing thread is used instead.
		_ui = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
		_clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		// A DispatcherTimer ticks on the UI thread, so the caption can be repainted directly;
		// BeginBoot starts it, and EndBoot and ShutdownProcess stop it.
		_clock.Tick += (_, _) => PaintCaption();
	}

	/// <summary>Raised when the command box should be selected.</summary>
	public event Action? FocusInputRequested;

	/// <summary>Raised when the full console button is used.</summary>
	public event Action? FullConsoleRequested;

	/// <summary>Raised when the who is online button is used.</summary>
	public event Action? OnlineRequested;

	/// <summary>Raised with the new console text and number of cut lines.</summary>
	public event Action<string, int>? ConsoleChanged;

	/// <summary>No memory card on this server screen.</summary>
	public bool ShowMemory => false;

	/// <summary>No starting towns on this server screen.</summary>
	public bool ShowTowns => false;

	/// <summary>No client lag fix for this game.</summary>
	public bool ShowClientLagFix => false;

	/// <summary>Hint under the command box.</summary>
	public string ConsoleHint => "Type a command, then Send. Shutdown stops the server.";

	/// <summary>Reads the saved server and refreshes the page.</summary>
	public void Load()
	{
		// Only an installed server is listed, so Servers holds zero or one entry and
		// SelectedServer is null when it is empty.
		var server = PalworldInstaller.Load();
		Servers.Clear();
		if (PalworldInstaller.IsInstalled(server))
		{
			Servers.Add(new PalworldHomeServer { Server = server });
		}
		HasServers = Servers.Count > 0;
		SelectedServer = Servers.FirstOrDefault();
		// ApplyConsoleAppearance also refreshes IsRunning and the header through RefreshRunning;
		// UpdateStatus then runs again with the final selection.
		ApplyConsoleAppearance();
		ApplySteamChoice();
		UpdateStatus();
	}

	/// <summary>Only an explicit no turns Steam features off; no choice yet counts as on.</summary>
	public void ApplySteamChoice()
	{
		var choice = AppSettings.Load().SteamOnThisPc;
		// No saved choice and true both give true; only a stored false gives false.
		SteamFeatures = !(choice != null && !(bool)choice);
	}

	/// <summary>From the settings.</summary>
	public void ApplyConsoleAppearance()
	{
		var settings = AppSettings.Load();
		ConsoleBackground = Brush(settings.ConsoleBackColor, Colors.Black);
		ConsoleForeground = Brush(settings.ConsoleTextColor, Colors.White);
		var n = settings.ConsoleMaxLines;
		// Out-of-range values are pulled into range: 10 becomes 25, 300 stays 300 and 5000 becomes
		// 2000.
		_maxConsoleLines = n < 25 ? 25 : Math.Clamp(n, 25, 2000);
		// When the limit was lowered, the oldest lines are dropped first so that the newest
		// remain.
		while (_consoleLines.Count > _maxConsoleLines)
		{
			_consoleLines.Dequeue();
		}
		// The -1 marks the text as the whole console, the same way FlushConsole marks a full
		// redraw.
		ConsoleChanged?.Invoke(ConsoleLogText(), -1);
		RefreshRunning();
		// The console stays visible while a process runs, even if the embedded console setting is
		// off.
		ConsoleVisible = settings.UseEmbeddedConsole || IsRunning;
	}

	/// <summary>Nothing to adjust for this game.</summary>
	public void ApplyRam()
	{
	}

	/// <summary>Stops the clock and kills the attached server process.</summary>
	public void ShutdownProcess()
	{
		_clock.Stop();
		var process = _process;
		// The property pattern tests for null and for an exited process in one step.
		if (process is { HasExited: false })
		{
			try
			{
				// Kill(true) ends the whole process tree; a failure is ignored, for example when
				// the process exits between the check and the kill.
				_process!.Kill(true);
			}
			catch
			{
			}
		}
	}

	/// <summary>No background player poll on this page.</summary>
	public void StopCollectingHomePlayers()
	{
	}

	/// <summary>Sends what is in the command box.</summary>
	public void SendInputNow() => SendInput();

	/// <summary>Starts the server when the launch settings ask for it.</summary>
	public void StartIfRequested()
	{
		var server = SelectedServer?.Server;
		if (server == null || !PalworldInstaller.IsInstalled(server))
		{
			return;
		}
		// Launch settings are looked up by a key built from the game id, the install root and the
		// server name.
		if (!LaunchCatalog.ShouldStart(AppSettings.Load(), LaunchCatalog.Key("palworld", server.InstallRoot, server.ServerName)))
		{
			return;
		}
		var existing = _process;
		// Does nothing if this window is already attached to a live process, so no second copy is
		// launched.
		if (existing is { HasExited: false })
		{
			return;
		}
		StartSelected();
	}

	/// <summary>Starts the selected server.</summary>
	public void StartEmbedded() => StartSelected();

	/// <summary>The kept console lines as one text.</summary>
	public string ConsoleLogText()
	{
		if (_consoleLines.Count == 0)
		{
			return "";
		}
		// The trailing newline makes the next appended chunk start on its own line; an empty
		// buffer gives "" rather than a lone newline.
		return string.Join(Environment.NewLine, _consoleLines) + Environment.NewLine;
	}

	/// <summary>Starts or stops the selected server.</summary>
	[RelayCommand]
	private void ToggleServer()
	{
		// IsRunning is refreshed on each start and exit through ApplyConsoleAppearance, so the
		// toggle follows the process state.
		if (IsRunning)
		{
			StopServer();
			return;
		}
		StartSelected();
	}

	/// <summary>Opens settings, which holds most of this game.</summary>
	[RelayCommand]
	private void OpenGameplay() => OpenSettings();

	/// <summary>Settings card.</summary>
	[RelayCommand]
	private void OpenServerSettings() => OpenSettings();

	/// <summary>Mods screen.</summary>
	[RelayCommand]
	private void OpenMods() => OpenScreen(ScreenId.Mods);

	/// <summary>Client Mods.</summary>
	[RelayCommand]
	private void OpenClientMods() => OpenScreen(ScreenId.ClientMods);

	/// <summary>Palworld has no starting towns.</summary>
	[RelayCommand]
	private void OpenSpawns() => AppendConsole("Starting towns are not used on a Palworld server.");

	/// <summary>Opens the create-server page.</summary>
	[RelayCommand]
	private void RunInstall() => Host()?.ShowCreateServer();

	/// <summary>Open server folder, after checking it really is one.</summary>
	[RelayCommand]
	private void ImportServer()
	{
		var picked = ShellDialogs.PickFolder(Host(), "Choose the Palworld server folder");
		if (string.IsNullOrWhiteSpace(picked))
		{
			return;
		}
		// Accept the install folder or the server folder, whichever was picked.
		string root;
		// Two layouts are accepted: a picked folder that holds server\PalServer.exe is itself the
		// root, while a picked folder named server that holds the exe uses its parent as the root.
		if (File.Exists(Path.Combine(picked, "server", "PalServer.exe")))
		{
			root = picked;
		}
		else if (File.Exists(Path.Combine(picked, "PalServer.exe"))
			&& Path.GetFileName(picked).Equals("server", StringComparison.OrdinalIgnoreCase))
		{
			// If there is no parent, as at a drive root, the picked folder is used as the root.
			root = Path.GetDirectoryName(picked) ?? picked;
		}
		else
		{
			Tell("Pick the install folder that contains the server folder, or the server folder itself.", "Import");
			return;
		}
		// The saved record is loaded first, so that its other fields are kept and only the root is
		// replaced.
		var server = PalworldInstaller.Load();
		server.InstallRoot = root;
		if (string.IsNullOrWhiteSpace(server.ServerName))
		{
			server.ServerName = "Palworld Server";
		}
		PalworldInstaller.Save(server);
		// Reloading re-checks the install and rebuilds the list and the header from the new root.
		Load();
	}

	/// <summary>Opens the server folder in Explorer so configuration files can be changed.</summary>
	[RelayCommand]
	private void OpenFolder()
	{
		var server = SelectedServer?.Server;
		if (server == null || !Directory.Exists(server.ServerDir))
		{
			Tell("Install the server first.", "Folder");
			return;
		}
		// With UseShellExecute, the folder path is opened by the shell's default handler instead
		// of being run as a program.
		Process.Start(new ProcessStartInfo { FileName = server.ServerDir, UseShellExecute = true });
	}

	/// <summary>Opens the firewall for the installed server.</summary>
	[RelayCommand]
	private void OpenFirewall()
	{
		var server = SelectedServer?.Server;
		if (server == null || !PalworldInstaller.IsInstalled(server))
		{
			Tell("Install the server first.", "Firewall");
			return;
		}
		try
		{
			PalworldInstaller.OpenFirewall(server);
		}
		catch (Exception error)
		{
			// Firewall errors are shown in a message instead of leaving the command.
			Tell(error.Message, "Firewall");
		}
	}

	/// <summary>Stops the server if it is running and deletes the install.</summary>
	[RelayCommand]
	private void UninstallServer()
	{
		var server = SelectedServer?.Server;
		if (server == null || !PalworldInstaller.IsInstalled(server))
		{
			Tell("There is no Palworld server to remove.", "Uninstall");
			return;
		}
		var ask = MessageBox.Show(Host(), "Remove this Palworld server from the PC?\r\n\r\n" + server.InstallRoot,
			"Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning);
		if (ask != MessageBoxResult.Yes)
		{
			return;
		}
		// The attached process is killed before the files are removed; Load runs even after a
		// failed removal, so the list shows what remains.
		ShutdownProcess();
		try
		{
			PalworldInstaller.Remove(server);
		}
		catch (Exception error)
		{
			Tell(error.Message, "Could not uninstall");
		}
		Load();
	}

	/// <summary>Copies the world and the settings file to a dated folder while the server is stopped.</summary>
	[RelayCommand]
	private void BackupWorld()
	{
		var server = SelectedServer?.Server;
		if (server == null)
		{
			Tell("Install the server first.", "Back up the world");
			return;
		}
		// The copy is refused while the attached process runs.
		if (IsRunning)
		{
			Tell("Stop the server before backing up the world.", "Back up the world");
			return;
		}
		var saves = PalworldProfile.Instance.Backups.WorldDirectory(server);
		if (!Directory.Exists(saves))
		{
			Tell("There is no world save yet. Start the server once, then stop it.", "Back up the world");
			return;
		}
		// The timestamp is year-month-day-hour-minute-second in invariant culture, so folder names
		// sort in time order whatever the user's locale.
		var destination = PalworldProfile.Instance.Backups.Destination(server, DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
		// CopyDirectory creates the target folders itself and overwrites files that are already
		// there.
		try
		{
			CopyDirectory(saves, Path.Combine(destination, "world"));
			if (File.Exists(server.IniPath))
			{
				Directory.CreateDirectory(destination);
				// The settings file keeps its own name next to the world folder and overwrites an
				// earlier copy.
				File.Copy(server.IniPath, Path.Combine(destination, Path.GetFileName(server.IniPath)), true);
			}
		}
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
		{
			Tell(error.Message, "Back up the world");
			return;
		}
		Tell("Saved a copy of the world.\r\n\r\n" + destination, "Back up the world");
	}

	/// <summary>Asks the REST API who is online.</summary>
	[RelayCommand]
	private void ShowOnline()
	{
		if (SelectedServer == null)
		{
			Tell("Install the server first.", "Who's online");
			return;
		}
		if (!IsRunning)
		{
			Tell("The server is stopped. Start it to see who is online.", "Who's online");
			return;
		}
		// Old names are cleared before asking, so a failed request never shows a stale list.
		_online.Clear();
		OnlineStatus = "Asking the server…";
		var server = SelectedServer?.Server ?? PalworldInstaller.Load();
		try
		{
			// The call waits for the reply before returning; ConfigureAwait(false) lets the
			// request finish without needing the blocked UI thread.
			var names = PalworldRest.PlayerNamesAsync(server).ConfigureAwait(false).GetAwaiter().GetResult();
			// A null list is reported as the REST interface being off.
			if (names == null)
			{
				OnlineStatus = "The REST API is off. Start the server from here so it can be turned on, then try again.";
				return;
			}
			foreach (var name in names)
			{
				_online.Add(name);
			}
			OnlineStatus = _online.Count + " online.";
			// Refreshes the header so that it shows the new online count.
			UpdateStatus();
		}
		catch (Exception error)
		{
			OnlineStatus = error.Message;
		}
		finally
		{
			// The list opens once the names or the failure are in, as it is modal.
			OnlineRequested?.Invoke();
		}
	}

	/// <summary>Sends the command box and clears it.</summary>
	[RelayCommand]
	private void SendInput()
	{
		var line = ConsoleInput;
		// The box is cleared before sending, so it empties even when the send fails.
		ConsoleInput = "";
		SendLine(line);
	}

	/// <summary>This game's command buttons, on its own screen.</summary>
	public CommandsViewModel CommandPage
	{
		get
		{
			// The page is built once and then reused; Accept is set again on each read, always to
			// ApplyChosenCommand.
			_commandPage ??= new CommandsViewModel(PalworldProfile.Instance.Commands, "Save, stop, announce, kick, ban, players, and server info go out over the REST API. Teleport, spectate, and /AdminPassword are typed in the game. Shutdown can take seconds and a message.");
			_commandPage.Accept = ApplyChosenCommand;
			return _commandPage;
		}
	}

	/// <summary>Puts the line in the box, or runs it at once, then goes back to the home page and puts the caret in the box.</summary>
	public void ApplyChosenCommand(string line, bool sendNow)
	{
		if (sendNow)
		{
			SendLine(line);
		}
		else
		{
			ConsoleInput = line;
		}
		// Returns to the home page first, then asks the view to focus the command box.
		Host()?.ShowHome();
		FocusInputRequested?.Invoke();
	}

	/// <summary>Behind the Commands button.</summary>
	[RelayCommand]
	private void OpenCommandList() => OpenScreen(ScreenId.Commands);

	/// <summary>Sends the save command.</summary>
	[RelayCommand]
	private void SaveWorld() => SendLine(PalworldProfile.Instance.Console.SaveCommand);

	/// <summary>Shutdown.</summary>
	[RelayCommand]
	private void Stop() => StopServer();

	/// <summary>Asks the server to save and shut down, then starts it again once it has exited.</summary>
	[RelayCommand]
	private void Restart()
	{
		var process = _process;
		// With no live process, Restart is a plain start.
		if (process == null || process.HasExited)
		{
			StartSelected();
			return;
		}
		// The flag is set before the quit command goes out, so the Exited handler starts the
		// server again.
		_restartWhenStopped = true;
		AppendConsole("Saving and stopping so the server can start again…");
		SendLine(PalworldProfile.Instance.Console.QuitCommand);
	}

	/// <summary>Fullscreen stream.</summary>
	[RelayCommand]
	private void OpenFullConsole()
	{
		// The full console is offered only while this window is attached to a running process.
		if (!IsRunning)
		{
			AppendConsole("Start the server in this window before opening the full console.");
			return;
		}
		FullConsoleRequested?.Invoke();
	}

	/// <summary>Sends the players command.</summary>
	[RelayCommand]
	private void AskPlayers() => SendLine(PalworldProfile.Instance.Console.PlayersCommand);

	/// <summary>Quit.</summary>
	[RelayCommand]
	private void QuitServer() => SendLine(PalworldProfile.Instance.Console.QuitCommand);

	/// <summary>Nothing to reset for this game.</summary>
	[RelayCommand]
	private void ResetRam()
	{
	}

	/// <summary>Starts the server, attached to this window's console when that is turned on.</summary>
	private void StartSelected()
	{
		// With nothing selected, the saved server record is used.
		var server = SelectedServer?.Server ?? PalworldInstaller.Load();
		if (!PalworldInstaller.IsInstalled(server))
		{
			Tell("Install the server first.", "Could not start");
			return;
		}
		var existing = _process;
		if (existing is { HasExited: false })
		{
			AppendConsole("A server is already running in this window. Stop it before starting another.");
			return;
		}
		// An external start keeps no process handle here, so the console, commands and exit
		// handling of this page do not follow it.
		if (!AppSettings.Load().UseEmbeddedConsole)
		{
			try
			{
				PalworldProfile.Instance.Launch.StartExternal();
			}
			catch (Exception error)
			{
				Tell(error.Message, "Could not start");
			}
			return;
		}
		try
		{
			// The boot bar appears before the launch, so the catch can hide it again through
			// EndBoot(true).
			BeginBoot();
			AppendConsole("Starting " + server.ServerName + "…");
			// A true result is reported as having turned the REST interface on in the server
			// settings.
			if (PalworldInstaller.EnableRestApi(server))
			{
				AppendConsole("Turned the REST API on so save, stop, and player commands can reach this PC. That port stays closed in the firewall.");
			}
			var process = PalworldProfile.Instance.Launch.StartAttached();
			// These handlers run on reader threads; AppendConsole hands the lines to the UI thread
			// and drops the null that marks the end of a stream.
			process.OutputDataReceived += (_, e) => AppendConsole(e.Data);
			process.ErrorDataReceived += (_, e) => AppendConsole(e.Data);
			// Exited is raised off the UI thread, so the handler is posted to the dispatcher.
			process.Exited += (_, _) => _ui.BeginInvoke(OnProcessExited);
			// _process is set before ApplyConsoleAppearance, so RefreshRunning sees the new
			// process and marks the page as running.
			_process?.Dispose();
			_process = process;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			ApplyConsoleAppearance();
			// Posting the focus request lets it run after the current UI work has finished.
			_ui.BeginInvoke(() => FocusInputRequested?.Invoke());
		}
		catch (Exception error)
		{
			EndBoot(true);
			Tell(error.Message, "Could not start");
		}
	}

	/// <summary>UI thread. Restarts when a restart was requested, so the world is saved before the second start.</summary>
	private void OnProcessExited()
	{
		// ApplyConsoleAppearance then finds the process exited and sets IsRunning to false.
		_online.Clear();
		ApplyConsoleAppearance();
		if (_stopRequested)
		{
			_stopRequested = false;
			AppendConsole("Stopped the server.");
		}
		if (!_restartWhenStopped)
		{
			// EndBoot(false) keeps the bar visible, now showing that the server stopped.
			EndBoot(false);
			return;
		}
		_restartWhenStopped = false;
		AppendConsole("Starting the server again…");
		// The old process has exited by now, so StartSelected does not refuse the new start.
		StartSelected();
	}

	/// <summary>Asks the server to shut down so the world can save, allowing twenty seconds.</summary>
	private void StopServer()
	{
		var process = _process;
		if (process == null || process.HasExited)
		{
			AppendConsole("The server is not running.");
			return;
		}
		// The flag is set before the stop begins, so the Exited handler logs the stop; the
		// returned task is not awaited, so this method returns at once.
		_restartWhenStopped = false;
		_stopRequested = true;
		AppendConsole("Sending Shutdown so the world can save…");
		PalworldProfile.Instance.StopProcessAsync(process, line => AppendConsole(line), 20000);
	}

	/// <summary>The REST API first, else the process input.</summary>
	private void SendLine(string line)
	{
		var process = _process;
		if (process == null || process.HasExited)
		{
			AppendConsole("The server is not running.");
			return;
		}
		// Prepare runs once, so the REST path and the process-input path send the same text.
		var command = PalworldProfile.Instance.Console.Prepare(line);
		var server = SelectedServer?.Server ?? PalworldInstaller.Load();
		try
		{
			var reply = PalworldRest.TryCommandAsync(server, command).ConfigureAwait(false).GetAwaiter().GetResult();
			// A null reply means the REST interface did not take the command; a REST error is
			// logged, and both cases fall through to the process input.
			if (reply != null)
			{
				AppendConsole("> " + command);
				AppendConsole(reply);
				return;
			}
		}
		catch (Exception error)
		{
			AppendConsole(error.Message);
		}
		try
		{
			PalworldProfile.Instance.Console.Send(_process!, command);
			AppendConsole("> " + command);
		}
		catch (Exception error)
		{
			AppendConsole(error.Message);
		}
	}

	/// <summary>Console line, noticing the readiness line for uptime, coalescing redraws.</summary>
	private void AppendConsole(string? line)
	{
		// Output streams report null at end of stream; it is dropped.
		if (line == null)
		{
			return;
		}
		// Output and error readers can enqueue at the same time, so the queue is locked.
		lock (_consolePending)
		{
			_consolePending.Enqueue(line);
		}
		// Exchange returns the old value; a 1 means a flush is already posted, and it will drain
		// this line too.
		if (Interlocked.Exchange(ref _consoleFlushQueued, 1) == 1)
		{
			return;
		}
		_ui.BeginInvoke(FlushConsole);
	}

	/// <summary>UI thread. One event for many lines.</summary>
	private void FlushConsole()
	{
		List<string> drained;
		lock (_consolePending)
		{
			drained = new List<string>(_consolePending.Count);
			while (_consolePending.Count > 0)
			{
				drained.Add(_consolePending.Dequeue());
			}
		}
		// Holds the line count before the drain; 0 means the view had nothing shown yet.
		var wasEmpty = _consoleLines.Count;
		foreach (var drainedLine in drained)
		{
			_consoleLines.Enqueue(drainedLine);
			NoteReady(drainedLine);
		}
		// Counts the lines to drop from the top: with a cap of 25, 20 kept and 10 new gives 30
		// lines, so cut is 5.
		var cut = Math.Max(0, _consoleLines.Count - _maxConsoleLines);
		while (_consoleLines.Count > _maxConsoleLines)
		{
			_consoleLines.Dequeue();
		}
		// The whole text, marked with -1, is sent when the buffer was empty or the batch alone
		// fills the cap, as with 25 new lines and a cap of 25; otherwise only the new lines and
		// the cut count are sent.
		var appended = (wasEmpty == 0 || drained.Count >= _maxConsoleLines) ? ConsoleLogText() : string.Join(Environment.NewLine, drained) + Environment.NewLine;
		ConsoleChanged?.Invoke(appended, (wasEmpty == 0 || drained.Count >= _maxConsoleLines) ? -1 : cut);
		// The flag is cleared, and the queue is checked again, because a line added after the
		// drain may have seen the flag still at 1 and posted nothing; CompareExchange posts just
		// one more flush.
		Interlocked.Exchange(ref _consoleFlushQueued, 0);
		var more = false;
		lock (_consolePending)
		{
			more = _consolePending.Count > 0;
		}
		if (more && Interlocked.CompareExchange(ref _consoleFlushQueued, 1, 0) == 0)
		{
			_ui.BeginInvoke(FlushConsole);
		}
	}

	/// <summary>Detects the ready line for the boot bar (running becomes uptime).</summary>
	private void NoteReady(string line)
	{
		// Ready lines count only while the boot bar shows and uptime has not started yet.
		if (_uptime || !BootVisible)
		{
			return;
		}
		// Any of three phrases, ignoring case, marks the server as ready.
		if (line.Contains("Running Palworld dedicated server", StringComparison.OrdinalIgnoreCase)
			|| line.Contains("has been started", StringComparison.OrdinalIgnoreCase)
			|| line.Contains("startup complete", StringComparison.OrdinalIgnoreCase))
		{
			_uptime = true;
			UptimeMode = true;
			_startedUtc = DateTime.UtcNow;
			BootIndeterminate = false;
			BootPercent = 100;
			BootDetail = "";
			BootPercentText = "";
			PaintCaption();
		}
	}

	/// <summary>Boot mode, indeterminate.</summary>
	private void BeginBoot()
	{
		// Resets both clocks and the caption state, so a restart begins a fresh boot display.
		_startedUtc = DateTime.UtcNow;
		_uptime = false;
		_statusText = "Starting the server";
		UptimeMode = false;
		BootVisible = true;
		BootIndeterminate = true;
		BootPercent = 0;
		BootPercentText = "…";
		BootStatus = _statusText;
		PaintCaption();
		_clock.Start();
	}

	/// <summary>Stops the clock, optionally hides.</summary>
	private void EndBoot(bool hide)
	{
		// The timer stops first, so no tick can repaint over the final text.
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

	/// <summary>Elapsed in boot and uptime modes.</summary>
	private void PaintCaption()
	{
		if (_uptime)
		{
			var up = DateTime.UtcNow - _startedUtc;
			// A negative span, as after the system clock is set back, shows as zero.
			if (up < TimeSpan.Zero)
			{
				up = TimeSpan.Zero;
			}
			// For example, 90061 seconds of uptime reads "1 days  1 hours  1 minutes  1 seconds".
			BootStatus = up.Days + " days  " + up.Hours + " hours  " + up.Minutes + " minutes  " + up.Seconds + " seconds";
			return;
		}
		BootStatus = _statusText;
		var elapsed = DateTime.UtcNow - _startedUtc;
		if (elapsed < TimeSpan.Zero)
		{
			elapsed = TimeSpan.Zero;
		}
		// Hours appear only from one hour on: 75 seconds reads 1:15, and 3700 seconds reads
		// 1:01:40.
		var mm = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss");
		BootDetail = "Still working · elapsed " + mm;
	}

	/// <summary>From the process handle.</summary>
	private void RefreshRunning()
	{
		var process = _process;
		// Running means the process handle exists and has not exited; a server started externally
		// always counts as stopped here.
		IsRunning = process is { HasExited: false };
		StartButtonText = IsRunning ? "Stop server" : "Start server";
		UpdateStatus();
	}

	/// <summary>The notice card and the two-part header.</summary>
	private void UpdateStatus()
	{
		var chosen = SelectedServer;
		if (chosen == null)
		{
			StatusTextLine = "No server";
			AttentionText = "Needs attention: no server is installed. Use Install.";
			return;
		}
		var state = IsRunning ? "Running" : "Stopped";
		// The count appears only while running with at least one known name; otherwise the header
		// shows a dash.
		var players = IsRunning && _online.Count > 0 ? _online.Count + " online" : "Players —";
		StatusTextLine = state + "    ·    " + players + "    ·    " + chosen.VersionText;
		var notes = new List<string>();
		if (!File.Exists(chosen.Server.IniPath))
		{
			notes.Add("server settings are not written yet");
		}
		// A world save is taken to exist when the Pal\Saved\SaveGames folder exists under the
		// server directory.
		if (!Directory.Exists(Path.Combine(chosen.Server.ServerDir, "Pal", "Saved", "SaveGames")))
		{
			notes.Add("no world save yet");
		}
		AttentionText = notes.Count == 0 ? "" : "Needs attention: " + string.Join("; ", notes) + ".";
	}

	/// <summary>Backup needs a plain directory tree.</summary>
	private static void CopyDirectory(string source, string dest)
	{
		// Copies recursively, file by file, overwriting any files already in the destination.
		Directory.CreateDirectory(dest);
		foreach (var file in Directory.EnumerateFiles(source))
		{
			File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
		}
		foreach (var folder in Directory.EnumerateDirectories(source))
		{
			CopyDirectory(folder, Path.Combine(dest, Path.GetFileName(folder)));
		}
	}

	/// <summary>Frozen colour brush, falling back when the setting is bad.</summary>
	private static Brush Brush(string html, Color fallback)
	{
		try
		{
			// Any failure, such as an unreadable colour setting, gives the fallback colour
			// instead.
			var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(html)!);
			// A frozen brush cannot be changed and can be used from any thread.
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

	/// <summary>The main window when it is a MainWindow.</summary>
	private static MainWindow? Host() => System.Windows.Application.Current?.MainWindow as MainWindow;

	/// <summary>Settings, where this game's options live.</summary>
	private void OpenSettings() => Host()?.ShowScreen(ScreenId.ServerSettings);

	/// <summary>Other screens are MainWindow pages.</summary>
	private void OpenScreen(ScreenId id) => Host()?.ShowScreen(id);

	/// <summary>Shows an information message.</summary>
	private static void Tell(string message, string title) => MessageBox.Show(Host(), message, title, MessageBoxButton.OK, MessageBoxImage.Information);
}
