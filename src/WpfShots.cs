/*
 * Drives the main window through each page and preview state and saves a PNG of it at 960×640 and
 * 1680×1000, plus enlarged-text home shots, into the given folder. Run wraps the whole sequence,
 * so any failure is written to error.txt and the window is closed. CaptureAll sets each state
 * through the window's Show methods or preview seeders, then waits through Go or Settle for
 * navigation and layout to finish. Capture then resizes the window and renders it, and the window
 * is closed once the last shot is saved.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace DorroZo;

internal static class WpfShots
{
    public static void Run(MainWindow window, string folder)
    {
        Directory.CreateDirectory(folder);
        try { CaptureAll(window, folder); }
        catch (Exception failure) { File.WriteAllText(Path.Combine(folder, "error.txt"), failure.ToString()); window.Close(); }
    }

    private static void CaptureAll(MainWindow window, string folder)
    {
        window.WindowState = WindowState.Normal;
        // The backdrop is switched off and the app background brush is painted directly, so each
        // rendered bitmap has a solid background.
        window.WindowBackdropType = WindowBackdropType.None;
        if (window.TryFindResource("ApplicationBackgroundBrush") is Brush background)
            window.Background = background;

        window.Home.SeedPreview();
        // Only this first navigation waits on the Navigated event through Go; later page changes
        // use ShowPage followed by Settle.
        Go(window, typeof(HomePage));
        Capture(window, folder, "home-small", 960, 640);
        Capture(window, folder, "home-large", 1680, 1000);

        window.Home.SeedUptimePreview();
        Capture(window, folder, "home-uptime-large", 1680, 1000);

        // Two larger text sizes the layout has to survive.
        window.FontSize = 22;
        // Reseeding after the uptime preview returns the home page to its plain preview state for
        // the larger-text shots.
        window.Home.SeedPreview();
        Capture(window, folder, "home-small-150", 960, 640);
        window.FontSize = 28;
        Capture(window, folder, "home-small-200", 960, 640);
        // Clearing the local value, rather than setting a size, lets every later shot use the
        // inherited font size again.
        window.ClearValue(System.Windows.Controls.Control.FontSizeProperty);

        Go(window, typeof(SettingsPage));
        Capture(window, folder, "settings-small", 960, 640);
        Capture(window, folder, "settings-large", 1680, 1000);

        // A null result skips the editor, mods, find-mods and spawns shots, since each of them
        // needs an ini path.
        string? iniName = SampleIni();
        if (iniName is not null)
        {
            window.ShowEditor(iniName);
            Settle(window);
            Capture(window, folder, "editor-quick-small", 960, 640);
            Capture(window, folder, "editor-quick-large", 1680, 1000);

            window.ShowEditor(iniName, "Zombies");
            if (window.Editor?.DataContext is EditorViewModel editor)
            {
                // Grouping is turned on and the first group is expanded before Settle, so the
                // Zombies shot shows one category open.
                editor.GroupByCategory = true;
                if (editor.Groups.Count > 0) editor.Groups[0].IsExpanded = true;
            }
            Settle(window);
            Capture(window, folder, "editor-zombies-small", 960, 640);
            Capture(window, folder, "editor-zombies-large", 1680, 1000);

            window.ShowMods(iniName);
            Settle(window);
            Capture(window, folder, "mods-small", 960, 640);
            Capture(window, folder, "mods-large", 1680, 1000);
            window.ShowFindMods();
            Settle(window);
            Capture(window, folder, "find-small", 960, 640);
            Capture(window, folder, "find-large", 1680, 1000);
        }

        window.ShowClientMods();
        Settle(window);
        Capture(window, folder, "client-small", 960, 640);
        Capture(window, folder, "client-large", 1680, 1000);

        window.ShowInstallers();
        Settle(window);
        Capture(window, folder, "installers-small", 960, 640);
        Capture(window, folder, "installers-large", 1680, 1000);

        if (iniName is not null)
        {
            window.ShowSpawns(iniName);
            Settle(window);
            Capture(window, folder, "spawns-small", 960, 640);
            Capture(window, folder, "spawns-large", 1680, 1000);
        }

        window.ShowCommands();
        Settle(window);
        Capture(window, folder, "commands-small", 960, 640);
        Capture(window, folder, "commands-large", 1680, 1000);

        window.ShowSetup();
        Settle(window);
        Capture(window, folder, "setup-welcome-small", 960, 640);
        Capture(window, folder, "setup-welcome-large", 1680, 1000);
        window.Setup?.Preview(1);
        Settle(window);
        Capture(window, folder, "setup-folder-small", 960, 640);
        Capture(window, folder, "setup-folder-large", 1680, 1000);
        window.Setup?.Preview(2);
        Settle(window);
        Capture(window, folder, "setup-settings-small", 960, 640);
        Capture(window, folder, "setup-settings-large", 1680, 1000);
        window.Setup?.PreviewProgress();
        Settle(window);
        Capture(window, folder, "setup-progress-small", 960, 640);
        Capture(window, folder, "setup-progress-large", 1680, 1000);

        // The appearance page and the restyled home shots.
        window.ShowPage(typeof(ThemePage));
        Settle(window);
        Capture(window, folder, "theme-small", 960, 640);
        Capture(window, folder, "theme-large", 1680, 1000);

        // Each theme preview is followed by Settle before navigating, and both the home and theme
        // pages are reshot under it.
        AppTheme.Preview("flame", window);
        Settle(window);
        window.ShowPage(typeof(HomePage));
        Settle(window);
        Capture(window, folder, "flame-home-small", 960, 640);
        Capture(window, folder, "flame-home-large", 1680, 1000);
        window.ShowPage(typeof(ThemePage));
        Settle(window);
        Capture(window, folder, "flame-theme-small", 960, 640);
        Capture(window, folder, "flame-theme-large", 1680, 1000);

        AppTheme.Preview("zomboid", window);
        Settle(window);
        window.ShowPage(typeof(HomePage));
        Settle(window);
        Capture(window, folder, "zomboid-home-small", 960, 640);
        Capture(window, folder, "zomboid-home-large", 1680, 1000);
        window.ShowPage(typeof(ThemePage));
        Settle(window);
        Capture(window, folder, "zomboid-theme-small", 960, 640);
        Capture(window, folder, "zomboid-theme-large", 1680, 1000);

        window.Close();
    }

    // Any server's ini will do; when none exists yet, fall back to one kept in the import backups.
    private static string? SampleIni()
    {
        // Only Project Zomboid servers whose ini file exists on disk are considered; the backup
        // folder is then searched recursively.
        string? installed = ServerFiles.ListInstalled().FirstOrDefault(item => File.Exists(item.State.IniPath))?.State.IniPath;
        if (installed is not null) return installed;
        string backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "import-backups");
        return Directory.Exists(backups)
            ? Directory.EnumerateFiles(backups, "*.ini", SearchOption.AllDirectories).FirstOrDefault()
            : null;
    }

    private static void Go(MainWindow window, Type page)
    {
        // Runs a nested dispatcher loop until the page reports Navigated or two seconds pass,
        // whichever comes first; the handler removes itself so it acts once.
        DispatcherFrame frame = new();
        TypedEventHandler<NavigationView, NavigatedEventArgs>? arrived = null;
        arrived = (_, _) => { window.RootNavigation.Navigated -= arrived; frame.Continue = false; };
        window.RootNavigation.Navigated += arrived;
        window.ShowPage(page);
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
        // Stopping the timer here keeps it from ticking later if navigation ended the loop first.
        timer.Stop();
        window.UpdateLayout();
    }

    private static void Settle(MainWindow window)
    {
        window.UpdateLayout();
        DispatcherFrame frame = new();
        // A callback queued at ApplicationIdle runs only after work of higher priority, including
        // pending layout and rendering, so the nested loop ends once the window has caught up.
        window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
        window.UpdateLayout();
    }

    private static void Capture(MainWindow window, string folder, string name, double width, double height)
    {
        // Width and Height are device-independent units, and leaving any maximized state first
        // lets the new size take effect.
        window.WindowState = WindowState.Normal;
        window.Width = width;
        window.Height = height;
        window.UpdateLayout();
        window.UpdateLayout();

        var dpi = VisualTreeHelper.GetDpi(window);
        // Pixel size is the window size times the DPI scale, truncated and kept at least 1; at
        // 150% scaling, 960 by 640 becomes 1440 by 960 pixels.
        int pixelWidth = Math.Max(1, (int)(window.ActualWidth * dpi.DpiScaleX));
        int pixelHeight = Math.Max(1, (int)(window.ActualHeight * dpi.DpiScaleY));
        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(stream);
    }
}
