/*
 * The game client's mods, bound to the ClientModsViewModel given in Open, which is read again on
 * each open. Find mods asks the window for the client finder.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class ClientModsPage : Page
{
    public ClientModsPage() => InitializeComponent();

    public void Open(ClientModsViewModel client)
    {
        DataContext = client;
        client.Reload();
    }

    private void OnFind(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.ShowClientFind();
    }
}
