/*
 * Reads starting-town regions and spawn points from two Lua files that sit beside the server's ini
 * file and keeps them in private lists. It copies those lists into observable row collections for
 * the view. Each command checks the edit fields, changes a private list, and then rebuilds the
 * rows, which restores or moves the selection. Save may first append a region naming the points
 * file, then writes both files as UTF-8 with no byte order mark. A separate class holds one
 * command group and passes every expand or collapse to a callback.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

public partial class SpawnsViewModel : ObservableObject
{
    private readonly string _regionsPath;
    private readonly string _pointsPath;
    private readonly string _pointsFileName;
    /// <summary>
    /// These lists are the working data; Towns and Points are rebuilt from them after every change.
    /// </summary>
    private readonly List<SpawnForm.SpawnRegion> _regions = [];
    private readonly List<SpawnForm.SpawnPoint> _points = [];

    public SpawnsViewModel(string iniPath)
    {
        var folder = Path.GetDirectoryName(iniPath)!;
        var server = Path.GetFileNameWithoutExtension(iniPath);
        // For an ini named abc.ini, the two files are abc_spawnregions.lua and abc_spawnpoints.lua
        // in the ini's folder.
        _regionsPath = Path.Combine(folder, server + "_spawnregions.lua");
        _pointsPath = Path.Combine(folder, server + "_spawnpoints.lua");
        _pointsFileName = server + "_spawnpoints.lua";
        PathText = "Advanced: " + _regionsPath + "    " + _pointsPath;
        if (File.Exists(_regionsPath))
        {
            _regions.AddRange(SpawnForm.ReadRegions(File.ReadAllText(_regionsPath)));
        }
        // A missing file, or one that yields no regions, falls back to the default regions; points
        // have no such fallback and may stay empty.
        if (_regions.Count == 0)
        {
            _regions.AddRange(SpawnForm.DefaultRegions());
        }
        if (File.Exists(_pointsPath))
        {
            _points.AddRange(SpawnForm.ReadPoints(File.ReadAllText(_pointsPath)));
        }
        Profession = "unemployed";
        PublishTowns();
        PublishPoints();
    }

    public Window? DialogOwner { get; set; }
    public ObservableCollection<TownRow> Towns { get; } = [];
    public ObservableCollection<PointRow> Points { get; } = [];

    [ObservableProperty] private string pathText = "";
    [ObservableProperty] private TownRow? selectedTown;
    [ObservableProperty] private PointRow? selectedPoint;
    [ObservableProperty] private string townName = "";
    [ObservableProperty] private string mapFolder = "";
    [ObservableProperty] private string profession = "unemployed";
    [ObservableProperty] private string worldX = "0";
    [ObservableProperty] private string worldY = "0";
    [ObservableProperty] private string posX = "0";
    [ObservableProperty] private string posY = "0";
    [ObservableProperty] private string floor = "0";

    partial void OnSelectedTownChanged(TownRow? value)
    {
        // A null selection, as when the list is emptied, leaves the edit fields holding their last
        // values.
        if (value == null) return;
        TownName = value.Region.Name;
        MapFolder = value.Region.File;
    }

    partial void OnSelectedPointChanged(PointRow? value)
    {
        if (value == null) return;
        Profession = value.Point.Profession;
        WorldX = value.Point.WorldX.ToString();
        WorldY = value.Point.WorldY.ToString();
        PosX = value.Point.PosX.ToString();
        PosY = value.Point.PosY.ToString();
        Floor = value.Point.PosZ.ToString();
    }

    [RelayCommand]
    private void AddTown()
    {
        var name = TownName.Trim();
        var folder = MapFolder.Trim();
        if (name.Length == 0 || folder.Length == 0)
        {
            MessageBox.Show(DialogOwner, "Enter a town name and the map folder.", "Starting town", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // ServerFile is true only for a bare name with no slash, so "abc.lua" gives true and
        // "media/maps/X" gives false.
        _regions.Add(new SpawnForm.SpawnRegion { Enabled = true, Name = name, File = folder, ServerFile = !folder.Contains('/') && !folder.Contains('\\') });
        PublishTowns();
        // PublishTowns kept the old selection, so this moves it to the new row at the end.
        SelectedTown = Towns.LastOrDefault();
    }

    [RelayCommand]
    private void RemoveTown()
    {
        if (SelectedTown == null) return;
        // Removal is by reference; the removed region is then gone, so PublishTowns selects the
        // first row, or nothing.
        _regions.Remove(SelectedTown.Region);
        PublishTowns();
    }

    [RelayCommand]
    private void AddPoint()
    {
        if (!ReadPoint(out var point)) return;
        _points.Add(point);
        PublishPoints();
        SelectedPoint = Points.LastOrDefault();
    }

    [RelayCommand]
    private void UpdatePoint()
    {
        if (SelectedPoint == null) return;
        if (!ReadPoint(out var point)) return;
        // A new point replaces the old one at the same index, so list order is kept.
        var index = _points.IndexOf(SelectedPoint.Point);
        if (index < 0) return;
        _points[index] = point;
        PublishPoints();
        // PublishPoints cannot find the replaced point and selects index 0, so the edited row is
        // selected again here.
        SelectedPoint = Points.ElementAtOrDefault(index);
    }

    [RelayCommand]
    private void RemovePoint()
    {
        if (SelectedPoint == null) return;
        _points.Remove(SelectedPoint.Point);
        PublishPoints();
    }

    [RelayCommand]
    private void Save()
    {
        // Points need a region that loads the points file.
        if (_points.Count > 0 && !_regions.Any(region => region.Enabled && region.File.Equals(_pointsFileName, StringComparison.OrdinalIgnoreCase)))
        {
            // Only added when points exist and no enabled region names the points file, ignoring
            // case; the region stays in the list even if the write below fails.
            _regions.Add(new SpawnForm.SpawnRegion { Enabled = true, Name = "Custom", File = _pointsFileName, ServerFile = true });
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_regionsPath)!);
            File.WriteAllText(_regionsPath, SpawnForm.WriteRegions(_regions), new UTF8Encoding(false));
            File.WriteAllText(_pointsPath, SpawnForm.WritePoints(_points), new UTF8Encoding(false));
            MessageBox.Show(
                DialogOwner,
                "Saved.\r\n\r\nRestart the server so new players use these starting towns.\r\n\r\nAdvanced:\r\n" + _regionsPath + "\r\n" + _pointsPath,
                "Starting towns saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Rebuilds the rows so a region added above becomes visible.
            PublishTowns();
        }
        catch (Exception e)
        {
            MessageBox.Show(DialogOwner, e.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool ReadPoint(out SpawnForm.SpawnPoint point)
    {
        // The out value must be set before the early returns; callers use it only on true.
        point = new SpawnForm.SpawnPoint();
        var name = Profession.Trim();
        // Only letters, digits and underscores pass, so "police officer" is rejected.
        if (name.Length == 0 || name.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
        {
            MessageBox.Show(DialogOwner, "Profession must be a name like unemployed or policeofficer, with no spaces.", "Spawn point", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Checks stop at the first bad field; limits include both ends, so 2000 passes and 2001
        // fails.
        if (!InRange(WorldX, 0, 2000, out var worldX) || !InRange(WorldY, 0, 2000, out var worldY) ||
            !InRange(PosX, 0, 2000, out var posX) || !InRange(PosY, 0, 2000, out var posY) ||
            !InRange(Floor, -32, 32, out var floor))
        {
            MessageBox.Show(DialogOwner, "Cell and position use whole numbers from 0 to 2000. Floor uses -32 to 32.", "Spawn point", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        point.Profession = name;
        point.WorldX = worldX;
        point.WorldY = worldY;
        point.PosX = posX;
        point.PosY = posY;
        point.PosZ = floor;
        return true;
    }

    private static bool InRange(string text, int min, int max, out int value)
    {
        // Trims first, so " 12 " passes; text that is not a number fails the parse.
        return int.TryParse(text.Trim(), out value) && value >= min && value <= max;
    }

    private void PublishTowns()
    {
        // The region is saved before Clear because every row is rebuilt as a new object and is
        // matched by region afterwards.
        var keep = SelectedTown?.Region;
        Towns.Clear();
        foreach (var region in _regions)
        {
            Towns.Add(new TownRow(region));
        }
        SelectedTown = Towns.FirstOrDefault(row => row.Region == keep) ?? Towns.FirstOrDefault();
    }

    private void PublishPoints()
    {
        // The selection is carried over by position. If the point is no longer in the list the
        // index is -1, which clamps to row 0; an index past the end moves to the last row.
        var index = SelectedPoint == null ? -1 : _points.IndexOf(SelectedPoint.Point);
        Points.Clear();
        foreach (var point in _points)
        {
            Points.Add(new PointRow(point));
        }
        if (Points.Count == 0)
        {
            SelectedPoint = null;
        }
        else
        {
            SelectedPoint = Points[Math.Clamp(index, 0, Points.Count - 1)];
        }
    }
}

/// <summary>One command group as a collapsible page section.</summary>
public partial class CommandGroup : ObservableObject
{
    /// <summary>
    /// Takes the group name and the new expanded state.
    /// </summary>
    private readonly Action<string, bool> _remember;

    public CommandGroup(string name, IEnumerable<ConsoleCommand> commands, bool expanded, Action<string, bool> remember)
    {
        Name = name;
        Commands = new ObservableCollection<ConsoleCommand>(commands);
        _remember = remember;
        // Set after _remember because a true value raises the change handler, which calls the
        // callback while the object is still being built.
        IsExpanded = expanded;
    }

    public string Name { get; }
    /// <summary>
    /// Counts when read; adding to Commands raises no change notice for Title.
    /// </summary>
    public string Title => Name + " (" + Commands.Count + ")";
    public ObservableCollection<ConsoleCommand> Commands { get; }

    [ObservableProperty] private bool isExpanded;

    partial void OnIsExpandedChanged(bool value) => _remember(Name, value);
}
