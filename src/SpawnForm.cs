/*
 * Edits a server's two Lua spawn files through one form. The region file lists the towns, each
 * enabled or commented out, and the points file lists extra spawn points grouped by profession.
 * The constructor builds both paths from the ini path and parses any files that exist into the
 * _regions and _points lists. If no region entry is read, it falls back to a built-in town list.
 * Each button changes a list and then rebuilds the matching list box, so list box rows line up
 * with list indexes. Save rewrites both files with the Write methods, which emit the shapes the
 * Read methods parse back.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

namespace DorroZo;

internal sealed class SpawnForm : Form
{
    private readonly string _regionsPath;
    private readonly string _pointsPath;
    /// <summary>
    /// Bare points file name. Save compares it with region File values and writes it as a
    /// serverfile entry, so the region list refers to the points file by name rather than by full
    /// path.
    /// </summary>
    private readonly string _pointsFileName;
    /// <summary>
    /// Backing data for the two list boxes. Row i in each box is built from entry i here, and every
    /// handler indexes these lists with the box's SelectedIndex.
    /// </summary>
    private readonly List<SpawnRegion> _regions = new();
    private readonly List<SpawnPoint> _points = new();
    private readonly CheckedListBox _regionList = new() { Dock = DockStyle.Fill, IntegralHeight = false, CheckOnClick = true };
    private readonly ListBox _pointList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _name = new() { Dock = DockStyle.Fill };
    private readonly TextBox _file = new() { Dock = DockStyle.Fill };
    private readonly TextBox _profession = new() { Dock = DockStyle.Fill, Text = "unemployed" };
    private readonly NumericUpDown _worldX = Num();
    private readonly NumericUpDown _worldY = Num();
    private readonly NumericUpDown _posX = Num();
    private readonly NumericUpDown _posY = Num();
    /// <summary>
    /// Floor allows negative levels from -32 to 32; the other numeric boxes keep Num's default
    /// range of 0 to 2000.
    /// </summary>
    private readonly NumericUpDown _posZ = Num(-32, 32);
    /// <summary>
    /// Set while FillRegions repopulates the checked list, because SetItemChecked raises ItemCheck
    /// and the handler would otherwise write into _regions during the rebuild.
    /// </summary>
    private bool _loading;

    public SpawnForm(string iniPath)
    {
        // Both file paths come from the ini path; for example, C:\srv\servertest.ini gives
        // C:\srv\servertest_spawnregions.lua and C:\srv\servertest_spawnpoints.lua.
        var folder = Path.GetDirectoryName(iniPath)!;
        var file = Path.GetFileNameWithoutExtension(iniPath);
        _regionsPath = Path.Combine(folder, file + "_spawnregions.lua");
        _pointsPath = Path.Combine(folder, file + "_spawnpoints.lua");
        _pointsFileName = file + "_spawnpoints.lua";
        Text = "Starting towns";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(900, 640);
        Font = FormLayout.Ui();
        // Regions read from the file keep their order and their commented-out state. If the file
        // is absent or no entry matches ReadRegions' pattern, the default towns are used instead.
        if (File.Exists(_regionsPath)) _regions.AddRange(ReadRegions(File.ReadAllText(_regionsPath)));
        if (_regions.Count == 0) _regions.AddRange(DefaultRegions());
        // Points have no defaults, so a missing points file leaves the list empty.
        if (File.Exists(_pointsPath)) _points.AddRange(ReadPoints(File.ReadAllText(_pointsPath)));

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        var towns = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        towns.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        towns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        towns.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
        towns.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        towns.Controls.Add(Heading("Towns new players can spawn in"), 0, 0);
        towns.Controls.Add(_regionList, 0, 1);
        var inputs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inputs.Controls.Add(new Label { Text = "Name", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
        inputs.Controls.Add(_name, 1, 0);
        inputs.Controls.Add(new Label { Text = "Map folder", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
        inputs.Controls.Add(_file, 1, 1);
        towns.Controls.Add(inputs, 0, 2);
        var cityButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        cityButtons.Controls.Add(Make("Add town", (_, _) => AddRegion()));
        cityButtons.Controls.Add(Make("Remove", (_, _) => RemoveRegion()));
        towns.Controls.Add(cityButtons, 0, 3);

        var points = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        points.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        points.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        points.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        points.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        points.Controls.Add(Heading("Extra starting points"), 0, 0);
        points.Controls.Add(_pointList, 0, 1);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(grid, 0, "Profession", _profession);
        AddField(grid, 1, "World cell X", _worldX);
        AddField(grid, 2, "World cell Y", _worldY);
        AddField(grid, 3, "Position X", _posX);
        AddField(grid, 4, "Position Y", _posY);
        AddField(grid, 5, "Floor", _posZ);
        points.Controls.Add(grid, 0, 2);
        var pointButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        pointButtons.Controls.Add(Make("Add point", (_, _) => AddPoint()));
        pointButtons.Controls.Add(Make("Update point", (_, _) => UpdatePoint()));
        pointButtons.Controls.Add(Make("Remove point", (_, _) => RemovePoint()));
        points.Controls.Add(pointButtons, 0, 3);

        root.Controls.Add(towns, 0, 0);
        root.Controls.Add(points, 1, 0);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 96, Padding = new Padding(16, 8, 16, 8) };
        bottom.Controls.Add(Make("Save", (_, _) => Save()));
        bottom.Controls.Add(Make("Close", (_, _) => Close()));
        var path = new Label
        {
            Text = "Advanced: " + _regionsPath + "    " + _pointsPath,
            Dock = DockStyle.Bottom,
            Height = 32,
            ForeColor = System.Drawing.Color.DimGray,
            Font = FormLayout.Ui(0.85f),
            AutoEllipsis = true,
            Padding = new Padding(16, 0, 16, 0)
        };
        Controls.Add(root); Controls.Add(bottom); Controls.Add(path);

        // ItemCheck fires before the check state changes, so the new state is read from e.NewValue
        // rather than from GetItemChecked.
        _regionList.ItemCheck += (_, e) => { if (!_loading && e.Index >= 0 && e.Index < _regions.Count) _regions[e.Index].Enabled = e.NewValue == CheckState.Checked; };
        _regionList.SelectedIndexChanged += (_, _) => ShowRegion();
        _pointList.SelectedIndexChanged += (_, _) => ShowPoint();
        // Filling the regions selects the first town, and through SelectedIndexChanged that loads
        // its name and folder into the inputs.
        FillRegions(); FillPoints();
        UiScale.Apply(this);
    }

    private static Label Heading(string text) => new() { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft };

    private static Button Make(string text, EventHandler click)
    {
        var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(120, 52), Margin = new Padding(0, 4, 12, 4), Padding = new Padding(12, 6, 12, 6) };
        b.Click += click;
        return b;
    }

    private static NumericUpDown Num(int min = 0, int max = 2000) => new() { Minimum = min, Maximum = max, Width = 140, Dock = DockStyle.Left };

    private static void AddField(TableLayoutPanel grid, int row, string label, Control box)
    {
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
        grid.Controls.Add(box, 1, row);
    }

    private void FillRegions()
    {
        _loading = true;
        _regionList.Items.Clear();
        foreach (var region in _regions) { var index = _regionList.Items.Add(region.Name + "   " + region.File); _regionList.SetItemChecked(index, region.Enabled); }
        _loading = false;
        // Row 0 is selected only after _loading is cleared, which fires ShowRegion. With an empty
        // list nothing is selected and the inputs keep their text.
        if (_regionList.Items.Count > 0) _regionList.SelectedIndex = 0;
    }

    private void FillPoints()
    {
        // The previous selection is kept across the rebuild and clamped into range. With three
        // points and index 2 removed, the selection becomes index 1; with nothing selected (-1),
        // the first row is picked.
        var selected = _pointList.SelectedIndex;
        _pointList.Items.Clear();
        foreach (var point in _points) _pointList.Items.Add(point.Profession + "   cell " + point.WorldX + "," + point.WorldY + "   pos " + point.PosX + "," + point.PosY + "   floor " + point.PosZ);
        if (_pointList.Items.Count > 0) _pointList.SelectedIndex = Math.Clamp(selected, 0, _pointList.Items.Count - 1);
    }

    private void ShowRegion()
    {
        if (_regionList.SelectedIndex < 0) return;
        var region = _regions[_regionList.SelectedIndex];
        _name.Text = region.Name;
        _file.Text = region.File;
    }

    private void ShowPoint()
    {
        if (_pointList.SelectedItem == null || _pointList.SelectedIndex < 0) return;
        var point = _points[_pointList.SelectedIndex];
        _profession.Text = point.Profession;
        // Values are clamped before assignment because NumericUpDown.Value throws when set outside
        // Minimum..Maximum. A stored worldX of 2500 shows as 2000 and is saved as 2000 if that
        // point is then updated.
        _worldX.Value = Clamp(_worldX, point.WorldX);
        _worldY.Value = Clamp(_worldY, point.WorldY);
        _posX.Value = Clamp(_posX, point.PosX);
        _posY.Value = Clamp(_posY, point.PosY);
        _posZ.Value = Clamp(_posZ, point.PosZ);
    }

    private static decimal Clamp(NumericUpDown box, int value) => Math.Clamp(value, (int)box.Minimum, (int)box.Maximum);

    private void AddRegion()
    {
        var name = _name.Text.Trim();
        var file = _file.Text.Trim();
        if (name.Length == 0 || file.Length == 0) { MessageBox.Show(this, "Enter a town name and the map folder.", "Starting town"); return; }
        // A folder with no slash or backslash counts as a file name beside the server config and
        // is written as serverfile. For example, "mytown_spawnpoints.lua" becomes serverfile,
        // while "media/maps/Rosewood, KY/spawnpoints.lua" stays file.
        _regions.Add(new SpawnRegion { Enabled = true, Name = name, File = file, ServerFile = !file.Contains('/', StringComparison.Ordinal) && !file.Contains('\\') });
        // The new town is appended and selected, which also reloads its values into the inputs.
        FillRegions(); _regionList.SelectedIndex = _regions.Count - 1;
    }

    private void RemoveRegion()
    {
        var selected = _regionList.SelectedIndex;
        if (selected < 0) return;
        _regions.RemoveAt(selected);
        // After a removal, FillRegions selects the first row rather than a neighbour of the
        // removed one.
        FillRegions();
    }

    private void AddPoint()
    {
        // ReadPoint shows its own message on invalid input, so a false result just stops here.
        if (!ReadPoint(out var point)) return;
        _points.Add(point);
        FillPoints();
        _pointList.SelectedIndex = _points.Count - 1;
    }

    private void UpdatePoint()
    {
        var selected = _pointList.SelectedIndex;
        if (selected < 0) return;
        if (!ReadPoint(out var point)) return;
        // Replacing the entry in place keeps the point's list position, which is the order
        // WritePoints uses within a profession.
        _points[selected] = point;
        FillPoints();
        _pointList.SelectedIndex = selected;
    }

    private void RemovePoint()
    {
        var selected = _pointList.SelectedIndex;
        if (selected < 0) return;
        _points.RemoveAt(selected);
        FillPoints();
    }

    private bool ReadPoint(out SpawnPoint point)
    {
        point = new SpawnPoint();
        var profession = _profession.Text.Trim();
        // WritePoints writes the profession unquoted as a Lua table key, so only letters, digits
        // and underscores pass; "police officer" and "unemployed-2" are both rejected.
        if (profession.Length == 0 || profession.Any(character => !char.IsLetterOrDigit(character) && character != '_'))
        {
            MessageBox.Show(this, "Profession must be a name like unemployed or policeofficer, with no spaces.", "Spawn point");
            return false;
        }
        point.Profession = profession;
        point.WorldX = (int)_worldX.Value;
        point.WorldY = (int)_worldY.Value;
        point.PosX = (int)_posX.Value;
        point.PosY = (int)_posY.Value;
        point.PosZ = (int)_posZ.Value;
        return true;
    }

    private void Save()
    {
        // Checkbox states are copied into the regions once more, so the written Enabled flags
        // match what the list shows.
        for (var i = 0; i < _regions.Count && i < _regionList.Items.Count; i++) _regions[i].Enabled = _regionList.GetItemChecked(i);
        // If there are points but no enabled region names the points file (compared
        // case-insensitively), a "Custom" serverfile region is appended so the region list refers
        // to the saved points. A disabled entry for that file does not count, so an enabled one is
        // added next to it.
        if (_points.Count > 0 && !_regions.Any(region => region.Enabled && region.File.Equals(_pointsFileName, StringComparison.OrdinalIgnoreCase)))
            _regions.Add(new SpawnRegion { Enabled = true, Name = "Custom", File = _pointsFileName, ServerFile = true });
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_regionsPath)!);
            // Both files are written as UTF-8 without a byte order mark, regions first. If writing
            // the points file fails, the new regions file stays beside the old points file, and
            // the error is shown.
            File.WriteAllText(_regionsPath, WriteRegions(_regions), new UTF8Encoding(false));
            File.WriteAllText(_pointsPath, WritePoints(_points), new UTF8Encoding(false));
            MessageBox.Show(this, "Saved.\r\n\r\nRestart the server so new players use these starting towns.\r\n\r\nAdvanced:\r\n" + _regionsPath + "\r\n" + _pointsPath, "Starting towns saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Refilling shows any Custom region appended above.
            FillRegions();
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Could not save", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Fallback towns used when no region entry is read; four start enabled and two are written
    /// commented out.
    /// </summary>
    internal static IEnumerable<SpawnRegion> DefaultRegions() => [Town("Muldraugh, KY", true), Town("West Point, KY", true), Town("Rosewood, KY", true), Town("Riverside, KY", true), Town("March Ridge, KY", false), Town("Valley Station, KY", false)];
    /// <summary>
    /// Built-in towns use the map folder path with the file kind; for example, "Muldraugh, KY"
    /// gives media/maps/Muldraugh, KY/spawnpoints.lua.
    /// </summary>
    internal static SpawnRegion Town(string name, bool enabled) => new() { Enabled = enabled, Name = name, File = "media/maps/" + name + "/spawnpoints.lua", ServerFile = false };

    internal static List<SpawnRegion> ReadRegions(string text)
    {
        var result = new List<SpawnRegion>();
        // Each match is one table entry. An optional "--" before the brace marks it disabled, name
        // must come before file or serverfile, and neither value may contain a double quote; other
        // text is ignored. For example, -- { name = "Rosewood, KY", file = "x.lua" } reads as a
        // disabled file region.
        foreach (Match match in Regex.Matches(text, @"(?<comment>--\s*)?\{\s*name\s*=\s*""(?<name>[^""]+)""\s*,\s*(?<kind>file|serverfile)\s*=\s*""(?<file>[^""]+)""", RegexOptions.IgnoreCase))
            result.Add(new SpawnRegion { Enabled = !match.Groups["comment"].Success, Name = match.Groups["name"].Value, File = match.Groups["file"].Value, ServerFile = match.Groups["kind"].Value.Equals("serverfile", StringComparison.OrdinalIgnoreCase) });
        return result;
    }

    internal static string WriteRegions(IReadOnlyList<SpawnRegion> regions)
    {
        var text = new StringBuilder();
        text.Append("function SpawnRegions()\r\n\treturn {\r\n");
        foreach (var region in regions)
        {
            var kind = region.ServerFile ? "serverfile" : "file";
            // Double quotes are removed rather than escaped, so the Lua string stays closed and
            // ReadRegions' quote-free pattern can read it back.
            var line = "\t\t{ name = \"" + region.Name.Replace("\"", "") + "\", " + kind + " = \"" + region.File.Replace("\"", "") + "\" },";
            // A disabled region becomes a Lua comment line with "-- " before the brace, which is
            // the form ReadRegions reads as disabled.
            text.Append(region.Enabled ? line : "\t\t-- " + line.TrimStart());
            text.Append("\r\n");
        }
        text.Append("\t}\r\nend\r\n");
        return text.ToString();
    }

    internal static List<SpawnPoint> ReadPoints(string text)
    {
        var result = new List<SpawnPoint>();
        var profession = "unemployed";
        // Each line is handled on its own. A line like "policeofficer = {" sets the current
        // profession, and each line containing worldX becomes a point under it; points before any
        // header get unemployed. "return {" and "function SpawnPoints()" match neither case.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var name = Regex.Match(line, @"^([A-Za-z_][A-Za-z0-9_]*)\s*=\s*\{");
            if (name.Success && !line.Contains("worldX", StringComparison.OrdinalIgnoreCase)) profession = name.Groups[1].Value;
            else if (line.Contains("worldX", StringComparison.OrdinalIgnoreCase)) result.Add(new SpawnPoint { Profession = profession, WorldX = Number(line, "worldX"), WorldY = Number(line, "worldY"), PosX = Number(line, "posX"), PosY = Number(line, "posY"), PosZ = Number(line, "posZ") });
        }
        return result;
    }

    internal static int Number(string line, string key)
    {
        // Returns the first case-insensitive match, so "posZ = -1" gives -1. A value too large for
        // int fails TryParse and also gives 0.
        var match = Regex.Match(line, key + @"\s*=\s*(-?\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : 0;
    }

    internal static string WritePoints(IReadOnlyList<SpawnPoint> points)
    {
        var text = new StringBuilder();
        text.Append("function SpawnPoints()\r\n\treturn {\r\n");
        // GroupBy keeps professions in order of first appearance and keeps list order within each
        // one. Points of one profession scattered through the list are written together under one
        // key and come back grouped on the next read.
        foreach (var group in points.GroupBy(point => point.Profession))
        {
            text.Append("\t\t").Append(group.Key).Append(" = {\r\n");
            // The trailing comma after each entry is valid in a Lua table constructor.
            foreach (var point in group) text.Append("\t\t\t{ worldX = ").Append(point.WorldX).Append(", worldY = ").Append(point.WorldY).Append(", posX = ").Append(point.PosX).Append(", posY = ").Append(point.PosY).Append(", posZ = ").Append(point.PosZ).Append(" },\r\n");
            text.Append("\t\t},\r\n");
        }
        text.Append("\t}\r\nend\r\n");
        return text.ToString();
    }

    public sealed class SpawnRegion
    {
        /// <summary>
        /// False is written as a commented-out region line.
        /// </summary>
        public bool Enabled { get; set; }
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        /// <summary>
        /// Chooses whether the entry is written with the serverfile key or the file key.
        /// </summary>
        public bool ServerFile { get; set; }
    }

    public sealed class SpawnPoint
    {
        public string Profession { get; set; } = "unemployed";
        public int WorldX { get; set; }
        public int WorldY { get; set; }
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int PosZ { get; set; }
    }
}
