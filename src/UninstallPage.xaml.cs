/*
 * The Uninstall page: runs the current game's own uninstall from its home screen, which stops the
 * server and asks before it deletes the install.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class UninstallPage : Page
{
    public UninstallPage() => InitializeComponent();

    public void Open()
    {
        var game = GameCatalog.Current;
        var command = game.Home switch
        {
            HomeViewModel home => home.UninstallServerCommand,
            PalworldHomeViewModel home => home.UninstallServerCommand,
            ValheimHomeViewModel home => home.UninstallServerCommand,
            _ => null
        };
        Heading.Text = "Uninstall " + game.Name;
        Note.Text = command == null
            ? "This game has no uninstall step. Stop the server, then delete its install folder."
            : game.ServerInstalled ? "Removes the server files. You are asked before anything is deleted." : "No server is installed.";
        Remove.Command = command;
        Remove.IsEnabled = command != null && game.ServerInstalled;
    }
}
