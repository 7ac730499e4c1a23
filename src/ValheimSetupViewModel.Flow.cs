/*
 * Maps the page index to labels, button text and visibility flags. ShowStep sets Step first, which
 * raises every Show* flag through the generated change hook. It then sets the header and the Next
 * button text, which Next and ShowInstall later compare against. Any index past 3 falls through to
 * EnterDone, which builds the finished summary from the current _server.
 */
namespace DorroZo;

public partial class ValheimSetupViewModel
{
    /// <summary>
    /// The Show* flags are computed from Step, so bindings refresh only when these notifications
    /// are raised.
    /// </summary>
    void RaiseSteps()
    {
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowLocation));
        OnPropertyChanged(nameof(ShowServer));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(ShowDone));
    }

    partial void OnStepChanged(int value) => RaiseSteps();

    void ShowStep(int step)
    {
        Step = step;
        // Back is offered only on the folder and settings pages. The welcome page has nothing
        // before it, and the progress page cannot be left.
        BackEnabled = step > 0 && step < 3;
        NextEnabled = true;

        switch (step)
        {
            case 0:
                StepLabel = "Step 1 of 4";
                Heading = "Valheim server";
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
                EnterDone();
                break;
        }
    }

    void EnterDone()
    {
        Step = 4;
        BackEnabled = false;
        NextEnabled = true;
        StepLabel = "Finished";
        Heading = "Server is installed";
        NextText = "Close";
        // Example: port 2456 names 2456 and 2457 with crossplay on, and 2456 through 2458 with it
        // off. The 65533 limit in ReadFields keeps Port + 2 at most 65535.
        var cross = _server.Crossplay
            ? "Crossplay is on. Do not forward " + _server.Port + " and " + (_server.Port + 1) + ". Players join with the public address, a join code, or the server list. A LAN address and 127.0.0.1 will not work."
            : "Crossplay is off. The shipped start script says to forward " + _server.Port + " through " + (_server.Port + 2) + ". The website guide says only the first two. Click Open firewall to allow those three UDP ports on this PC.";
        DoneDetail =
            "Files: " + _server.ServerDir + "\r\n" +
            "Start script copy: " + _server.StartBat + "\r\n" +
            "Worlds: " + _server.WorldsDir + "\r\n\r\n" +
            "Launch is the next stage. This step does not start the server.\r\n" + cross + "\r\n\r\n" +
            "Steam replaces start_headless_server.bat on update. Solvirel keeps your settings in Start-Valheim.bat.\r\n" +
            "Later updates: click Update. That runs SteamCMD app_update 896660 validate.";
    }

    void RefreshDone()
    {
        EnterDone();
    }
}
