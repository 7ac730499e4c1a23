/*
 * Runs a five-page setup wizard whose pages are chosen by the step counter, going from welcome, to
 * folder, to server settings, to progress, to done. The constructor loads saved settings, fills in
 * any gaps with defaults, and jumps straight to the done page if an install is already found. On
 * the settings page, Next copies the bound fields into the shared server object and validates
 * them. It then awaits the installer, streaming its progress lines, with passwords masked, into
 * the log and status text. ShowStep is the only place that turns the step number into page
 * visibility, headings and button states.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>Five-step Arma Reforger setup. Files only - nothing is started.</summary>
public partial class ReforgerSetupViewModel : ObservableObject
{
    /// <summary>
    /// Holds the log lines and is cleared at the start of each install. It is handed to
    /// InstallLog.Push with every new line, and the text that Push returns becomes LogText.
    /// </summary>
    private readonly Queue<string> _installLog = new();
    private ReforgerServer _server = new();
    /// <summary>
    /// The current page: 0 is welcome, 1 is folder, 2 is server settings, 3 is progress and 4 is
    /// done. Call ShowStep after every change.
    /// </summary>
    private int _step;
    /// <summary>
    /// A new source is made for each install, and its token is passed to InstallAsync.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// ShowStep sets exactly one of these five visibility flags to true.
    /// </summary>
    [ObservableProperty]
    private bool _showWelcome;
    [ObservableProperty]
    private bool _showLocation;
    [ObservableProperty]
    private bool _showServer;
    [ObservableProperty]
    private bool _showProgress;
    [ObservableProperty]
    private bool _showDone;

    public ReforgerSetupViewModel()
    {
        var onDisk = ReforgerInstaller.Load();
        if (string.IsNullOrWhiteSpace(onDisk.InstallRoot))
        {
            onDisk.InstallRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "ArmaReforgerServer");
        }

        // A zero or negative saved port or FPS counts as unset.
        if (onDisk.PublicPort <= 0)
        {
            onDisk.PublicPort = 2001;
        }

        if (onDisk.MaxFps <= 0)
        {
            onDisk.MaxFps = 60;
        }

        if (string.IsNullOrWhiteSpace(onDisk.Name))
        {
            onDisk.Name = "Arma Reforger Server";
        }

        if (string.IsNullOrWhiteSpace(onDisk.ScenarioId))
        {
            onDisk.ScenarioId = ReforgerScenarios.Official[0].Item1;
        }

        if (string.IsNullOrWhiteSpace(onDisk.Branch))
        {
            onDisk.Branch = "stable";
        }

        _server = onDisk;
        InstallRoot = _server.InstallRoot;
        ServerName = _server.Name;
        PublicPort = _server.PublicPort.ToString();
        MaxFps = _server.MaxFps;
        ScenarioId = _server.ScenarioId;
        // Folds any casing of "experimental" into the lower-case value and turns every other value
        // into "stable". For example, "Experimental" becomes "experimental" and "beta" becomes
        // "stable".
        Branch = _server.Branch.Equals("experimental", StringComparison.OrdinalIgnoreCase)
            ? "experimental"
            : "stable";
        JoinPassword = _server.Password;
        AdminPassword = _server.PasswordAdmin;

        Scenarios = ReforgerScenarios.Official
            .Select(item => new ReforgerScenarioChoice { Id = item.Item1, Label = item.Item2 })
            .ToList();
        // A saved scenario that is not in the official list is added at the top, with its ID as
        // its label, so the picker can still show the saved choice.
        if (Scenarios.All(item => item.Id != ScenarioId))
        {
            Scenarios.Insert(0, new ReforgerScenarioChoice { Id = ScenarioId, Label = ScenarioId });
        }

        Branches = new[] { "stable", "experimental" };

        ReforgerInstaller.AdoptDownloadedServer(_server);
        // An install that is already present skips the wizard and opens on the done page.
        if (ReforgerInstaller.IsInstalled(_server))
        {
            _step = 4;
        }

        ShowStep();
    }

    public Window? DialogOwner { get; set; }

    public event Action? Closed;

    public bool IsInstalling { get; private set; }

    public void ShowInstalling()
    {
        // Lets a caller bring the progress page back while an install is running. Otherwise it
        // does nothing.
        if (!IsInstalling)
        {
            return;
        }

        _step = 3;
        ShowStep();
    }

    public List<ReforgerScenarioChoice> Scenarios { get; }

    public string[] Branches { get; }

    public string WelcomeText =>
        "Arma Reforger dedicated server uses anonymous Steam login. " +
        "Stable is app 1874900. Experimental is a different app, 1890870, not a beta name. " +
        "SteamCMD and the server files go in the folder you pick. " +
        "The server is not started from this step. " +
        "RCON stays off until you set a password of at least 3 characters in Server settings. " +
        "Bohemia also names LinuxGSM, a Docker image, and two JSON generators. Those are not installed here.";

    [RelayCommand]
    private void Back()
    {
        // Back is refused on the welcome page and while the progress page is showing.
        if (_step <= 0 || ShowProgress)
        {
            return;
        }

        _step--;
        ShowStep();
    }

    [RelayCommand]
    private async Task Next()
    {
        // Ignores Next while an install is running, so a second install cannot start.
        if (IsInstalling)
        {
            return;
        }

        if (_step == 4)
        {
            Closed?.Invoke();
            return;
        }

        if (_step == 2)
        {
            if (!ApplyServer())
            {
                return;
            }

            _step = 3;
            ShowStep();
            // ConfigureAwait(true) resumes on the UI thread, so Install's finally block can safely
            // set the bound properties.
            await Install().ConfigureAwait(true);
            return;
        }

        // The folder page only needs a non-blank path. Whether the path can be used is left to
        // Validate.
        if (_step == 1 && string.IsNullOrWhiteSpace(InstallRoot))
        {
            Tell("Choose a folder.");
            return;
        }

        _step++;
        ShowStep();
    }

    [RelayCommand]
    private void Browse()
    {
        var folder = ShellDialogs.PickFolder(DialogOwner, "Arma Reforger server folder", InstallRoot);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            InstallRoot = folder;
        }
    }

    [RelayCommand]
    private void SetupAgain()
    {
        if (IsInstalling)
        {
            return;
        }

        _step = 0;
        ShowStep();
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        try
        {
            ReforgerInstaller.OpenFirewall(_server);
        }
        catch (Exception error)
        {
            Tell(error.Message);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // A missing folder is ignored silently.
        if (!Directory.Exists(_server.InstallRoot))
        {
            return;
        }

        // UseShellExecute makes the shell open the folder path in its file browser.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo
            {
                FileName = _server.InstallRoot,
                UseShellExecute = true
            });
    }

    private bool ApplyServer()
    {
        // Every field is copied before the port is parsed, so _server keeps the edits even when
        // this method returns false. The RCON password is cleared on every apply.
        _server.InstallRoot = InstallRoot.Trim();
        _server.Name = string.IsNullOrWhiteSpace(ServerName) ? "Arma Reforger Server" : ServerName.Trim();
        _server.ScenarioId = ScenarioId;
        _server.Branch = Branch;
        _server.MaxFps = MaxFps;
        _server.Password = JoinPassword;
        _server.PasswordAdmin = AdminPassword;
        _server.RconPassword = "";

        // Only non-numeric text fails here. "2001" parses, while "abc" or an empty box stops here,
        // and range checks are left to Validate.
        if (!int.TryParse(PublicPort, out var port))
        {
            Tell("Enter a public port.");
            return false;
        }

        _server.PublicPort = port;

        var problem = ReforgerInstaller.Validate(_server);
        if (problem is not null)
        {
            // When validation fails, the entered values are passed to RememberWizard before the
            // problem is shown.
            ReforgerInstaller.RememberWizard(_server);
            Tell(problem);
            return false;
        }

        return true;
    }

    private async Task Install()
    {
        // Back is disabled here, and ShowStep does not disable Next on step 3, so both buttons
        // stay off for the whole install.
        NextEnabled = false;
        BackEnabled = false;
        ProgressUnknown = true;
        ProgressText = "Installing app " + _server.AppId + ". The server is not started.";
        _installLog.Clear();
        LogText = "";

        _cancel = new CancellationTokenSource();
        IsInstalling = true;
        // Progress is created on the UI thread, so each reported line is posted back to that
        // thread before the bound text is updated.
        var progress = new Progress<string>(line =>
        {
            LogText = InstallLog.Push(_installLog, Redact(line));
            ProgressText = Redact(line);
        });

        try
        {
            await ReforgerInstaller.InstallAsync(_server, progress, _cancel.Token).ConfigureAwait(true);
            DoneDetail =
                "The server files are in " + _server.ServerDir + ". " +
                "The server was not started. Open firewall is optional and was not run.";
            // Success and failure both end on the done page. Only DoneDetail and the log show
            // which one happened.
            _step = 4;
        }
        catch (Exception error)
        {
            LogText = InstallLog.Push(_installLog, Redact(error.Message));
            ProgressText = "Install did not finish.";
            DoneDetail = error.Message;
            _step = 4;
        }
        finally
        {
            // IsInstalling is cleared before ShowStep so that Next works again on the done page.
            // Back stays off there, because ShowStep only enables it on steps 1 and 2.
            IsInstalling = false;
            ProgressUnknown = false;
            NextEnabled = true;
            ShowStep();
        }
    }

    private void ShowStep()
    {
        ShowWelcome = _step == 0;
        ShowLocation = _step == 1;
        ShowServer = _step == 2;
        ShowProgress = _step == 3;
        ShowDone = _step == 4;

        // The counter is zero-based, so a _step of 2 shows "Step 3 of 5".
        StepLabel = "Step " + (_step + 1) + " of 5";
        Heading = _step switch
        {
            0 => "Install Arma Reforger",
            1 => "Folder",
            2 => "Server",
            3 => "Installing",
            _ => "Install finished"
        };

        NextText = _step switch
        {
            2 => "Install",
            4 => "Close",
            _ => "Next"
        };

        BackEnabled = _step > 0 && _step < 3;
        // On step 3, NextEnabled is left as it is, so the false value set by Install stays in
        // force.
        if (_step != 3)
        {
            NextEnabled = true;
        }
    }

    private string Redact(string text)
    {
        // Only passwords of three or more characters are masked. Shorter ones pass through
        // unchanged, and a password such as "abc" in a line becomes "(set)".
        if (JoinPassword.Length >= 3)
        {
            text = text.Replace(JoinPassword, "(set)", StringComparison.Ordinal);
        }

        if (AdminPassword.Length >= 3)
        {
            text = text.Replace(AdminPassword, "(set)", StringComparison.Ordinal);
        }

        return text;
    }

    private void Tell(string text)
    {
        // Shows a modal information box owned by DialogOwner, which may be null.
        MessageBox.Show(DialogOwner, text, "Arma Reforger", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [ObservableProperty]
    private string _heading = "Install Arma Reforger";

    [ObservableProperty]
    private string _stepLabel = "";

    [ObservableProperty]
    private string _nextText = "Next";

    [ObservableProperty]
    private bool _backEnabled = true;

    [ObservableProperty]
    private bool _nextEnabled = true;

    [ObservableProperty]
    private string _installRoot = "";

    [ObservableProperty]
    private string _serverName = "Arma Reforger Server";

    /// <summary>
    /// The port is kept as text so that any input can be held, and it is parsed only in
    /// ApplyServer.
    /// </summary>
    [ObservableProperty]
    private string _publicPort = "2001";

    [ObservableProperty]
    private int _maxFps = 60;

    [ObservableProperty]
    private string _scenarioId = "";

    [ObservableProperty]
    private string _branch = "stable";

    [ObservableProperty]
    private string _joinPassword = "";

    [ObservableProperty]
    private string _adminPassword = "";

    [ObservableProperty]
    private string _logText = "";

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private string _doneDetail = "";

    [ObservableProperty]
    private bool _progressUnknown = true;
}
