/*
 * Runs a setup wizard whose Step value picks the page: 0 welcome, 1 install folder, 2 server
 * fields, 3 install progress, and 4 for the finished page, which also serves as the settings page.
 * Bound properties hold the form values. CopyFrom and CopyTo move them to and from one
 * PalworldServer loaded at construction, and CopyTo must run before any PalworldInstaller call
 * that saves, writes settings or builds the install setup. RunInstallAsync drives ServerInstaller
 * and feeds log lines and progress signals back into bound properties. The _running flag blocks
 * other commands during an install, and Next cancels it through _cancel.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class PalworldSetupViewModel : ObservableObject
{
    /// <summary>
    /// One downloader instance is reused for the SteamCMD download and the app install in every
    /// run.
    /// </summary>
    private readonly ServerInstaller _installer = new();
    /// <summary>
    /// Holds the log lines for the current run; InstallLog.Push adds each line and returns the text
    /// shown in LogText. It is cleared at the start of each run.
    /// </summary>
    private readonly Queue<string> _installLog = new();
    /// <summary>
    /// A new source is made for each run, and Next cancels it while the progress page shows Cancel.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// True only while RunInstallAsync is in progress, and cleared in its finally block.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Loaded once when the field is initialised, before the constructor body runs; CopyTo later
    /// changes this same instance.
    /// </summary>
    private PalworldServer _server = PalworldInstaller.Load();

    public PalworldSetupViewModel()
    {
        // Copies the saved values into the bound fields first, so both the wizard pages and the
        // finished page show them. An existing install skips the wizard.
        CopyFrom(_server);
        if (PalworldInstaller.IsInstalled(_server))
            { EnterDone(); return; }
        ShowStep(0);
    }

    /// <summary>
    /// Changes raise OnStepChanged, which refreshes the Show* page flags.
    /// </summary>
    [ObservableProperty] private int step;
    [ObservableProperty] private string stepLabel = "";
    [ObservableProperty] private string heading = "";
    [ObservableProperty] private bool backEnabled;
    [ObservableProperty] private string nextText = "Next";
    [ObservableProperty] private bool nextEnabled = true;

    [ObservableProperty] private string installRoot = "";
    [ObservableProperty] private string serverName = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private string adminPassword = "";
    [ObservableProperty] private string serverPassword = "";
    [ObservableProperty] private string publicIp = "";
    /// <summary>
    /// Port and MaxPlayers are doubles; Whole checks they hold whole numbers and CopyTo rounds them
    /// to int.
    /// </summary>
    [ObservableProperty] private double port = 8211;
    [ObservableProperty] private double maxPlayers = 32;
    [ObservableProperty] private bool publicLobby = true;

    [ObservableProperty] private string doneDetail = "";
    [ObservableProperty] private string iniNote = "";
    [ObservableProperty] private bool progressUnknown = true;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private string progressDetail = "";
    [ObservableProperty] private string logText = "";

    /// <summary>
    /// Owner for message boxes and the folder picker; it may be null.
    /// </summary>
    public Window? DialogOwner { get; set; }
    /// <summary>
    /// Raised when Next is clicked while its text is Close.
    /// </summary>
    public event Action? Closed;
    /// <summary>
    /// Raised in place of launching the server process when the embedded console setting is on.
    /// </summary>
    public event Action? StartInApp;

    /// <summary>
    /// Checked again on each read, so it follows files installed or removed after construction.
    /// </summary>
    public bool HasServer => PalworldInstaller.IsInstalled(_server);
    public bool IsInstalling => _running;

    /// <summary>
    /// While an install runs, this returns to the progress page. An installed server goes to the
    /// finished page. A progress page left in Close state after a cancel or failure resets to
    /// welcome. Any other page stays as it is.
    /// </summary>
    public void ShowInstall()
    {
        if (_running) { ShowStep(3); return; }
        if (HasServer) { EnterDone(); return; }
        if (Step == 3 && NextText == "Close")
            ShowStep(0);
    }

    public void ShowSettings()
    {
        // This reuses the finished page with a changed heading, and RefreshDone detects that
        // heading text later.
        if (_running) return;
        if (!HasServer) { ShowStep(0); Heading = "Install the server first"; return; }
        EnterDone();
        Heading = "Server settings";
        StepLabel = "PalWorldSettings.ini";
    }

    public string WelcomeText { get; } =
"This walks you through a Palworld dedicated server on this PC.\r\n" +
"\r\n" +
"It will:\r\n" +
"    1. Download SteamCMD from Valve\r\n" +
"    2. Install the dedicated server (Steam app 2394010) with an anonymous login\r\n" +
"    3. Write PalWorldSettings.ini from the server's default file\r\n" +
"    4. Save your server name, passwords, player cap, and UDP port\r\n" +
"\r\n" +
"You need several gigabytes free. Use a folder without spaces, outside Program Files. The game client is not required.\r\n" +
"\r\n" +
"The first start may ask Windows Firewall to allow PalServer. Friends outside your house need UDP 8211 forwarded on your router to this PC.\r\n" +
"\r\n" +
"Players join from Community Servers, or with Direct Connect using your public IP and the port.";

    /// <summary>
    /// These flags are derived from Step, so the generated Step setter does not notify them.
    /// ShowDone covers 4 and above.
    /// </summary>
    public bool ShowWelcome => Step == 0;
    public bool ShowLocation => Step == 1;
    public bool ShowServer => Step == 2;
    public bool ShowProgress => Step == 3;
    public bool ShowDone => Step >= 4;

    private void RaiseSteps()
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLocation));
        OnPropertyChanged(nameof(ShowServer));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(ShowDone));
    }

    /// <summary>
    /// Raises all five page flags whenever Step changes.
    /// </summary>
    partial void OnStepChanged(int value) => RaiseSteps();

    [RelayCommand]
    private void Back()
    {
        // BackEnabled is false on steps 0, 3 and 4, so this check also blocks a Back call made
        // while the button is disabled.
        if (!BackEnabled) return;
        ShowStep(Step - 1);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Next()
    {
        // The button text picks the action. Cancel stops a running install. Close (after finish,
        // cancel or failure) raises Closed. Anything else validates the page and moves forward.
        if (Step == 3 && NextText == "Cancel")
            { _cancel?.Cancel(); return; }

        if (NextText == "Close")
            { Closed?.Invoke(); return; }

        if (!ReadStep())
            return;

        // On the Install click, the code shows the progress page before awaiting, so the Cancel
        // button is visible during the run.
        if (Step == 2)
        {
            ShowStep(3);
            await RunInstallAsync(updateOnly: false);
            return;
        }

        // Steps 0 and 1 advance one page; step 2 returned above.
        ShowStep(Step + 1);
    }

    [RelayCommand]
    private void Browse()
    {
        var path = ShellDialogs.PickFolder(DialogOwner, "Palworld server folder", InstallRoot);
        // A blank result, such as a cancelled picker, keeps the current path.
        if (!string.IsNullOrWhiteSpace(path))
            InstallRoot = path;
    }

    [RelayCommand]
    private void StartInstalled()
    {
        try
        {
            // Settings are validated, copied and written to the ini before either start path, so
            // the server reads the current values.
            if (!ReadDone()) return;
            CopyTo(_server);
            PalworldInstaller.WriteSettings(_server);
            // When the embedded console setting is on, the host handles the start through
            // StartInApp and the process is not launched here.
            if (AppSettings.Load().UseEmbeddedConsole) { StartInApp?.Invoke(); return; }
            PalworldInstaller.Start(_server);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "Could not start", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ApplyInstalled()
    {
        try
        {
            // Same write as StartInstalled but without starting. RefreshDone rebuilds the detail
            // text, because the port or path may have changed.
            if (!ReadDone()) return;
            CopyTo(_server);
            PalworldInstaller.WriteSettings(_server);
            RefreshDone();
            MessageBox.Show(DialogOwner,
                $"Updated PalWorldSettings.ini. Restart the server if it is already running.\r\n\r\n{_server.IniPath}",
                "Settings saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "Could not write settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        try
        {
            // Only saves the model rather than writing the ini; the firewall rule uses the port
            // that CopyTo has just applied.
            if (!ReadDone()) return;
            CopyTo(_server);
            PalworldInstaller.Save(_server);
            PalworldInstaller.OpenFirewall(_server);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void OpenInstalledFolder()
    {
        // Checks the directory first; with UseShellExecute the shell opens the folder path in
        // Explorer.
        if (!Directory.Exists(_server.ServerDir))
        {
            MessageBox.Show(DialogOwner, "The server folder is not there yet.", "Server folder");
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = _server.ServerDir, UseShellExecute = true });
    }

    [RelayCommand]
    private async Task UpdateServer()
    {
        // Fields must be valid because RunInstallAsync saves them before updating.
        if (_running || !ReadDone())
            return;
        CopyTo(_server);
        ShowStep(3);
        await RunInstallAsync(updateOnly: true);
    }

    [RelayCommand]
    private void SetupAgain()
    {
        if (_running)
            return;
        // Returns to the welcome page and keeps all field values.
        ShowStep(0);
    }

    private void ShowStep(int step)
    {
        Step = step;
        // Back is available only on steps 1 and 2; step 3 also sets it false below.
        BackEnabled = step > 0 && step < 3;
        NextEnabled = true;

        switch (step)
        {
            case 0:
                StepLabel = "Step 1 of 4";
                Heading = "Palworld server";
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
            // Any other value, such as 4, goes to EnterDone, which sets Step to 4 itself.
            default:
                EnterDone();
                break;
        }
    }

    private void EnterDone()
    {
        // DoneDetail and IniNote are built from _server, not from the bound fields, so callers run
        // CopyTo first when values have changed.
        Step = 4;
        BackEnabled = false;
        NextEnabled = true;
        StepLabel = "Finished";
        Heading = "Server is installed";
        NextText = "Close";
        DoneDetail =
            $"Files: {_server.ServerDir}\r\n\r\n" +
            "1. Click Start server. The log opens in Solvirel. Allow PalServer if Windows Firewall asks.\r\n" +
            "2. Wait until the world finishes loading, then stop it from Solvirel.\r\n" +
            "3. Open Server settings for the full PalWorldSettings.ini list, or change the fields below and click Apply settings while the server is stopped.\r\n" +
            $"4. Click Open firewall. Forward UDP {_server.Port} on your router to this PC. Query and RCON ports stay closed.\r\n" +
            $"\r\nJoin from Community Servers, or Direct Connect with your public IP and port. On this PC use 127.0.0.1:{_server.Port}.\r\n" +
            "Later updates: click Update. That runs SteamCMD app_update 2394010 validate.";
        IniNote = $"Settings file:\r\n{_server.IniPath}";
    }

    private void RefreshDone()
    {
        // Reads the heading before EnterDone overwrites it, so the settings view keeps its heading
        // after an apply.
        var wasSettings = Heading == "Server settings";
        EnterDone();
        if (!wasSettings)
            return;
        Heading = "Server settings";
        StepLabel = "PalWorldSettings.ini";
    }

    private async Task RunInstallAsync(bool updateOnly)
    {
        // Guards against a second run; the finally block clears the flag.
        if (_running) return;
        _running = true;
        _installLog.Clear();
        LogText = "";
        _cancel = new CancellationTokenSource();

        ProgressUnknown = true;
        ProgressValue = 0;
        ProgressText = updateOnly ? "Updating the server…" : "Starting the install…";
        ProgressDetail = "";

        // Progress<T> posts each report to the synchronization context captured here, so the
        // callbacks update bound properties on that context.
        var progress = new Progress<string>(line => LogText = InstallLog.Push(_installLog, line));
        var gauge = new Progress<InstallSignal>(signal =>
        {
            // Ignores signals that arrive after the page has reached Close, so late reports cannot
            // overwrite the final status.
            if (NextText == "Close") return;
            if (!string.IsNullOrWhiteSpace(signal.Status))
                ProgressText = signal.Status;
            // The first percent turns off the indeterminate bar; values are clamped, so 104 shows
            // as 100 and -3 as 0.
            if (signal.Percent is { } pct)
            {
                ProgressUnknown = false;
                ProgressValue = Math.Clamp(pct, 0, 100);
            }
            // Bytes are shown only when the total is known; a negative done count shows as 0.
            if (signal.BytesTotal > 0)
                ProgressDetail = $"{ServerInstaller.FormatBytes(Math.Max(0, signal.BytesDone))} of {ServerInstaller.FormatBytes(signal.BytesTotal)}";
        });

        try
        {
            // Copies and saves the fields before building the setup, so the install folder comes
            // from the current values.
            CopyTo(_server);
            PalworldInstaller.Save(_server);
            var setup = PalworldInstaller.AsSetup(_server);

            // A fresh install always downloads SteamCMD; an update downloads it only when
            // steamcmd.exe is missing.
            if (!updateOnly || !File.Exists(Path.Combine(_server.SteamCmdDir, "steamcmd.exe")))
                await _installer.DownloadSteamCmdAsync(setup, progress, _cancel.Token, gauge);

            await _installer.InstallAppAsync(
                setup, "2394010", "Palworld dedicated server", "",
                progress, _cancel.Token, gauge);

            // A run that finishes without PalServer.exe is treated as a failure and reaches the
            // general catch below.
            if (!PalworldInstaller.IsInstalled(_server))
                throw new FileNotFoundException(
                    "The server installed, but PalServer.exe is missing.",
                    Path.Combine(_server.ServerDir, "PalServer.exe"));

            // The ini is written only after the server files exist.
            PalworldInstaller.WriteSettings(_server);
            ((IProgress<string>)progress).Report("PalWorldSettings.ini is ready.");
            EnterDone();
        }
        catch (OperationCanceledException)
        {
            // Stays on step 3 with Close. A later ShowInstall call resets the page to welcome.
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
            // Also stays on step 3 with Close. The blank report adds an empty line before the
            // error message in the log.
            ProgressUnknown = false;
            ProgressText = "Setup stopped";
            ProgressDetail = "The log below has the details.";
            ((IProgress<string>)progress).Report("");
            ((IProgress<string>)progress).Report(ex.Message);
            NextText = "Close";
            NextEnabled = true;
            MessageBox.Show(DialogOwner, ex.Message, "Setup stopped", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared on success, cancel and failure alike.
            _running = false;
        }
    }

    private bool ReadStep()
    {
        // Only the folder and server pages validate; steps 0 and 3 always pass.
        if (Step == 1) return ReadFolder();
        if (Step == 2) return ReadServer();
        return true;
    }

    private bool ReadFolder()
    {
        var root = InstallRoot.Trim();
        // A trimmed path under three characters fails, so "C:\" is the shortest that passes.
        if (root.Length < 3 || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            MessageBox.Show(DialogOwner, "Enter a valid folder path.", "Install folder");
            return false;
        }
        // Any space fails. "Program Files" matches case-insensitively anywhere in the path.
        if (root.Contains(' '))
        {
            MessageBox.Show(DialogOwner, "Use a folder without spaces, such as C:\\PalworldServer.", "Install folder");
            return false;
        }
        if (root.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(DialogOwner, "Pick a folder outside Program Files.", "Install folder");
            return false;
        }

        // Writes the root straight into _server, and stores the trimmed value back into the box.
        _server.InstallRoot = root;
        InstallRoot = root;
        return true;
    }

    /// <summary>
    /// Both callers require an admin password.
    /// </summary>
    private bool ReadServer() => ReadFields(requireAdmin: true);

    private bool ReadDone() => ReadFields(requireAdmin: true);

    private bool ReadFields(bool requireAdmin)
    {
        var name = ServerName.Trim();
        // The name rejects quotes and line breaks; the passwords below reject only quotes.
        if (name.Length == 0 || name.Contains('"') || name.Contains('\r') || name.Contains('\n'))
        {
            MessageBox.Show(DialogOwner, "Enter a server name. Leave out quote marks.", "Server name");
            return false;
        }
        if (requireAdmin && string.IsNullOrWhiteSpace(AdminPassword))
        {
            MessageBox.Show(DialogOwner, "Enter an admin password. You use it in the server console.", "Admin password");
            return false;
        }
        if (AdminPassword.Contains('"') || ServerPassword.Contains('"'))
        {
            MessageBox.Show(DialogOwner, "Passwords cannot contain quote marks.", "Password");
            return false;
        }
        // For example, 32 passes, while 32.5 and 0 fail.
        if (!Whole(MaxPlayers, 1, 32))
        {
            MessageBox.Show(DialogOwner, "Max players needs a whole number from 1 to 32.", "Max players");
            return false;
        }
        if (!Whole(Port, 1, 65535))
        {
            MessageBox.Show(DialogOwner, "The port needs a whole number from 1 to 65535.", "Port");
            return false;
        }

        // A blank IP passes.
        var ip = PublicIp.Trim();
        if (ip.Contains(' ') || ip.Contains('"'))
        {
            MessageBox.Show(DialogOwner, "Public IP can be blank, or an address without spaces.", "Public IP");
            return false;
        }

        // Normalised values are written back to the bound fields. The description has "\r" removed
        // before "\n" becomes a space, so "a\r\nb" becomes "a b".
        ServerName = name;
        Description = Description.Replace("\r", "").Replace("\n", " ").Trim();
        PublicIp = ip;
        return true;
    }

    private void CopyFrom(PalworldServer server)
    {
        InstallRoot = server.InstallRoot;
        ServerName = server.ServerName;
        Description = server.Description;
        AdminPassword = server.AdminPassword;
        ServerPassword = server.ServerPassword;
        PublicIp = server.PublicIp;
        Port = server.Port;
        MaxPlayers = server.MaxPlayers;
        PublicLobby = server.PublicLobby;
    }

    /// <summary>
    /// Text fields are trimmed but passwords are copied as typed. Port and MaxPlayers are rounded,
    /// so 8211.0004 becomes 8211.
    /// </summary>
    private void CopyTo(PalworldServer server)
    {
        server.InstallRoot = InstallRoot.Trim();
        server.ServerName = ServerName.Trim();
        server.Description = Description.Trim();
        server.AdminPassword = AdminPassword;
        server.ServerPassword = ServerPassword;
        server.PublicIp = PublicIp.Trim();
        server.Port = (int)Math.Round(Port);
        server.MaxPlayers = (int)Math.Round(MaxPlayers);
        server.PublicLobby = PublicLobby;
    }

    /// <summary>
    /// Uses a tolerance of 0.001 rather than exact equality, so 8211.0004 counts as whole and
    /// 8211.01 does not.
    /// </summary>
    private static bool Whole(double value, int min, int max)
        => value >= min && value <= max && Math.Abs(value - Math.Round(value)) < 0.001;
}
