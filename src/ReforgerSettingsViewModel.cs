/*
 * Binds the server configuration form. Load copies the saved ReforgerServer returned by
 * ReforgerInstaller.Load into observable properties, and ApplyForm copies them back, parsing the
 * text fields and running ReforgerInstaller.Validate. The save, export and preset-save commands
 * each call ApplyForm first and stop if it returns false. Import, undo and preset loading refuse
 * while Running reports the server up, then call Load to refresh the form. Every command shares
 * the single _server instance and reports results or exception messages through Status.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace DorroZo;

/// <summary>
/// The server settings screen.
/// </summary>
public partial class ReforgerSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The message line shown to the user; commands write their outcome or a caught exception
    /// message here.
    /// </summary>
    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _serverName = "";

    [ObservableProperty]
    private string _joinPassword = "";

    [ObservableProperty]
    private string _adminPassword = "";

    [ObservableProperty]
    private string _rconPassword = "";

    [ObservableProperty]
    private int _rconPort = 19999;

    [ObservableProperty]
    private int _maxPlayers = 64;

    [ObservableProperty]
    private bool _visible = true;

    [ObservableProperty]
    private bool _crossPlatform;

    [ObservableProperty]
    private string _scenarioId = "";

    /// <summary>
    /// Ports, grass distance, AI limit and player save time are held as text so the form accepts
    /// any input, and ApplyForm refuses to continue if one of them is not a whole number.
    /// </summary>
    [ObservableProperty]
    private string _publicPort = "2001";

    [ObservableProperty]
    private string _a2sPort = "17777";

    [ObservableProperty]
    private int _maxFps = 60;

    [ObservableProperty]
    private bool _fastValidation = true;

    [ObservableProperty]
    private bool _battlEye = true;

    [ObservableProperty]
    private bool _disableThirdPerson;

    [ObservableProperty]
    private int _viewDistance = 1600;

    [ObservableProperty]
    private string _grassDistance = "50";

    [ObservableProperty]
    private int _networkViewDistance = 1500;

    [ObservableProperty]
    private bool _vonDisableUi;

    [ObservableProperty]
    private bool _vonDisableDirectSpeech;

    [ObservableProperty]
    private bool _vonCrossFaction;

    [ObservableProperty]
    private bool _modsRequiredByDefault = true;

    [ObservableProperty]
    private int _joinQueue;

    [ObservableProperty]
    private string _aiLimit = "-1";

    [ObservableProperty]
    private int _autoSaveInterval = 10;

    [ObservableProperty]
    private bool _loadSessionSave = true;

    [ObservableProperty]
    private bool _keepSessionSave;

    [ObservableProperty]
    private bool _disableAi;

    [ObservableProperty]
    private string _playerSaveTime = "120";

    [ObservableProperty]
    private bool _persistenceOff;

    [ObservableProperty]
    private string _branch = "stable";

    /// <summary>
    /// Read only by export and preset saving; the password fields are always loaded from and
    /// written to the working configuration regardless of this flag.
    /// </summary>
    [ObservableProperty]
    private bool _includePasswords;

    /// <summary>
    /// Passed as typed to SavePreset and ApplyPreset; only the loaded-preset status message trims
    /// it.
    /// </summary>
    [ObservableProperty]
    private string _presetName = "";

    /// <summary>
    /// The working copy shared by every command; Load replaces it with a fresh instance, and
    /// ApplyForm writes the form into it before any save, export or preset save.
    /// </summary>
    private ReforgerServer _server = new();

    public ReforgerSettingsViewModel()
    {
        // Built once per instance from the official list; Load may later insert unknown ids at the
        // top.
        Scenarios = [.. ReforgerScenarios.Official.Select(item => new ReforgerScenarioChoice
        {
            Id = item.Id,
            Label = item.Name,
        })];
        // The only two values Load ever puts into Branch.
        Branches =
        [
            "stable",
            "experimental",
        ];
    }

    public List<ReforgerScenarioChoice> Scenarios { get; }

    public string[] Branches { get; }

    /// <summary>
    /// Pull the saved config into the form.
    /// </summary>
    public void Load()
    {
        // This replaces the working object, so form edits not yet applied through ApplyForm are
        // dropped.
        _server = ReforgerInstaller.Load();
        ServerName = _server.Name;
        JoinPassword = _server.Password;
        AdminPassword = _server.PasswordAdmin;
        RconPassword = _server.RconPassword;
        RconPort = _server.RconPort;
        MaxPlayers = _server.MaxPlayers;
        Visible = _server.Visible;
        CrossPlatform = _server.CrossPlatform;
        ScenarioId = _server.ScenarioId;
        // A scenario the list does not know (a mod world, or a typed value) still has to show and
        // still has to survive a save, so it is added as its own entry rather than being dropped.
        if (Scenarios.All(item => item.Id != ScenarioId) && ScenarioId.Length > 0)
        {
            // The All check stops repeated loads from adding the same id twice, while different
            // unknown ids from successive loads all stay in the list; an empty id is never added.
            Scenarios.Insert(0, new ReforgerScenarioChoice { Id = ScenarioId, Label = ScenarioId });
        }
        // Numbers go into string properties here and are parsed back in ApplyForm.
        PublicPort = _server.PublicPort.ToString();
        A2sPort = _server.A2sPort.ToString();
        MaxFps = _server.MaxFps;
        FastValidation = _server.FastValidation;
        BattlEye = _server.BattlEye;
        DisableThirdPerson = _server.DisableThirdPerson;
        ViewDistance = _server.ViewDistance;
        GrassDistance = _server.GrassDistance.ToString();
        NetworkViewDistance = _server.NetworkViewDistance;
        VonDisableUi = _server.VonDisableUi;
        VonDisableDirectSpeech = _server.VonDisableDirectSpeech;
        VonCrossFaction = _server.VonCrossFaction;
        ModsRequiredByDefault = _server.ModsRequiredByDefault;
        JoinQueue = _server.JoinQueue;
        AiLimit = _server.AiLimit.ToString();
        AutoSaveInterval = _server.AutoSaveInterval;
        LoadSessionSave = _server.LoadSessionSave;
        KeepSessionSave = _server.KeepSessionSave;
        DisableAi = _server.DisableAi;
        PlayerSaveTime = _server.PlayerSaveTime.ToString();
        PersistenceOff = _server.PersistenceOff;
        // The match ignores case, so "Experimental" shows as experimental, and any other value,
        // such as "beta", shows as stable.
        Branch = _server.Branch.Equals("experimental", StringComparison.OrdinalIgnoreCase)
            ? "experimental"
            : "stable";
        // The message is chosen once per load and is not refreshed when the server later starts or
        // stops.
        Status = Running()
            ? "The server is running. A save writes config.json. Bohemia does not say the process rewrites that file on exit."
            : "Passwords stay out of export and presets unless Include passwords is checked.";
    }

    [RelayCommand]
    private void Save()
    {
        // Save does not check Running, so writing the configuration while the server runs is
        // allowed, unlike import, undo and preset loading.
        if (!ApplyForm())
        {
            return;
        }

        if (!FastValidation)
        {
            // Fast validation was unticked, so ask whether to turn it back on before saving.
            var answer = System.Windows.MessageBox.Show(
                Host(),
                "Public servers should keep fast validation on. Off is for a client on the same PC, and it sends extra data. Turn it back on?",
                "Arma Reforger",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // ApplyForm has already copied false into _server, so a Yes must be written to both
            // the form and the working object; No saves with the option off.
            if (answer == MessageBoxResult.Yes)
            {
                FastValidation = true;
                _server.FastValidation = true;
            }
        }

        try
        {
            // The home view is reloaded only after the write succeeds, because an exception jumps
            // straight to the catch.
            ReforgerInstaller.WriteFiles(_server, false);
            Status = Running()
                ? "Saved. The running process keeps the config it loaded until it is started again."
                : "Saved config.json.";
            ReforgerProfile.Instance.HomeView.Load();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void ExportFile()
    {
        if (!ApplyForm())
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "Solvirel export (*.solvirel)|*.solvirel", FileName = "reforger.solvirel" };
        // ShowDialog returns false or null on cancel; either ends the command quietly with Status
        // unchanged.
        if (dialog.ShowDialog(Host()) != true)
        {
            return;
        }

        try
        {
            // The form was applied above, so the export carries the current inputs even though
            // nothing is written to config.json here.
            ReforgerTransfer.Export(_server, dialog.FileName, IncludePasswords, null);
            Status = IncludePasswords ? "Exported with passwords." : "Exported. Passwords were left out.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void ImportFile()
    {
        if (Running())
        {
            Status = "Stop the server before importing.";
            return;
        }

        var dialog = new OpenFileDialog { Filter = "Solvirel export (*.solvirel)|*.solvirel" };
        if (dialog.ShowDialog(Host()) != true)
        {
            return;
        }

        try
        {
            // ReadImport builds a preview from the file against the current _server; if Confirm
            // returns false, nothing is applied.
            var preview = ReforgerTransfer.ReadImport(_server, dialog.FileName);
            if (!ReforgerTransfer.Confirm(Host(), preview))
            {
                return;
            }
            ReforgerTransfer.Apply(_server, preview);
            // The form is rebuilt from ReforgerInstaller.Load, not from the object Apply just
            // changed.
            Load();
            Status = "Imported the ticked lines.";
            ReforgerProfile.Instance.HomeView.Load();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void UndoImport()
    {
        if (Running())
        {
            Status = "Stop the server before undoing an import.";
            return;
        }
        try
        {
            // Undo returns false when there is nothing to restore; on true, _server is written
            // with WriteFiles before Load reads the configuration back.
            if (!ReforgerTransfer.Undo(_server))
            {
                Status = "There is no import to undo.";
                return;
            }
            ReforgerInstaller.WriteFiles(_server, false);
            Load();
            Status = "Restored the settings from before the last import.";
            ReforgerProfile.Instance.HomeView.Load();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void SavePreset()
    {
        // Validation runs first, so a preset saved here has passed the same checks as a save.
        if (!ApplyForm())
        {
            return;
        }
        try
        {
            ReforgerTransfer.SavePreset(_server, PresetName, IncludePasswords);
            Status = IncludePasswords
                ? "Preset saved with passwords."
                : "Preset saved. Passwords were left out.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void LoadPreset()
    {
        if (Running())
        {
            Status = "Stop the server before loading a preset.";
            return;
        }
        try
        {
            // Unlike SavePreset, this skips ApplyForm, so unsaved form edits are replaced by what
            // the following Load reads.
            ReforgerTransfer.ApplyPreset(_server, PresetName);
            Load();
            Status = $"Loaded preset {PresetName.Trim()}.";
            ReforgerProfile.Instance.HomeView.Load();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Copies the form into _server and reports whether it may be saved or exported; false means
    /// Status already holds the reason.
    /// </summary>
    private bool ApplyForm()
    {
        // Checked first, so without an existing install folder no field is copied.
        if (string.IsNullOrWhiteSpace(_server.InstallRoot) || !Directory.Exists(_server.InstallRoot))
        {
            Status = "Install the server before saving settings.";
            return false;
        }

        // Only the name is trimmed; passwords and the scenario id are kept exactly as typed.
        _server.Name = ServerName.Trim();
        _server.Password = JoinPassword;
        _server.PasswordAdmin = AdminPassword;
        _server.RconPassword = RconPassword;
        _server.RconPort = RconPort;
        _server.MaxPlayers = MaxPlayers;
        _server.Visible = Visible;
        _server.CrossPlatform = CrossPlatform;
        _server.ScenarioId = ScenarioId;
        _server.MaxFps = MaxFps;
        _server.FastValidation = FastValidation;
        _server.BattlEye = BattlEye;
        _server.DisableThirdPerson = DisableThirdPerson;
        _server.ViewDistance = ViewDistance;
        _server.NetworkViewDistance = NetworkViewDistance;
        _server.VonDisableUi = VonDisableUi;
        _server.VonDisableDirectSpeech = VonDisableDirectSpeech;
        _server.VonCrossFaction = VonCrossFaction;
        _server.ModsRequiredByDefault = ModsRequiredByDefault;
        _server.JoinQueue = JoinQueue;
        _server.AutoSaveInterval = AutoSaveInterval;
        _server.LoadSessionSave = LoadSessionSave;
        _server.KeepSessionSave = KeepSessionSave;
        _server.DisableAi = DisableAi;
        _server.PersistenceOff = PersistenceOff;
        _server.Branch = Branch;
        // The parses short-circuit, so the first bad field stops the rest; for example, PublicPort
        // "20x1" fails before A2sPort is read, and none of the five parsed values reaches _server.
        if (!int.TryParse(PublicPort, out var publicPort)
            || !int.TryParse(A2sPort, out var a2sPort)
            || !int.TryParse(GrassDistance, out var grass)
            || !int.TryParse(AiLimit, out var aiLimit)
            || !int.TryParse(PlayerSaveTime, out var playerSaveTime))
        {
            Status = "Ports, grass distance, AI limit, and player save time must be whole numbers.";
            return false;
        }
        _server.PublicPort = publicPort;
        _server.A2sPort = a2sPort;
        _server.GrassDistance = grass;
        _server.AiLimit = aiLimit;
        _server.PlayerSaveTime = playerSaveTime;

        // Validate returns null when the values pass; otherwise its message becomes Status.
        var problem = ReforgerInstaller.Validate(_server);
        if (problem != null)
        {
            Status = problem;
            return false;
        }
        return true;
    }

    /// <summary>
    /// This reads the home view on each call, so every check sees the current state.
    /// </summary>
    private static bool Running() => ReforgerProfile.Instance.HomeView.IsRunning;

    /// <summary>
    /// Null when there is no current application or main window; used as the owner for dialogs and
    /// the import confirmation.
    /// </summary>
    private static Window? Host() => System.Windows.Application.Current?.MainWindow;
}
