/*
 * The Server address page: the port players join on and what the router has to forward, as the
 * current game's Connect says.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class AddressPage : Page
{
    public AddressPage() => InitializeComponent();

    public void Open()
    {
        var game = GameCatalog.Current;
        var connect = game.Connect();
        Heading.Text = "Server address: " + game.Name;
        Summary.Text = !connect.Installed ? "Install the server first. These are the ports it will use."
            : "Players join on port " + connect.JoinPort + "." + (connect.Forward ? " Forward these ports on the router to play from outside." : " No port forwarding is needed.");
        Detail.Text = connect.Detail;
        Ports.ItemsSource = connect.Ports;
    }
}
