/*
 * Runs the install or update and validates the user's answers. RunInstallAsync saves the answers,
 * downloads SteamCMD when needed and installs Steam app 896660 on the chosen branch. It then
 * checks the result and writes the start script, reporting text lines to the log and status
 * signals to the progress bar. ReadFolder and ReadFields each show a message and return false on
 * the first bad value. Only the folder check writes to _server directly. CopyFrom and CopyTo move
 * values between the bindable fields and the shared _server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DorroZo;

public partial class ValheimSetupViewModel
{
    async Task RunInstallAsync(bool updateOnly)
    {
        // _running blocks a second run. It is cleared in finally whether the run completes, fails
        // or is cancelled.
        if (_running) return;
        _running = true;
        _installLog.Clear();
        LogText = "";
        ProgressText = updateOnly ? "Updating the server…" : "Starting the install…";
        ProgressDetail = "";
        _cancel = new CancellationTokenSource();
        ProgressUnknown = true;
        ProgressValue = 0;

        // Progress<T> posts each report to the context captured here, so the handlers can set
        // bound properties while the installer works.
        IProgress<string> progress = new Progress<string>(line => LogText = InstallLog.Push(_installLog, line));
        var gauge = new Progress<InstallSignal>(signal =>
        {
            // Completion owns the screen; late download or validation signals must not pull it back.
            if (NextText == "Close")
                return;

            if (!string.IsNullOrWhiteSpace(signal.Status))
            {
                ProgressText = signal.Status;
            }

            if (signal.Percent is { } pct)
            {
                ProgressUnknown = false;
                ProgressValue = Math.Clamp(pct, 0, 100);
            }

            // Byte detail is shown only when a total is known. A negative done count is shown as
            // zero.
            if (signal.BytesTotal > 0)
                ProgressDetail = ServerInstaller.FormatBytes(Math.Max(0, signal.BytesDone)) + " of " + ServerInstaller.FormatBytes(signal.BytesTotal);
        });

        try
        {
            CopyTo(_server);
            // Saving before any download lets the stop messages say that the answers are saved.
            ValheimInstaller.Save(_server);
            var setup = ValheimInstaller.AsSetup(_server);

            // A full install always fetches SteamCMD. An update fetches it only when steamcmd.exe
            // is missing.
            if (!updateOnly || !File.Exists(Path.Combine(_server.SteamCmdDir, "steamcmd.exe")))
                await _installer.DownloadSteamCmdAsync(
                    setup,
                    progress,
                    _cancel.Token,
                    gauge);

            await _installer.InstallAppAsync(
                setup,
                "896660",
                "Valheim dedicated server",
                ValheimInstaller.BetaArgument(_server),
                progress,
                _cancel.Token,
                gauge);

            // A run that ends without the installed files is turned into an error, so the start
            // script is not written for a missing server.
            if (!ValheimInstaller.IsInstalled(_server))
                throw new FileNotFoundException("The server installed, but start_headless_server.bat is missing.", _server.StartFile);

            ValheimInstaller.WriteLaunchFiles(_server);
            progress.Report("Start-Valheim.bat is ready. The server was not started.");
            EnterDone();
        }
        catch (OperationCanceledException)
        {
            ProgressUnknown = false;
            ProgressText = "Download stopped";
            ProgressDetail = "Your answers are saved. You can close this window and run the setup again.";
            progress.Report("Cancelled. Your answers are saved. You can run the setup again.");
            // Step stays at 3 with Close showing, which ShowInstall treats as a stopped run.
            StepLabel = "Cancelled";
            Heading = "Download stopped";
            NextText = "Close";
            BackEnabled = false;
        }
        catch (Exception ex)
        {
            ProgressUnknown = false;
            ProgressText = "Setup stopped";
            ProgressDetail = "Your answers are saved. The log below has the details.";
            // The empty line separates the error from the earlier log output.
            progress.Report("");
            progress.Report(ex.Message);
            NextText = "Close";
            NextEnabled = true;
            MessageBox.Show(DialogOwner!, ex.Message, "Setup stopped", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _running = false;
        }
    }

    bool ReadStep()
    {
        if (Step == 1) return ReadFolder();
        if (Step == 2) return ReadFields();
        return true;
    }

    bool ReadFolder()
    {
        var folder = InstallRoot.Trim();
        // Three characters is the shortest drive root, such as C:\. Anything shorter, or anything
        // with invalid path characters, is refused.
        if (folder.Length < 3 || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            MessageBox.Show(DialogOwner!, "Enter a valid folder path.", "Install folder");
            return false;
        }

        if (folder.Contains(' '))
        {
            MessageBox.Show(DialogOwner!, "Use a folder without spaces, such as C:\\ValheimServer.", "Install folder");
            return false;
        }

        if (folder.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(DialogOwner!, "Pick a folder outside Program Files.", "Install folder");
            return false;
        }

        _server.InstallRoot = folder;
        InstallRoot = folder;
        return true;
    }

    bool ReadFields()
    {
        var name = ServerName.Trim();
        var world = WorldName.Trim();

        if (!SafeLabel(name))
        {
            MessageBox.Show(DialogOwner!, "Enter a server name. Leave out quotes and these characters: % & | < > ^", "Server name");
            return false;
        }

        if (!SafeLabel(world) || world.Contains(' '))
        {
            MessageBox.Show(DialogOwner!, "Enter a world name without spaces, quotes, or % & | < > ^.", "World name");
            return false;
        }

        // The length check runs first. Without it, an empty password would also fail the name test
        // below, because every string contains the empty string.
        if (Password.Length < 5 || !SafeLabel(Password) || Password.Contains(' '))
        {
            MessageBox.Show(DialogOwner!, "Use a password of at least 5 characters, with no spaces. The shipped start script says that is the minimum, and that the password cannot be in the server name.", "Password");
            return false;
        }

        // Case is ignored: the name Vikings with the password KINGS is refused.
        if (name.Contains(Password, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(DialogOwner!, "The shipped start script says the password cannot be in the server name.", "Password");
            return false;
        }

        if (!Whole(Port, 1, 65533))
        {
            MessageBox.Show(DialogOwner!, "The port needs a whole number from 1 to 65533. The shipped start script also talks about the next two ports.", "Port");
            return false;
        }

        // The branch must match a list entry, ignoring case; the typed casing is kept.
        var branch = (Branch ?? "").Trim();
        if (!Branches.Contains(branch, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(DialogOwner!, "Pick a branch from the list.", "Branch");
            return false;
        }

        // Trimmed values are written back so the screen shows what will be saved. The password is
        // not trimmed; spaces in it are refused instead.
        ServerName = name;
        WorldName = world;
        Branch = branch;
        return true;
    }

    static bool SafeLabel(string value)
    {
        if (value.Length == 0) return false;
        foreach (var ch in value)
        {
            // These are the characters cmd treats specially in a batch line, plus line breaks,
            // because the values go into the start script.
            if (ch is '"' or '%' or '&' or '|' or '<' or '>' or '^' or '\r' or '\n')
                return false;
        }
        return true;
    }

    void CopyFrom(ValheimServer server)
    {
        InstallRoot = server.InstallRoot;
        ServerName = server.ServerName;
        WorldName = server.WorldName;
        Password = server.Password;
        Branch = server.Branch;
        Port = server.Port;
        Listed = server.Public;
        Crossplay = server.Crossplay;
    }

    void CopyTo(ValheimServer server)
    {
        server.InstallRoot = InstallRoot.Trim();
        server.ServerName = ServerName.Trim();
        server.WorldName = WorldName.Trim();
        server.Password = Password;
        server.Branch = Branch.Trim();
        server.Port = (int)Math.Round(Port);
        server.Public = Listed;
        server.Crossplay = Crossplay;
        // Saves sit under the install root, for example C:\ValheimServer\saves.
        server.SaveDir = Path.Combine(server.InstallRoot, "saves");
    }

    static bool Whole(double value, int min, int max)
    {
        // Differences under 0.001 are tolerated, so 2456.0004 passes and CopyTo's rounding gives
        // 2456, while 2456.5 fails.
        return value >= min && value <= max && Math.Abs(value - Math.Round(value)) < 0.001;
    }
}
