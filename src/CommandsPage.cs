/*
 * CommandsPage binds to the CommandsViewModel given in Open. A double-click runs that model's
 * UseLineCommand, and unloading the page calls Remember on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorroZo;

/// <summary>
/// commandspage.xaml. The command reference; double-clicking a command runs the view model's UseLine command, and leaving the page lets the view model remember its state.
/// </summary>
public partial class CommandsPage : Page
{
    public CommandsPage() => InitializeComponent();

    public void Open(CommandsViewModel commands)
    {
        DataContext = commands;
        // The handler holds the model passed in, and each call to Open adds one more handler.
        Unloaded += delegate { commands.Remember(); };
    }

    // Each group has its own list; the command picked in any of them becomes the model's selection.
    void OnCommandPicked(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: ConsoleCommand picked } && DataContext is CommandsViewModel commands)
        {
            commands.Selected = picked;
        }
    }

    void OnCommandDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks before Open has set a CommandsViewModel do nothing.
        if (DataContext is CommandsViewModel commands)
        {
            commands.UseLineCommand.Execute(null);
        }
    }
}
