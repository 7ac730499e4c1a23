/*
 * Code-behind that builds the Workshop setup page and binds it to the view model passed to Open.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class WorkshopSetupPage : Page
{
    public WorkshopSetupPage() => InitializeComponent();

    internal void Open(WorkshopSetupViewModel model) => DataContext = model;
}
