/*
 * SpawnsPage takes its data from the view model passed to Open. TownRow and PointRow wrap spawn
 * regions and points with display labels, and TownRow writes its toggle back into the wrapped
 * region.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

/// <summary>
/// spawnspage.xaml. Shows the towns and their spawn points from the view model it is opened with.
/// </summary>
public partial class SpawnsPage : Page
{
    public SpawnsPage() => InitializeComponent();

    /// <summary>
    /// Bindings have no data until this is called.
    /// </summary>
    public void Open(SpawnsViewModel spawns) => DataContext = spawns;
}

/// <summary>
/// One town row, a wrapper over SpawnForm.SpawnRegion. Toggling the row sets the region's Enabled.
/// </summary>
public partial class TownRow : ObservableObject
{
    [ObservableProperty]
    bool enabled;

    internal TownRow(SpawnForm.SpawnRegion region)
    {
        Region = region;
        // Sets the backing field, so OnEnabledChanged does not fire during construction and the
        // region is not written back.
        enabled = region.Enabled;
    }

    internal SpawnForm.SpawnRegion Region { get; }

    partial void OnEnabledChanged(bool value) => Region.Enabled = value;

    /// <summary>
    /// A region named "North" from file "north.lua" shows as "North   north.lua".
    /// </summary>
    public string Label => Region.Name + "   " + Region.File;
}

/// <summary>
/// One spawn point in the selected town's list.
/// </summary>
public partial class PointRow : ObservableObject
{
    internal PointRow(SpawnForm.SpawnPoint point)
    {
        Point = point;
    }

    internal SpawnForm.SpawnPoint Point { get; set; }

    /// <summary>
    /// Shows, for example, "cell 10,12   pos 5,7   floor 0" after the profession.
    /// </summary>
    public string Label => Point.Profession + "   cell " + Point.WorldX + "," + Point.WorldY + "   pos " + Point.PosX + "," + Point.PosY + "   floor " + Point.PosZ;
}
