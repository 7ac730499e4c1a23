/*
 * Turns the themes kept in the app settings into specs the Theme page can list and paint, and
 * looks after each theme's background picture. Find and Specs load the settings again on every
 * call. Specs passes each theme that has an id through ToSpec, which reads each color with Read
 * against a fixed default and decides from the panel color whether the theme is dark. KeepPicture
 * checks a chosen picture and copies it into a per-user themes folder, and DeletePicture removes a
 * copy only when it lies inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorroZo;

namespace DorroZo;

/// <summary>
/// Puts the themes the user made in the app's theme list.
/// </summary>
internal static class CustomThemes
{
    /// <summary>One theme by its id, or <c>null</c> when it is not in the list.</summary>
    public static CustomTheme? Find(string id)
    {
        // A blank id returns null before the settings are loaded, and a null theme list also gives
        // null through the null-conditional.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var themes = AppSettings.Load().CustomThemes;
        return themes?.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>The themes the maker saved, in the shape the Theme page lists.</summary>
    public static IReadOnlyList<ThemeSpec> Specs()
    {
        var themes = AppSettings.Load().CustomThemes;
        if (themes == null || themes.Count == 0) return Array.Empty<ThemeSpec>();
        return themes
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .Select(ToSpec)
            .ToList();
    }

    /// <summary>One saved theme as the theme the app can paint.</summary>
    public static ThemeSpec ToSpec(CustomTheme theme)
    {
        var words = Read(theme.Words, Color.FromRgb(0xF7, 0xF4, 0xEE));
        var buttons = Read(theme.Buttons, Color.FromRgb(0xE2, 0x23, 0x1A));
        var panel = Read(theme.Panels, Color.FromRgb(0x1A, 0x12, 0x18));
        var plate = Read(theme.Plate, Color.FromRgb(0x10, 0x06, 0x04));
        // The alpha is clamped into a byte, so 300 becomes 255 and -5 becomes 0; only the RGB of
        // the plate color is kept.
        var plateColor = Color.FromArgb((byte)Math.Clamp(theme.PlateAlpha, 0, 255),
            plate.R, plate.G, plate.B);
        // A picture whose file has gone is dropped, so the theme still paints with colors only and
        // gets the colors-only description.
        var picture = string.IsNullOrWhiteSpace(theme.Picture) || !File.Exists(theme.Picture)
            ? null : theme.Picture;
        var name = string.IsNullOrWhiteSpace(theme.Name) ? "Custom" : theme.Name.Trim();
        return ThemeSpec.Custom(theme.Id, name,
            picture is null ? "Your colors." : "Your picture and colors.",
            DarkPanel(panel), buttons, picture, words, plateColor);
    }

    /// <summary>A hex string read as a color, or <paramref name="fallback"/> when it will not read.</summary>
    public static Color Read(string? html, Color fallback)
    {
        try
        {
            // ColorConverter accepts color names and the #RGB, #ARGB, #RRGGBB and #AARRGGBB forms;
            // anything else throws, and the catch hands back the fallback.
            if (string.IsNullOrWhiteSpace(html)) return fallback;
            return (Color)ColorConverter.ConvertFromString(html)!;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Keeps a copy of a picture the maker chose, and gives back where it now sits. The maker's
    /// own file is left where it was; a theme should not rot when that file is moved.
    /// </summary>
    public static string? KeepPicture(string id, string source, out string error)
    {
        error = "";
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp"))
        {
            error = "Use a jpg, png, or bmp picture.";
            return null;
        }
        try
        {
            // The limit is 20,971,520 bytes. A missing file throws here, so it is reported as
            // unreadable.
            var small = new FileInfo(source).Length <= 20 * 1024 * 1024;
            if (!small)
            {
                error = "That picture is over 20 MB.";
                return null;
            }
            // Decoding the picture once with OnLoad proves WPF can read it, and the file is closed
            // before the copy.
            var check = new BitmapImage();
            check.BeginInit();
            check.UriSource = new Uri(source, UriKind.Absolute);
            check.CacheOption = BitmapCacheOption.OnLoad;
            check.EndInit();
            check.Freeze();
        }
        catch
        {
            error = "That file could not be read as a picture.";
            return null;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            // The copy is named by the theme id, so a new picture of the same type replaces the old
            // copy.
            var target = Path.Combine(Folder, id + extension);
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target),
                    StringComparison.OrdinalIgnoreCase))
                return target;
            File.Copy(source, target, overwrite: true);
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "That picture could not be kept.";
            return null;
        }
    }

    /// <summary>Removes the copied picture when a theme is let go. A missing file is no matter.</summary>
    public static void DeletePicture(CustomTheme theme)
    {
        if (string.IsNullOrWhiteSpace(theme.Picture)) return;
        try
        {
            var folder = Path.GetFullPath(Folder);
            // The trailing separator keeps a sibling folder whose name starts with the same
            // letters from passing the prefix check below.
            if (!folder.EndsWith(Path.DirectorySeparatorChar))
                folder += Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(theme.Picture);
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best effort */ }
    }

    private static string Folder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DorroZo", "themes");

    /// <summary>Whether a panel color is dark, weighted the way the eye weighs it.</summary>
    private static bool DarkPanel(Color panel)
    {
        // Each channel is turned into linear light with the sRGB curve and then weighted with the
        // Rec. 709 factors. White gives 1.0 and is not dark; the default panel #1A1218 gives about
        // 0.007, which is well under 0.4.
        static double Channel(byte value)
        {
            var scaled = value / 255.0;
            return scaled <= 0.04045 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
        }
        var luma = 0.2126 * Channel(panel.R) + 0.7152 * Channel(panel.G) + 0.0722 * Channel(panel.B);
        return luma < 0.4;
    }
}
