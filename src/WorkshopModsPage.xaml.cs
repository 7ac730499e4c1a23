/*
 * Code-behind that builds the Workshop mods page and binds it to the view model passed to Open.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class WorkshopModsPage : Page
{
    public WorkshopModsPage() => InitializeComponent();

    internal void Open(WorkshopModsViewModel model) => DataContext = model;
}
