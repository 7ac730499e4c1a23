/*
 * Hosts the settings editor: the constructor attaches a new view model, and when the page loads,
 * that model reads the file and builds its rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

/// <summary>The Palworld settings editor.</summary>
public partial class PalworldSettingsPage : Page
{
    public PalworldSettingsPage()
    {
        InitializeComponent();
        DataContext = new PalworldSettingsViewModel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PalworldSettingsViewModel viewModel)
        {
            viewModel.Load();
        }
    }
}
