/*
 * Holds the fixed list of game profiles and the one in effect. Resolve turns a saved id back into
 * a profile, and Use makes a profile current and can also write its id to the app settings.
 * Current starts as the first entry of All, which is also Resolve's fallback, so the default and
 * the fallback stay the same game.
 */
namespace DorroZo;

// The game registry - every game implements IGameProfile and is listed here; the first
// is the default.
internal static class GameCatalog
{
    // Catalog keys - the game Id a selection is saved under.
    public const string ProjectZomboidId = "project-zomboid";
    public const string PalworldId = "palworld";
    public const string ValheimId = "valheim";
    public const string Arma3Id = "arma3";
    public const string ReforgerId = "arma-reforger";

    /// <summary>
    /// Order matters: index 0 is both the startup value of Current and the game an unknown id
    /// resolves to.
    /// </summary>
    public static IReadOnlyList<IGameProfile> All { get; } =
    [
        ProjectZomboidProfile.Instance,
        PalworldProfile.Instance,
        ValheimProfile.Instance,
        Arma3Profile.Instance,
        ReforgerProfile.Instance,
        .. WorkshopCatalog.Profiles,
    ];

    // The game in effect. Defaults to Project Zomboid; Program starts the saved one.
    public static IGameProfile Current { get; private set; } = All[0];

    // By id, falling back to the first game - a stale setting can't strand the app.
    public static IGameProfile Resolve(string id)
    {
        // A linear scan using ordinal, case-sensitive equality, so a null or unknown id matches
        // nothing and falls through, and with duplicate ids the earlier entry wins.
        foreach (var game in All)
        {
            if (game.Id == id)
            {
                return game;
            }
        }
        return All[0];
    }

    // Switches the game in effect. Persist it only on an explicit pick, and only when the
    // saved choice differs.
    public static void Use(IGameProfile game, bool persist)
    {
        // Current changes first and unconditionally, so a call with persist false still switches
        // the game.
        Current = game;
        if (!persist)
        {
            return;
        }
        var settings = AppSettings.Load();
        // Picking the game that is already saved writes nothing.
        if (settings.GameId == game.Id)
        {
            return;
        }
        settings.GameId = game.Id;
        settings.Save();
    }
}
