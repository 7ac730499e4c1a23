/*
 * Shown for a sidebar screen that the current game cannot run yet: it names the screen and why.
 */
using System.Windows.Controls;

namespace DorroZo;

public partial class PendingPage : Page
{
    public PendingPage() => InitializeComponent();

    internal void Open(IGameProfile game, GameScreen screen)
    {
        Heading.Text = screen.Label;
        Note.Text = screen.RequiresSteam
            ? screen.Label + " needs a Steam login for " + game.Name + "."
            : screen.Label + " is not available for " + game.Name + " yet.";
    }
}
