/*
 * Hosts the Arma 3 mod folders list; Open attaches the view model the window made.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class Arma3ModsPage : Page
{
    public Arma3ModsPage() => InitializeComponent();

    public void Open(Arma3ModsViewModel mods) => DataContext = mods;
}
