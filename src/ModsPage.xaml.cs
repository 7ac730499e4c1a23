/*
 * The server's Workshop mods, bound to the ModsViewModel given in Open. The finder, client mods
 * and installers buttons ask the window to switch screens.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class ModsPage : Page
{
    public ModsPage() => InitializeComponent();

    /// <summary>Binds the list; with restore it is read again from the server's ini.</summary>
    public async void Open(ModsViewModel mods, bool restore = true)
    {
        DataContext = mods;
        if (restore) await mods.LoadAsync();
    }

    private void OnFind(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.ShowFindMods();
    }

    private void OnClientMods(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.ShowClientMods();
    }

    private void OnInstallers(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window && DataContext is ModsViewModel mods) window.ShowInstallers(mods.InstallerDirectory() ?? "");
    }
}
