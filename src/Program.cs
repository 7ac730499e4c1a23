using System.Windows;

namespace DorroZo;

/// <summary>
/// Starts the program: a --prove-* run ends there; otherwise it restores the saved game, hooks the
/// font scale, applies the saved theme and shows the main window; a command's refusal is shown.
/// </summary>
public class Program : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (ValheimProve.TryRun(args) || PalworldProve.TryRun(args) || ReforgerProve.TryRun(args) || Arma3Prove.TryRun(args)) return;
        GameCatalog.Use(GameCatalog.Resolve(AppSettings.Load().GameId), false);
        var app = new Program();
        // A command that refuses throws a message meant for the user: show it and keep running.
        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, App.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        };
        UiFont.Install();
        AppTheme.ApplySaved();
        app.Run(new MainWindow());
    }
}
