/*
 * Mirrors one Arma 3 server's configuration in bindable properties for the settings form. Load
 * replaces the shared _server object and copies its values into the form, and Push copies the form
 * back into _server, rounding numeric fields to whole numbers. Save, export and preset saving call
 * Push first. Import, undo and preset loading refuse while the server runs and end by calling
 * Load, so the form shows what is now on disk. Status is the single message line, shared by
 * command results and by the warnings from RefreshWarnings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace DorroZo;

/// <summary>
/// Desktop page for the Arma 3 server settings: edits server.cfg and handles
/// export, import, undo and presets through Arma3Transfer.
/// </summary>
public partial class Arma3SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The leading empty entry lets the list show an empty ForcedDifficulty, which Push passes
    /// through unchanged.
    /// </summary>
    public string[] Difficulties { get; } = ["", "Recruit", "Regular", "Veteran", "Custom"];
    /// <summary>
    /// Choices for TimeStampFormat; Push turns a blank value into "short".
    /// </summary>
    public string[] Stamps { get; } = ["none", "short", "full"];

    /// <summary>
    /// Replaced by Load, filled by Push, and handed to Arma3Installer and Arma3Transfer by every
    /// command that touches files.
    /// </summary>
    private Arma3Server _server = new();

    /// <summary>
    /// Command results and warnings both write here, so whichever is written last replaces the
    /// other.
    /// </summary>
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _hostname = "Arma 3 Server";
    [ObservableProperty] private string _joinPassword = "";
    [ObservableProperty] private string _adminPassword = "";
    [ObservableProperty] private string _scriptPassword = "";
    /// <summary>
    /// Numeric settings are held as double and rounded to int in Push; for example 63.6 players is
    /// written as 64.
    /// </summary>
    [ObservableProperty] private double _maxPlayers = 64;
    [ObservableProperty] private double _port = 2302;
    [ObservableProperty] private string _world = "empty";
    [ObservableProperty] private string _motd1 = "";
    [ObservableProperty] private string _motd2 = "";
    [ObservableProperty] private double _motdInterval = 5;
    [ObservableProperty] private bool _battlEye = true;
    [ObservableProperty] private bool _signaturesOn = true;
    [ObservableProperty] private double _filePatching = 0;
    [ObservableProperty] private bool _equalModRequired;
    [ObservableProperty] private bool _kickDuplicate;
    [ObservableProperty] private bool _loopback;
    [ObservableProperty] private bool _upnp;
    [ObservableProperty] private bool _disableVoN;
    [ObservableProperty] private double _vonCodec = 1;
    [ObservableProperty] private double _vonCodecQuality = 3;
    /// <summary>
    /// Push rounds this to two decimals, so 0.456 is stored as 0.46.
    /// </summary>
    [ObservableProperty] private double _voteThreshold = 0.50;
    [ObservableProperty] private double _voteMissionPlayers = 1;
    [ObservableProperty] private double _missionsToRestart;
    [ObservableProperty] private double _missionsToShutdown;
    [ObservableProperty] private bool _persistent;
    [ObservableProperty] private bool _drawingInMap = true;
    [ObservableProperty] private bool _skipLobby;
    [ObservableProperty] private string _forcedDifficulty = "";
    [ObservableProperty] private string _timeStampFormat = "short";
    [ObservableProperty] private double _flightModel;
    /// <summary>
    /// Kept as text; Push parses it, and text that is not a whole number is stored as 0.
    /// </summary>
    [ObservableProperty] private string _requiredBuild = "0";
    [ObservableProperty] private double _maxPing = -1;
    [ObservableProperty] private double _disconnectTimeout = 15;
    [ObservableProperty] private double _idleFps = 30;
    [ObservableProperty] private string _modLine = "";
    [ObservableProperty] private string _presetName = "";
    /// <summary>
    /// Decides whether export and preset saving pass passwords to Arma3Transfer.
    /// </summary>
    [ObservableProperty] private bool _includePasswords;

    /// <summary>
    /// Only these four settings affect warnings, so only their change handlers re-run
    /// RefreshWarnings.
    /// </summary>
    partial void OnLoopbackChanged(bool value) => RefreshWarnings();
    partial void OnUpnpChanged(bool value) => RefreshWarnings();
    partial void OnMissionsToRestartChanged(double value) => RefreshWarnings();
    partial void OnMissionsToShutdownChanged(double value) => RefreshWarnings();

    /// <summary>Reads the server's files into the form.</summary>
    public void Load()
    {
        // A fresh object replaces _server, so unsaved form edits are lost; the config file is read
        // only if it exists, otherwise the loaded defaults stay.
        _server = Arma3Installer.Load();
        if (File.Exists(_server.ConfigPath)) Arma3Installer.ReadConfig(_server);
        Hostname = _server.Hostname; JoinPassword = _server.Password;
        AdminPassword = _server.PasswordAdmin; ScriptPassword = _server.ServerCommandPassword;
        MaxPlayers = _server.MaxPlayers; Port = _server.Port; World = _server.World;
        Motd1 = _server.Motd1; Motd2 = _server.Motd2; MotdInterval = _server.MotdInterval;
        // Any nonzero value shows as on, and Push writes back 2 or 0, so a stored 1 becomes 2 on
        // the next save.
        BattlEye = _server.BattlEye; SignaturesOn = _server.VerifySignatures != 0;
        FilePatching = _server.AllowedFilePatching; EqualModRequired = _server.EqualModRequired;
        KickDuplicate = _server.KickDuplicate; Loopback = _server.Loopback; Upnp = _server.Upnp;
        DisableVoN = _server.DisableVoN; VonCodec = _server.VonCodec;
        VonCodecQuality = _server.VonCodecQuality; VoteThreshold = _server.VoteThreshold;
        VoteMissionPlayers = _server.VoteMissionPlayers;
        MissionsToRestart = _server.MissionsToServerRestart;
        MissionsToShutdown = _server.MissionsToShutdown; Persistent = _server.Persistent;
        DrawingInMap = _server.DrawingInMap; SkipLobby = _server.SkipLobby;
        ForcedDifficulty = _server.ForcedDifficulty;
        TimeStampFormat = _server.TimeStampFormat;
        FlightModel = _server.ForceRotorLibSimulation;
        // Converted with the invariant culture; Push parses the text back into a number.
        RequiredBuild = _server.RequiredBuild.ToString(CultureInfo.InvariantCulture);
        MaxPing = _server.MaxPing; DisconnectTimeout = _server.DisconnectTimeout;
        IdleFps = _server.IdleFpsLimit; ModLine = _server.ModLine;
        // The change handlers run only when a value actually changes, so this call makes the
        // warnings match the loaded values in every case.
        RefreshWarnings();
    }

    [RelayCommand] private void Save()
    {
        // Checked before Push, so nothing reaches _server or disk when the server is not
        // installed.
        if (!Arma3Installer.IsInstalled(_server))
        {
            Status = "Install the server first. Nothing was written.";
            return;
        }
        // Validate reads _server and not the form, so the form has to be pushed first.
        Push();
        var error = Arma3Installer.Validate(_server);
        if (error != null) { Status = error; return; }
        try
        {
            // Any exception from writing is shown as its message instead of reaching the caller.
            Arma3Installer.WriteFiles(_server, create: false);
            // The running state only changes the wording; the file is written either way.
            Status = Running()
                ? "Saved server.cfg. The running process keeps the file it loaded until #init or a restart."
                : "Saved server.cfg.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand] private void ClearShutdown()
    {
        MissionsToShutdown = 0;
        // Needed when the value was already 0, because then no change handler runs.
        RefreshWarnings();
    }

    [RelayCommand] private void ExportFile()
    {
        if (!EnsureReady()) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Solvirel export (*.solvirel)|*.solvirel",
            FileName = "arma3.solvirel"
        };
        if (dialog.ShowDialog() != true) return;
        // Push runs only after the dialog is accepted, so cancelling leaves _server untouched; the
        // export holds the form's current values, saved or not.
        ShowRefusal(() =>
        {
            Push();
            Arma3Transfer.Export(_server, dialog.FileName, IncludePasswords, null);
            Status = IncludePasswords ? "Exported with passwords." : "Exported. Passwords were left out.";
        });
    }

    [RelayCommand] private void ImportFile()
    {
        if (!EnsureReady()) return;
        if (Running())
        {
            Status = "Stop the server before importing. Nothing was changed.";
            return;
        }
        var dialog = new OpenFileDialog { Filter = "Solvirel export (*.solvirel)|*.solvirel" };
        if (dialog.ShowDialog() != true) return;
        // The current edits go into _server before ReadImport receives it.
        ShowRefusal(() =>
        {
            Push();
            var preview = Arma3Transfer.ReadImport(_server, dialog.FileName);
            // The owner window may be null; a refusal leaves files and form unchanged.
            if (!Arma3Transfer.Confirm(Application.Current?.MainWindow, preview))
            {
                Status = "Import cancelled.";
                return;
            }
            Arma3Transfer.Apply(_server, preview);
            // Reloading replaces the form with the applied settings.
            Load();
            Status = "Imported. Undo puts the previous server.cfg back.";
        });
    }

    [RelayCommand] private void UndoImport()
    {
        if (!EnsureReady()) return;
        if (Running())
        {
            Status = "Stop the server before undoing. Nothing was changed.";
            return;
        }
        // False means there was nothing to undo, and the form is left as it is.
        ShowRefusal(() =>
        {
            if (!Arma3Transfer.Undo(_server)) { Status = "There is no import to undo."; return; }
            Load();
            Status = "Restored the settings from before the last import.";
        });
    }

    [RelayCommand] private void SavePreset()
    {
        if (!EnsureReady()) return;
        ShowRefusal(() =>
        {
            Push();
            Arma3Transfer.SavePreset(_server, PresetName, IncludePasswords);
            Status = IncludePasswords ? "Preset saved with passwords." : "Preset saved. Passwords were left out.";
        });
    }

    [RelayCommand] private void LoadPreset()
    {
        if (!EnsureReady()) return;
        if (Running())
        {
            Status = "Stop the server before loading a preset. Nothing was changed.";
            return;
        }
        // No Push happens here, so form edits that were never saved are replaced when Load runs.
        ShowRefusal(() =>
        {
            Arma3Transfer.ApplyPreset(_server, PresetName);
            Load();
            Status = "Preset loaded.";
        });
    }

    /// <summary>Runs a transfer or preset step; a refusal it throws is shown in Status.</summary>
    private void ShowRefusal(Action work)
    {
        try
        {
            work();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Copies the form into _server only; writing to disk is left to the caller.
    /// </summary>
    private void Push()
    {
        _server.Hostname = Hostname.Trim();
        // ServerName is kept equal to the trimmed Hostname.
        _server.ServerName = _server.Hostname;
        _server.Password = JoinPassword;
        _server.PasswordAdmin = AdminPassword;
        _server.ServerCommandPassword = ScriptPassword;
        _server.MaxPlayers = (int)Math.Round(MaxPlayers);
        _server.Port = (int)Math.Round(Port);
        _server.World = World.Trim();
        _server.Motd1 = Motd1;
        _server.Motd2 = Motd2;
        _server.MotdInterval = (int)Math.Round(MotdInterval);
        _server.BattlEye = BattlEye;
        // The switch is stored as 2 when on and 0 when off.
        _server.VerifySignatures = SignaturesOn ? 2 : 0;
        _server.AllowedFilePatching = (int)Math.Round(FilePatching);
        _server.EqualModRequired = EqualModRequired;
        _server.KickDuplicate = KickDuplicate;
        _server.Loopback = Loopback;
        _server.Upnp = Upnp;
        _server.DisableVoN = DisableVoN;
        _server.VonCodec = (int)Math.Round(VonCodec);
        _server.VonCodecQuality = (int)Math.Round(VonCodecQuality);
        _server.VoteThreshold = Math.Round(VoteThreshold, 2);
        _server.VoteMissionPlayers = (int)Math.Round(VoteMissionPlayers);
        _server.MissionsToServerRestart = (int)Math.Round(MissionsToRestart);
        _server.MissionsToShutdown = (int)Math.Round(MissionsToShutdown);
        _server.Persistent = Persistent;
        _server.DrawingInMap = DrawingInMap;
        _server.SkipLobby = SkipLobby;
        _server.ForcedDifficulty = ForcedDifficulty ?? "";
        _server.TimeStampFormat = string.IsNullOrWhiteSpace(TimeStampFormat) ? "short" : TimeStampFormat;
        _server.ForceRotorLibSimulation = (int)Math.Round(FlightModel);
        // For example "abc" or an empty box is stored as 0.
        _server.RequiredBuild = int.TryParse(RequiredBuild, out var build) ? build : 0;
        _server.MaxPing = (int)Math.Round(MaxPing);
        _server.DisconnectTimeout = (int)Math.Round(DisconnectTimeout);
        _server.IdleFpsLimit = (int)Math.Round(IdleFps);
        _server.ModLine = ModLine.Trim();
    }

    /// <summary>
    /// Shows at most one warning, in a fixed order: the mission count conflict, then UPnP, then LAN
    /// only; with Upnp and Loopback both on, only the UPnP text appears.
    /// </summary>
    private void RefreshWarnings()
    {
        if (MissionsToRestart > 0 && MissionsToShutdown > 0)
        {
            Status = "Mission restart count and mission shutdown count cannot both be above 0. " +
                     "Clear one of them before saving.";
            return;
        }
        if (Upnp)
        {
            Status = "UPnP can delay startup by 600 seconds when a firewall blocks it.";
            return;
        }
        if (Loopback)
        {
            Status = "LAN only stops players who are not on this computer from joining.";
            return;
        }
        // Status is cleared only when it holds one of the three warnings above, so command results
        // stay; changing a warning's opening words means changing these prefixes too.
        if (Status.StartsWith("UPnP", StringComparison.Ordinal) ||
            Status.StartsWith("LAN only", StringComparison.Ordinal) ||
            Status.StartsWith("Mission restart", StringComparison.Ordinal))
            Status = "";
    }

    /// <summary>
    /// Shared install check for the file commands; on failure it sets Status and the caller
    /// returns.
    /// </summary>
    private bool EnsureReady()
    {
        if (Arma3Installer.IsInstalled(_server)) return true;
        Status = "Install the server first.";
        return false;
    }

    /// <summary>
    /// Reads the running state from the shared HomeView instance, not from _server.
    /// </summary>
    private static bool Running() => Arma3Profile.Instance.HomeView.IsRunning;
}
