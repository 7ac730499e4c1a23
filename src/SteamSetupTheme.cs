/*
 * Holds the data behind the launcher's look. ThemeSpec records describe each theme and are built
 * through one factory per kind. ThemeGroup and ThemeChoice are the bindable items a picker lists,
 * and ThemeChoice raises change notifications when its selection flag changes.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace DorroZo;
/// <summary>
/// One way the launcher can look.
/// </summary>
internal sealed record ThemeSpec(
    string Id,
    string Name,
    string Detail,
    bool FollowSystem,
    bool Dark,
    Color Accent,
    string? Picture,
    Color Text,
    Color Scrim,
    string Group = ThemeSpec.BasicGroup)
{
    /// <summary>
    /// Group tags each spec; a spec made without a group falls into the basic group.
    /// </summary>
    public const string GameGroup = "game";
    public const string BasicGroup = "basic";
    public const string ElementGroup = "element";
    public const string CustomGroup = "custom";

    /// <summary>
    /// Follow specs carry no picture and leave accent, text and scrim at the default colour.
    /// </summary>
    public static ThemeSpec Follow(string id, string name, string detail) =>
        new(id, name, detail, true, true, default, null, default, default);

    public static ThemeSpec Flat(string id, string name, string detail, Color accent,
        bool dark = true) =>
        new(id, name, detail, false, dark, accent, null, default, default);

    /// <summary>
    /// Art specs are always dark and need a picture file plus text and scrim colours; they default
    /// to the game group.
    /// </summary>
    public static ThemeSpec Art(string id, string name, string detail, string file,
        Color accent, Color text, Color scrim, string group = GameGroup) =>
        new(id, name, detail, false, true, accent, file, text, scrim, group);

    /// <summary>
    /// Custom specs take their own darkness and picture and are always placed in the custom group.
    /// </summary>
    public static ThemeSpec Custom(string id, string name, string detail, bool dark,
        Color accent, string picture, Color text, Color scrim) =>
        new(id, name, detail, false, dark, accent, picture, text, scrim, CustomGroup);
}
/// <summary>A heading plus the ways to look.</summary>
public sealed class ThemeGroup
{
    public required string Name { get; init; }
    public required IReadOnlyList<ThemeChoice> Choices { get; init; }
}
public partial class ThemeChoice : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool isSelected;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Detail { get; init; }
    /// <summary>
    /// Unset brushes default to transparent, except SampleBrush, which defaults to white.
    /// </summary>
    public Brush PreviewBrush { get; init; } = Brushes.Transparent;
    public Brush PlateBrush { get; init; } = Brushes.Transparent;
    public Brush AccentBrush { get; init; } = Brushes.Transparent;
    public Brush SampleBrush { get; init; } = Brushes.White;
    public bool CanRemove { get; init; }
}
