/*
 * The Theme page: the theme choices by group, the pane colour of the selected game and the maker
 * of custom themes, all from a ThemeViewModel of its own.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class ThemePage : Page
{
    public ThemePage()
    {
        InitializeComponent();
        DataContext = new ThemeViewModel();
    }
}
