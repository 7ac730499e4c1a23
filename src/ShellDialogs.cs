/*
 * Shows the tool's modal dialogs and the prompts that run before its server and client actions.
 * Folder picking goes through PickFolder, which PromptForSteam, Uninstall, Import, LagFix and
 * InstallPzoClient each call when a path is unknown or has to be confirmed. PickConfig, PickColor,
 * PickGame and Retry build small windows in code, each returning a value only when its window
 * closes with a true DialogResult. Yes/no confirmations go through Yes, whose default answer is
 * No. The launcher answer is kept in AppSettings by RememberSteam, so the question is asked once
 * per machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace DorroZo;

internal static class ShellDialogs
{
    /// <summary>
    /// Returns the chosen folder path, or null when the user cancels.
    /// </summary>
    public static string? PickFolder(Window? owner, string title, string? current = null)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // The starting folder is set only when it exists, so a stale or blank path opens the
        // dialog at its own default location.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.InitialDirectory = current;
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Returns the full path of the chosen settings file, or null when there is none or the user
    /// cancels; okText labels the confirm button.
    /// </summary>
    public static string? PickConfig(Window? owner, string okText)
    {
        var all = ServerFiles.ListConfigs();
        var last = ServerFiles.ReadLastInstall();
        // The last install's settings file is offered only if it still exists on disk, so a
        // deleted install is not listed.
        string? chosen = last is not null && File.Exists(last.IniPath) ? last.IniPath : null;
        if (all.Count == 0 && chosen is null)
        {
            MessageBox.Show(owner, "There are no server settings yet.\r\n\r\n" +
                "Install the server, start it, set the admin password, then type quit. The game writes the settings on that first run.\r\n\r\n" +
                "Advanced:\r\n" + ServerFiles.ConfigDir,
                "Nothing to edit", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // Duplicates are removed ignoring case, so one file listed under two casings appears once.
        var paths = all.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // If the last install's file is missing from the listing it is put first. For example,
        // listing [a.ini, b.ini] plus a missing last file c.ini gives [c.ini, a.ini, b.ini], with
        // c.ini selected.
        if (chosen is not null && !paths.Any(path => path.Equals(chosen, StringComparison.OrdinalIgnoreCase)))
            paths.Insert(0, chosen);

        var list = new ListBox { MinHeight = 220, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var path in paths) list.Items.Add(path);
        var at = chosen is null ? -1 : paths.FindIndex(path => path.Equals(chosen, StringComparison.OrdinalIgnoreCase));
        // The list is never empty here: the early return covers no listing and no last file, so
        // index 0 is always a valid fallback.
        list.SelectedIndex = at >= 0 ? at : 0;

        var window = new Window
        {
            Title = "Which server?",
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Width = 720,
            Height = 480,
            MinWidth = 420,
            MinHeight = 280,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            ShowInTaskbar = false
        };

        var panel = new DockPanel { Margin = new Thickness(16) };
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 180, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 120, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
        ok.Click += (_, _) =>
        {
            // Nothing happens while no row is selected, so the window cannot close with a true
            // result and a null path.
            if (list.SelectedItem is null) return;
            window.DialogResult = true;
            window.Close();
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        // Buttons are docked to the bottom and the note to the top. The list is added last and
        // fills the space left between them.
        DockPanel.SetDock(buttons, Dock.Bottom);

        var note = new TextBlock
        {
            Text = "Advanced: " + ServerFiles.ConfigDir,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(note, Dock.Top);
        panel.Children.Add(buttons);
        panel.Children.Add(note);
        panel.Children.Add(list);
        window.Content = panel;

        // The path is read from the list after the window closes; Cancel or closing the window
        // gives null.
        return window.ShowDialog() == true ? list.SelectedItem?.ToString() : null;
    }

    /// The answer to whether this machine has Steam is remembered, and a wrong folder simply asks again.
    public static bool PromptForSteam(Window owner)
    {
        // A library file found on its own settles the question: it is saved as present and no
        // prompt is shown.
        if (WorkshopClient.LibraryFile() is not null) { RememberSteam(true); return true; }

        var settings = AppSettings.Load();
        // A stored "no" ends here without any prompt. Only finding the library file above can
        // bring the launcher back into use.
        if (settings.SteamOnThisPc == false) return false; // remembered: this machine has no Steam

        // The question is shown only while the answer is unknown. A stored "yes" goes straight to
        // the folder picker.
        if (settings.SteamOnThisPc != true)
        {
            var answer = MessageBox.Show(owner,
                "Does this computer have Steam installed?\n\n" +
                "A dedicated server usually does not. Solvirel can still install and run a server without it.\n\n" +
                "Client mods need Steam, so those stay hidden if you choose No.",
                "Steam", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // The answer is saved before acting on it, so a "no" also stops the question from
            // being asked again.
            RememberSteam(answer == MessageBoxResult.Yes);
            if (answer != MessageBoxResult.Yes) return false;
        }

        // Keeps asking until a folder resolves to a library file, the picker is cancelled, or
        // Retry is declined.
        while (true)
        {
            var chosen = PickFolder(owner, "Solvirel could not find Steam. Select the folder that contains steam.exe.");
            if (string.IsNullOrWhiteSpace(chosen)) return false;

            if (WorkshopClient.ResolveLibraryFile(chosen) is not null)
            {
                // Settings are loaded again rather than reusing the earlier copy, because
                // RememberSteam may have saved in between.
                var saved = AppSettings.Load();
                saved.SteamInstall = chosen;
                saved.Save();
                return true;
            }

            if (!Retry(owner, "That folder does not contain steamapps\\libraryfolders.vdf.\r\nPick the folder that contains steam.exe.", "Steam folder"))
                return false;
        }
    }

    /// <summary>
    /// Writes the settings only when the stored value differs, so repeat calls with the same answer
    /// do not save again.
    /// </summary>
    private static void RememberSteam(bool present)
    {
        var settings = AppSettings.Load();
        if (settings.SteamOnThisPc == present) return;
        settings.SteamOnThisPc = present;
        settings.Save();
    }

    /// <summary>
    /// Returns true only when the files were removed. beforeDelete runs just before deletion, after
    /// all three confirmations.
    /// </summary>
    public static bool Uninstall(Window owner, SetupState? state, Action? beforeDelete = null)
    {
        // With no state passed in, the last recorded install is used.
        state ??= ServerFiles.ReadLastInstall();
        // No record of an install here, but the user may be looking at one. Ask where it is
        // instead of saying "no".
        if (state is null || !ServerMaintenance.IsInstallFolder(state.InstallRoot))
        {
            var chosen = PickFolder(owner, "Choose the server folder that contains the steamcmd and server folders.");
            if (string.IsNullOrWhiteSpace(chosen)) return false;
            // If the chosen folder has no saved state, a bare state holding only the root is used,
            // so the later checks still have a folder to test.
            state = ServerInstaller.Load(chosen) ?? new SetupState { InstallRoot = chosen };
        }

        // The root is tested again as a full path, because a folder picked above has not been
        // checked yet.
        var root = Path.GetFullPath(state.InstallRoot);
        if (!ServerMaintenance.IsInstallFolder(root))
        {
            MessageBox.Show(owner,
                "That folder does not look like a Solvirel server install. Uninstall only removes a folder that contains " +
                "steamcmd\\steamcmd.exe or server\\StartServer64.bat.",
                "Uninstall stopped", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The world save path is built from the user profile and the server name, only to show it
        // in the first warning.
        var world = Path.Combine(profile, "Zomboid", "Saves", "Multiplayer", state.ServerName);

        // Three separate confirmations, each defaulting to No, must all be answered Yes. Any No or
        // closed box returns false and deletes nothing.
        if (!Yes(owner,
                "This will permanently delete the dedicated server files, its settings, and its world save.\r\n\r\n" +
                "Server files:\r\n" + root + "\r\n\r\n" +
                "Settings:\r\n" + ServerMaintenance.ConfigNote(state) + "\r\n\r\n" +
                "World save:\r\n" + world + "\r\n\r\n" +
                "Quit the server first. Continue to the next warning?",
                "Uninstall warning 1 of 3", MessageBoxImage.Warning))
            return false;

        if (!Yes(owner,
                "Players, claimed safehouses, map changes, and the downloaded server files will be gone.\r\n\r\n" +
                "This cannot be undone. Steam can download the server program again later, but it will not bring this world back.\r\n\r\n" +
                "Are you sure you want to delete " + state.ServerName + "?",
                "Uninstall warning 2 of 3",
                MessageBoxImage.Warning))
            return false;

        if (!Yes(owner, "Last warning. Delete the server now?", "Uninstall warning 3 of 3", MessageBoxImage.Error))
            return false;

        try
        {
            // beforeDelete runs inside the try, so an exception it throws is reported the same way
            // as a failed deletion.
            beforeDelete?.Invoke();
            ServerMaintenance.RemoveInstall(state);
            MessageBox.Show(owner, "The server files were removed.", "Uninstall finished", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner,
                "Some files could not be deleted. Close the server and try again.\r\n\r\n" + ex.Message,
                "Uninstall stopped", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public static void Backup(Window owner, SetupState state, bool running)
    {
        // A confirmation is needed only while the server is running; a stopped server is backed up
        // without asking.
        if (running && !Yes(owner,
                "The server is running. A copy made now can be incomplete.\r\n\r\n" +
                "Stop the server first for a safe backup, or copy anyway?",
                "Back up the world",
                MessageBoxImage.Warning)) return;

        try
        {
            // A false result means there is no world to copy. On success, copy holds the backup
            // location shown to the user.
            if (!ServerMaintenance.TryBackup(state, out var copy))
            {
                MessageBox.Show(owner,
                    "There is no world save yet. Start the server once and let it create the world, then back up.",
                    "Back up the world", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBox.Show(owner, "Backed up the world.\r\n\r\nAdvanced:\r\n" + copy,
                "Back up the world", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Could not back up", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns true when a server folder was imported and made the current server in the saved
    /// settings.
    /// </summary>
    public static bool Import(Window owner)
    {
        var folder = PickFolder(owner, "Pick the dedicated server folder (the one with StartServer64.bat), or the folder that contains it.");
        if (string.IsNullOrWhiteSpace(folder)) return false;

        try
        {
            // Any exception from the import, including a folder that cannot be read as a server,
            // is shown as a warning and returns false.
            var state = ServerFiles.ImportExisting(folder);
            var settings = AppSettings.Load();
            // The imported root and name are stored so the rest of the tool uses this server from
            // now on.
            settings.InstallRoot = state.InstallRoot;
            settings.ServerName = state.ServerName;
            settings.Save();
            MessageBox.Show(owner, "Added " + state.ServerName + " from\r\n" + state.ServerDir,
                "Server imported", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Could not import", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    public static void LagFix(Window owner)
    {
        // Checked first because, as the message says, the game rewrites options.ini when it exits,
        // which would undo the change.
        if (ClientTweaks.GameIsOpen())
        {
            MessageBox.Show(owner, "Close Project Zomboid first. The game overwrites options.ini when it exits.",
                "Client lag fix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var options = ClientTweaks.OptionsFile();
        var json = ClientTweaks.LocateClientJson();
        // A folder is asked for if either file is missing. AcceptFolder may update both paths
        // through ref.
        if (!File.Exists(options) || json is null)
        {
            var folder = PickFolder(owner, "Select the Project Zomboid game folder (ProjectZomboid64.json) or the Zomboid user folder (options.ini).");
            // On cancel, the lag fix still goes ahead while options.ini exists, even if the client
            // json was not found and stays null.
            if (!string.IsNullOrWhiteSpace(folder)) ClientTweaks.AcceptFolder(folder, ref options, ref json);
            else if (!File.Exists(options)) return;
        }

        if (!File.Exists(options))
        {
            MessageBox.Show(owner, "options.ini was not found. Pick the folder that contains it, usually Documents is not used: it is C:\\Users\\you\\Zomboid.",
                "Client lag fix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // ApplyFiles receives the json path, which may be null, and its result is turned into the
        // message shown.
        MessageBox.Show(owner, ClientTweaks.LagFixMessage(ClientTweaks.ApplyFiles(options, json)),
            "Client lag fix", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns the colour as "#RRGGBB", or null on cancel. A current value that cannot be parsed
    /// starts the sliders at white.
    /// </summary>
    public static string? PickColor(Window owner, string current, string? title = null)
    {
        Color color;
        try { color = (Color)ColorConverter.ConvertFromString(current); }
        catch { color = Colors.White; }

        var window = new Window
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Console color" : title,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        var preview = new Border { Height = 36, Margin = new Thickness(0, 12, 0, 12), CornerRadius = new CornerRadius(4) };
        var red = Slider(color.R);
        var green = Slider(color.G);
        var blue = Slider(color.B);
        // The preview repaints on every slider change and once at start, so it matches the
        // starting colour before any slider moves.
        void Paint() => preview.Background = new SolidColorBrush(Color.FromRgb((byte)red.Value, (byte)green.Value, (byte)blue.Value));
        red.ValueChanged += (_, _) => Paint();
        green.ValueChanged += (_, _) => Paint();
        blue.ValueChanged += (_, _) => Paint();
        Paint();

        string? chosen = null;
        var use = new Button { Content = "Use this color", IsDefault = true, MinWidth = 140, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 100, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
        use.Click += (_, _) =>
        {
            var value = Color.FromRgb((byte)red.Value, (byte)green.Value, (byte)blue.Value);
            // Each channel is written as two uppercase hex digits. For example, sliders at 255,
            // 128 and 0 give "#FF8000".
            chosen = "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2");
            window.DialogResult = true;
            window.Close();
        };

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(use);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Red" });
        panel.Children.Add(red);
        panel.Children.Add(new TextBlock { Text = "Green", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(green);
        panel.Children.Add(new TextBlock { Text = "Blue", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(blue);
        panel.Children.Add(preview);
        panel.Children.Add(buttons);
        window.Content = panel;
        return window.ShowDialog() == true ? chosen : null;
    }

    /// <summary>
    /// Installs the client add-on into the game folder and passes progress text to report. Errors
    /// are shown in a box and not thrown.
    /// </summary>
    public static async System.Threading.Tasks.Task InstallPzoClient(Window owner, Action<string> report)
    {
        if (ClientTweaks.GameIsOpen())
        {
            MessageBox.Show(owner, "Close Project Zomboid first. Setup changes the game's launch file.",
                "PZO client", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only a folder the user picks is checked for ProjectZomboid64.json; a folder found
        // automatically is used as it is.
        var game = GithubInstallersForm.FindGameFolder();
        if (game is null)
        {
            game = PickFolder(owner, "Pick the Project Zomboid game folder (the one with ProjectZomboid64.json).");
            if (string.IsNullOrWhiteSpace(game)) return;
            if (!File.Exists(Path.Combine(game, "ProjectZomboid64.json")))
            {
                MessageBox.Show(owner, "That folder does not contain ProjectZomboid64.json.",
                    "PZO client", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            var summary = await GithubInstallersForm.InstallClientFilesAsync(game, report);
            MessageBox.Show(owner, summary, "PZO client installed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The failure line is sent to report before the box appears, so the progress output
            // ends with the failure.
            report("Client install failed.");
            MessageBox.Show(owner, ex.Message, "Could not install PZO client", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// Asks which game the server is for; returns null when cancelled.
    internal static IGameProfile? PickGame(Window owner)
    {
        // Rows show each profile's Name, and the current game is preselected.
        var list = new ListBox { MinHeight = 180, Margin = new Thickness(0, 8, 0, 0), DisplayMemberPath = "Name" };
        foreach (var profile in GameCatalog.All) list.Items.Add(profile);
        list.SelectedItem = GameCatalog.Current;

        var window = new Window
        {
            Title = "Which game?",
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        IGameProfile? chosen = null;
        var ok = new Button { Content = "Continue", IsDefault = true, MinWidth = 140, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 8, 12, 8) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 120, Padding = new Thickness(12, 8, 12, 8) };
        ok.Click += (_, _) =>
        {
            if (list.SelectedItem is not IGameProfile profile) return;
            chosen = profile;
            window.DialogResult = true;
            window.Close();
        };
        // A double-click confirms the same way as Continue. With no profile selected, nothing
        // happens.
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not IGameProfile profile) return;
            chosen = profile;
            window.DialogResult = true;
            window.Close();
        };

        var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose the game for this server. Install, settings, mods, and the console follow that game.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(list);
        panel.Children.Add(buttons);
        window.Content = panel;

        return window.ShowDialog() == true ? chosen : null;
    }

    /// <summary>
    /// A slider from 0 to 255 that snaps to whole steps, so the byte casts in PickColor always get
    /// integer channel values.
    /// </summary>
    private static Slider Slider(byte value) => new()
    {
        Minimum = 0,
        Maximum = 255,
        Value = value,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// No is the default button, so pressing Enter declines; only an explicit Yes returns true.
    /// </summary>
    private static bool Yes(Window owner, string text, string title, MessageBoxImage image) =>
        MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, image, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// A plain yes/no box cannot re-open its own picker, so this one adds a Retry button.
    private static bool Retry(Window owner, string text, string title)
    {
        var window = new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        var again = false;
        var retry = new Button { Content = "Retry", IsDefault = true, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 8, 12, 8) };
        var exit = new Button { Content = "Cancel", IsCancel = true, MinWidth = 120, Padding = new Thickness(12, 8, 12, 8) };
        // Retry closes the window without setting DialogResult, so the answer is carried in again.
        // Cancel, or closing the window, leaves it false.
        retry.Click += (_, _) => { again = true; window.Close(); };

        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(retry);
        buttons.Children.Add(exit);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(buttons);
        window.Content = panel;
        window.ShowDialog();
        return again;
    }
}
