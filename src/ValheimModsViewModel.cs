/*
 * Backs a Valheim server mods panel. Load rereads the server settings, fills Plugins from disk and
 * sets a Status hint. Most commands first require the server variant of this model with an
 * installed server before they touch the BepInEx folders. Catalog and install commands set Busy
 * while they await, and they push progress or error text into Status. Commands that change files
 * end by calling Load, so the list matches disk again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace DorroZo;

public partial class ValheimModsViewModel : ObservableObject
{
    /// <summary>
    /// When true, Load stops after clearing Plugins, and the server-side commands refuse to run.
    /// </summary>
    private readonly bool _client;
    /// <summary>
    /// This stays null until Load assigns it, which is why the guards test it for null before use.
    /// </summary>
    private ValheimServer _server = null!;

    public ObservableCollection<string> Plugins { get; } = new();

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _selected = "";
    /// <summary>
    /// AddMissing and InstallPack return early while this is set, so a second click during their
    /// work does nothing; the two check commands do not test it.
    /// </summary>
    [ObservableProperty] private bool _busy;

    public ValheimModsViewModel(bool client) => _client = client;

    public bool IsServer => !_client;
    public string Heading => _client ? "Client mods" : "Mods";

    public void Load()
    {
        // Clearing first means the client and not-installed paths leave an empty list rather than
        // stale names.
        Plugins.Clear();
        _server = ValheimInstaller.Load();
        if (_client)
            return;
        if (!ValheimInstaller.IsInstalled(_server))
        {
            Status = "Install the Valheim server first. Valheim has no Steam Workshop, so those buttons stay off.";
            return;
        }

        var pack = ValheimModFiles.PackInstalled(_server);
        foreach (var name in ValheimModFiles.PluginNames(_server))
            Plugins.Add(name);

        Status = pack
            ? "Find new mods opens Thunderstore. BepInEx is next to valheim_server.exe."
            : "Find new mods opens Thunderstore. BepInEx is installed when a mod needs it.";
    }

    public ValheimFindViewModel CreateFinder() => new();

    [RelayCommand]
    private async Task CheckUpdates()
    {
        if (!ReadyServer())
            return;

        // Only packages with recorded catalog identity are compared, so a loose dll never appears
        // here.
        var installed = ValheimModFiles.InstalledPackages(_server);
        if (installed.Count == 0)
        {
            Status = "No Thunderstore folders are in BepInEx\\plugins. A loose dll has no catalog version to compare.";
            return;
        }

        Status = "Checking Thunderstore…";
        Busy = true;
        var newer = new List<string>();
        var unknown = 0;
        var failed = 0;
        try
        {
            foreach (var pkg in installed)
            {
                string latest;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, so the Status and Busy
                    // setters after each await run there.
                    latest = await ValheimModFiles.LatestVersionAsync(pkg.Namespace, pkg.Name).ConfigureAwait(true);
                }
                catch
                {
                    // A failed lookup for one package is counted as failed rather than aborting the
                    // whole check.
                    failed++;
                    continue;
                }

                // An empty saved version cannot be compared, so it counts as unknown even when the
                // lookup succeeded.
                if (pkg.Version.Length == 0)
                {
                    unknown++;
                    continue;
                }

                // Versions are compared as plain strings with no ordering, so any mismatch is
                // listed. For example, 1.0.3 against 1.1.0 yields "Ns-Name 1.0.3 → 1.1.0".
                if (!pkg.Version.Equals(latest, StringComparison.OrdinalIgnoreCase))
                    newer.Add($"{pkg.Namespace}-{pkg.Name} {pkg.Version} → {latest}");
            }

            // The unknown count is mentioned only when nothing is listed as newer, and the failed
            // count whenever there is one.
            Status = (newer.Count == 0
                ? (failed == 0 ? "Installed packages match Thunderstore." : "No newer package was found.")
                  + (unknown == 0
                      ? ""
                      : $" {unknown} have no saved version, so Find new mods is how to replace them.")
                : "Newer on Thunderstore: " + string.Join("; ", newer)
                  + ". Find new mods installs the current package.")
                + (failed == 0 ? "" : $" {failed} could not be checked on Thunderstore.");
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task CheckDependencies()
    {
        if (!ReadyServer())
            return;

        Busy = true;
        try
        {
            var missing = await ValheimModFiles.MissingDependencyNames(_server).ConfigureAwait(true);
            Status = missing.Count == 0
                ? "No missing dependencies in the saved manifests. A mod installed without manifest.json cannot be checked."
                : "Missing: " + string.Join(", ", missing) + ". Add missing dependencies to download them.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task AddMissing()
    {
        if (!ReadyServer() || Busy)
            return;

        Busy = true;
        try
        {
            var missing = await ValheimModFiles.MissingDependencyNames(_server).ConfigureAwait(true);
            if (missing.Count == 0)
            {
                Status = "No missing dependencies to add.";
                return;
            }

            foreach (var key in missing)
            {
                // The key is split at its first dash, so "Owner-Mod-Extra" installs namespace
                // "Owner" with name "Mod-Extra". A key with no dash, or one that starts with a
                // dash, is skipped.
                var dash = key.IndexOf('-');
                if (dash <= 0)
                    continue;
                await ValheimModFiles.InstallFromStoreAsync(_server, key[..dash], key[(dash + 1)..],
                    line => Status = line).ConfigureAwait(true);
            }

            // Load runs before the final message because Load itself overwrites Status on an
            // installed server.
            Load();
            Status = $"Installed {missing.Count} missing package(s). Restart the server.";
        }
        catch (Exception ex)
        {
            Load();
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void CopyToClient()
    {
        if (!ReadyServer())
            return;
        var from = Path.Combine(_server.ServerDir, "BepInEx", "plugins");
        if (!Directory.Exists(from))
        {
            Status = "This server has no BepInEx\\plugins folder.";
            return;
        }

        var to = ShellDialogs.PickFolder(null, "Pick the player's BepInEx\\plugins folder.");
        if (string.IsNullOrWhiteSpace(to))
            return;

        var copied = 0;
        try
        {
            // Each package folder fully replaces any folder of the same name at the destination, so
            // old files inside it do not linger.
            foreach (var dir in Directory.EnumerateDirectories(from))
            {
                var dest = Path.Combine(to, Path.GetFileName(dir));
                if (Directory.Exists(dest))
                    Directory.Delete(dest, recursive: true);
                ClientModsForm.CopyTree(dir, dest);
                copied++;
            }

            // Only top-level dlls are copied alongside the folders, and each overwrites its
            // counterpart; other loose files are left behind.
            foreach (var file in Directory.EnumerateFiles(from, "*.dll"))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
                copied++;
            }

            Status = $"Copied {copied} plugin item(s) into {to}. Restart Valheim. r2modman or Gale may still be how the player manages that folder.";
        }
        catch (Exception ex)
        {
            Status = $"Copied {copied} plugin item(s) into {to} before stopping: {ex.Message}";
        }
    }

    /// <summary>
    /// This returns true only for the server variant after Load has found an installed server;
    /// otherwise it sets the install hint and returns false.
    /// </summary>
    private bool ReadyServer()
    {
        if (!_client && _server is not null && ValheimInstaller.IsInstalled(_server))
            return true;
        Status = "Install the Valheim server first.";
        return false;
    }

    [RelayCommand]
    private void Remove()
    {
        if (_client || _server is null || !ValheimInstaller.IsInstalled(_server))
        {
            Status = "Install the Valheim server first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Selected))
        {
            Status = "Select a mod first.";
            return;
        }

        var name = Selected;
        // The dialog defaults to No, so dismissing it leaves the mod in place.
        if (!EditorDialogs.Confirm(null, $"Remove {name} from this server?", "Remove mod",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No))
            return;

        try
        {
            ValheimModFiles.RemoveInstalled(_server, name);
            // As in AddMissing, Load comes before the message, so "Removed" is what stays visible.
            Load();
            Status = $"Removed {name}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task InstallPack()
    {
        // A client instance, a missing Load or a running task returns silently; only a missing
        // install shows a message.
        if (_client || _server is null || Busy)
            return;
        if (!ValheimInstaller.IsInstalled(_server))
        {
            Status = "Install the Valheim server first.";
            return;
        }

        Busy = true;
        try
        {
            await ValheimModFiles.InstallPackAsync(_server, line => Status = line).ConfigureAwait(true);
            // After the pack installs, Load refreshes the list and replaces the last progress line
            // with its own hint.
            Load();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void AddPlugin()
    {
        if (_client || _server is null || !ValheimInstaller.IsInstalled(_server))
        {
            Status = "Install the Valheim server first.";
            return;
        }
        // A dll is accepted only once the pack is present.
        if (!ValheimModFiles.PackInstalled(_server))
        {
            Status = "Install BepInExPack Valheim first. Plugin dlls go in BepInEx\\plugins.";
            return;
        }

        var dialog = new OpenFileDialog { Filter = "Plugin dll (*.dll)|*.dll", Title = "Plugin dll" };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            ValheimModFiles.InstallPluginDll(_server, dialog.FileName);
            Load();
            Status = "Copied the plugin into BepInEx\\plugins. Start the server to load it.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenManager(string? url)
    {
        // A blank url is ignored.
        if (string.IsNullOrWhiteSpace(url))
            return;
        ModUi.OpenUrl(url);
    }

    [RelayCommand]
    private void OpenPlugins()
    {
        // Unlike the other guards, this one does not test _client.
        if (_server is null || !ValheimInstaller.IsInstalled(_server))
            return;
        var folder = ValheimModFiles.PluginsDir(_server);
        // The folder is created if absent so that the shell has something to open; it does nothing
        // if the folder already exists.
        Directory.CreateDirectory(folder);
        // UseShellExecute with a folder path opens it in the system file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = folder,
            UseShellExecute = true,
        });
    }
}
