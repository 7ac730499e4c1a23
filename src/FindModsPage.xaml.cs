/*
 * The Workshop finder, bound to the FindModsViewModel given in Open; the popular list loads once
 * when the page first shows, the selected item's Workshop page shows in the browser beside it, and
 * Back returns the window to the list it came from.
 */
using System.ComponentModel;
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

    public void Open(FindModsViewModel find)
    {
        DataContext = find;
        find.PropertyChanged += OnFindChanged;
    }

    /// <summary>A cleared selection keeps the page that is showing.</summary>
    private void OnFindChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FindModsViewModel.PageUri) && sender is FindModsViewModel { PageUri: { } page })
            PageView.Navigate(page);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.BackFromFind();
    }
}
