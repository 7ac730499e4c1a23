/*
 * Runs one Valheim server from the Center's Home screen and keeps the view's status, boot progress
 * and console text in step with it. Load reads the single saved install into Servers and the
 * selection, and UpdateStatus derives the status and attention lines from it. Starting either
 * opens the server in its own window or attaches a process whose output and error lines pass
 * through Note. Note runs on the UI dispatcher, hides the world password, keeps a bounded line
 * queue, switches boot progress to uptime on a connection line and raises ConsoleChanged. A
 * one-second DispatcherTimer repaints elapsed or uptime text. Stop and Restart set flags that
 * OnProcessExited reads when the Exited event arrives, so a restart starts the server again only
 * after the old process is gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>Home screen state for a Valheim server.</summary>
public partial class ValheimHomeViewModel : ObservableObject, IHomeScreen
{
	/// <summary>Dispatches process output and UI changes.</summary>
	readonly Dispatcher _ui;
	/// <summary>Updates elapsed boot and uptime text while the server runs.</summary>
	readonly DispatcherTimer _clock;
	/// <summary>The attached server process, when one was started here.</summary>
	Process? _process;
	/// <summary>True when the user pressed Stop instead of the process exiting on its own.</summary>
	bool _stopRequested;
	/// <summary>True when Stop was Restart.</summary>
	bool _restartWhenStopped;
	/// <summary>True while boot progress is showing uptime instead of elapsed time.</summary>
	bool _uptime;
	/// <summary>Start time used for boot elapsed text and uptime text.</summary>
	DateTime _startedUtc;

	/// <summary>All saved Valheim servers known to the Center.</summary>
	public ObservableCollection<ValheimHomeServer> Servers { get; } = new();
	/// <summary>References the current server request from the surrounding Center behavior.</summary>
	[ObservableProperty] ValheimHomeServer? _selectedServer;
	/// <summary>Whether any Valheim server exists.</summary>
	[ObservableProperty] bool _hasServers;
	/// <summary>True while the attached server process is still running.</summary>
	[ObservableProperty] bool _isRunning;
	/// <summary>The start or stop button text for the current process state.</summary>
	[ObservableProperty] string _startButtonText = "Start server";
	/// <summary>Whether the boot progress area is visible.</summary>
	[ObservableProperty] bool _bootVisible;
	/// <summary>Whether boot progress is in uptime mode.</summary>
	[ObservableProperty] bool _uptimeMode;
	/// <summary>Whether the boot progress bar is indeterminate.</summary>
	[ObservableProperty] bool _bootIndeterminate = true;
	/// <summary>Current boot progress percent.</summary>
	[ObservableProperty] double _bootPercent;
	/// <summary>Current boot progress line.</summary>
	[ObservableProperty] string _bootStatus = "";
	/// <summary>Current boot percent label.</summary>
	[ObservableProperty] string _bootPercentText = "…";
	/// <summary>Current boot detail line.</summary>
	[ObservableProperty] string _bootDetail = "";
	/// <summary>Large status line for the selected Valheim server.</summary>
	[ObservableProperty] string _statusTextLine = "No server";
	/// <summary>Attention message or an empty value when nothing needs attention.</summary>
	[ObservableProperty] string _attentionText = "Needs attention: no server is installed. Use Install.";
	/// <summary>Recent Valheim console lines in display order.</summary>
	readonly Queue<string> _lines = new();
	/// <summary>Combined Valheim console text.</summary>
	string _statusText = "";
	/// <summary>Console input hint for Valheim.</summary>
	[ObservableProperty] string _consoleHint = "Admin commands are typed in the game, not in this window.";
	/// <summary>Current console input text.</summary>
	[ObservableProperty] string _consoleInput = "";
	/// <summary>Configured maximum number of Valheim console lines to keep.</summary>
	int _maxConsoleLines = 25;
	/// <summary>Status text for the online list.</summary>
	[ObservableProperty] string _onlineStatus = "Valheim has no server command that lists who is online.";
	/// <summary>Online player names for the selected server.</summary>
	public ObservableCollection<string> Online { get; } = new();
	/// <summary>True when Steam integration is enabled.</summary>
	[ObservableProperty] bool _steamFeatures = true;
	/// <summary>True when the embedded Valheim console is visible.</summary>
	[ObservableProperty] bool _consoleVisible = true;
	/// <summary>Background brush for the embedded Valheim console.</summary>
	[ObservableProperty] Brush _consoleBackground = System.Windows.Media.Brushes.Black;
	/// <summary>Foreground brush for the embedded Valheim console.</summary>
	[ObservableProperty] Brush _consoleForeground = System.Windows.Media.Brushes.White;
	/// <summary>Shared Valheim command page view model.</summary>
	CommandsViewModel? _commandPage;

	/// <summary>Valheim support does not have starting towns in this Center.</summary>
	public bool ShowTowns => false;

	/// <summary>Valheim support does not have a client lag fix.</summary>
	public bool ShowClientLagFix => false;

	/// <summary>Valheim support does not manage memory here.</summary>
	public bool ShowMemory => false;

	/// <summary>Binding for memory in GB; unused here.</summary>
	public double RamGb { get; set; }

	/// <summary>Memory label; unused here.</summary>
	public string RamText => "";

	/// <summary>Creates the Valheim home view and starts the boot timer.</summary>
	public ValheimHomeViewModel()
	{
		// Takes the dispatcher of the constructing thread, so this object must be built on the UI
		// thread; Note and the Exited handler both marshal back to it.
		_ui = Dispatcher.CurrentDispatcher;
		_clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		// Each tick repaints the caption; the timer runs from BeginBoot until EndBoot or
		// ShutdownProcess stops it.
		_clock.Tick += (_, _) => PaintCaption();
		// Reads colors and the line limit before any line is written; no ConsoleChanged handler
		// can be attached yet at this point.
		ApplyConsoleAppearance();
	}

	/// <summary>Starts the controller if it should start automatically.</summary>
	public void StartIfRequested()
	{
		var server = SelectedServer?.Server;
		// Returns quietly when nothing is selected or the install is missing, so an automatic
		// start never shows the install prompt that StartSelected would show.
		if (server == null || !ValheimInstaller.IsInstalled(server)) return;
		if (!LaunchCatalog.ShouldStart(AppSettings.Load(), LaunchCatalog.Key("valheim", server.InstallRoot, server.ServerName))) return;
		// Prevents a second attached process when this is called again while the first one still
		// runs.
		if (_process != null && !_process.HasExited) return;
		StartSelected();
	}

	/// <summary>Tells the Center to focus this server's console input.</summary>
	public event Action? FocusInputRequested;

	/// <summary>Tells the Center to open the full detached console for this server.</summary>
	public event Action? FullConsoleRequested;

	/// <summary>Tells the Center to update the console attached to this server.</summary>
	public event Action<string, int>? ConsoleChanged;

	/// <summary>Tells the Center to refresh online players for this server.</summary>
	public event Action? OnlineRequested;

	/// <summary>Returns the concrete Valheim server for shared commands.</summary>
	public ValheimServer? CurrentServer() => SelectedServer?.Server;

	/// <summary>Loads the installed Valheim server and updates the Home state.</summary>
	public void Load()
	{
		// Only one install is tracked, so Servers ends up with zero or one entry and the selection
		// follows it.
		var s = ValheimInstaller.Load()!;
		bool on = ValheimInstaller.IsInstalled(s);
		Servers.Clear();
		if (on) { var h = new ValheimHomeServer { Server = s }; Servers.Add(h); SelectedServer = h; }
		else SelectedServer = null;
		HasServers = on;
		// Steam and console settings are read again on each Load, so changes saved on other
		// screens take effect when Home reloads.
		ApplySteamChoice();
		ApplyConsoleAppearance();
		UpdateStatus();
	}

	/// <summary>Applies Steam integration from the global app settings.</summary>
	public void ApplySteamChoice() =>
		SteamFeatures = AppSettings.Load().SteamOnThisPc == false ? false : true;

	/// <summary>Applies console colors and line limits from the global app settings.</summary>
	public void ApplyConsoleAppearance()
	{
		var settings = AppSettings.Load();
		ConsoleBackground = Brush(settings.ConsoleBackColor, Colors.Black);
		ConsoleForeground = Brush(settings.ConsoleTextColor, Colors.White);
		int lines = settings.ConsoleMaxLines;
		// Keeps the limit within 25 to 2000, so 10 becomes 25 and 5000 becomes 2000; the loop
		// below then drops the oldest lines at once when the limit went down.
		_maxConsoleLines = lines < 25 ? 25 : Math.Clamp(lines, 25, 2000);
		while (_lines.Count > _maxConsoleLines) _lines.Dequeue();
		// Pushes the possibly shortened log to the Center; -1 is the second argument on every
		// console update in this class.
		ConsoleChanged?.Invoke(ConsoleLogText(), -1);
		RefreshRunning();
		// The console stays visible while a process is attached, even when the embedded console
		// setting is off.
		ConsoleVisible = settings.UseEmbeddedConsole || IsRunning;
	}

	/// <summary>Leaves RAM control to the server settings tab.</summary>
	public void ApplyRam() { }

	/// <summary>Stops the Valheim process if the Center is closing.</summary>
	public void ShutdownProcess()
	{
		_clock.Stop();
		var p = _process;
		if (p == null || p.HasExited) return;
		// Asks for a graceful exit first; any failure is ignored because the console or process
		// may already be gone.
		try { ValheimInstaller.TrySendCtrl(p, 0u); } catch { /* the console may be gone already */ }
		// Waits up to 3000 ms, then kills the process together with its child processes.
		try { if (!p.WaitForExit(3000)) p.Kill(true); } catch { /* already gone */ }
	}

	/// <summary>Stops the online player refresh before a server switch.</summary>
	public void StopCollectingHomePlayers() { }

	/// <summary>Returns the complete Valheim console log.</summary>
	public string ConsoleLogText() => _lines.Count == 0
		? "" : string.Join(Environment.NewLine, _lines) + Environment.NewLine;

	/// <summary>The Valheim command help page on the right side of the Server tab.</summary>
	public CommandsViewModel CommandPage
	{
		get
		{
			// Built once and reused; the help text is fixed when it is first created.
			_commandPage ??= new CommandsViewModel(ValheimProfile.Instance.Commands,
				"Kick, Ban, Unban, and Banned are typed in the game with F5. This window does not send them to the server. There is no server command that lists who is online.");
			// Each visit to the Server tab gets its own "sent" notice.
			_commandPage.ClaimSent = false;
			// Accept is bound again on every get, so a command picked on the page is routed
			// through ApplyChosenCommand.
			_commandPage.Accept = ApplyChosenCommand;
			return _commandPage;
		}
	}

	/// <summary>A chosen command fills the console text box; Valheim accepts only Enter in its Unity field.</summary>
	public void ApplyChosenCommand(string line, bool sendNow)
	{
		// sendNow is ignored: the line only fills the input box, and a note says it was not sent.
		ConsoleInput = line;
		Note("Not sent. Type this in the game with F5.");
		(System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowHome();
		// Home is shown first so the filled box is on screen when the Center moves focus to it.
		FocusInputRequested?.Invoke();
	}

	public void SendInputNow()
	{
		string line = ConsoleInput.Trim();
		// The box is cleared before any check, so an empty, blocked or failed line is not kept for
		// editing.
		ConsoleInput = "";
		if (line.Length == 0) return;
		var p = _process;
		if (p == null || p.HasExited) { Note("The server is not running."); return; }
		// Blocks "players" alone or with arguments; a word such as "playersX" is not caught,
		// because the prefix check needs a trailing space.
		if (line.Equals("players", StringComparison.OrdinalIgnoreCase) || line.StartsWith("players ", StringComparison.OrdinalIgnoreCase))
		{
			Note("Not sent. players changes difficulty. It does not list who is online.");
			return;
		}
		// The echo "> line" is written only after the send returns; a thrown error writes its
		// message to the console instead.
		try { ValheimProfile.Instance.Console.Send(_process, line); Note("> " + line); Note("Sent to the server process. The dedicated-server guide does not say this window reads commands."); }
		catch (Exception ex) { Note(ex.Message); }
	}

	/// <summary>Starts the selected install in the embedded console or in its own window.</summary>
	void StartSelected()
	{
		// Falls back to the saved install when nothing is selected.
		var server = SelectedServer?.Server ?? ValheimInstaller.Load()!;
		// A missing install shows the install prompt and starts nothing.
		if (!ValheimInstaller.IsInstalled(server)) { EnsureInstalled(); return; }
		if (_process is { HasExited: false })
		{
			Note("A server is already running in this window. Stop it before starting another.");
			return;
		}

		// With the embedded console off, no Process is kept, so IsRunning stays false and Stop,
		// Restart and BackupWorld do not see that server.
		if (!AppSettings.Load().UseEmbeddedConsole)
		{
			try { ValheimProfile.Instance.Launch.StartExternal(); Note("The server is opening in its own window. Press CTRL+C there to stop. Closing that window with the X may leave it running."); }
			catch (Exception ex) { Tell(ex.Message, "Could not start"); }
			return;
		}

		try
		{
			// The boot area is shown before launch; any exception in this block hides it again
			// through EndBoot(true).
			BeginBoot();
			Note("Starting " + server.ServerName + "…");
			var p = ValheimProfile.Instance.Launch.StartAttached();
			// Output lines arrive on background threads; Note marshals them to the UI thread and
			// drops the null Data that marks the end of a stream.
			p.OutputDataReceived += (_, e) => Note(e.Data);
			p.ErrorDataReceived += (_, e) => Note(e.Data);
			p.Exited += (_, _) =>
			{
				// Exited fires off the UI thread, so OnProcessExited is queued on the dispatcher;
				// a failure while the window is closing is ignored.
				try { _ui.BeginInvoke(OnProcessExited); } catch { /* window gone */ }
			};
			// Handlers are attached and _process is set before asynchronous reading begins, so
			// early lines are not missed and RefreshRunning sees the new process.
			_process?.Dispose();
			_process = p;
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			RefreshRunning();
			// Queued so focus moves after the bindings updated by RefreshRunning.
			_ui.BeginInvoke(() => FocusInputRequested?.Invoke());
		}
		catch (Exception ex) { EndBoot(true); Tell(ex.Message, "Could not start"); }
	}

	/// <summary>Updates Home after the server process exits.</summary>
	void OnProcessExited()
	{
		// Also refreshes the running state, so ConsoleVisible can fall back to the setting now
		// that the process has ended.
		ApplyConsoleAppearance();
		// Only a stop requested from this screen writes "Stopped the server."; a process that ends
		// by itself adds no line here.
		if (_stopRequested) { _stopRequested = false; Note("Stopped the server."); }
		RefreshRunning();
		// Without a pending restart the boot area turns into a "Server stopped" report; with one,
		// the flag is cleared before starting so a later exit does not restart again.
		if (!_restartWhenStopped) { EndBoot(false); UpdateStatus(); return; }
		_restartWhenStopped = false;
		Note("Starting the server again…");
		StartSelected();
	}

	/// <summary>Asks Valheim to save and exit with a Ctrl+C event.</summary>
	void StopServer()
	{
		var p = _process;
		if (p == null || p.HasExited) { Note("The server is not running."); return; }
		// Set before stopping so the exit handler can tell a requested stop from the process
		// ending on its own.
		_restartWhenStopped = false;
		_stopRequested = true;
		// Note is passed so messages from the stop appear in the console; the returned result is
		// not awaited, so this method returns at once.
		ValheimInstaller.StopAsync(p, Note, 20000);
	}

	/// <summary>Shows elapsed boot time before the real server log proves it is ready.</summary>
	void BeginBoot()
	{
		// Reset again by NoteReady, so uptime counts from the first client connection, not from
		// launch.
		_startedUtc = DateTime.UtcNow;
		_uptime = false;
		_statusText = "Starting the server";
		UptimeMode = false;
		BootVisible = true;
		BootIndeterminate = true;
		BootPercent = 0;
		BootPercentText = "…";
		BootStatus = _statusText;
		BootDetail = "";
		// The first tick comes after one second, which is why the status and detail are set
		// directly above.
		_clock.Start();
	}

	/// <summary>Stops the boot animation or reports a server stopped state.</summary>
	void EndBoot(bool hide)
	{
		_clock.Stop();
		_uptime = false;
		UptimeMode = false;
		// hide is true only after a failed launch; false leaves the area visible as a stopped
		// report.
		if (hide) { BootVisible = false; return; }
		BootVisible = true;
		BootIndeterminate = false;
		BootStatus = "Server stopped";
		BootDetail = "The process ended.";
		BootPercentText = "";
	}

	/// <summary>Draws elapsed or uptime text on the boot progress area.</summary>
	void PaintCaption()
	{
		if (_uptime)
		{
			var used = DateTime.UtcNow - _startedUtc;
			// Negative spans, such as after a clock change, are clamped to zero; 1 day 3 hours 5
			// minutes 9 seconds shows as "1 days  3 hours  5 minutes  9 seconds".
			if (used < TimeSpan.Zero) used = TimeSpan.Zero;
			BootStatus = $"{used.Days} days  {used.Hours} hours  {used.Minutes} minutes  {used.Seconds} seconds";
			return;
		}

		BootStatus = _statusText;
		var elapsed = DateTime.UtcNow - _startedUtc;
		if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
		// The format switches at one hour: 125 seconds shows "2:05" and 3725 seconds shows
		// "1:02:05".
		var step = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss");
		BootDetail = "Still working · elapsed " + step;
	}

	/// <summary>Switches from boot progress to uptime when Valheim reports a real client connection.</summary>
	void NoteReady(string line)
	{
		// Only the first matching line while the boot area is visible switches modes; once _uptime
		// is set, later matches are ignored.
		if (_uptime || !BootVisible) return;
		// Case-insensitive substring match against the line after the password has been removed.
		if (!line.Contains("Game server connected", StringComparison.OrdinalIgnoreCase)) return;
		_uptime = true;
		UptimeMode = true;
		// The start time is reset so uptime counts from this connection.
		_startedUtc = DateTime.UtcNow;
		BootIndeterminate = false;
		BootPercent = 100;
		BootDetail = "";
		BootPercentText = "";
		// Paints at once instead of waiting up to a second for the next tick.
		PaintCaption();
	}

	/// <summary>Updates the main start or stop button from the process state.</summary>
	void RefreshRunning()
	{
		// A null process and an exited process both count as not running.
		IsRunning = _process is { HasExited: false };
		StartButtonText = IsRunning ? "Stop server" : "Start server";
		UpdateStatus();
	}

	/// <summary>Updates the large status text and attention message.</summary>
	void UpdateStatus()
	{
		var pick = SelectedServer;
		// No selection or no install resets both lines to the no-server text and skips the world
		// check.
		if (pick == null || !ValheimInstaller.IsInstalled(pick.Server)) { StatusTextLine = "No server"; AttentionText = "Needs attention: no server is installed. Use Install."; return; }
		// The player count is always a dash, because nothing here can read who is online.
		StatusTextLine = (IsRunning ? "Running" : "Stopped") + "    ·    Players —    ·    " + pick.Server.WorldName;
		// Valheim creates the world on the first boot, so an empty worlds folder while stopped is normal, not a problem.
		bool save = false;
		// Any file or folder inside WorldsDir counts as a save; an I/O or access error counts as
		// no save.
		try { save = Directory.Exists(pick.Server.WorldsDir) && Directory.EnumerateFileSystemEntries(pick.Server.WorldsDir).Any(); }
		catch { save = false; }
		AttentionText = save ? "" : "Needs attention: no world save yet. It is created the first time the server starts.";
	}

	/// <summary>Returns true when a server is installed; otherwise offers to open the Install screen.</summary>
	bool EnsureInstalled()
	{
		// Checks the selection, or the saved install when nothing is selected, the same way
		// StartSelected does.
		if (ValheimInstaller.IsInstalled(SelectedServer?.Server ?? ValheimInstaller.Load())) return true;
		// A Yes opens the Install screen, but the method still returns false, so the caller does
		// not continue.
		if (System.Windows.MessageBox.Show(Host(), "No Valheim server is installed. Install one now?",
				"Valheim", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			Open(ScreenId.Install);
		return false;
	}

	/// <summary>Main window for dialogs.</summary>
	static Window? Host() => System.Windows.Application.Current?.MainWindow;

	/// <summary>Switches the Center window to the requested screen.</summary>
	static void Open(ScreenId id) => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowScreen(id);

	/// <summary>Shows a message box owned by the main window.</summary>
	static void Tell(string text, string title) => System.Windows.MessageBox.Show(Host(), text, title, MessageBoxButton.OK, MessageBoxImage.Information);

	/// <summary>Adds a Valheim line to the console.</summary>
	void Note(string? text)
	{
		if (text == null) return;
		// Off the UI thread the call queues itself on the dispatcher and returns, so the queue is
		// only changed on the UI thread.
		if (!_ui.CheckAccess()) { _ui.BeginInvoke(() => Note(text)); return; }
		// Redacting before storing means neither the kept log nor the ready check ever holds the
		// password.
		text = Redact(text);
		// After adding, the oldest lines are dropped until at most _maxConsoleLines remain.
		_lines.Enqueue(text);
		while (_lines.Count > _maxConsoleLines) _lines.Dequeue();
		NoteReady(text);
		// The whole log text is sent on every line, not just the new line.
		ConsoleChanged?.Invoke(ConsoleLogText(), -1);
	}

	/// <summary>Removes the world password from console lines before display.</summary>
	string Redact(string text)
	{
		var secret = SelectedServer?.Server.Password;
		// Passwords shorter than three characters are left as they are: "ab" stays visible, while
		// "abc" becomes "(set)".
		if (!string.IsNullOrEmpty(secret) && secret.Length >= 3)
			text = text.Replace(secret, "(set)", StringComparison.Ordinal);
		return text;
	}

	/// <summary>Builds a frozen brush from a settings color string.</summary>
	static Brush Brush(string html, System.Windows.Media.Color fallback)
	{
		try
		{
			// Accepts any value ColorConverter can parse, such as "#FF202020" or "Black"; a value
			// it cannot parse throws and uses the fallback color.
			var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(html));
			// Frozen brushes are read-only and can be shared across threads.
			b.Freeze();
			return b;
		}
		catch
		{
			var b = new SolidColorBrush(fallback);
			b.Freeze();
			return b;
		}
	}

	/// <summary>
	/// One button serves both actions, chosen by IsRunning as last refreshed.
	/// </summary>
	[RelayCommand] void ToggleServer() { if (IsRunning) StopServer(); else StartSelected(); }
	/// <summary>
	/// Each of these screens opens only when an install exists; otherwise the install prompt
	/// appears.
	/// </summary>
	[RelayCommand] void OpenServerSettings() { if (EnsureInstalled()) Open(ScreenId.ServerSettings); }
	[RelayCommand] void OpenMods() { if (EnsureInstalled()) Open(ScreenId.Mods); }
	[RelayCommand] void OpenClientMods() { if (EnsureInstalled()) Open(ScreenId.ClientMods); }
	[RelayCommand] void OpenCommandList() { if (EnsureInstalled()) Open(ScreenId.Commands); }
	[RelayCommand] void RunInstall() => Open(ScreenId.Install);
	[RelayCommand] void OpenSpawns() => Note("Valheim has no starting-towns list.");

	[RelayCommand]
	void ImportServer()
	{
		// Cancelling or picking nothing leaves the current setup unchanged.
		string? picked = ShellDialogs.PickFolder(Host(), "Choose the Valheim server folder", null);
		if (string.IsNullOrWhiteSpace(picked)) return;
		// This screen supports both the install folder and the server folder itself; normalise once and only remember what verified.
		string root;
		// The install folder that holds server\start_headless_server.bat is taken as it is, and a
		// folder named "server" in any case that holds the script itself stores its parent, so
		// picking C:\Games\Valheim\server stores C:\Games\Valheim.
		if (File.Exists(Path.Combine(picked, "server", "start_headless_server.bat"))) root = picked;
		else if (File.Exists(Path.Combine(picked, "start_headless_server.bat")) && Path.GetFileName(picked).Equals("server", StringComparison.OrdinalIgnoreCase))
			root = Path.GetDirectoryName(picked) ?? picked;
		else
		{
			// Any other folder is rejected and nothing is remembered.
			Tell("Pick the install folder that contains the server folder, or the server folder itself.", "Import");
			return;
		}
		// Only a verified root is stored; Load then reads it back so the list and status follow.
		ValheimInstaller.RememberRoot(root);
		Load();
	}

	/// <summary>Opens Windows Explorer at Valheim server folder.</summary>
	[RelayCommand]
	void OpenFolder()
	{
		if (!EnsureInstalled()) return;
		var server = SelectedServer?.Server;
		// Returns silently when the server folder is missing even though the install check passed.
		if (server == null || !Directory.Exists(server.ServerDir)) return;
		// Shell execution with a folder path opens that folder in Explorer.
		Process.Start(new ProcessStartInfo { FileName = server.ServerDir, UseShellExecute = true });
	}

	/// <summary>Opens the firewall for the server unless crossplay relays the traffic.</summary>
	[RelayCommand]
	void OpenFirewall()
	{
		if (!EnsureInstalled()) return;
		var server = SelectedServer?.Server;
		if (server == null) return;
		// With crossplay on, no firewall rules are added; a message explains why.
		if (server.Crossplay)
		{
			Tell("Crossplay sends traffic through a relay. Iron Gate says not to forward the game ports, and this button does not add firewall rules.", "Firewall");
			return;
		}
		// Errors from adding the rules are shown in a message box.
		try { ValheimInstaller.OpenFirewall(server); }
		catch (Exception ex) { Tell(ex.Message, "Firewall"); }
	}

	/// <summary>Stops the server and deletes the install folder.</summary>
	[RelayCommand]
	void UninstallServer()
	{
		var server = SelectedServer?.Server;
		// When nothing is installed, the install prompt appears instead of a removal.
		if (server == null || !ValheimInstaller.IsInstalled(server)) { EnsureInstalled(); return; }
		if (System.Windows.MessageBox.Show(Host(), "Remove this Valheim server from the PC?\r\n\r\n" + server.InstallRoot,
				"Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
			return;
		// The attached process is stopped and the timer halted before any files are removed.
		ShutdownProcess();
		// A failed removal is reported, and Load still runs so the screen shows whatever is left.
		try { ValheimInstaller.Remove(server); } catch (Exception ex) { Tell(ex.Message, "Could not uninstall"); }
		Load();
	}

	/// <summary>Backs up the world save; the server must be stopped.</summary>
	[RelayCommand]
	void BackupWorld()
	{
		if (!EnsureInstalled()) return;
		// IsRunning covers only a process attached here, so this refusal applies to servers
		// started in this window.
		if (IsRunning) { Note("Stop the server before backing up. Nothing was copied."); return; }
		var server = SelectedServer?.Server;
		if (server == null) return;
		// The destination path returned by the backup is reported in the console.
		try { string where = ValheimTransfer.BackupWorld(server); Note("Copied the save folder and Start-Valheim.bat to " + where); }
		catch (Exception ex) { Note(ex.Message); }
	}

	/// <summary>Valheim has no save button; it writes worlds on its own every saveinterval (default 1800 seconds).</summary>
	[RelayCommand]
	void SaveWorld() => Note("There is no documented save command for this window. The world saves on its own. The default interval is 30 minutes.");

	[RelayCommand] void Stop() => StopServer();
	/// <summary>Starts the server first when nothing is running.</summary>
	[RelayCommand]
	void Restart()
	{
		// With nothing attached, Restart behaves like Start.
		if (_process == null || _process.HasExited) { StartSelected(); return; }
		// Set after StopServer, which clears it for a plain stop, so OnProcessExited starts the
		// server again once the old process has exited.
		StopServer();
		_restartWhenStopped = true;
	}

	/// <summary>Valheim console has no list command, so this must stay an honest answer instead of a typed command.</summary>
	[RelayCommand] void AskPlayers() => Note("There is no documented command that lists who is online. players changes difficulty, so it was not sent.");
	[RelayCommand] void QuitServer() => StopServer();

	[RelayCommand]
	void SendInput()
	{
		SendInputNow();
	}

	/// <summary>No RAM meter for a native server; the settings tab owns memory if one is ever added.</summary>
	[RelayCommand]
	void ResetRam()
	{
	}
	[RelayCommand]
	void OpenFullConsole()	{
		// The full console needs a process attached in this window; otherwise only a note is
		// written.
		if (!IsRunning)
		{
			Note("Start the server in this window before opening the full console.");
			return;
		}
		FullConsoleRequested?.Invoke();
	}
	/// <summary>Valheim cannot report online players, so this stays empty.</summary>
	[RelayCommand]
	void ShowOnline()
	{
		if (!EnsureInstalled()) return;
		// Clears the list and resets the status on each call; nothing here adds names, and
		// OnlineRequested lets the Center react.
		Online.Clear();
		OnlineStatus = "Valheim has no server command that lists who is online.";
		OnlineRequested?.Invoke();
	}
}
