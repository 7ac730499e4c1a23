/*
 * The Uninstall page: runs the current game's own uninstall from its home screen, which stops the
 * server and asks before it deletes the install. Arma Reforger and the Workshop games have no such
 * command, so the page stops their server, asks, and calls their installer's Remove itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class UninstallPage : Page
{
    public UninstallPage() => InitializeComponent();

    public void Open()
    {
        var game = GameCatalog.Current;
        ICommand? command = game.Home switch
        {
            HomeViewModel home => home.UninstallServerCommand,
            PalworldHomeViewModel home => home.UninstallServerCommand,
            ValheimHomeViewModel home => home.UninstallServerCommand,
            ReforgerHomeViewModel home => Removal(game.Name, home.ShutdownProcess, home.Load,
                () => ReforgerInstaller.Remove(home.SelectedServer?.Server ?? ReforgerInstaller.Load())),
            WorkshopHomeViewModel home when game is WorkshopProfile workshop => Removal(game.Name, home.ShutdownProcess, home.Load,
                () => WorkshopFiles.Remove(workshop.Spec, home.SelectedServer?.Server ?? WorkshopFiles.Load(workshop.Spec))),
            _ => null
        };
        Heading.Text = "Uninstall " + game.Name;
        Note.Text = command == null
            ? "This game has no uninstall step. Stop the server, then delete its install folder."
            : game.ServerInstalled ? "Removes the server files. You are asked before anything is deleted." : "No server is installed.";
        Remove.Command = command;
        Remove.IsEnabled = command != null && game.ServerInstalled;
    }

    /// <summary>Asks, stops the server, removes the install and reloads the home; No keeps the files.</summary>
    private RelayCommand Removal(string name, Action stop, Action reload, Action remove) => new(() =>
    {
        if (MessageBox.Show(Window.GetWindow(this), "Remove this " + name + " server from the PC?", "Uninstall",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        stop();
        try
        {
            remove();
        }
        catch (Exception error)
        {
            MessageBox.Show(Window.GetWindow(this), error.Message, "Could not uninstall", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        reload();
        Open();
    });
}
