/*
 * The Workshop finder, bound to the FindModsViewModel given in Open; the popular list loads once
 * when the page first shows, and Back returns the window to the list it came from.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class FindModsPage : Page
{
    private bool _started;

    public FindModsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (_started || DataContext is not FindModsViewModel find) return;
            _started = true;
            await find.LoadPopularAsync();
        };
    }

    public void Open(FindModsViewModel find) => DataContext = find;

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.BackFromFind();
    }
}
