/*
 * The Arma 3 server settings form; it makes its own Arma3SettingsViewModel and reads the files
 * again each time it is shown.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class Arma3SettingsPage : Page
{
    public Arma3SettingsPage()
    {
        InitializeComponent();
        var model = new Arma3SettingsViewModel();
        DataContext = model;
        Loaded += (_, _) => model.Load();
    }
}
