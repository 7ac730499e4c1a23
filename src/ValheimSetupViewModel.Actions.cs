/*
 * Handles the wizard buttons and the finished-page buttons. Next does one of three things: it
 * cancels a running install, it closes the window, or it validates the current page through
 * ReadStep and advances. Leaving the settings page this way starts a full install. The
 * finished-page commands validate the fields and copy them into the shared _server. They then
 * write files, save, or run an update.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace DorroZo;

public partial class ValheimSetupViewModel
{
    [RelayCommand]
    void Back()
    {
        if (!BackEnabled) return;
        ShowStep(Step - 1);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    async Task Next()
    {
        // On the progress page the Next button acts as Cancel. Cancelling makes RunInstallAsync
        // switch the button to Close.
        if (Step == 3 && NextText == "Cancel")
        {
            _cancel?.Cancel();
            return;
        }

        // Close shows on the finished screen or after a stopped run.
        if (NextText == "Close")
        {
            Closed?.Invoke();
            return;
        }

        if (!ReadStep()) return;

        if (Step == 2)
        {
            // The progress page is shown before awaiting, so the Cancel button is live while the
            // download runs.
            ShowStep(3);
            await RunInstallAsync(updateOnly: false);
            return;
        }

        ShowStep(Step + 1);
    }

    [RelayCommand]
    void Browse()
    {
        var picked = ShellDialogs.PickFolder(DialogOwner!, "Valheim server folder", InstallRoot);
        // A blank or null result from the picker leaves the current folder unchanged.
        if (!string.IsNullOrWhiteSpace(picked)) InstallRoot = picked!;
    }

    /// <summary>Write the launch file after the server is already in place. Does not start it.</summary>
    [RelayCommand]
    void ApplyInstalled()
    {
        try
        {
            if (!ReadFields()) return;
            CopyTo(_server);
            ValheimInstaller.WriteLaunchFiles(_server);
            // The finished text depends on the port and crossplay, so it is rebuilt after the new
            // values are applied.
            RefreshDone();
            MessageBox.Show(DialogOwner!,
                "Updated Start-Valheim.bat. Launch is not available yet.\r\n\r\n" + _server.StartBat,
                "Settings saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner!, ex.Message, "Could not write the start script",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    void OpenFirewall()
    {
        try
        {
            if (!ReadFields()) return;
            CopyTo(_server);
            // Settings are saved even when crossplay stops the firewall step below.
            ValheimInstaller.Save(_server);

            if (_server.Crossplay)
            {
                MessageBox.Show(DialogOwner!,
                    "Crossplay sends traffic through a relay. Iron Gate says not to forward the game ports, and this button does not add firewall rules.",
                    "Firewall", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ValheimInstaller.OpenFirewall(_server);
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner!, ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    void OpenInstalledFolder()
    {
        if (!Directory.Exists(_server.ServerDir))
        {
            MessageBox.Show(DialogOwner!, "The server folder is not there yet.", "Server folder");
            return;
        }

        // Shell execute opens the folder itself instead of trying to run it as a program.
        Process.Start(new ProcessStartInfo { FileName = _server.ServerDir, UseShellExecute = true });
    }

    [RelayCommand]
    async Task UpdateServer()
    {
        // Both guards stop a second run. Invalid fields leave the finished page in place.
        if (_running) return;
        if (!ReadFields()) return;
        CopyTo(_server);
        ShowStep(3);
        await RunInstallAsync(updateOnly: true);
    }

    [RelayCommand]
    void SetupAgain()
    {
        if (_running) return;
        ShowStep(0);
    }
}
