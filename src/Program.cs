using System.Windows;

namespace DorroZo;

/// <summary>
/// Starts the program: a --prove-* run ends there; otherwise it restores the saved game, hooks the
/// font scale, applies the saved theme and shows the main window.
/// </summary>
public class Program : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (ValheimProve.TryRun(args) || PalworldProve.TryRun(args) || ReforgerProve.TryRun(args) || Arma3Prove.TryRun(args)) return;
        GameCatalog.Use(GameCatalog.Resolve(AppSettings.Load().GameId), false);
        var app = new Program();
        UiFont.Install();
        AppTheme.ApplySaved();
        app.Run(new MainWindow());
    }
}
