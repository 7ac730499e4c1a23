/*
 * Holds the user's app-wide preferences as one object that is read from and written to a JSON file
 * in the local application data folder. Load falls back to defaults on any read or parse failure,
 * and Save overwrites the whole file. The per-game theme map is filled from a fixed default table:
 * EnsureGameThemes adds missing entries and reports whether a save is due, ThemeFor resolves a
 * game's theme with the shared-theme switch taking priority, and RememberTheme and
 * RestoreDefaultThemes change ThemeId and the map together. It also writes or removes this Windows
 * account's startup registry row and turns stored hex strings into console colours.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace DorroZo;

internal sealed class AppSettings
{
    public bool UseEmbeddedConsole { get; set; } = true;
    public double FontScale { get; set; } = 1.0;
    public string ConsoleTextColor { get; set; } = "#FFFFFF";
    public string ConsoleBackColor { get; set; } = "#000000";
    public int ConsoleMaxLines { get; set; } = 25;
    public bool StartWithWindows { get; set; }
    public bool StartServerOnLaunch { get; set; }
    public List<string>? AutoStartServers { get; set; }
    public string InstallRoot { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ClientModsFolder { get; set; } = "";
    public string SteamInstall { get; set; } = "";
    public bool? SteamOnThisPc { get; set; }
    public string CommandUser { get; set; } = "";
    public Dictionary<string, int> CommandUses { get; set; } = new();
    public string ThemeId { get; set; } = "windows";

    public bool PhoneMode { get; set; }
    public string GamePaneColor { get; set; } = "#3B6EC8";

    /// <summary>
    /// Which theme each server game uses, keyed by game id.
    /// </summary>
    public Dictionary<string, string> GameThemes { get; set; } = new();

    /// <summary>
    /// Put every game on the one theme chosen, behind this key. Off by default.
    /// </summary>
    public bool SameThemeForEveryGame { get; set; }

    /// <summary>
    /// Fills the pane behind each game's logo and title with one flat GamePaneColor.
    /// </summary>
    public bool GamePaneOwnColor { get; set; }

    /// <summary>The selected game, so the right theme can be used at once on the next start.</summary>
    public string GameId { get; set; } = "";

    /// <summary>
    /// Backfills the per-game theme map. Returns whether anything was added, so the
    /// caller knows to save.
    /// </summary>
    public bool EnsureGameThemes()
    {
        // A settings file that holds null for the map deserializes to null, replacing the
        // initializer, so the map is recreated before use.
        GameThemes ??= new Dictionary<string, string>();
        bool changed = false;
        // With no selected game, the first table entry stands in for it, so the current ThemeId is
        // carried over to that game; an existing entry is not overwritten, and a blank ThemeId
        // carries nothing over.
        string selected = string.IsNullOrWhiteSpace(GameId) ? GameThemeDefaults[0].game : GameId;
        if (!GameThemes.ContainsKey(selected) && !string.IsNullOrWhiteSpace(ThemeId))
        {
            GameThemes[selected] = ThemeId;
            changed = true;
        }
        // Every table game missing from the map then gets its default, so after one call the map
        // holds a key for each of the 17 table entries.
        foreach (var (game, theme) in GameThemeDefaults)
        {
            if (!GameThemes.ContainsKey(game))
            {
                GameThemes[game] = theme;
                changed = true;
            }
        }
        // True when either step added a key; a second call with nothing changed in between returns
        // false.
        return changed;
    }

    /// <summary>
    /// Order matters: entry 0 is the fallback game in EnsureGameThemes and the fallback theme in
    /// DefaultTheme.
    /// </summary>
    private static readonly (string game, string theme)[] GameThemeDefaults =
    {
        ("project-zomboid", "zomboid"), ("palworld", "palworld"), ("valheim", "valheim"),
        ("arma3", "arma3"), ("arma-reforger", "reforger"), ("arkse", "arkse"),
        ("gmod", "gmod"), ("l4d2", "l4d2"), ("dst", "dst"), ("unturned", "unturned"),
        ("squad", "squad"), ("sandstorm", "sandstorm"), ("barotrauma", "barotrauma"),
        ("soulmask", "soulmask"), ("conan", "conan"), ("spaceengineers", "spaceengineers"),
        ("abiotic", "abiotic"),
    };

    /// <summary>The theme a game is painted in.</summary>
    public string ThemeFor(string gameId)
    {
        // The shared switch wins only while ThemeId is set; otherwise the per-game entry is used,
        // and a missing, null or blank entry falls back to the table default.
        if (SameThemeForEveryGame && !string.IsNullOrWhiteSpace(ThemeId))
        {
            return ThemeId;
        }
        return GameThemes is not null && GameThemes.TryGetValue(gameId, out string? theme)
            && !string.IsNullOrWhiteSpace(theme)
            ? theme
            : DefaultTheme(gameId);
    }

    /// <summary>
    /// Linear scan of the table; an id it does not hold, including an empty one, gets the first
    /// entry's theme rather than null.
    /// </summary>
    private static string DefaultTheme(string gameId)
    {
        foreach (var (game, theme) in GameThemeDefaults)
        {
            if (game == gameId) return theme;
        }
        return GameThemeDefaults[0].theme;
    }

    /// <summary>Put every theme back as it shipped, before any adjusting of our own.</summary>
    public void RestoreDefaultThemes()
    {
        // A new dictionary drops entries for games outside the table as well as any changed ones.
        GameThemes = new Dictionary<string, string>();
        foreach (var (game, theme) in GameThemeDefaults)
        {
            GameThemes[game] = theme;
        }
        SameThemeForEveryGame = false;
        // ThemeId follows the selected game's default, so with no GameId set it becomes the first
        // entry's theme.
        ThemeId = DefaultTheme(GameId);
    }

    /// <summary>
    /// Puts a theme beside the game, so coming back to a game brings its own
    /// skin with it.
    /// </summary>
    public void RememberTheme(string gameId, string themeId)
    {
        GameThemes ??= new Dictionary<string, string>();
        // ThemeId is updated in both modes, so in shared mode the choice becomes the theme
        // ThemeFor returns for every game.
        ThemeId = themeId;
        // In shared mode the per-game map is left untouched, so each game's own entry is still
        // there when sharing is switched off.
        if (SameThemeForEveryGame)
        {
            if (string.IsNullOrWhiteSpace(GameId))
            {
                GameId = gameId;
            }
            return;
        }
        GameThemes[gameId] = themeId;
        // GameId is only filled when empty; a game already selected is not replaced here.
        if (string.IsNullOrWhiteSpace(GameId))
        {
            GameId = gameId;
        }
    }

    public string UpdateUrl { get; set; } = "";

    /// <summary>owner/name of the GitHub repository whose releases the PZO installers fetch; blank until set.</summary>
    public string PzoReleaseRepo { get; set; } = "";

    /// <summary>
    /// Themes you have built in the Custom colours theme. Saved with the rest of your
    /// settings, so they come back on every launch.
    /// </summary>
    public List<CustomTheme> CustomThemes { get; set; } = new();

    /// <summary>
    /// Per-user location: Save creates its folder, and Load treats a missing file as a first run.
    /// </summary>
    private static string PathName => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DorroZo", "app-settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(PathName))
            {
                return new AppSettings();
            }
            // A JSON literal null deserializes to null, hence the fallback; properties absent from
            // the file keep their initializers.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathName)) ?? new AppSettings();
        }
        catch
        {
            // Any read or parse failure yields defaults without an error, and the next Save
            // overwrites the unreadable file.
            return new AppSettings();
        }
    }

    public void Save()
    {
        // Save has no catch, so folder or write errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Turns "open at Windows sign-in" on or off by writing or erasing a row in this Windows
    /// account's own startup list.
    /// </summary>
    public static void SetWindowsStartup(bool enabled)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        // Without the Run key nothing is written and no error is raised.
        if (key is null) return;

        if (!enabled)
        {
            // Passing false makes DeleteValue ignore a missing value, so these calls do nothing
            // when the rows are absent.
            key.DeleteValue("DorroZo", false);
            // Older default; remove too so only the new row remains.
            key.DeleteValue("Solvirel - Project Zomboid Server Manager", false);
            key.DeleteValue("Solvirel - Steam CMD Server Manager", false);
            return;
        }

        // If the process path is unknown, the existing rows are left as they are.
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe)) return;
        // Turning the option on removes the other two rows first, then writes one row whose value
        // is the quoted executable path, so a path with spaces still runs as a single command.
        key.DeleteValue("DorroZo", false);
        key.DeleteValue("Solvirel - Project Zomboid Server Manager", false);
        key.SetValue("Solvirel - Steam CMD Server Manager", "\"" + exe + "\"");
    }

    // The console colours are read and written as hex
    public Color ConsoleText() => ReadColor(ConsoleTextColor, Color.White);

    public Color ConsoleBack() => ReadColor(ConsoleBackColor, Color.Black);

    /// <summary>
    /// A blank value takes the fallback, and text ColorTranslator cannot parse throws and is
    /// caught, so a value such as "#GGG" also gives the fallback instead of an error.
    /// </summary>
    private static Color ReadColor(string html, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(html) ? fallback : ColorTranslator.FromHtml(html);
        }
        catch
        {
            return fallback;
        }
    }
}

/// <summary>
/// A theme built here rather than one that shipped with the app.
/// </summary>
public sealed class CustomTheme
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Picture { get; set; } = "";
    public string Words { get; set; } = "#F7F4EE";
    public string Buttons { get; set; } = "#E2231A";
    public string ButtonWords { get; set; } = "#FFF6EA";
    public string Panels { get; set; } = "#1A1218";
    public string Fields { get; set; } = "#120E14";
    public string Lines { get; set; } = "#C45A4A";
    public string Plate { get; set; } = "#100604";
    public int PlateAlpha { get; set; } = 200;
}
