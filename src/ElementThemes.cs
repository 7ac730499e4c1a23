/*
 * Defines the eight element themes, each a single scenery photograph from the elements/ folder,
 * built through one helper that tags them "element". These are exposed as a fixed list, in the
 * same ThemeSpec form the game themes use.
 */
using System.Windows.Media;

namespace DorroZo;

/// <summary>Themes that belong to no game: one scenery photograph each.</summary>
internal static class ElementThemes
{
    /// <summary>
    /// Shared text colour, used by six of the eight entries. Air and fire set their own, slightly
    /// different text colours.
    /// </summary>
    private static readonly Color Ink = Color.FromRgb(247, 244, 238);

    /// <summary>
    /// Forwards every argument to ThemeSpec.Art in the same order and only fixes the final category
    /// argument. Entries below cannot accidentally carry a different category.
    /// </summary>
    private static ThemeSpec Element(string id, string name, string detail, string file,
        Color accent, Color text, Color scrim)
        => ThemeSpec.Art(id, name, detail, file, accent, text, scrim, "element");

    /// <summary>
    /// Built once, when the class is first used, so each read returns the same list in this order.
    /// Alpha values differ per entry: 224 for air, 192 for rock, 200 for the rest.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ThemeSpec> All { get; } =
    [
        Element("air", "Air", "Pale sky, open air.", "elements/air.jpg",
            Color.FromRgb(177, 191, 204), Color.FromRgb(244, 248, 252), Color.FromArgb(224, 39, 42, 45)),
        Element("water", "Water", "Night sea and a line of moonlight.", "elements/water.jpg",
            Color.FromRgb(58, 150, 176), Ink, Color.FromArgb(200, 5, 13, 17)),
        Element("fire", "Fire", "Lava along cooled rock.", "elements/fire.jpg",
            Color.FromRgb(255, 107, 64), Color.FromRgb(255, 246, 234), Color.FromArgb(200, 56, 24, 14)),
        Element("wind", "Wind", "Storm cloud over bent grass.", "elements/wind.jpg",
            Color.FromRgb(163, 176, 150), Ink, Color.FromArgb(200, 14, 13, 7)),
        Element("rock", "Rock", "Warm light on bare stone.", "elements/rock.jpg",
            Color.FromRgb(196, 116, 33), Ink, Color.FromArgb(192, 21, 13, 4)),
        Element("mountains", "Mountains", "Snow ridges at twilight.", "elements/mountains.jpg",
            Color.FromRgb(41, 93, 176), Ink, Color.FromArgb(200, 4, 9, 18)),
        Element("beach", "Beach", "Empty shore at dusk.", "elements/beach.jpg",
            Color.FromRgb(251, 150, 46), Ink, Color.FromArgb(200, 55, 33, 10)),
        Element("island", "Island", "One island on a quiet sea.", "elements/island.jpg",
            Color.FromRgb(50, 104, 168), Ink, Color.FromArgb(200, 5, 10, 16)),
    ];
}
