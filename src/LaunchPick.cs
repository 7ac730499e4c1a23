/*
 * One installed server's row in the auto-start list; only Checked raises change notifications, the
 * rest is set at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

/// <summary>Row in the start-with-Windows list.</summary>
public partial class LaunchPick : ObservableObject
{
    [ObservableProperty] private bool _checked;

    public required string Key { get; init; }
    public required string Game { get; init; }
    public required string Name { get; init; }
    public required string Label { get; init; }
}
