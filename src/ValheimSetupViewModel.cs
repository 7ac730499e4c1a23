/*
 * Holds the state of a four-page setup wizard for a Valheim dedicated server, plus a finished
 * page. The class is split across partial class files. Saved settings are loaded once into _server
 * and copied into bindable fields. They are copied back before anything is saved, written or
 * installed. The integer Step selects the page: 0 to 3 are the wizard pages and 4 is the finished
 * screen, and each Show* flag is derived from it. _running marks an install in progress, and the
 * entry points check it before switching pages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace DorroZo;

/// <summary>View model that drives the Valheim setup flow.</summary>
public partial class ValheimSetupViewModel : ObservableObject
{
    readonly ServerInstaller            _installer = new();
    /// <summary>
    /// Recent log lines. Each push returns the text shown in LogText, and each install run clears
    /// the queue.
    /// </summary>
    readonly Queue<string>              _installLog = new();
    /// <summary>
    /// Loaded when the field is initialised, so the constructor's CopyFrom sees the saved settings.
    /// </summary>
    ValheimServer                       _server    = ValheimInstaller.Load();
    /// <summary>
    /// Created fresh for each install run. Next cancels it while the progress page shows Cancel.
    /// </summary>
    CancellationTokenSource?            _cancel;
    bool                                _running;

    /// <summary>Window that owns dialogs. Set after construction, before ShowDialog.</summary>
    public Window? DialogOwner { get; set; }

    /// <summary>Raised when setup should close.</summary>
    public event Action? Closed;

    public IReadOnlyList<string> Branches { get; } = ValheimProfile.Instance.Install.Branches;

    /// <summary>
    /// Page index: 0 welcome, 1 folder, 2 settings, 3 progress, 4 finished. ShowStep and EnterDone
    /// set it, so the labels and buttons stay in step with it.
    /// </summary>
    [ObservableProperty] int    step;
    [ObservableProperty] string stepLabel = "";
    [ObservableProperty] string heading   = "";
    [ObservableProperty] bool   backEnabled;
    [ObservableProperty] string nextText = "Next";
    [ObservableProperty] bool   nextEnabled = true;

    // Step 1: welcome

    public string WelcomeText { get; } =
        "This walks you through a Valheim dedicated server on this PC.\r\n\r\n" +
        "It will:\r\n" +
        "    1. Download SteamCMD from Valve\r\n" +
        "    2. Install the dedicated server (Steam app 896660) with an anonymous login\r\n" +
        "    3. Leave Steam's start_headless_server.bat in place\r\n" +
        "    4. Write Start-Valheim.bat with your name, world, password, and port\r\n\r\n" +
        "You need several gigabytes free. Use a folder without spaces, outside Program Files. The game client is not required.\r\n\r\n" +
        "Start is not in this step. The next stage launches the server.\r\n\r\n" +
        "Without crossplay, friends outside your house need the game port and the next port forwarded. Hosts say both are UDP. Iron Gate's guide names the port numbers and does not name the protocol. Crossplay uses a relay, so those ports are not forwarded, and players cannot join with a LAN address or 127.0.0.1.";

    // Step 2: folder

    [ObservableProperty] string installRoot = "";

    // Step 3: server

    [ObservableProperty] string serverName = "";
    [ObservableProperty] string worldName = "";
    [ObservableProperty] string password = "";
    [ObservableProperty] string branch = "public";
    /// <summary>
    /// Kept as a double. ReadFields accepts only whole values from 1 to 65533, and CopyTo rounds
    /// it, so 2456.0 is stored as 2456.
    /// </summary>
    [ObservableProperty] double port = 2456;
    [ObservableProperty] bool   listed = true;
    [ObservableProperty] bool   crossplay;

    // Step 4: progress

    [ObservableProperty] string doneDetail = "";
    [ObservableProperty] bool   progressUnknown = true;
    [ObservableProperty] double progressValue;
    [ObservableProperty] string progressText = "";
    [ObservableProperty] string progressDetail = "";
    [ObservableProperty] string logText = "";

    public ValheimSetupViewModel()
    {
        // An existing install skips the wizard and opens on the finished page.
        CopyFrom(_server);
        if (ValheimInstaller.IsInstalled(_server))
        {
            EnterDone();
            return;
        }

        ShowStep(0);
    }

    public bool HasServer => ValheimInstaller.IsInstalled(_server);

    public bool IsInstalling => _running;

    public bool ShowWelcome => Step == 0;

    public bool ShowLocation => Step == 1;

    public bool ShowServer => Step == 2;

    public bool ShowProgress => Step == 3;

    public bool ShowDone => Step >= 4;

    /// <summary>Bring this window forward when Launch opens it.</summary>
    public void ShowInstall()
    {
        // While an install runs, return to the progress page; ShowStep(3) also puts the Cancel
        // button text back.
        if (_running)
        {
            ShowStep(3);
            return;
        }

        if (HasServer)
        {
            EnterDone();
            return;
        }

        // After a cancelled or failed run the page stays at 3 showing Close, so reopening the
        // window restarts at the welcome page.
        if (Step == 3 && NextText == "Close")
            ShowStep(0);
    }
}
