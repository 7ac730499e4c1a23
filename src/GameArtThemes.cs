/*
 * Supplies game artwork to the WPF interface. IconFile turns a game id into a path relative to the
 * application's Themes resources, and Icon loads that path as a frozen bitmap, returning null when
 * loading fails. All lists the game background themes, each built with ThemeSpec.Art and tagged
 * "game". Icon depends on IconFile for its path, so adding an icon needs a resource at the mapped
 * path and, when its file name differs from the id, a case in IconFile. Icons live under icons/
 * and backgrounds under games/, and the two use separate id sets that nothing here ties together.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorroZo;

/// <summary>
/// Static and stateless apart from the All list, which is created once on first use of the class.
/// </summary>
internal static class GameArtThemes
{
    /// <summary>
    /// Five ids map to file names that differ from the id, for example "arma-reforger" to
    /// "icons/reforger.jpg". Any other id falls through to "icons/" + id + ".jpg", so "rust"
    /// becomes "icons/rust.jpg" whether or not that resource exists. An id with no file is only
    /// discovered when Icon tries to load it.
    /// </summary>
    public static string? IconFile(string gameId) => gameId switch
    {
        "project-zomboid" => "icons/zomboid.jpg",
        "palworld" => "icons/palworld.jpg",
        "valheim" => "icons/valheim.jpg",
        "arma3" => "icons/arma3.jpg",
        "arma-reforger" => "icons/reforger.jpg",
        _ => "icons/" + gameId + ".jpg",
    };

    /// <summary>
    /// Returns a ready-to-display image or null. Callers must handle null both for an unknown path
    /// and for a resource that fails to load or decode.
    /// </summary>
    public static ImageSource? Icon(string gameId)
    {
        var file = IconFile(gameId);
        if (file is null) return null;
        // The bare catch turns any failure during creation or decoding into a null result, so a
        // missing icon never throws to the caller.
        try
        {
            // BeginInit and EndInit bracket the property settings. The image is only created once
            // EndInit runs, with the source and cache option already in place.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri("pack://application:,,,/Themes/" + file, UriKind.Absolute);
            // OnLoad decodes the whole image during EndInit and keeps nothing open afterwards. A
            // missing or unreadable resource therefore fails here, inside the try, rather than
            // later when the image is first drawn.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap read-only, which lets it be used from threads other than
            // the one that loaded it. Any later attempt to change its properties throws.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each entry gives ThemeSpec.Art an id, a display name, a one-line description and an image
    /// under games/ named after the id. It also gives an accent colour, the text colour
    /// 247,244,238, a scrim at alpha 200 (about 78% of 255) and the category "game". The scrim's
    /// RGB is roughly the accent scaled to 22%: Rust's accent 125,43,6 gives 28,9,1, and Garry's
    /// Mod's 0,125,251 gives 0,28,55. A new entry can follow the same rule to match the others. The
    /// list is created once and keeps this order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ThemeSpec> All { get; } =
    [
        ThemeSpec.Art("dayz", "DayZ", "Library art, without the logo.", "games/dayz.jpg",
            Color.FromRgb(79, 65, 28), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 17, 14, 6), "game"),
        ThemeSpec.Art("arkse", "ARK: Survival Evolved", "Library art, without the logo.", "games/arkse.jpg",
            Color.FromRgb(237, 216, 169), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 52, 48, 37), "game"),
        ThemeSpec.Art("arkasa", "ARK: Survival Ascended", "Library art, without the logo.", "games/arkasa.jpg",
            Color.FromRgb(92, 24, 21), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 20, 5, 5), "game"),
        ThemeSpec.Art("rust", "Rust", "Library art, without the logo.", "games/rust.jpg",
            Color.FromRgb(125, 43, 6), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 28, 9, 1), "game"),
        ThemeSpec.Art("sevendays", "7 Days to Die", "Library art, without the logo.", "games/sevendays.jpg",
            Color.FromRgb(170, 231, 226), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 37, 51, 50), "game"),
        ThemeSpec.Art("satisfactory", "Satisfactory", "Library art, without the logo.", "games/satisfactory.jpg",
            Color.FromRgb(255, 215, 151), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 47, 33), "game"),
        ThemeSpec.Art("vrising", "V Rising", "Library art, without the logo.", "games/vrising.jpg",
            Color.FromRgb(197, 152, 255), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 43, 33, 56), "game"),
        ThemeSpec.Art("enshrouded", "Enshrouded", "Library art, without the logo.", "games/enshrouded.jpg",
            Color.FromRgb(136, 47, 3), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 30, 10, 1), "game"),
        ThemeSpec.Art("gmod", "Garry's Mod", "Library art, without the logo.", "games/gmod.jpg",
            Color.FromRgb(0, 125, 251), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 0, 28, 55), "game"),
        ThemeSpec.Art("l4d2", "Left 4 Dead 2", "Library art, without the logo.", "games/l4d2.jpg",
            Color.FromRgb(80, 44, 32), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 18, 10, 7), "game"),
        ThemeSpec.Art("dst", "Don't Starve Together", "Library art, without the logo.", "games/dst.jpg",
            Color.FromRgb(253, 241, 155), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 53, 34), "game"),
        ThemeSpec.Art("unturned", "Unturned", "Library art, without the logo.", "games/unturned.jpg",
            Color.FromRgb(168, 50, 4), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 37, 11, 1), "game"),
        ThemeSpec.Art("squad", "Squad", "Library art, without the logo.", "games/squad.jpg",
            Color.FromRgb(238, 219, 177), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 52, 48, 39), "game"),
        ThemeSpec.Art("squad44", "Squad 44", "Library art, without the logo.", "games/squad44.jpg",
            Color.FromRgb(227, 185, 147), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 50, 41, 32), "game"),
        ThemeSpec.Art("sandstorm", "Insurgency: Sandstorm", "Library art, without the logo.", "games/sandstorm.jpg",
            Color.FromRgb(246, 227, 171), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 54, 50, 38), "game"),
        ThemeSpec.Art("corekeeper", "Core Keeper", "Library art, without the logo.", "games/corekeeper.jpg",
            Color.FromRgb(101, 27, 0), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 22, 6, 0), "game"),
        ThemeSpec.Art("cs2", "Counter-Strike 2", "Library art, without the logo.", "games/cs2.jpg",
            Color.FromRgb(224, 129, 0), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 49, 28, 0), "game"),
        ThemeSpec.Art("tf2", "Team Fortress 2", "Library art, without the logo.", "games/tf2.jpg",
            Color.FromRgb(248, 174, 103), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 55, 38, 23), "game"),
        ThemeSpec.Art("kf2", "Killing Floor 2", "Library art, without the logo.", "games/kf2.jpg",
            Color.FromRgb(251, 179, 105), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 55, 39, 23), "game"),
        ThemeSpec.Art("barotrauma", "Barotrauma", "Library art, without the logo.", "games/barotrauma.jpg",
            Color.FromRgb(99, 15, 5), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 22, 3, 1), "game"),
        ThemeSpec.Art("colonysurvival", "Colony Survival", "Library art, without the logo.", "games/colonysurvival.jpg",
            Color.FromRgb(208, 156, 132), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 46, 34, 29), "game"),
        ThemeSpec.Art("starbound", "Starbound", "Library art, without the logo.", "games/starbound.jpg",
            Color.FromRgb(40, 18, 80), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 9, 4, 18), "game"),
        ThemeSpec.Art("stationeers", "Stationeers", "Library art, without the logo.", "games/stationeers.jpg",
            Color.FromRgb(255, 198, 42), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 44, 9), "game"),
        ThemeSpec.Art("hurtworld", "Hurtworld", "Library art, without the logo.", "games/hurtworld.jpg",
            Color.FromRgb(255, 165, 120), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 36, 26), "game"),
        ThemeSpec.Art("soldat", "Soldat", "Library art, without the logo.", "games/soldat.jpg",
            Color.FromRgb(255, 171, 88), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 38, 19), "game"),
        ThemeSpec.Art("harshdoorstop", "Operation: Harsh Doorstop", "Library art, without the logo.", "games/harshdoorstop.jpg",
            Color.FromRgb(84, 82, 44), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 18, 18, 10), "game"),
        ThemeSpec.Art("dayofinfamy", "Day of Infamy", "Library art, without the logo.", "games/dayofinfamy.jpg",
            Color.FromRgb(136, 82, 54), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 30, 18, 12), "game"),
        ThemeSpec.Art("insurgency", "Insurgency", "Library art, without the logo.", "games/insurgency.jpg",
            Color.FromRgb(77, 55, 44), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 17, 12, 10), "game"),
        ThemeSpec.Art("ns2", "Natural Selection 2", "Library art, without the logo.", "games/ns2.jpg",
            Color.FromRgb(223, 26, 44), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 49, 6, 10), "game"),
        ThemeSpec.Art("halflife", "Half-Life", "Library art, without the logo.", "games/halflife.jpg",
            Color.FromRgb(255, 94, 3), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 21, 1), "game"),
        ThemeSpec.Art("ageofchivalry", "Age of Chivalry", "Library art, without the logo.", "games/ageofchivalry.jpg",
            Color.FromRgb(87, 94, 24), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 19, 21, 5), "game"),
        ThemeSpec.Art("synergy", "Synergy", "Library art, without the logo.", "games/synergy.jpg",
            Color.FromRgb(17, 43, 80), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 4, 9, 18), "game"),

        // Cards borrow an official Steam background when the library had
        // no separate image.
        ThemeSpec.Art("diprip", "D.I.P.R.I.P.", "Store page background. Steam had no separate library art.", "games/diprip.jpg",
            Color.FromRgb(23, 58, 78), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 5, 13, 17), "game"),
        ThemeSpec.Art("eternalsilence", "Eternal Silence", "Store page background. Steam had no separate library art.", "games/eternalsilence.jpg",
            Color.FromRgb(22, 57, 77), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 5, 13, 17), "game"),
        ThemeSpec.Art("insurgencymod", "INSURGENCY: Modern Infantry Combat", "Store page background. Steam had no separate library art.", "games/insurgencymod.jpg",
            Color.FromRgb(29, 56, 85), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 6, 12, 19), "game"),
        ThemeSpec.Art("miscreated", "Miscreated", "Library art, without the logo.", "games/miscreated.jpg",
            Color.FromRgb(248, 158, 72), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 55, 35, 16), "game"),
        ThemeSpec.Art("greenarmymen", "Green Army Men", "Store page background. Steam had no separate library art.", "games/greenarmymen.jpg",
            Color.FromRgb(24, 61, 80), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 5, 13, 18), "game"),
        ThemeSpec.Art("zeroworld", "Zero World", "Library art, without the logo.", "games/zeroworld.jpg",
            Color.FromRgb(0, 166, 1), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 0, 37, 0), "game"),
        ThemeSpec.Art("icarus", "ICARUS", "Library art, without the logo.", "games/icarus.jpg",
            Color.FromRgb(122, 44, 21), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 27, 10, 5), "game"),
        ThemeSpec.Art("soulmask", "Soulmask", "Library art, without the logo.", "games/soulmask.jpg",
            Color.FromRgb(255, 165, 31), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 56, 36, 7), "game"),
        ThemeSpec.Art("conan", "Conan Exiles", "Library art, without the logo.", "games/conan.jpg",
            Color.FromRgb(208, 33, 30), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 46, 7, 7), "game"),
        ThemeSpec.Art("spaceengineers", "Space Engineers", "Library art, without the logo.", "games/spaceengineers.jpg",
            Color.FromRgb(20, 65, 106), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 4, 14, 23), "game"),
        ThemeSpec.Art("theforest", "The Forest", "Library art, without the logo.", "games/theforest.jpg",
            Color.FromRgb(112, 61, 32), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 25, 13, 7), "game"),
        ThemeSpec.Art("sotf", "Sons of the Forest", "Library art, without the logo.", "games/sotf.jpg",
            Color.FromRgb(37, 79, 104), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 8, 17, 23), "game"),
        ThemeSpec.Art("scpsl", "SCP: Secret Laboratory", "Library art, without the logo.", "games/scpsl.jpg",
            Color.FromRgb(118, 48, 0), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 26, 11, 0), "game"),
        ThemeSpec.Art("abiotic", "Abiotic Factor", "Library art, without the logo.", "games/abiotic.jpg",
            Color.FromRgb(245, 167, 163), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 54, 37, 36), "game"),
        ThemeSpec.Art("pavlov", "Pavlov VR", "Library art, without the logo.", "games/pavlov.jpg",
            Color.FromRgb(176, 186, 235), Color.FromRgb(247, 244, 238), Color.FromArgb(200, 39, 41, 52), "game"),
    ];
}
