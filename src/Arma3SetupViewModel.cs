/*
 * Runs a five-step setup wizard: welcome, folder, Steam account and server settings, install
 * progress, and finished. The current step lives in _step, and ShowStep copies it into the
 * bindable Show* flags, heading and button texts after each change. The constructor fills the form
 * from a leftover wizard draft or from the saved settings, and opens on the finished step if the
 * server is already installed. On the account step, Next checks the form through ApplyAccount and
 * then awaits Install. Install streams redacted installer lines into the log and ends on the
 * finished step whether it succeeds or fails.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class Arma3SetupViewModel : ObservableObject
{
    /// <summary>
    /// Wizard step from 0 to 4. Each change is followed by ShowStep so the visible panel and
    /// buttons match it.
    /// </summary>
    private int _step;
    private CancellationTokenSource? _cancel;

    public Arma3SetupViewModel()
    {
        var saved = Arma3Installer.Load();
        var wizard = Arma3Installer.LoadWizard();
        // The draft is used only while no installed server is found. Otherwise the saved settings
        // are used and blank values get defaults; for example, Port 0 becomes 2302 and an empty
        // World becomes "empty".
        if (wizard != null && !Arma3Installer.IsInstalled(saved))
        {
            _server.InstallRoot = wizard.InstallRoot;
            _server.SteamUser = wizard.SteamUser;
            _server.Hostname = wizard.Hostname;
            _server.ServerName = wizard.Hostname;
            _server.PasswordAdmin = wizard.PasswordAdmin;
            _server.Port = wizard.Port > 0 ? wizard.Port : 2302;
            _server.World = string.IsNullOrWhiteSpace(wizard.World) ? "empty" : wizard.World;
            _server.Beta = wizard.Beta;
        }
        else
        {
            _server = saved;
            if (string.IsNullOrWhiteSpace(_server.InstallRoot))
                _server.InstallRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Arma3Server");
            if (_server.Port <= 0) _server.Port = 2302;
            if (string.IsNullOrWhiteSpace(_server.World)) _server.World = "empty";
            if (string.IsNullOrWhiteSpace(_server.Hostname))
                _server.Hostname = "Arma 3 Server";
        }

        // The form fields are set only after the defaults above, so the port and world fields
        // never start blank.
        InstallRoot = _server.InstallRoot;
        SteamUser = _server.SteamUser;
        Hostname = _server.Hostname;
        AdminPassword = _server.PasswordAdmin;
        Port = _server.Port.ToString();
        World = _server.World;
        Beta = _server.Beta;
        if (Arma3Installer.IsInstalled(_server))
            _step = 4;
        ShowStep();
    }

    public Window? DialogOwner { get; set; }
    public event Action? Closed;
    /// <summary>
    /// True only while Install awaits the download. Next, SetupAgain and ShowInstalling all check
    /// it.
    /// </summary>
    public bool IsInstalling { get; private set; }

    public void ShowInstalling()
    {
        if (!IsInstalling)
            return;
        _step = 3;
        ShowStep();
    }

    public string WelcomeText =>
        "Arma 3 dedicated server is Steam app 233780. Anonymous login cannot install it. On this "
        + "PC Steam returned “No subscription”. Use a Steam account. The account does not need to "
        + "own Arma 3. The Steam password is used for SteamCMD. It is not written to the settings "
        + "file. Remember Steam login is off unless you check it. Steam Guard can pause the "
        + "download for an email code. The server itself is not started from this step.";

    /// <summary>Last lines from SteamCMD / installer (newest at bottom).</summary>
    private readonly Queue<string> _installLog = new();

    private Arma3Server _server = new();

    [ObservableProperty]
    private string heading = "Install Arma 3";

    [ObservableProperty]
    private string stepLabel = "";

    [ObservableProperty]
    private string nextText = "Next";

    [ObservableProperty]
    private bool backEnabled = true;

    [ObservableProperty]
    private bool nextEnabled = true;

    [ObservableProperty]
    private bool showWelcome;

    [ObservableProperty]
    private bool showLocation;

    [ObservableProperty]
    private bool showAccount;

    [ObservableProperty]
    private bool showProgress;

    [ObservableProperty]
    private bool showDone;

    [ObservableProperty]
    private string installRoot = "";

    [ObservableProperty]
    private string steamUser = "";

    [ObservableProperty]
    private string steamPassword = "";

    [ObservableProperty]
    private string hostname = "Arma 3 Server";

    [ObservableProperty]
    private string adminPassword = "";

    [ObservableProperty]
    private string port = "2302";

    [ObservableProperty]
    private string world = "empty";

    [ObservableProperty]
    private string beta = "";

    [ObservableProperty]
    private bool rememberSteam;

    [ObservableProperty]
    private string logText = "";

    [ObservableProperty]
    private string progressText = "";

    [ObservableProperty]
    private string doneDetail = "";

    [ObservableProperty]
    private bool progressUnknown = true;

    [RelayCommand]
    private void Back()
    {
        // Back is blocked on the first step and whenever the progress panel is showing, so a
        // running install cannot be left.
        if (_step <= 0 || ShowProgress)
            return;
        _step--;
        ShowStep();
    }

    [RelayCommand]
    private async Task Next()
    {
        if (IsInstalling)
            return;
        if (_step == 4)
        {
            Closed?.Invoke();
            return;
        }

        // Only the account step validates. If ApplyAccount fails, the wizard stays on step 2.
        // Otherwise the progress panel is shown before the install is awaited.
        if (_step == 2)
        {
            if (!ApplyAccount())
                return;
            _step = 3;
            ShowStep();
            await Install().ConfigureAwait(true);
            return;
        }

        // This step checks only for a non-blank path; Arma3Installer.Validate does the full checks
        // on the next step.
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
        var pick = ShellDialogs.PickFolder(DialogOwner, "Arma 3 server folder", InstallRoot);
        if (!string.IsNullOrWhiteSpace(pick))
            InstallRoot = pick;
    }

    [RelayCommand]
    private void SetupAgain()
    {
        if (IsInstalling)
            return;
        _step = 0;
        ShowStep();
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        try
        {
            Arma3Installer.OpenFirewall(_server);
        }
        catch (Exception ex)
        {
            // Errors from opening the firewall appear in a message box instead of escaping the
            // command.
            Tell(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (!Directory.Exists(_server.InstallRoot))
            return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = _server.InstallRoot,
            UseShellExecute = true
        });
    }

    /// <summary>False if the account cannot be applied (step 3 unchanged).</summary>
    private bool ApplyAccount()
    {
        // The form is copied into _server before any check, so a failed attempt still leaves these
        // trimmed values in _server. The admin password is kept untrimmed.
        _server.InstallRoot = InstallRoot.Trim();
        _server.SteamUser = SteamUser.Trim();
        _server.Hostname = string.IsNullOrWhiteSpace(Hostname) ? "Arma 3 Server" : Hostname.Trim();
        _server.ServerName = _server.Hostname;
        _server.PasswordAdmin = AdminPassword;
        _server.World = string.IsNullOrWhiteSpace(World) ? "empty" : World.Trim();
        _server.Beta = Beta.Trim();
        // For example, "2302" parses to 2302, while "23o2" or "" shows a message and stops before
        // Validate runs.
        if (!int.TryParse(Port, out var prt))
        {
            Tell("Enter a game port.");
            return false;
        }

        _server.Port = prt;
        var error = Arma3Installer.Validate(_server);
        if (error != null)
        {
            Tell(error);
            return false;
        }

        // A missing username or password is accepted only when a Steam login was saved earlier.
        // The draft is still remembered before refusing, so the constructor can restore the
        // entered fields later.
        if (string.IsNullOrWhiteSpace(_server.SteamUser) || SteamPassword.Length == 0)
        {
            if (!Arma3Installer.HasSavedSteamLogin(_server))
            {
                Arma3Installer.RememberWizard(_server);
                Tell(
                    "A Steam username and password are required. Anonymous login cannot install "
                    + "app 233780. Nothing was downloaded. The password is not saved unless "
                    + "Remember Steam login is checked, and then only with Windows encryption for "
                    + "this server.");
                return false;
            }
        }

        Arma3Installer.RememberWizard(_server);
        return true;
    }

    private async Task Install()
    {
        NextEnabled = false;
        BackEnabled = false;
        ProgressUnknown = true;
        ProgressText = "Installing app 233780. The server is not started.";

        _installLog.Clear();
        LogText = "";
        _cancel = new CancellationTokenSource();
        IsInstalling = true;
        // A Progress<T> created on the UI thread posts its callbacks back to that thread. Each
        // line is redacted and goes to both the rolling log and the progress caption.
        var output = new Progress<string>(line =>
        {
            LogText = InstallLog.Push(_installLog, Redact(line));
            ProgressText = Redact(line);
        });

        try
        {
            await Arma3Installer
                .InstallAsync(_server, SteamPassword, RememberSteam, output, _cancel.Token)
                .ConfigureAwait(true);
            SteamPassword = "";
            DoneDetail =
                "The server files are in " + _server.InstallRoot + ". The Steam password was not "
                + "saved. The server was not started.";
            _step = 4;
        }
        catch (Exception ex)
        {
            // The error is redacted before SteamPassword is cleared on the next line; in the other
            // order, the password could reach the log unmasked.
            LogText = InstallLog.Push(_installLog, Redact(ex.Message));
            SteamPassword = "";
            ProgressText =
                "Install did not finish. The folder, Steam username, hostname, admin password, and "
                + "port were kept. The Steam password was not saved.";
            DoneDetail = ProgressText;
            // Both outcomes end on step 4, and DoneDetail tells them apart.
            _step = 4;
        }
        finally
        {
            // ShowStep then shows step 4 with Close. Back stays disabled because ShowStep enables
            // it only on steps 1 and 2.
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
        ShowAccount = _step == 2;
        ShowProgress = _step == 3;
        ShowDone = _step == 4;
        // Steps are zero-based, so step 2 shows "Step 3 of 5".
        StepLabel = $"Step {_step + 1} of 5";
        Heading = _step switch
        {
            0 => "Install Arma 3",
            1 => "Folder",
            2 => "Steam account and server",
            3 => "Installing",
            _ => "Install finished"
        };
        NextText = _step switch
        {
            2 => "Install",
            4 => "Close",
            _ => "Next"
        };
        BackEnabled = _step is > 0 and < 3;
        // NextEnabled is left alone on step 3, so the disabling done by Install stays in effect
        // while it runs.
        if (_step != 3)
            NextEnabled = true;
    }

    private string Redact(string text)
    {
        // The Steam password is replaced first. The admin password is replaced only when it has at
        // least 3 characters, so "ab" stays visible. Ordinal matching is case-sensitive.
        if (SteamPassword.Length > 0)
            text = text.Replace(SteamPassword, "(not saved)", StringComparison.Ordinal);
        if (AdminPassword.Length >= 3)
            text = text.Replace(AdminPassword, "(set)", StringComparison.Ordinal);
        return text;
    }

    private void Tell(string text)
    {
        // Used for validation and firewall messages, owned by DialogOwner.
        MessageBox.Show(DialogOwner, text, "Arma 3", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
