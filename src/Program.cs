using System.Windows;

namespace DorroZo;

/// <summary>Starts the program: restores the saved game, applies its look and shows the main window.</summary>
public class Program : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        GameCatalog.Use(GameCatalog.Resolve(AppSettings.Load().GameId), false);
        var app = new Program();
        app.Run(new MainWindow());
    }
}
