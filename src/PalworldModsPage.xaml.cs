/*
 * The Palworld mods list, server or client, bound to the view model the window made; Open reads
 * the mods from disk again. Find new mods asks the window for the finder.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class PalworldModsPage : Page
{
    public PalworldModsPage() => InitializeComponent();

    public void Open(PalworldModsViewModel mods)
    {
        DataContext = mods;
        mods.Load();
    }

    private void OnFind(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.ShowPalworldFind();
    }
}
