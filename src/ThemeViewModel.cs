/*
 * Backs the theme settings page: it lists theme choices, applies the chosen one, builds and
 * removes custom themes, and manages the selected-game pane colour. The constructor calls Show,
 * which reloads the pane settings and rebuilds the theme groups from AppTheme, then marks one
 * choice selected. Most actions load AppSettings fresh, change it, save it, then apply the result
 * through AppTheme and call Show again so the list matches what is stored. The _loadingPane flag
 * lets LoadGamePane set the two toggle properties without their change handlers writing those
 * values back to settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using WpfApp = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;

namespace DorroZo;

/// <summary>
/// The theme page: built-in and custom themes, the custom theme adder, and
/// the selected game's pane colour.
/// </summary>
public partial class ThemeViewModel : ObservableObject
{
    /// <summary>
    /// Replaced as a whole on every Show; the same choice can sit in more than one group.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ThemeGroup> groups = Array.Empty<ThemeGroup>();

    /// <summary>Colour slots for a new custom theme.</summary>
    public IReadOnlyList<ThemeColorSlot> Colors { get; } = ThemeColorSlot.Create();

    [ObservableProperty] private string themeName = "";
    [ObservableProperty] private string picturePath = "";
    [ObservableProperty] private string pictureLabel = "No picture yet.";
    /// <summary>
    /// Clamped to 0–255 when the theme is added.
    /// </summary>
    [ObservableProperty] private int plateStrength = 200;
    [ObservableProperty] private string adderStatus = "";

    [ObservableProperty] private bool sameThemeForEveryGame;
    [ObservableProperty] private bool ownGameColor;
    /// <summary>
    /// True only while LoadGamePane runs; both toggle handlers return early while it is set.
    /// </summary>
    private bool _loadingPane;
    [ObservableProperty] private WpfBrush gamePaneSwatch = System.Windows.Media.Brushes.Transparent;

    public ThemeViewModel() => Show();

    [RelayCommand]
    private void Pick(ThemeChoice? choice)
    {
        if (choice == null)
        {
            return;
        }

        // Selection is by id, so copies of the picked theme in other groups light up too, and
        // every other choice is cleared.
        foreach (var item in Groups.SelectMany(group => group.Choices))
        {
            item.IsSelected = item.Id == choice.Id;
        }

        AppTheme.Use(choice.Id, WpfApp.Current?.MainWindow as FluentWindow);
    }

    public void Show(string? selectId = null)
    {
        LoadGamePane();

        // Falls back in order: the given id, then the active theme, then "windows".
        var wanted = string.IsNullOrWhiteSpace(selectId)
            ? (string.IsNullOrWhiteSpace(AppTheme.ActiveId) ? "windows" : AppTheme.ActiveId)
            : selectId;
        Groups = AppTheme.Groups();
        // Match on the ids, because the same choice turns up more than once.
        var found = false;
        foreach (var item in Groups.SelectMany(group => group.Choices))
        {
            item.IsSelected = item.Id == wanted;
            found |= item.IsSelected;
        }

        // If no choice matched, the first choice of the first non-empty group is selected; with no
        // choices at all, nothing is.
        if (found)
        {
            return;
        }

        var first = Groups.SelectMany(group => group.Choices).FirstOrDefault();
        if (first != null)
        {
            first.IsSelected = true;
        }
    }

    /// <summary>Reads the game-pane settings without the change handlers saving them back.</summary>
    private void LoadGamePane()
    {
        var settings = AppSettings.Load();
        // The flag must be raised before the toggles are assigned, or setting them would save the
        // values just read and re-apply the theme.
        _loadingPane = true;
        SameThemeForEveryGame = settings.SameThemeForEveryGame;
        OwnGameColor = settings.GamePaneOwnColor;
        PaintSwatch(settings.GamePaneColor);
        _loadingPane = false;
    }

    partial void OnSameThemeForEveryGameChanged(bool value)
    {
        if (_loadingPane)
        {
            return;
        }

        var settings = AppSettings.Load();
        if (value)
        {
            // Turning sharing on keeps the theme now showing, or the current game's stored theme
            // when none is active.
            var id = string.IsNullOrWhiteSpace(AppTheme.ActiveId)
                ? settings.ThemeFor(GameCatalog.Current.Id)
                : AppTheme.ActiveId;
            settings.ThemeId = id;
            settings.SameThemeForEveryGame = true;
        }
        else
        {
            // Turning sharing off restores the default themes rather than only clearing the flag.
            settings.RestoreDefaultThemes();
        }

        settings.Save();

        var main = WpfApp.Current?.MainWindow as FluentWindow;
        if (main != null)
        {
            AppTheme.ApplyCurrent(main);
        }

        // Show calls LoadGamePane, which sets this property again under the flag, so the handler
        // does not run twice.
        Show();
    }

    partial void OnOwnGameColorChanged(bool value)
    {
        if (_loadingPane)
        {
            return;
        }

        SaveGamePane(value, null);
    }

    [RelayCommand]
    private void DefaultThemes()
    {
        var settings = AppSettings.Load();
        settings.RestoreDefaultThemes();
        settings.Save();

        var main = WpfApp.Current?.MainWindow as FluentWindow;
        if (main != null)
        {
            AppTheme.ApplyCurrent(main);
        }

        Show();
    }

    private void PaintSwatch(string html)
    {
        System.Windows.Media.Color color;
        try
        {
            // ConvertFromString throws on text it cannot read, so such input lands on the fixed
            // fallback colour below.
            color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(html)!;
        }
        catch
        {
            color = System.Windows.Media.Color.FromRgb(59, 110, 200);
        }

        // A fully transparent colour such as "#00FFFFFF" would draw an invisible swatch, so it
        // gets the same fallback.
        if (color.A == 0)
        {
            color = System.Windows.Media.Color.FromRgb(59, 110, 200);
        }

        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        GamePaneSwatch = brush;
    }

    /// <summary>Saves the panel's choice and has every open window re-tint.</summary>
    private void SaveGamePane(bool own, string? html)
    {
        var settings = AppSettings.Load();
        settings.GamePaneOwnColor = own;
        // A null or blank colour keeps the stored one, so the toggle alone changes only the
        // own-colour flag.
        if (!string.IsNullOrWhiteSpace(html))
        {
            settings.GamePaneColor = html;
        }

        settings.Save();
        AppTheme.PaintGamePane();
    }

    [RelayCommand]
    private void PickGamePaneColor()
    {
        var settings = AppSettings.Load();
        var html = ShellDialogs.PickColor(WpfApp.Current?.MainWindow, settings.GamePaneColor, "Selected game");
        // Null means the dialog was cancelled; nothing is painted or saved.
        if (html == null)
        {
            return;
        }
        PaintSwatch(html);
        SaveGamePane(true, html);
        // If the toggle was off, this raises OnOwnGameColorChanged, which saves again with a null
        // colour and so keeps the colour just stored.
        OwnGameColor = true;
    }

    [RelayCommand]
    private void ChoosePicture()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Theme picture",
            Filter = "Pictures (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
        };
        if (dialog.ShowDialog(WpfApp.Current?.MainWindow) != true)
        {
            return;
        }

        PicturePath = dialog.FileName;
        PictureLabel = System.IO.Path.GetFileName(dialog.FileName);
        // Clears any earlier error now that a new picture is chosen.
        AdderStatus = "";
    }

    [RelayCommand]
    private void PickSlot(ThemeColorSlot? slot)
    {
        if (slot == null)
        {
            return;
        }
        var pick = ShellDialogs.PickColor(WpfApp.Current?.MainWindow, slot.Html, slot.Label);
        if (pick == null)
        {
            return;
        }
        slot.Set(pick);
    }

    /// <summary>Keeps the picture, saves the theme, and switches to it.</summary>
    [RelayCommand]
    private void AddCustom()
    {
        // Trimmed, cut to 40 characters, then trimmed again, so a cut that ends in a space
        // shortens the name further.
        var title = ThemeName.Trim();
        if (title.Length == 0)
        {
            AdderStatus = "Name the theme first.";
            return;
        }
        if (title.Length > 40)
        {
            title = title[..40].Trim();
        }

        var settings = AppSettings.Load();
        settings.CustomThemes ??= new List<CustomTheme>();
        // The limit is checked before adding, so at most 24 custom themes are stored.
        if (settings.CustomThemes.Count >= 24)
        {
            AdderStatus = "You can keep 24 of your own themes. Remove one first.";
            return;
        }

        // "custom-" plus the first 12 hex digits of a new GUID gives a 19-character id.
        var id = "custom-" + Guid.NewGuid().ToString("N")[..12];
        var picture = "";
        if (!string.IsNullOrWhiteSpace(PicturePath))
        {
            // The picture is kept under the new id before anything is saved; on failure the note
            // is shown and no theme is added.
            var saved = CustomThemes.KeepPicture(id, PicturePath, out var note);
            if (saved == null)
            {
                AdderStatus = note;
                return;
            }

            picture = saved;
        }

        // Each colour is read from its slot by key; First throws if a key has no slot.
        var theme = new CustomTheme
        {
            Id = id,
            Name = title,
            Picture = picture,
            Words = Html("words"),
            Buttons = Html("buttons"),
            ButtonWords = Html("buttonWords"),
            Panels = Html("panels"),
            Fields = Html("fields"),
            Lines = Html("lines"),
            Plate = Html("plate"),
            PlateAlpha = Math.Clamp(PlateStrength, 0, 255),
        };
        settings.CustomThemes.Add(theme);
        settings.Save();

        // The theme is applied before the adder fields are reset, and Show then selects the new
        // theme by its id.
        AppTheme.Use(theme.Id, WpfApp.Current?.MainWindow as FluentWindow);
        ThemeName = "";
        PicturePath = "";
        PictureLabel = "No picture yet.";
        AdderStatus = "Added " + theme.Name + ".";
        Show(theme.Id);
    }

    [RelayCommand]
    private void RemoveCustom(ThemeChoice? choice)
    {
        // Choices that cannot be removed are ignored.
        if (choice == null || !choice.CanRemove)
        {
            return;
        }

        var settings = AppSettings.Load();
        settings.CustomThemes ??= new List<CustomTheme>();
        var theme = settings.CustomThemes.FirstOrDefault(item => item.Id == choice.Id);
        if (theme == null)
        {
            return;
        }

        settings.CustomThemes.Remove(theme);
        // The settings are saved without the theme before its picture is deleted and dropped from
        // AppTheme.
        settings.Save();
        CustomThemes.DeletePicture(theme);
        AppTheme.DropPicture(theme.Picture);

        var name = string.IsNullOrWhiteSpace(theme.Name) ? "that theme" : theme.Name;
        // Removing the active theme switches back to "windows".
        if (AppTheme.ActiveId == theme.Id)
        {
            AppTheme.Use("windows", WpfApp.Current?.MainWindow as FluentWindow);
        }

        AdderStatus = "Removed " + name + ".";
        Show();
    }

    private string Html(string key) => Colors.First(item => item.Key == key).Html;
}
