/*
 * Turns a game profile into its sidebar entries and routes a chosen entry to the code that opens
 * it. For yields a fixed sequence of features, with the game's extra screens slotted in after
 * client mods. Navigation keeps every feature whose Item returns an entry, and Find returns the
 * first feature that has the requested id and is also offered. Built-in features are stateless
 * singletons, while each extra screen is wrapped in a new ExtraFeature on every enumeration.
 */
using Wpf.Ui.Controls;

namespace DorroZo;

// Pages are opened through the features that decide whether they exist for a game.
internal interface IGameFeature
{
    ScreenId Id { get; }
    /// <summary>
    /// Returning null leaves the page out entirely, whereas a non-null entry with Ready false is
    /// still listed.
    /// </summary>
    GameScreen? Item(IGameProfile game);
    void Open(MainWindow window, IGameProfile game);
}

internal static class GameFeatures
{
    /// <summary>
    /// The result keeps For's order; Footer is carried on each entry but isn't used to reorder it
    /// here.
    /// </summary>
    public static IReadOnlyList<GameScreen> Navigation(IGameProfile game)
    {
        var items = new List<GameScreen>();
        foreach (var feature in For(game))
        {
            var item = feature.Item(game);
            if (item is not null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>
    /// Checking Item as well as Id means an omitted page can't be opened. For example, when
    /// HasClientMods is false, Find(game, ScreenId.ClientMods) returns null even though
    /// ClientModsFeature has that id. The entry Item builds is used only for this test and then
    /// discarded.
    /// </summary>
    public static IGameFeature? Find(IGameProfile game, ScreenId id)
    {
        foreach (var feature in For(game))
        {
            if (feature.Id == id && feature.Item(game) is not null)
            {
                return feature;
            }
        }
        return null;
    }

    /// <summary>
    /// The sidebar follows this order: Home, Install, Uninstall, Server settings, Mods, Client
    /// mods, any extras, Commands, Server address, the hardware and feedback entries, then Theme
    /// and Settings. As an iterator, it runs from the top on each enumeration.
    /// </summary>
    private static IEnumerable<IGameFeature> For(IGameProfile game)
    {
        yield return HomeFeature.Instance;
        yield return InstallFeature.Instance;
        yield return UninstallFeature.Instance;
        yield return ServerSettingsFeature.Instance;
        yield return ModsFeature.Instance;
        yield return ClientModsFeature.Instance;
        // Only games that also implement IOptionalScreens add extras; a plain IGameProfile
        // contributes none.
        if (game is IOptionalScreens optional)
        {
            foreach (var screen in optional.Extra)
            {
                yield return new ExtraFeature(screen);
            }
        }
        yield return CommandsFeature.Instance;
        yield return AddressFeature.Instance;
        yield return HardwareFeature.Instance;
        yield return FeedbackFeature.Instance;
        yield return ThemeFeature.Instance;
        yield return AppSettingsFeature.Instance;
    }

    /// <summary>
    /// Readiness comes from the game for each id, so a profile's ScreenReady override can grey out
    /// a standard page. For example, ScreenReady(Mods) returning false yields a Mods entry with
    /// Ready false that is still listed.
    /// </summary>
    private static GameScreen Standard(
        IGameProfile game, ScreenId id, string label, SymbolRegular icon,
        bool footer = false, bool steam = false) =>
        GameScreens.Item(id, label, icon, footer, game.ScreenReady(id), steam);

    private sealed class HomeFeature : IGameFeature
    {
        public static HomeFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Home;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Home", SymbolRegular.Home24);
        public void Open(MainWindow window, IGameProfile game) => window.ShowHome();
    }

    private sealed class InstallFeature : IGameFeature
    {
        public static InstallFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Install;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Install", SymbolRegular.Cloud32);
        /// <summary>
        /// Install has no page of its own; the profile's BeginInstall does the work.
        /// </summary>
        public void Open(MainWindow window, IGameProfile game) => game.BeginInstall(window);
    }

    private sealed class UninstallFeature : IGameFeature
    {
        public static UninstallFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Uninstall;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Uninstall", SymbolRegular.Delete24);
        public void Open(MainWindow window, IGameProfile game) => window.ShowUninstall();
    }

    private sealed class ServerSettingsFeature : IGameFeature
    {
        public static ServerSettingsFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.ServerSettings;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Server settings", SymbolRegular.Settings24);
        public void Open(MainWindow window, IGameProfile game) =>
            game.OpenServerSettings(window);
    }

    private sealed class ModsFeature : IGameFeature
    {
        public static ModsFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Mods;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Mods", SymbolRegular.PuzzlePiece24);
        public void Open(MainWindow window, IGameProfile game) => game.OpenMods(window, false);
    }

    private sealed class ClientModsFeature : IGameFeature
    {
        public static ClientModsFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.ClientMods;
        /// <summary>
        /// Returning null removes the entry from both Navigation and Find, unlike ScreenReady
        /// false, which only marks it not ready.
        /// </summary>
        public GameScreen? Item(IGameProfile game)
        {
            if (!game.HasClientMods)
            {
                return null;
            }
            return Standard(
                game, Id, "Client mods", SymbolRegular.Desktop24, steam: game.ClientModsRequireSteam);
        }
        public void Open(MainWindow window, IGameProfile game) => game.OpenMods(window, true);
    }

    private sealed class CommandsFeature : IGameFeature
    {
        public static CommandsFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Commands;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Commands", SymbolRegular.Code24);
        public void Open(MainWindow window, IGameProfile game)
        {
            // The command list is prepared before the view is switched to; swapping these calls
            // would show the view before its list is prepared.
            game.Home.PrepareCommandList();
            window.ShowCommands();
        }
    }

    private sealed class AddressFeature : IGameFeature
    {
        public static AddressFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Address;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Server address", SymbolRegular.Link28);
        public void Open(MainWindow window, IGameProfile game) => window.ShowAddress();
    }

    private sealed class HardwareFeature : IGameFeature
    {
        public static HardwareFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Hardware;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Need better hardware?", (SymbolRegular)63248);
        public void Open(MainWindow window, IGameProfile game) => window.ShowHardware();
    }

    private sealed class FeedbackFeature : IGameFeature
    {
        public static FeedbackFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Feedback;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Find a bug? Want a feature?", SymbolRegular.Star44);
        public void Open(MainWindow window, IGameProfile game) => window.ShowFeedback();
    }

    private sealed class ThemeFeature : IGameFeature
    {
        public static ThemeFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Theme;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Theme", SymbolRegular.Color24, footer: true);
        public void Open(MainWindow window, IGameProfile game)
        {
            // MarkNav follows with this feature's own id, keeping the marked sidebar entry in step
            // with the page just shown.
            window.ShowPage(typeof(ThemePage));
            window.MarkNav(ScreenId.Theme);
        }
    }

    private sealed class AppSettingsFeature : IGameFeature
    {
        public static AppSettingsFeature Instance { get; } = new();
        public ScreenId Id => ScreenId.Settings;
        public GameScreen Item(IGameProfile game) =>
            Standard(game, Id, "Settings", SymbolRegular.Settings24, footer: true);
        public void Open(MainWindow window, IGameProfile game)
        {
            window.ShowPage(typeof(SettingsPage));
            window.MarkNav(ScreenId.Settings);
        }
    }

    private sealed class ExtraFeature : IGameFeature
    {
        /// <summary>
        /// The game's own entry. Item copies every field except Ready, which it replaces with the
        /// game's current ScreenReady answer, so any Ready value set on the extra itself is
        /// ignored.
        /// </summary>
        private readonly GameScreen _screen;
        public ExtraFeature(GameScreen screen) => _screen = screen;
        public ScreenId Id => _screen.Id;
        public GameScreen Item(IGameProfile game) =>
            GameScreens.Item(
                _screen.Id, _screen.Label, _screen.Icon, _screen.Footer,
                game.ScreenReady(_screen.Id), _screen.RequiresSteam);
        /// <summary>
        /// The cast holds because For creates ExtraFeature only inside its IOptionalScreens check.
        /// </summary>
        public void Open(MainWindow window, IGameProfile game) =>
            ((IOptionalScreens)game).Open(Id, window);
    }
}
