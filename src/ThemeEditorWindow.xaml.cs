/*
 * Holds the theme editor's color slots. Each slot pairs a key and label with a hex string and a
 * frozen brush painted from it, and Create builds a new set with starting values on each call.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

/// <summary>One named color slot the editor lets the maker set a hex value for.</summary>
public partial class ThemeColorSlot : ObservableObject
{
    public required string Key { get; init; }
    public required string Label { get; init; }

    /// <summary>The slot's current hex value, e.g. <c>#226BE3</c>.</summary>
    [ObservableProperty]
    private string html = "#FFFFFF";

    /// <summary>The slot's color as a brush, for the swatch beside the hex.</summary>
    [ObservableProperty]
    private Brush swatch = Brushes.White;

    /// <summary>Sets the hex and keeps the swatch painted in step with it.</summary>
    public void Set(string next)
    {
        // The hex is kept even when it does not parse, so the field shows what was typed while the
        // swatch falls back to white.
        Html = next;
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(next)!;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            Swatch = brush;
        }
        catch { Swatch = Brushes.White; }
    }

    /// <summary>The slots in the order they sit in the editor.</summary>
    public static IReadOnlyList<ThemeColorSlot> Create() => new[]
    {
        Make("words", "Words", "#F7F4EE"),
        Make("buttons", "Buttons", "#E2231A"),
        Make("buttonWords", "Button words", "#FFF6EA"),
        Make("panels", "Panels", "#1A1218"),
        Make("fields", "Fields", "#120E14"),
        Make("lines", "Lines", "#C45A4A"),
        Make("plate", "Plate", "#100604"),
    };

    private static ThemeColorSlot Make(string key, string label, string html)
    {
        // Going through Set paints the swatch to match the starting hex.
        var slot = new ThemeColorSlot { Key = key, Label = label };
        slot.Set(html);
        return slot;
    }
}
