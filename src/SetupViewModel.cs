/*
 * Drives a five-page setup wizard (welcome, location, settings, progress, finished) and the
 * finished page's server actions. Every page switch goes through ShowStep, which sets Step
 * together with the heading, button text and back button, and the Show* flags derived from Step
 * pick the visible page. Next and Back first check the current page with ReadStep, which copies
 * fields into the shared SetupState, and then save it. Leaving the settings page starts
 * RunInstallAsync instead: it runs two downloads in order and feeds their signals into the gauge
 * through OnInstallSignal. Button behaviour keys on NextText, so the labels ShowStep sets also act
 * as state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class SetupViewModel : ObservableObject
{
    /// <summary>
    /// The setup record shared by all pages. It is loaded in the constructor, filled in by ReadStep
    /// and ReadDoneEdits, and passed to every ServerInstaller call.
    /// </summary>
    private readonly SetupState _state;
    private readonly ServerInstaller _installer;
    /// <summary>
    /// Holds the install log lines; InstallLog.Push takes each reported line and returns the text
    /// shown in LogText.
    /// </summary>
    private readonly Queue<string> _installLog;

    /// <summary>
    /// Created fresh for each install run; the Cancel button signals it, and both download calls
    /// receive its token.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// True while RunInstallAsync is working. It blocks a second run and SetupAgain, and lets
    /// ShowInstalling return to the progress page.
    /// </summary>
    private bool _running;

    // Byte counts for the progress gauge.
    private bool _installTracked;
    /// <summary>
    /// Reset at the start of each run, then updated only by signals that carry byte figures, so the
    /// detail text keeps the last known counts.
    /// </summary>
    private long _installBytes;
    private long _installTotal;
    /// <summary>
    /// Part number and part count of the current download; they change only when a signal carries a
    /// positive part.
    /// </summary>
    private int _installPart;
    private int _installPartCount;

    /// <summary>
    /// Page index: 0 welcome, 1 location, 2 settings, 3 progress, 4 finished. Set it through
    /// ShowStep so the labels and buttons match the page.
    /// </summary>
    [ObservableProperty] private int step;
    [ObservableProperty] private string stepLabel;
    [ObservableProperty] private string heading;
    [ObservableProperty] private string nextText;
    [ObservableProperty] private bool backEnabled;
    [ObservableProperty] private bool nextEnabled;
    [ObservableProperty] private string installRoot;
    /// <summary>
    /// OnMemoryGbChanged snaps every value to a whole number from 2 to 32.
    /// </summary>
    [ObservableProperty] private double memoryGb;
    [ObservableProperty] private string serverName;
    [ObservableProperty] private string publicName;
    [ObservableProperty] private string joinPassword;
    /// <summary>
    /// Held as doubles; Whole checks them and the Read methods round them to int when storing.
    /// </summary>
    [ObservableProperty] private double maxPlayers;
    [ObservableProperty] private double gamePort;
    [ObservableProperty] private double directPort;
    [ObservableProperty] private bool openToPublic;
    /// <summary>
    /// Either a Branches entry or any other stored branch name, as mapped in the constructor.
    /// </summary>
    [ObservableProperty] private string branch;
    [ObservableProperty] private string doneDetail;
    [ObservableProperty] private string iniNote;
    /// <summary>
    /// True shows an indeterminate gauge until a signal carries a percent.
    /// </summary>
    [ObservableProperty] private bool progressUnknown;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private string progressText;
    [ObservableProperty] private string progressDetail;
    [ObservableProperty] private string logText;

    public Window? DialogOwner { get; set; }
    public event Action? Closed;
    public event Action? Installed;

    /// <summary>
    /// Loads the last saved setup, or starts a new one with the suggested memory. It opens on the
    /// finished page when the server's start script already exists, otherwise on the welcome page.
    /// </summary>
    public SetupViewModel()
    {
        _state = ServerFiles.ReadLastInstall() ?? new SetupState { MemoryGb = ServerInstaller.SuggestedMemoryGb() };
        _installer = new ServerInstaller();
        _installLog = new Queue<string>();

        Branches = ["Current version", "legacy41  (Build 41)"];

        // Direct field writes raise no change notifications. They give every field a value before
        // the stored settings are applied through the properties below.
        stepLabel = "";
        heading = "";
        nextText = "Next";
        nextEnabled = true;
        installRoot = "";
        memoryGb = 4;
        serverName = "";
        publicName = "";
        joinPassword = "";
        maxPlayers = 8;
        gamePort = 16261;
        directPort = 16262;
        openToPublic = true;
        branch = "Current version";
        doneDetail = "";
        iniNote = "";
        progressUnknown = true;
        progressText = "";
        progressDetail = "";
        logText = "";

        WelcomeText =
"This walks you through a Project Zomboid dedicated server on this PC.\r\n\r\n" +
"It will:\r\n" +
"    1. Download SteamCMD from Valve\r\n" +
"    2. Install the dedicated server (Steam app 380870) with an anonymous login\r\n" +
"    3. Set how much RAM the server is allowed to use\r\n" +
"    4. Save your server name, join password, player cap, and ports\r\n\r\n" +
"You need a few gigabytes of free disk space and a few minutes. The game client is not required.\r\n\r\n" +
"Players on the same build as the server connect from the in-game server browser, or with the IP and port. " +
"Friends outside your house also need UDP 16261 and 16262 forwarded on your router.\r\n\r\n" +
"The first time the server starts, its console asks you to choose an admin password. That account is named admin.";

        InstallRoot = _state.InstallRoot;
        // Stored values are clamped to the ranges the pages accept; for example, a stored
        // MaxPlayers of 0 loads as 1 and a MemoryGb of 40 loads as 32.
        MemoryGb = Math.Clamp(_state.MemoryGb, 2, 32);
        ServerName = _state.ServerName;
        PublicName = _state.PublicName;
        JoinPassword = _state.JoinPassword;
        MaxPlayers = Math.Clamp(_state.MaxPlayers, 1, 100);
        GamePort = Math.Clamp(_state.GamePort, 1, 65535);
        DirectPort = Math.Clamp(_state.DirectPort, 1, 65535);
        OpenToPublic = _state.OpenToPublic;

        // Maps the stored branch back to a Branches label. An empty name or "Current version"
        // picks the first entry, "legacy41" picks the second, and any other name is shown as it
        // is.
        var storedBranch = _state.BetaBranch.Trim();
        Branch = storedBranch.Length == 0 || storedBranch.Equals("Current version", StringComparison.OrdinalIgnoreCase)
            ? "Current version"
            : storedBranch == "legacy41" ? "legacy41  (Build 41)" : storedBranch;

        // Already installed: go straight to the finished page.
        if (File.Exists(Path.Combine(_state.ServerDir, "StartServer64.bat")))
        {
            ShowStep(4);
        }
        else
        {
            ShowStep(0);
        }
    }

    public string[] Branches { get; }
    public string WelcomeText { get; }

    /// <summary>
    /// For steps 0 to 4 exactly one of these flags is true. RaiseSteps notifies them because they
    /// have no backing fields.
    /// </summary>
    public bool ShowWelcome => Step == 0;
    public bool ShowLocation => Step == 1;
    public bool ShowServer => Step == 2;
    public bool ShowProgress => Step == 3;
    public bool ShowDone => Step >= 4;
    /// <summary>
    /// Each label rounds its double value, so a MemoryGb of 6 ends in "6 GB". The matching
    /// On…Changed handler re-raises it.
    /// </summary>
    public string MemoryLabel => "RAM for the server   " + (int)Math.Round(MemoryGb) + " GB";
    public string PlayersLabel => "Max players   " + (int)Math.Round(MaxPlayers);
    public string GamePortLabel => "Game port (UDP)   " + (int)Math.Round(GamePort);
    public string DirectPortLabel => "Direct port (UDP)   " + (int)Math.Round(DirectPort);

    [RelayCommand]
    private void ResetMemory()
    {
        MemoryGb = 4;
    }

    public bool IsInstalling => _running;

    /// <summary>
    /// Returns the window to the progress page while an install is still running; does nothing
    /// otherwise.
    /// </summary>
    public void ShowInstalling()
    {
        if (_running)
        {
            ShowStep(3);
        }
    }

    /// <summary>
    /// Jumps to any page without validating or saving.
    /// </summary>
    public void Preview(int step)
    {
        ShowStep(step);
    }

    /// <summary>
    /// Shows the progress page filled with fixed figures without starting an install.
    /// </summary>
    public void PreviewProgress()
    {
        ShowStep(3);
        ProgressUnknown = false;
        ProgressValue = 42;
        ProgressText = "Downloading the dedicated server…";
        ProgressDetail = "Part 1 of 2 · 120 MB of 800 MB";
        LogText = "SteamCMD is downloading the server.";
    }

    [RelayCommand]
    private void Back()
    {
        // Back is allowed only on steps 1 and 2. The page is still validated and saved first, so
        // edits are kept when going back.
        if (!BackEnabled || !ReadStep()) return;
        Remember();
        ShowStep(Step - 1);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Next()
    {
        // Next also serves as Cancel and Close. It keys on the button text set by ShowStep or
        // RunInstallAsync, so changing those strings changes what it does.
        if (Step == 3 && NextText == "Cancel")
        {
            // This only signals the token; RunInstallAsync's cancel handler updates the page once
            // the running download stops.
            _cancel?.Cancel();
            return;
        }

        if (NextText == "Close")
        {
            Closed?.Invoke();
            return;
        }

        if (!ReadStep()) return;

        // Leaving the settings page starts the install instead of advancing. RunInstallAsync saves
        // the state itself, so Remember is skipped here.
        if (Step == 2)
        {
            ShowStep(3);
            await RunInstallAsync();
            return;
        }

        Remember();
        ShowStep(Step + 1);
    }

    [RelayCommand]
    private void Browse()
    {
        var folder = ShellDialogs.PickFolder(
            DialogOwner,
            "Server install folder",
            InstallRoot);
        // An empty result, such as a dismissed dialog, leaves the current folder unchanged.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            InstallRoot = folder;
        }
    }

    [RelayCommand]
    private void StartInstalled()
    {
        try
        {
            // Launch failures are shown in a message box instead of escaping the command.
            ServerInstaller.StartServer(_state);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DialogOwner,
                ex.Message,
                "Could not start",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ApplyInstalled()
    {
        try
        {
            // On a failed check the message has already been shown, so nothing is written.
            if (!ReadDoneEdits())
            {
                return;
            }

            var result = _installer.ApplySettings(_state);
            // CreatedFresh chooses which note is shown in front of the config path.
            var note = result.CreatedFresh
                ? "Wrote a new config. If the server overwrites it on first boot, start once, quit, then apply again.\r\n\r\n"
                : "Updated the existing config. Restart the server if it is already running.\r\n\r\n";
            MessageBox.Show(
                DialogOwner,
                note + result.Path,
                "Settings saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DialogOwner,
                ex.Message,
                "Could not write settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SetupAgain()
    {
        // Running the wizard again is blocked while an install is in progress.
        if (_running) return;
        ShowStep(0);
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        try
        {
            ServerInstaller.OpenFirewall(_state);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void OpenInstalledFolder()
    {
        // UseShellExecute lets the shell open the directory path, which cannot be started as a
        // program.
        Process.Start(new ProcessStartInfo
        {
            FileName = _state.ServerDir,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Sets Step and every header and button value for that page. BackEnabled ends up true only on
    /// steps 1 and 2, and any step from 4 upward gets the finished-page text.
    /// </summary>
    private void ShowStep(int step)
    {
        Step = step;
        BackEnabled = step is > 0 and < 3;
        NextEnabled = true;
        switch (step)
        {
            case 0:
                StepLabel = "Step 1 of 4";
                Heading = "Project Zomboid server";
                NextText = "Next";
                break;
            case 1:
                StepLabel = "Step 2 of 4";
                Heading = "Where to install";
                NextText = "Next";
                break;
            case 2:
                StepLabel = "Step 3 of 4";
                Heading = "Server settings";
                NextText = "Install";
                break;
            case 3:
                StepLabel = "Step 4 of 4";
                Heading = "Installing";
                NextText = "Cancel";
                BackEnabled = false;
                break;
            default:
                StepLabel = "Finished";
                Heading = "Server is installed";
                NextText = "Close";
                BackEnabled = false;
                // Rebuilt each time the finished page is shown, so it uses the state's current
                // ServerDir and IniPath.
                DoneDetail =
                    "Files: " + _state.ServerDir + "\r\n\r\n" +
                    "1. Click Start server. A console window opens.\r\n" +
                    "2. The first launch asks for a new administrator password. Type it, press Enter, then type it again.\r\n" +
                    "3. Wait until the console prints *** SERVER STARTED ****.\r\n" +
                    "4. Change the fields below if you want, then click Apply settings.\r\n" +
                    "   Do that while the server is stopped (type quit in the console first) if it has already booted.\r\n" +
                    "5. Allow the two UDP ports in Windows Firewall. Forward the same ports on your router for internet play.\r\n\r\n" +
                    "Players join from Project Zomboid on the same build. On this PC they can use 127.0.0.1 and the game port.\r\n" +
                    "Later updates: run Update-PZServer.bat in the install folder, then open this setup again if memory resets.";
                IniNote =
                    "The game writes the server settings the first time the server starts.\r\n" +
                    "Advanced: " + _state.IniPath;
                break;
        }
    }

    private void RaiseSteps()
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLocation));
        OnPropertyChanged(nameof(ShowServer));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(ShowDone));
    }

    partial void OnStepChanged(int value)
    {
        // Runs on every Step change, so the page flags always follow Step.
        RaiseSteps();
    }

    partial void OnMemoryGbChanged(double value)
    {
        // Snaps to a whole number in 2..32. Setting 5.4 reassigns 5, which re-enters this handler,
        // passes the check and only then raises MemoryLabel; 40 becomes 32.
        var whole = Math.Clamp(Math.Round(value), 2, 32);
        if (Math.Abs(whole - value) > 0.001)
        {
            MemoryGb = whole;
            return;
        }

        OnPropertyChanged(nameof(MemoryLabel));
    }

    partial void OnMaxPlayersChanged(double value)
    {
        OnPropertyChanged(nameof(PlayersLabel));
    }

    partial void OnGamePortChanged(double value)
    {
        OnPropertyChanged(nameof(GamePortLabel));
    }

    partial void OnDirectPortChanged(double value)
    {
        OnPropertyChanged(nameof(DirectPortLabel));
    }

    /// <summary>
    /// Any exception is discarded; later steps keep working from the in-memory state.
    /// </summary>
    private void Remember()
    {
        try
        {
            ServerInstaller.Save(_state);
        }
        catch
        {
            // A failed save should not block the next step.
        }
    }

    private async Task RunInstallAsync()
    {
        // The guard and flag are set before the first await, so a second call during a run returns
        // at once.
        if (_running) return;
        _running = true;
        _installLog.Clear();
        LogText = "";
        _cancel = new CancellationTokenSource();

        // Gauge state is reset on each run, so figures from a cancelled or failed run do not carry
        // over.
        _installTracked = false;
        _installBytes = 0;
        _installTotal = 0;
        _installPart = 0;
        _installPartCount = 0;
        ProgressUnknown = true;
        ProgressValue = 0;
        ProgressText = "Starting the install…";
        ProgressDetail = "";

        // Progress<T> captures the UI synchronization context when created, so both callbacks run
        // on the UI thread and may set bound properties. Log lines and gauge signals travel
        // separately.
        var progress = new Progress<string>(line => LogText = InstallLog.Push(_installLog, line));
        var gauge = new Progress<InstallSignal>(OnInstallSignal);

        try
        {
            // Saved before downloading; unlike Remember, a failure here ends the install through
            // the catch below.
            ServerInstaller.Save(_state);
            // The two downloads run in order with the same token; a cancel or error in the first
            // skips the second.
            await _installer.DownloadSteamCmdAsync(_state, progress, _cancel.Token, gauge);
            await _installer.InstallServerAsync(_state, progress, _cancel.Token, gauge);
            // Installed fires before the finished page is shown.
            Installed?.Invoke();
            ShowStep(4);
        }
        catch (OperationCanceledException)
        {
            // Step stays at 3, but the labels are rewritten so Next acts as Close and
            // OnInstallSignal drops any late signals. The cast is needed because Progress<T>
            // implements Report explicitly.
            ProgressUnknown = false;
            ProgressText = "Download stopped";
            ProgressDetail = "You can close this window and run the setup again.";
            ((IProgress<string>)progress).Report("Cancelled. You can close this window and run the setup again.");
            StepLabel = "Cancelled";
            Heading = "Download stopped";
            NextText = "Close";
            BackEnabled = false;
        }
        catch (Exception ex)
        {
            // A failure also leaves the progress page up with Close. The empty report puts a blank
            // line in the log before the message.
            ProgressUnknown = false;
            ProgressText = "Setup stopped";
            ProgressDetail = "The log below has the details.";
            ((IProgress<string>)progress).Report("");
            ((IProgress<string>)progress).Report(ex.Message);
            NextText = "Close";
            NextEnabled = true;
            MessageBox.Show(
                DialogOwner,
                ex.Message,
                "Setup stopped",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Cleared in every outcome, so SetupAgain and another install become possible.
            _running = false;
        }
    }

    private void OnInstallSignal(InstallSignal signal)
    {
        // Signals that arrive after a cancel, failure or finish all see Close and are dropped, so
        // the final text stays.
        if (NextText == "Close")
        {
            return;
        }

        // Once any signal has carried a percent, signals without one are ignored, so the gauge
        // never falls back to indeterminate and its status text is not overwritten.
        if (signal.Percent is null && _installTracked)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(signal.Status))
        {
            ProgressText = signal.Status;
        }

        if (signal.Percent is { } percent)
        {
            _installTracked = true;
            ProgressUnknown = false;
            ProgressValue = Math.Clamp(percent, 0, 100);
        }

        // A positive total replaces both counts, with a negative done count clamped to 0. A signal
        // with only BytesDone updates the count alone, and a signal with neither keeps the last
        // figures.
        if (signal.BytesTotal > 0)
        {
            _installBytes = Math.Max(0, signal.BytesDone);
            _installTotal = signal.BytesTotal;
        }
        else if (signal.BytesDone > 0)
        {
            _installBytes = signal.BytesDone;
        }

        if (signal.Part > 0)
        {
            _installPart = signal.Part;
            _installPartCount = signal.PartCount;
        }

        ProgressDetail = InstallDetail();
    }

    /// <summary>
    /// Joins the part text and byte text with " · ". For part 1 of 2 with both byte counts set, it
    /// gives "Part 1 of 2 · &lt;done&gt; of &lt;total&gt;", each formatted by FormatBytes. With no
    /// part and no bytes it returns an empty string.
    /// </summary>
    private string InstallDetail()
    {
        var items = new List<string>();
        if (_installPart > 0 && _installPartCount > 0)
        {
            items.Add("Part " + _installPart + " of " + _installPartCount);
        }

        // Byte figures are shown only while the part is 0, 1 or 2.
        var tracked = _installPart is 0 or 1 or 2;
        if (tracked && _installTotal > 0 && _installBytes > 0)
        {
            items.Add(
                ServerInstaller.FormatBytes(_installBytes) + " of " +
                ServerInstaller.FormatBytes(_installTotal));
        }
        else if (tracked && _installBytes > 0)
        {
            items.Add(ServerInstaller.FormatBytes(_installBytes) + " downloaded");
        }

        return string.Join(" · ", items);
    }

    /// <summary>
    /// Checks the current page and copies its fields into _state, returning false after showing a
    /// message. Pages 0, 3 and 4 have nothing to read and always pass.
    /// </summary>
    private bool ReadStep()
    {
        if (Step == 1)
        {
            var root = InstallRoot.Trim();
            // Rejects paths shorter than three characters (the length of "C:\") or containing
            // invalid path characters.
            if (root.Length < 3 || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(DialogOwner, "Enter a valid folder path.", "Install folder");
                return false;
            }

            _state.InstallRoot = root;
            // Memory is stored together with the location page's fields.
            _state.MemoryGb = (int)Math.Round(MemoryGb);
        }
        else if (Step == 2)
        {
            var id = ServerName.Trim();
            // Only letters, digits and underscores are allowed: "my_server1" passes, while "my
            // server" fails on the space.
            var validId = id.Length > 0 && id.All(c => char.IsLetterOrDigit(c) || c == '_');
            if (!validId)
            {
                MessageBox.Show(DialogOwner, "Server id can only use letters, numbers, and underscores.", "Server id");
                return false;
            }

            if (string.IsNullOrWhiteSpace(PublicName))
            {
                MessageBox.Show(DialogOwner, "Enter the name players will see.", "Server name");
                return false;
            }

            if (!Whole(MaxPlayers, 1, 100))
            {
                MessageBox.Show(DialogOwner, "Max players needs a whole number from 1 to 100.", "Max players");
                return false;
            }

            if (!Whole(GamePort, 1, 65535) || !Whole(DirectPort, 1, 65535))
            {
                MessageBox.Show(DialogOwner, "Ports need a whole number from 1 to 65535.", "Ports");
                return false;
            }

            if ((int)Math.Round(GamePort) == (int)Math.Round(DirectPort))
            {
                MessageBox.Show(DialogOwner, "The game port and the direct port need to be different.", "Ports");
                return false;
            }

            _state.ServerName = id;
            _state.PublicName = PublicName.Trim();
            // The password is copied untrimmed, and an empty one is allowed.
            _state.JoinPassword = JoinPassword;
            _state.MaxPlayers = (int)Math.Round(MaxPlayers);
            _state.GamePort = (int)Math.Round(GamePort);
            _state.DirectPort = (int)Math.Round(DirectPort);
            _state.OpenToPublic = OpenToPublic;
            // The label is stored first so ResolvedBetaBranch can turn it into a branch name. That
            // resolved name is then checked and replaces the label.
            _state.BetaBranch = Branch.Trim();

            var resolved = _state.ResolvedBetaBranch();
            // An empty resolved name skips the check; any other name must be 1 to 64 letters,
            // digits, dots, underscores or hyphens.
            if (resolved.Length > 0 && !Regex.IsMatch(resolved, "^[A-Za-z0-9._-]{1,64}$"))
            {
                MessageBox.Show(
                    DialogOwner,
                    "A SteamCMD branch name can only use letters, numbers, dots, underscores, and hyphens.",
                    "Server version");
                return false;
            }

            _state.BetaBranch = resolved;
            // LegacyBuild41 is true exactly when the resolved branch is "legacy41".
            _state.LegacyBuild41 = resolved == "legacy41";
        }

        return true;
    }

    /// <summary>
    /// Runs the same checks and copies as the settings page, without the server id and branch,
    /// which stay as stored.
    /// </summary>
    private bool ReadDoneEdits()
    {
        if (string.IsNullOrWhiteSpace(PublicName))
        {
            MessageBox.Show(DialogOwner, "Enter the name players will see.", "Server name");
            return false;
        }

        if (!Whole(MaxPlayers, 1, 100))
        {
            MessageBox.Show(DialogOwner, "Max players needs a whole number from 1 to 100.", "Max players");
            return false;
        }

        if (!Whole(GamePort, 1, 65535) || !Whole(DirectPort, 1, 65535))
        {
            MessageBox.Show(DialogOwner, "Ports need a whole number from 1 to 65535.", "Ports");
            return false;
        }

        if ((int)Math.Round(GamePort) == (int)Math.Round(DirectPort))
        {
            MessageBox.Show(DialogOwner, "The game port and the direct port need to be different.", "Ports");
            return false;
        }

        _state.PublicName = PublicName.Trim();
        _state.JoinPassword = JoinPassword;
        _state.MaxPlayers = (int)Math.Round(MaxPlayers);
        _state.GamePort = (int)Math.Round(GamePort);
        _state.DirectPort = (int)Math.Round(DirectPort);
        _state.OpenToPublic = OpenToPublic;
        return true;
    }

    private static bool Whole(double value, int min, int max)
    {
        // Accepts values within [min, max] that are within 0.001 of a whole number. For 1..100, 8
        // and 8.0004 pass, while 8.5 and 0 fail.
        return value >= min && value <= max && Math.Abs(value - Math.Round(value)) < 0.001;
    }
}
