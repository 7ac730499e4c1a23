/*
 * Describes a sidebar entry as an immutable GameScreen and supplies helpers to build a game's page
 * list and look one up by ScreenId. WithApp appends the shared entries after a game's own, Item is
 * a shorthand constructor, and Find scans a list for an id.
 */
using Wpf.Ui.Controls;

namespace DorroZo;

// One page in the sidebar - what a game is willing to let the user open. The modules -
// the install and the server setup and the mods - are the same code whatever the game,
// and the game decides which of them are here at all. Program's startup paths and
// MainWindow address one by ScreenId, so neither invents its own set to drift from this one.
public sealed class GameScreen
{
    public required ScreenId Id { get; init; }
    public required string Label { get; init; }
    public required SymbolRegular Icon { get; init; }
    public bool Footer { get; init; }                      // docked at the bottom, below the list

    // The screens this game's server can't run at all say so rather than vanishing: the
    // user should see what's there and what the game is missing.
    public bool Ready { get; init; } = true;

    // Whether the page needs a Steam login to work.
    public bool RequiresSteam { get; init; }
}

/// <summary>
/// Example: WithApp(install, mods) returns five entries in order, namely install, mods, Server
/// address, Theme and Settings. Only the last two are marked Footer, and the three shared entries
/// keep the default Ready of true.
/// </summary>
internal static class GameScreens
{
    // A game's own pages, then the ones every game shows: the server address, and the
    // theme and settings docked at the bottom.
    public static IReadOnlyList<GameScreen> WithApp(params GameScreen[] screens) =>
    [
        .. screens,
        Item(ScreenId.Address, "Server address", SymbolRegular.Link28),
        Item(ScreenId.Theme, "Theme", SymbolRegular.Color24, footer: true),
        Item(ScreenId.Settings, "Settings", SymbolRegular.Settings24, footer: true),
    ];

    /// <summary>
    /// ready defaults to true and steam to false, matching GameScreen's own defaults. Omitted
    /// arguments therefore give the same entry as an initializer that leaves those members unset.
    /// </summary>
    public static GameScreen Item(
        ScreenId id, string label, SymbolRegular icon, bool footer = false, bool ready = true,
        bool steam = false) =>
        new() { Id = id, Label = label, Icon = icon, Footer = footer, Ready = ready, RequiresSteam = steam };

    /// <summary>
    /// Returns the first match, so with a repeated ScreenId only the earlier entry is ever found.
    /// </summary>
    public static GameScreen? Find(IReadOnlyList<GameScreen> screens, ScreenId id)
    {
        foreach (var screen in screens)
        {
            if (screen.Id == id)
            {
                return screen;
            }
        }
        return null;                                       // this game doesn't offer the page
    }
}
