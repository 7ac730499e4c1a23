/*
 * Builds a list of theme specs from fixed entries and user-made ones, turns them into picker
 * entries, and applies one by rewriting brushes in the application's resource dictionary. Each
 * apply path first removes the picture-theme overrides, then sets the WPF UI light or dark
 * baseline and backdrop, then repaints the standard WPF system brushes and the shared
 * accent-button brushes. Last, it repaints the sidebar's selected game button and hands any
 * picture and scrim to the main window. Themes are saved per game through AppSettings, keyed by
 * the current game's id. Button fills are pushed toward an anchor colour until their text meets a
 * WCAG contrast ratio, and loaded pictures stay in a static cache keyed by their file string.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SystemColors = System.Windows.SystemColors;

namespace DorroZo;

/// <summary>
/// Applies the selected theme. Factory themes are small sets of colours
/// layered on the Fluent dark or light baseline. Picture themes also add
/// the image behind the window and its darkening layer.
/// </summary>
internal static class AppTheme
{
    /// <summary>The built-in themes first, then anything cloned by the person.</summary>
    public static IReadOnlyList<ThemeSpec> Catalog()
    {
        // Custom specs go after the factory ones, so Catalog()[0] is always the built-in
        // Windows-following entry, which Apply uses as its fallback.
        var own = CustomThemes.Specs();
        var factory = BuiltIn();
        return own.Count == 0 ? factory : [.. factory, .. own];
    }

    private static IReadOnlyList<ThemeSpec> BuiltIn()
    {
        // The Windows accent is read once, each time the list is built, so the Dark and Light
        // entries take whatever accent Windows reports at that moment.
        var windowsAccent = ApplicationAccentColorManager.GetColorizationColor();
        var specs = new List<ThemeSpec>
        {
            ThemeSpec.Follow("windows", "Windows", "Follows the Windows light or dark mode and accent."),

            ThemeSpec.Art("flame", "Flame", "Hot rod red over fire.", "flame.png",
                Color.FromRgb(0xE2, 0x23, 0x1A), Color.FromRgb(0xFF, 0xF6, 0xEA),
                Color.FromArgb(0xB8, 0x10, 0x06, 0x04), "basic"),
        };
        // Element and game-art themes are spliced in at these points, so their order in the picker
        // follows this list.
        specs.AddRange(ElementThemes.All);
        specs.Add(ThemeSpec.Art("zomboid", "Zomboid", "Dark purple over the Knox night.", "zomboid.png",
            Color.FromRgb(0x6A, 0x32, 0xA8), Color.FromRgb(0xFF, 0xF7, 0xFF),
            Color.FromArgb(0xC4, 0x10, 0x08, 0x1C), "game"));
        specs.Add(ThemeSpec.Art("palworld", "Palworld", "Sky blue over the island.", "palworld.jpg",
            Color.FromRgb(0x1E, 0xA8, 0xFF), Color.FromRgb(0xF4, 0xFB, 0xFF),
            Color.FromArgb(0xD0, 0x04, 0x10, 0x22), "game"));
        specs.Add(ThemeSpec.Art("valheim", "Valheim", "Campfire orange over the night woods.", "valheim.png",
            Color.FromRgb(0xF0, 0x7A, 0x1A), Color.FromRgb(0xFF, 0xF4, 0xE6),
            Color.FromArgb(0xC8, 0x04, 0x18, 0x28), "game"));
        specs.Add(ThemeSpec.Art("arma3", "Arma 3", "Steel blue over the mountains.", "arma3.jpg",
            Color.FromRgb(0x8F, 0xB4, 0xC9), Color.FromRgb(0xF4, 0xF7, 0xF8),
            Color.FromArgb(0xC8, 0x0C, 0x12, 0x18), "game"));
        specs.Add(ThemeSpec.Art("reforger", "Arma Reforger", "Teal light over the ridge.", "reforger.png",
            Color.FromRgb(0x3E, 0xC8, 0xD8), Color.FromRgb(0xF2, 0xFB, 0xFC),
            Color.FromArgb(0xC8, 0x04, 0x14, 0x1C), "game"));
        specs.AddRange(GameArtThemes.All);
        specs.Add(ThemeSpec.Flat("dark", "Dark", "Dark surfaces with the Windows accent.",
            windowsAccent, dark: true));
        specs.Add(ThemeSpec.Flat("light", "Light", "Light surfaces with the Windows accent.",
            windowsAccent, dark: false));
        specs.Add(ThemeSpec.Flat("midnight", "Midnight", "Dark blue.", Color.FromRgb(0x4C, 0xC2, 0xFF), dark: true));
        specs.Add(ThemeSpec.Flat("pine", "Pine", "Dark green.", Color.FromRgb(0x6C, 0xCB, 0x5F), dark: true));
        specs.Add(ThemeSpec.Flat("amber", "Amber", "Dark gold.", Color.FromRgb(0xF0, 0xB4, 0x29), dark: true));
        specs.Add(ThemeSpec.Flat("rose", "Rose", "Dark pink.", Color.FromRgb(0xFF, 0x6B, 0x8A), dark: true));
        specs.Add(ThemeSpec.Flat("violet", "Violet", "Dark purple.", Color.FromRgb(0xC4, 0xA1, 0xFF), dark: true));
        specs.Add(ThemeSpec.Flat("paper", "Paper", "Light blue.", Color.FromRgb(0x0F, 0x6C, 0xBD), dark: false));
        specs.Add(ThemeSpec.Flat("meadow", "Meadow", "Light green.", Color.FromRgb(0x10, 0x7C, 0x10), dark: false));
        return specs;
    }

    /// <summary>
    /// Builds a fresh ThemeChoice per spec on each call, which loads every picture theme's image
    /// through the cache.
    /// </summary>
    public static IReadOnlyList<ThemeChoice> Choices()
    {
        return Catalog().Select(ToChoice).ToList();
    }

    /// <summary>Every theme, sectioned from the catalog, for the picker to scroll.</summary>
    public static IReadOnlyList<ThemeGroup> Groups()
    {
        // The catalog is read once here and filtered per section, so a spec whose Group matches
        // none of the four names below appears in no section.
        var all = Catalog();
        ThemeGroup Section(string name, string group) => new()
        {
            Name = name,
            Choices = all.Where(spec => spec.Group == group).Select(ToChoice).ToList()
        };

        var sections = new List<ThemeGroup>();
        var own = Section("Your themes", "custom");
        // The custom section is added only when it has entries. The other three are always added,
        // even if empty.
        if (own.Choices.Count > 0) sections.Add(own);
        sections.Add(Section("Game themes", "game"));
        sections.Add(Section("Basic themes", "basic"));
        sections.Add(Section("Element themes", "element"));
        return sections;
    }

    /// <summary>
    /// Defaults to the Windows-following id until the first apply. Watch reads it to decide whether
    /// the system watcher stays attached.
    /// </summary>
    public static string ActiveId { get; private set; } = "windows";

    public static void ApplySaved()
    {
        // With no window, ShowArt only repaints the sidebar game button. No picture is shown
        // anywhere.
        Apply(LoadCurrentTheme(), window: null);
    }

    public static void Attach(FluentWindow window)
    {
        Apply(LoadCurrentTheme(), window);
        Watch(window);
    }

    /// <summary>Paint the current theme again on a window that has just been built.</summary>
    public static void ApplyCurrent(FluentWindow window)
    {
        Apply(LoadCurrentTheme(), window);
        Watch(window);
    }

    public static void Use(string id, FluentWindow window)
    {
        // The choice is saved under the current game's id before it is painted, so switching games
        // later restores it through LoadCurrentTheme.
        var saved = AppSettings.Load();
        saved.EnsureGameThemes();
        saved.RememberTheme(GameCatalog.Current.Id, id);
        saved.Save();
        Apply(id, window);
        // Use checks for a null window before watching. Apply itself tolerates null because
        // ShowArt only acts on a MainWindow.
        if (window != null) Watch(window);
    }

    /// <summary>
    /// The game the sidebar is showing gets its own theme. A game with
    /// nothing saved follows Windows.
    /// </summary>
    private static string LoadCurrentTheme()
    {
        var settings = AppSettings.Load();
        // Settings are written back only when EnsureGameThemes reports true, so a plain load does
        // not rewrite the file.
        if (settings.EnsureGameThemes()) settings.Save();
        var theme = settings.ThemeFor(GameCatalog.Current.Id);
        // A blank or whitespace entry falls back to the Windows-following theme id.
        return string.IsNullOrWhiteSpace(theme) ? "windows" : theme;
    }

    /// <summary>
    /// Unlike Use, nothing is saved here, so the next LoadCurrentTheme returns to the stored
    /// choice.
    /// </summary>
    public static void Preview(string id, FluentWindow window)
    {
        Apply(id, window);
        Watch(window);
    }

    /// <summary>
    /// Exactly the ten keys that PaintPicture writes. ApplyCustom writes the same set, with the
    /// background key only when it has a picture. LiftPictureKeys removes them at the start of each
    /// apply.
    /// </summary>
    private static readonly string[] PictureKeys =
    [
        "TextFillColorPrimaryBrush", "TextFillColorSecondaryBrush", "TextFillColorTertiaryBrush",
        "TextOnAccentFillColorPrimaryBrush",
        "ControlFillColorDefaultBrush", "ControlFillColorSecondaryBrush", "ControlFillColorInputActiveBrush",
        "ControlStrokeColorDefaultBrush", "SubtleFillColorSecondaryBrush", "ApplicationBackgroundBrush"
    ];

    /// <summary>
    /// Keyed by the file string given to LoadPicture, so the same file under a relative and a
    /// rooted name is cached twice. Only successful loads are stored.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Pictures = [];

    private static void Apply(string id, FluentWindow window)
    {
        // A theme someone cloned takes precedence over the built-in list.
        var own = CustomThemes.Find(id);
        if (own != null)
        {
            ApplyCustom(own, window);
            return;
        }

        // An unknown id falls back to the first catalog entry, the Windows theme. ActiveId then
        // records that fallback id rather than the requested one.
        var spec = Catalog().FirstOrDefault(item => item.Id == id) ?? Catalog()[0];
        ActiveId = spec.Id;
        // Must run before any repaint, so the keys written below land on a clean dictionary.
        LiftPictureKeys();

        if (spec.FollowSystem)
        {
            var dark = MatchSystem();
            // High-contrast results from MatchSystem count as dark for the painters below, since
            // they only test against Light.
            ApplicationThemeManager.Apply(dark, WindowBackdropType.Mica, updateAccent: true);
            var accent = ApplicationAccentColorManager.GetColorizationColor();
            // Passing default (alpha 0) as the text override makes PaintStandardControls use its
            // baseline text and grey surfaces.
            PaintStandardControls(dark, accent, default);
            PaintButtons(accent, dark != ApplicationTheme.Light);
            ShowArt(window, picture: null, scrim: null);
        }
        else
        {
            // A flat theme keeps Mica; a picture theme turns the backdrop off
            // so the picture behind the window shows.
            var backdrop = spec.Picture == null ? WindowBackdropType.Mica : WindowBackdropType.None;
            // updateAccent is false here because the spec's own accent is applied on the next
            // line.
            ApplicationThemeManager.Apply(spec.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light, backdrop, false);
            ApplicationAccentColorManager.Apply(spec.Accent, spec.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light, false, false);

            PaintStandardControls(spec.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light, spec.Accent, spec.Text);
            // Only dark themes pass their text colour as the button ink. Light ones pass default,
            // and PaintButtons then uses its dark ink.
            PaintButtons(spec.Accent, spec.Dark, spec.Dark ? spec.Text : default);

            if (spec.Picture == null)
            {
                ShowArt(window, picture: null, scrim: null);
            }
            else
            {
                // Picture themes repaint the standard brushes from the theme's
                // own colours.
                PaintPicture(spec);
                // A transparent scrim in the spec falls back to the same scrim colour Flame uses.
                var scrim = new SolidColorBrush(spec.Scrim.A == 0 ? Color.FromArgb(0xB8, 0x10, 0x06, 0x04) : spec.Scrim);
                scrim.Freeze();
                ShowArt(window, LoadPicture(spec.Picture), scrim);
            }
        }
    }

    private static void ApplyCustom(CustomTheme theme, FluentWindow window)
    {
        var spec = CustomThemes.ToSpec(theme);
        ActiveId = spec.Id;
        LiftPictureKeys();

        // A blank picture name counts as no picture, where Apply tests only for null.
        var picture = !string.IsNullOrWhiteSpace(spec.Picture);

        // A picture sits on the backdrop, not the brushes, so an opaque backdrop
        // would hide it.
        var first = spec.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light;
        ApplicationThemeManager.Apply(first, picture ? WindowBackdropType.None : WindowBackdropType.Mica, false);
        ApplicationAccentColorManager.Apply(spec.Accent, first, false, false);

        // The accent-button brushes are written directly below from the theme's colours, without
        // PaintButtons, so no contrast tuning is done on them.
        PaintStandardControls(first, spec.Accent, spec.Text);

        var text = spec.Text;
        var accent = spec.Accent;
        // Each read gets a default colour: the text colour for button words, fixed colours for
        // panels and fields, and the accent for lines.
        var buttonWords = CustomThemes.Read(theme.ButtonWords, text);
        var panelColour = CustomThemes.Read(theme.Panels, Color.FromRgb(0x1A, 0x12, 0x18));
        var fieldColour = CustomThemes.Read(theme.Fields, Color.FromRgb(0x12, 0x0E, 0x14));
        var lineColour = CustomThemes.Read(theme.Lines, accent);

        Put("TextFillColorPrimaryBrush", text);
        // Mix moves 16% from the text toward the accent. With text 200 and accent 0 on a channel,
        // that gives 200 + (0 - 200) * 0.16 = 168.
        Put("TextFillColorSecondaryBrush", Mix(text, accent, 0.16));
        Put("TextFillColorTertiaryBrush", Mix(text, panelColour, 0.40));
        Put("TextOnAccentFillColorPrimaryBrush", buttonWords);

        if (picture)
        {
            // A fully transparent background lets the picture behind the window show through.
            Put("ApplicationBackgroundBrush", Color.FromArgb(0, 0, 0, 0));
        }

        // A picture sits behind these panels, so they go in nearly opaque.
        // With no picture the colours go in as they are.
        static Color Cover(Color colour, bool picture) =>
            picture ? Color.FromArgb(242, colour.R, colour.G, colour.B) : colour;

        // Panel fills take alpha 242 of 255 (about 95%) when there is a picture, and keep their
        // own alpha otherwise.
        Put("ControlFillColorDefaultBrush", Cover(panelColour, picture));
        Put("ControlFillColorSecondaryBrush", Cover(Mix(panelColour, text, 0.08), picture));
        Put("ControlFillColorInputActiveBrush", Cover(fieldColour, picture));
        Put("ControlStrokeColorDefaultBrush", lineColour);
        // Alpha 0x55 (85 of 255, about a third) keeps the subtle fill faint.
        Put("SubtleFillColorSecondaryBrush", Color.FromArgb(0x55, lineColour.R, lineColour.G, lineColour.B));

        // The accent button the themes share, repainted from this theme.
        Put("ThemeButtonBrush", accent);
        Put("ThemeButtonTextBrush", buttonWords);
        Put("ThemeButtonHoverBrush", spec.Dark
            ? Mix(accent, Colors.White, 0.14)
            : Mix(accent, Color.FromRgb(0x14, 0x10, 0x0C), 0.12));
        Put("ThemeButtonBorderBrush", lineColour);
        Put("ThemeButtonQuietBrush", Mix(accent, panelColour, 0.45));
        Put("ThemeButtonQuietTextBrush", buttonWords);

        if (!picture)
        {
            ShowArt(window, picture: null, scrim: null);
            return;
        }

        // The custom scrim is used as given. There is no transparent-scrim fallback like the one
        // in Apply.
        var brush = new SolidColorBrush(spec.Scrim);
        brush.Freeze();
        ShowArt(window, LoadPicture(spec.Picture), brush);
    }

    /// <summary>
    /// Forgets a cached picture, so deleting a theme lets its file go.
    /// </summary>
    internal static void DropPicture(string? file)
    {
        // Blank names are ignored. Removing a key that is not cached has no effect.
        if (!string.IsNullOrWhiteSpace(file)) Pictures.Remove(file);
    }

    private static void Watch(FluentWindow window)
    {
        // Only the Windows theme keeps the system watcher. Every other theme is unwatched, so a
        // Windows mode change cannot repaint over it.
        if (ActiveId == "windows")
            SystemThemeWatcher.Watch(window, WindowBackdropType.Mica, updateAccent: true);
        else
            SystemThemeWatcher.UnWatch(window);
    }

    /// <summary>Gives the main window its picture and scrim; other windows ignore art.</summary>
    private static void ShowArt(FluentWindow window, ImageSource picture, Brush scrim)
    {
        // Runs on every apply, after the button brushes are written, so the game pane copies the
        // fresh ThemeButton colours.
        PaintGamePane();
        if (window is MainWindow main)
            main.ShowThemeArt(picture, scrim);
    }

    /// <summary>
    /// Paints the selected game button in the sidebar. Unless the person
    /// picked their own colour for it, it copies the theme's accent button.
    /// </summary>
    internal static void PaintGamePane()
    {
        var settings = AppSettings.Load();
        var resources = System.Windows.Application.Current?.Resources;
        // Without a running application there is no dictionary to write to, so nothing is painted.
        if (resources == null) return;

        // Copying the theme needs both button brushes to be SolidColorBrush. If either is missing
        // or of another type, the saved colour is used instead.
        if (!settings.GamePaneOwnColor
            && resources["ThemeButtonBrush"] is SolidColorBrush button
            && resources["ThemeButtonTextBrush"] is SolidColorBrush ink)
        {
            Put("GamePaneSelectBrush", button.Color);
            Put("GamePaneSelectTextBrush", ink.Color);
            return;
        }

        var colour = ReadPaneColor(settings.GamePaneColor);
        // Rel above 0.45 marks a bright fill, which gets the dark word colour. A dimmer fill gets
        // the light one.
        var wordColour = Rel(colour) > 0.45
            ? Color.FromRgb(0x16, 0x12, 0x10)
            : Color.FromRgb(0xFF, 0xF6, 0xEA);
        Put("GamePaneSelectBrush", colour);
        Put("GamePaneSelectTextBrush", wordColour);
    }

    private static Color ReadPaneColor(string? html)
    {
        try
        {
            // A null or unparseable string fails either in the converter or in the unboxing cast.
            // Both land in the catch and yield the fallback.
            var color = (Color)ColorConverter.ConvertFromString(html)!;
            // A fully transparent colour is also replaced, so the selected button never
            // disappears.
            return color.A == 0 ? Color.FromRgb(0x3B, 0x6E, 0xC8) : color;
        }
        catch
        {
            return Color.FromRgb(0x3B, 0x6E, 0xC8);
        }
    }

    /// <summary>Gives the accent buttons a fill their own words read against.</summary>
    private static void PaintButtons(Color accent, bool dark, Color lightInk = default)
    {
        // The light ink is used only when it is set (alpha above zero) and bright enough (Rel at
        // least 0.45). Otherwise a fixed light colour replaces it.
        var light = lightInk.A == 0 || Rel(lightInk) < 0.45
            ? Color.FromRgb(0xFF, 0xF6, 0xEA)
            : lightInk;
        var darkInk = Color.FromRgb(0x16, 0x12, 0x10);

        // Dark themes get light words, light themes dark ones.
        var ink = dark ? light : darkInk;

        // The fill starts as the accent and is tuned against the chosen ink, so the text stays
        // readable whatever the accent is.
        var fill = Tune(accent, ink, dark: dark);

        var hover = dark
            ? Mix(fill, Colors.White, 0.14)
            : Mix(fill, Color.FromRgb(0x14, 0x10, 0x0C), 0.12);

        // The quiet button is tuned against the same ink, so it stays
        // readable whatever the main button's fill became.
        var quietInk = ink;
        // The quiet fill starts halfway between the accent and a fixed colour, then gets the same
        // tuning against the same ink.
        var quiet = Tune(Mix(accent, dark ? Color.FromRgb(0x0C, 0x08, 0x12) : Colors.White, 0.50),
                         quietInk, dark: dark);

        Put("ThemeButtonBrush", fill);
        Put("ThemeButtonTextBrush", ink);
        Put("ThemeButtonHoverBrush", hover);
        // The border sits 40% of the way from the raw accent to the tuned fill.
        Put("ThemeButtonBorderBrush", Mix(accent, fill, 0.40));
        Put("ThemeButtonQuietBrush", quiet);
        Put("ThemeButtonQuietTextBrush", quietInk);
    }

    /// <summary>
    /// Nudges a fill away from its ink until the two meet 5.5:1.
    /// </summary>
    private static Color Tune(Color fill, Color ink, bool dark)
    {
        var anchor = dark ? Color.FromRgb(0x10, 0x0C, 0x0A) : Colors.White;
        // At most ten steps, each 16% of the way toward the anchor. If 5.5:1 is still not met
        // after ten steps, the last mix is returned as it is.
        for (var i = 0; i < 10 && Contrast(ink, fill) < 5.5; i++)
            fill = Mix(fill, anchor, 0.16);
        return fill;
    }

    /// <summary>Contrast ratio between two colours, WCAG's (L1 + 0.05) / (L2 + 0.05).</summary>
    private static double Contrast(Color a, Color b)
    {
        var high = Math.Max(Rel(a), Rel(b));
        var low = Math.Min(Rel(a), Rel(b));
        // Both luminances lie from 0 to 1, so the result runs from 1 to 21. White against black
        // gives 1.05 / 0.05 = 21.
        return (high + 0.05) / (low + 0.05);
    }

    private static double Rel(Color color)
    {
        static double Channel(byte value)
        {
            var part = value / 255.0;
            // The sRGB decoding step: values at or below 0.04045 are divided by 12.92, and higher
            // ones go through the 2.4 power curve.
            return part <= 0.04045 ? part / 12.92 : Math.Pow((part + 0.055) / 1.055, 2.4);
        }
        // Weights the linear channels by 0.2126, 0.7152 and 0.0722. Pure red gives 0.2126, and
        // white gives 1.
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    private static void PaintPicture(ThemeSpec spec)
    {
        // Everything standard is rewritten from the theme so nothing from
        // the neutral baseline survives to disagree with it.
        var light = spec.Text.A == 0 ? Color.FromRgb(0xFF, 0xF6, 0xEA) : spec.Text;
        var dark = Color.FromRgb(0x08, 0x06, 0x10);

        Put("TextFillColorPrimaryBrush", light);
        Put("TextFillColorSecondaryBrush", Mix(light, spec.Accent, 0.16));
        Put("TextFillColorTertiaryBrush", Mix(light, dark, 0.18));
        // Words on the accent use the theme's text colour where it reaches
        // 4.5:1 against the accent, and white otherwise.
        Put("TextOnAccentFillColorPrimaryBrush", Contrast(light, spec.Accent) >= 4.5 ? light : Colors.White);
        Put("ApplicationBackgroundBrush", Color.FromArgb(0, 0, 0, 0));

        // The system versions of these are translucent and would let the
        // picture through the panels.
        Put("ControlFillColorDefaultBrush", Color.FromArgb(242, Mix(spec.Accent, dark, 0.84).R, Mix(spec.Accent, dark, 0.84).G, Mix(spec.Accent, dark, 0.84).B));
        Put("ControlFillColorSecondaryBrush", Mix(spec.Accent, dark, 0.74));
        Put("ControlFillColorInputActiveBrush", Mix(spec.Accent, dark, 0.80));
        // The stroke keeps the accent's hue at alpha 204, which is 80%.
        Put("ControlStrokeColorDefaultBrush", Color.FromArgb(204, spec.Accent.R, spec.Accent.G, spec.Accent.B));
        Put("SubtleFillColorSecondaryBrush", Color.FromArgb(0x55, spec.Accent.R, spec.Accent.G, spec.Accent.B));
    }

    private static ApplicationTheme MatchSystem()
    {
        // System themes outside the listed ones, including Dark, fall to the default arm and map
        // to Dark.
        return ApplicationThemeManager.GetSystemTheme() switch
        {
            SystemTheme.Light or SystemTheme.Sunrise or SystemTheme.Flow => ApplicationTheme.Light,
            SystemTheme.HC1 or SystemTheme.HC2 or SystemTheme.HCBlack or SystemTheme.HCWhite => ApplicationTheme.HighContrast,
            _ => ApplicationTheme.Dark
        };
    }

    /// <summary>
    /// Repaints the standard brushes every control uses so a theme reaches
    /// text boxes, list boxes, menus and tooltips, not just the buttons that
    /// read an accent directly.
    /// </summary>
    private static void PaintStandardControls(ApplicationTheme theme, Color accent, Color textOverride)
    {
        // HighContrast counts as dark here, since only Light is tested.
        var dark = theme != ApplicationTheme.Light;
        // An alpha of zero means no override. The baseline text colour is then picked by
        // lightness.
        var text = textOverride.A == 0
            ? (dark ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0x1A, 0x1A, 0x1A))
            : textOverride;

        // A theme that brings its own text colour gets surfaces carrying a
        // little of its accent, rather than the baseline grey.
        var surface = textOverride.A != 0
            ? Mix(accent, Color.FromRgb(0x10, 0x08, 0x14), 0.78)
            : dark ? Color.FromRgb(0x2D, 0x2D, 0x2D) : Color.FromRgb(0xFF, 0xFF, 0xFF);
        // Uses the linear weighted average in Luminance, not Rel. Pure white scores 1.0 and gets
        // the dark text; pure red scores 0.2126 and gets white.
        var onAccent = Luminance(accent) > 0.62
            ? Color.FromRgb(0x14, 0x14, 0x14)
            : Colors.White;

        Set(SystemColors.ControlTextBrushKey, text);
        Set(SystemColors.WindowTextBrushKey, text);
        Set(SystemColors.WindowBrushKey, surface);
        Set(SystemColors.ControlBrushKey, surface);
        Set(SystemColors.HighlightBrushKey, accent);
        Set(SystemColors.HighlightTextBrushKey, onAccent);
        // Inactive selections reuse the accent and its text colour, so a list's selection looks
        // the same whether it has focus or not.
        Set(SystemColors.InactiveSelectionHighlightBrushKey, accent);
        Set(SystemColors.InactiveSelectionHighlightTextBrushKey, onAccent);
    }

    private static ThemeChoice ToChoice(ThemeSpec spec)
    {
        Brush preview, plate, sample;
        // Flat themes preview as a plain light or dark swatch with no plate or sample. The Windows
        // entry previews as light.
        if (spec.Picture == null)
        {
            var flat = new SolidColorBrush(spec.FollowSystem || !spec.Dark
                ? Color.FromRgb(0xF3, 0xF3, 0xF3)
                : Color.FromRgb(0x20, 0x20, 0x20));
            flat.Freeze();
            preview = flat;
            plate = Brushes.Transparent;
            sample = Brushes.Transparent;
        }
        else
        {
            // The picture fills the tile and is pinned to its bottom-right corner, so cropping
            // cuts the top and left.
            var image = new ImageBrush(LoadPicture(spec.Picture)) { Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Bottom };
            image.Freeze();
            preview = image;

            plate = new SolidColorBrush(Color.FromArgb(0x88, 0x10, 0x06, 0x04));
            plate.Freeze();

            var words = new SolidColorBrush(spec.Text.A == 0 ? Colors.White : spec.Text);
            words.Freeze();
            sample = words;
        }

        var accent = new SolidColorBrush(spec.FollowSystem
            ? Color.FromRgb(0x3F, 0xB1, 0xB8)
            : spec.Accent);
        // The Windows entry swaps in the live Windows accent for both the accent and the sample
        // brush, replacing the fixed colour set above.
        if (spec.FollowSystem)
        {
            var colour = new SolidColorBrush(ApplicationAccentColorManager.GetColorizationColor());
            colour.Freeze();
            accent = colour;
            sample = colour;
        }
        else
        {
            accent.Freeze();
        }

        return new ThemeChoice
        {
            Id = spec.Id,
            Name = spec.Name,
            Detail = spec.Detail,
            PreviewBrush = preview,
            PlateBrush = plate,
            AccentBrush = accent,
            SampleBrush = spec.Picture == null ? accent : sample,
            CanRemove = spec.Group == "custom"
        };
    }

    private static ImageSource LoadPicture(string file)
    {
        if (Pictures.TryGetValue(file, out var cached))
            return cached;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image into memory during EndInit, so the file is not held
            // open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Bundled themes come out of the embedded pack; your own ones off disk.
            bitmap.UriSource = Path.IsPathRooted(file)
                ? new Uri(file, UriKind.Absolute)
                : new Uri("pack://application:,,,/Themes/" + file, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            Pictures[file] = bitmap;
            return bitmap;
        }
        catch
        {
            // A missing picture must not take the screen down with it.
            return Blank();
        }
    }

    private static ImageSource Blank()
    {
        var pixels = new byte[] { 0x10, 0x0C, 0x0C, 0xFF, 0x10, 0x0C, 0x0C, 0xFF, 0x10, 0x0C, 0x0C, 0xFF, 0x10, 0x0C, 0x0C, 0xFF };
        // A 2 by 2 Bgra32 image. The stride of 8 is 2 pixels times 4 bytes.
        var source = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, pixels, 8);
        source.Freeze();
        return source;
    }

    private static void LiftPictureKeys()
    {
        // Removed rather than overwritten: an override carries its own brush
        // and ignores a fresh theme entirely, so one key left behind keeps the
        // previous picture text colour. Removal lets the default take over.
        var resources = System.Windows.Application.Current.Resources;
        // Removing a key that is not present does nothing, so this is harmless on the first apply.
        foreach (var key in PictureKeys) resources.Remove(key);
    }

    private static void Put(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        // Each call replaces the dictionary entry with a new frozen brush, so repeated applies
        // never share a mutable brush.
        System.Windows.Application.Current.Resources[key] = brush;
    }

    /// <summary>
    /// Overrides a standard WPF brush.
    /// </summary>
    private static void Set(ResourceKey key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        // Same as Put, but keyed by a WPF system ResourceKey rather than a string, so standard
        // controls that look up the system brushes pick it up.
        System.Windows.Application.Current.Resources[key] = brush;
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        // The result is truncated toward zero by the byte cast. Mixing 0 toward 255 by 0.14 gives
        // 35.7, which becomes 35. Amounts from 0 to 1 keep it within range.
        byte Channel(byte a, byte b) => (byte)(a + ((b - a) * amount));
        return Color.FromRgb(Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }

    private static double Luminance(Color color)
    {
        // A straight weighted average of the raw bytes with no gamma decoding, so mid-tones score
        // higher than with Rel.
        return ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255.0;
    }

}
