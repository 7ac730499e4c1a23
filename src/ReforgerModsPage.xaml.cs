/*
 * Hosts the mod list view; Open attaches a view model created elsewhere as its DataContext.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class ReforgerModsPage : Page
{
    public ReforgerModsPage() => this.InitializeComponent();

    public void Open(ReforgerModsViewModel mods)
    {
        this.DataContext = mods;
    }
}
