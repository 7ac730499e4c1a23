/*
 * The PZO installers, bound to the InstallersViewModel given in Open.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class InstallersPage : Page
{
    public InstallersPage() => InitializeComponent();

    public void Open(InstallersViewModel installers) => DataContext = installers;
}
