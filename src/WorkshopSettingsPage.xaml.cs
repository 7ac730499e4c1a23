/*
 * Code-behind that builds the Workshop settings page and binds it to the view model passed to
 * Open.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class WorkshopSettingsPage : Page
{
    public WorkshopSettingsPage() => InitializeComponent();

    internal void Open(WorkshopSettingsViewModel model) => DataContext = model;
}
