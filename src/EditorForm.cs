/*
 * Builds the server settings window and holds all of its editing, preset, export, import and undo
 * logic. The constructor reads the server ini and, when one sits beside it, the matching
 * "_SandboxVars.lua" into SettingRow lists. The six list tabs and the Quick setup controls all
 * edit those same row objects in place, so a change made in one view shows in the others after a
 * refresh. Nothing reaches disk until SaveAll writes both files, after ConfirmBlockedChanges
 * checks each row whose value differs from the snapshot taken at load. Presets and imports set row
 * values and then go through SaveAll; imports first copy the affected files into a per-server
 * backup folder, and Undo last import copies them back.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace DorroZo;

/// <summary>
/// Settings window: the server configuration, with featured presets up front and the raw files as an advanced fallback.
/// </summary>
internal sealed class EditorForm : Form
{
    /// <summary>
    /// Everything else on disk is derived from this path: the rules file, both spawn files, the
    /// preset file name default and the backup folder name.
    /// </summary>
    private readonly string _iniPath;
    /// <summary>
    /// Null when no "&lt;ini name&gt;_SandboxVars.lua" existed beside the ini when the window
    /// opened. Every Lua read, write and insert is then skipped, and the rules and skill tabs are
    /// disabled.
    /// </summary>
    private readonly string? _luaPath;
    /// <summary>
    /// Rows of each file in file order. ReloadFromDisk clears and refills these same List objects,
    /// because the Bind, BuildTab and Refill closures captured them and would keep showing old rows
    /// if the lists were replaced.
    /// </summary>
    private readonly List<SettingRow> _iniRows;
    private readonly List<SettingRow> _luaRows;
    /// <summary>
    /// Ini rows followed by Lua rows. The Zombies, Loot and Cars tabs, the Quick setup controls,
    /// presets, exports and FindExact all search this combined list, so ini rows are found before
    /// Lua rows with the same key.
    /// </summary>
    private readonly List<SettingRow> _allRows;

    /// <summary>
    /// Each list tab owns a list, a value editor, a help box and a filter box. The six sets are
    /// wired the same way by BuildTab and Bind.
    /// </summary>
    private readonly ListBox _iniList = new();
    private readonly ListBox _luaList = new();
    private readonly ValueEditor _iniValue = new();
    private readonly ValueEditor _luaValue = new();
    private readonly TextBox _iniHelp = new();
    private readonly TextBox _luaHelp = new();
    private readonly TextBox _iniFilter = new();
    private readonly TextBox _luaFilter = new();
    private readonly ListBox _expList = new();
    private readonly ValueEditor _expValue = new();
    private readonly TextBox _expHelp = new();
    private readonly TextBox _expFilter = new();
    private readonly ListBox _zombieList = new();
    private readonly ValueEditor _zombieValue = new();
    private readonly TextBox _zombieHelp = new();
    private readonly TextBox _zombieFilter = new();
    private readonly ListBox _lootList = new();
    private readonly ValueEditor _lootValue = new();
    private readonly TextBox _lootHelp = new();
    private readonly TextBox _lootFilter = new();
    private readonly ListBox _carList = new();
    private readonly ValueEditor _carValue = new();
    private readonly TextBox _carHelp = new();
    private readonly TextBox _carFilter = new();
    /// <summary>
    /// Category titles that are expanded in grouped view. The set is shared by all six lists, so
    /// opening a category on one tab opens it on the others. Titles are compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> _openCategories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The row each tab's editor is showing, or null. Bind sets these on selection; the editor
    /// writes typed text into this row only while it has focus.
    /// </summary>
    private SettingRow? _iniCurrent;
    private SettingRow? _luaCurrent;
    private SettingRow? _expCurrent;
    private SettingRow? _zombieCurrent;
    private SettingRow? _lootCurrent;
    private SettingRow? _carCurrent;
    /// <summary>
    /// Read by Refill on every refill. The checkboxes set these flags and then refresh every list.
    /// </summary>
    private bool _groupByCategory;
    private bool _onlyUnusual;
    /// <summary>
    /// Assigned in PresetPicker, which the constructor runs through BuildQuick before the window
    /// can be shown. ReloadPresetList and RefreshUndoImport still check for null, so they return
    /// quietly if called earlier.
    /// </summary>
    private ComboBox _presetList = null!;
    private Button _renamePreset = null!;
    private Button _deletePreset = null!;
    private Button _undoImport = null!;
    /// <summary>
    /// A list entry that stands for a whole category in grouped view. Open only chooses the arrow
    /// drawn; clicking the header toggles its title in _openCategories and rebuilds the lists.
    /// </summary>
    private sealed class CategoryHeader
    {
        public required string Title { get; init; }
        public bool Open { get; init; }
    }

    /// <summary>
    /// One line of the import preview. Row is set when FindExact found the setting, and Missing is
    /// set when it did not. Spawn entries carry the whole file text in SpawnText and "regions" or
    /// "points" in SpawnKind. Next holds the incoming value.
    /// </summary>
    private sealed class ImportItem
    {
        public SettingRow? Row { get; init; }
        public bool Missing { get; init; }
        public bool IsSpawn { get; init; }
        public string? SpawnText { get; init; }
        public string Section { get; init; } = "";
        public string Key { get; init; } = "";
        public string Next { get; init; } = "";
        public string Category { get; init; } = "Other";
        public string SpawnKind { get; init; } = "";
    }

    // Track the file values themselves.
    private readonly Dictionary<SettingRow, string> _original = new();

    /// <summary>
    /// The order here matters. Rows are read and snapshotted before any control is built, because
    /// the Quick setup controls read current values while they are created. Bind runs before the
    /// first Refill, so the first row's selection already loads its editor and help text when the
    /// window opens.
    /// </summary>
    public EditorForm(string iniPath, string? openTab = null)
    {
        _iniPath = iniPath;
        string dir = Path.GetDirectoryName(iniPath)!;
        string name = Path.GetFileNameWithoutExtension(iniPath);
        // For "servertest.ini" the rules file looked for is "servertest_SandboxVars.lua" in the
        // same folder. Without it the window still edits the ini alone.
        string candidateLua = Path.Combine(dir, name + "_SandboxVars.lua");
        _luaPath = File.Exists(candidateLua) ? candidateLua : null;

        _iniRows = ConfigText.ReadIni(iniPath);
        _luaRows = _luaPath is null ? [] : ConfigText.ReadLua(_luaPath);
        // The snapshot holds each row's value as read from disk. ConfirmBlockedChanges uses it to
        // check only the rows the user actually changed.
        foreach (SettingRow row in _iniRows.Concat(_luaRows))
        {
            _original[row] = row.Value;
        }
        // A separate list from the two sources, so the mixed tabs and searches see settings from
        // both files without changing either source list.
        _allRows = _iniRows.Concat(_luaRows).ToList();

        Text = "Server settings";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 680);
        MinimumSize = new Size(860, 560);
        // Type sizes follow Windows scaling, so the labels match the rest of the form and the
        // preview dialogs.
        Font = FormLayout.Ui();

        var tabs = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, Multiline = true, SizeMode = TabSizeMode.Fixed };
        // In fixed size mode every tab gets the same width. Measuring the widest of the six titles
        // and adding 36 pixels keeps the longest label from being clipped.
        int tabWidth = new[] { "Server settings", "Gameplay rules", "Skill experience", "Zombies", "Loot", "Cars" }
            .Max(text => TextRenderer.MeasureText(text, Font).Width) + 36;
        // The tab height is the text height plus 24 pixels, so both rows of the multiline tab
        // strip have room around the label.
        tabs.ItemSize = new Size(tabWidth, TextRenderer.MeasureText("Ag", Font).Height + 24);
        tabs.Padding = new Point(6, 4);
        // Colours are matched to tabs by position. DrawTab clamps the index, so a seventh tab
        // would reuse the last colour.
        Color[] accents =
        [
            Color.FromArgb(24, 88, 168),   // Server settings
            Color.FromArgb(18, 122, 74),   // Gameplay rules
            Color.FromArgb(168, 88, 12),   // Skill experience
            Color.FromArgb(120, 32, 32),   // Zombies
            Color.FromArgb(92, 64, 140),   // Loot
            Color.FromArgb(32, 96, 112)    // Cars
        ];
        Color[] washes =
        [
            Color.FromArgb(232, 240, 250), Color.FromArgb(230, 244, 236), Color.FromArgb(255, 243, 230),
            Color.FromArgb(252, 232, 232), Color.FromArgb(242, 236, 250), Color.FromArgb(230, 244, 246)
        ];
        // The tabs are owner drawn. Repainting on every selection change lets the tab that lost
        // the selection drop its filled look as well.
        tabs.DrawItem += (_, e) => DrawTab(tabs, e, accents, washes);
        tabs.SelectedIndexChanged += (_, _) => tabs.Invalidate();
        // Each BuildTab call gets a getter for its tab's current row, which the value editor uses
        // to know which row to write into.
        tabs.TabPages.Add(BuildTab("Server settings", $"Advanced: {_iniPath}", _iniRows, _iniList, _iniFilter, _iniValue,
            _iniHelp, enabled: true, () => _iniCurrent, accents[0], washes[0]));
        tabs.TabPages.Add(BuildTab("Gameplay rules", _luaPath is null
                ? $"Gameplay rules were not found yet. Start the server once so the game can write them."
                : $"Advanced: {_luaPath}", _luaRows, _luaList, _luaFilter, _luaValue, _luaHelp,
            enabled: _luaPath is not null, () => _luaCurrent, accents[1], washes[1]));
        // The skill tab lists _luaRows filtered by IsExpRow. It edits the same row objects as the
        // Gameplay rules tab, so a skill value changed here also shows there.
        tabs.TabPages.Add(BuildTab("Skill experience", _luaPath is null
                ? "Gameplay rules were not found yet, so the skill multipliers are not available."
                : "These are the skill XP multipliers. 1 is normal speed. Saving Global turns GlobalToggle on. " +
                  "Saving one skill turns GlobalToggle off, because the game ignores skill rates while GlobalToggle is on.\r\n" +
                  $"Advanced: {_luaPath}", _luaRows, _expList, _expFilter, _expValue, _expHelp,
            enabled: _luaPath is not null, () => _expCurrent, accents[2], washes[2],
            include: IsExpRow));
        // This note is appended to the captions of the three mixed tabs. It is empty when the
        // rules file exists.
        string luaNote = _luaPath is null
            ? "Gameplay rules were not found yet. Start the server once so the game can write them. Server settings are still listed."
            : "";
        // These tabs stay enabled without a rules file, because their filters still match ini
        // rows.
        tabs.TabPages.Add(BuildTab("Zombies", "Population, grouping, and infection. " + luaNote, _allRows, _zombieList, _zombieFilter,
            _zombieValue, _zombieHelp, enabled: true, () => _zombieCurrent, accents[3], washes[3], include: IsZombieRow));
        tabs.TabPages.Add(BuildTab("Loot", "Container loot and loot respawn. " + luaNote, _allRows, _lootList, _lootFilter,
            _lootValue, _lootHelp, enabled: true, () => _lootCurrent, accents[4], washes[4], include: IsLootRow));
        tabs.TabPages.Add(BuildTab("Cars", "Vehicle spawn and condition. These do nothing while EnableVehicles is false. " + luaNote, _allRows, _carList, _carFilter,
            _carValue, _carHelp, enabled: true, () => _carCurrent, accents[5], washes[5], include: IsCarRow));

        var outer = new TabControl
        {
            Dock = DockStyle.Fill,
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
        };
        // Both outer tabs share one width: the wider of the two labels plus 48 pixels.
        outer.ItemSize = new Size(
            Math.Max(
                TextRenderer.MeasureText("Quick setup", Font).Width,
                TextRenderer.MeasureText("Advanced", Font).Width) + 48,
            TextRenderer.MeasureText("Ag", Font).Height + 24);
        outer.Padding = new Point(8, 4);
        Color[] outerAccents = [Color.FromArgb(24, 88, 168), Color.FromArgb(70, 70, 70)];
        Color[] outerWashes = [Color.FromArgb(232, 240, 250), Color.FromArgb(236, 236, 236)];
        outer.DrawItem += (_, e) => DrawTab(outer, e, outerAccents, outerWashes);
        outer.SelectedIndexChanged += (_, _) => outer.Invalidate();
        outer.TabPages.Add(BuildQuick(outerWashes[0]));
        var advanced = new TabPage("Advanced")
        {
            Padding = new Padding(0),
            BackColor = Color.White
        };
        tabs.Dock = DockStyle.Fill;
        advanced.Controls.Add(tabs);
        outer.TabPages.Add(advanced);
        // openTab names an inner tab. Null or "Quick setup" keeps the first outer tab. A name that
        // matches no inner tab still switches to Advanced, which then shows its first tab.
        if (!string.IsNullOrEmpty(openTab) && openTab != "Quick setup")
        {
            outer.SelectedIndex = 1;
            foreach (TabPage page in tabs.TabPages)
            {
                if (page.Text == openTab)
                {
                    tabs.SelectedTab = page;
                    break;
                }
            }
        }

        // The bottom bar has fixed columns of 360 and 220 pixels for Save and Close. The last
        // column takes the remaining width and stays empty.
        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 120,
            ColumnCount = 3,
            Padding = new Padding(16, 12, 16, 16)
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var save = new Button { Text = "Save settings", Dock = DockStyle.Fill, Margin = new Padding(0, 4, 16, 4) };
        var close = new Button { Text = "Close", Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        // The main Save button calls SaveAll with its default, so a message box confirms the save.
        save.Click += (_, _) => SaveAll();
        close.Click += (_, _) => Close();
        buttons.Controls.Add(save, 0, 0);
        buttons.Controls.Add(close, 1, 0);
        // Without a rules file SaveAll writes only the ini, and the button text says so.
        if (_luaPath is null)
        {
            save.Text = "Save server settings";
        }
        var rememberBar = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.FromArgb(246, 247, 249),
            Padding = new Padding(16, 10, 16, 8)
        };
        var optionRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            BackColor = Color.Transparent
        };
        var grouped = new CheckBox
        {
            Text = "Group by category",
            AutoSize = true,
            Margin = new Padding(0, 4, 28, 4),
            BackColor = Color.Transparent
        };
        var unusual = new CheckBox
        {
            Text = "Only settings that differ from the usual value",
            AutoSize = true,
            Margin = new Padding(0, 4, 24, 4),
            BackColor = Color.Transparent
        };
        // Turning grouping on clears the open categories, so every group starts collapsed. Turning
        // it off keeps the set, but Refill does not read it in flat view.
        grouped.CheckedChanged += (_, _) =>
        {
            _groupByCategory = grouped.Checked;
            if (grouped.Checked)
            {
                _openCategories.Clear();
            }
            RefreshLists();
        };
        // Limits every list to rows whose OffPopular flag is set. Refill reads the flag on each
        // refresh.
        unusual.CheckedChanged += (_, _) =>
        {
            _onlyUnusual = unusual.Checked;
            RefreshLists();
        };
        optionRow.Controls.Add(grouped);
        optionRow.Controls.Add(unusual);
        var rememberNote = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 36,
            ForeColor = Color.DimGray,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Stop the server before saving. Amber rows differ from the usual value."
        };
        rememberBar.Controls.Add(rememberNote);
        rememberBar.Controls.Add(optionRow);

        // WinForms docks the last added control first. The top and bottom bars therefore claim
        // their edges before the Fill tab control takes what is left.
        Controls.Add(outer);
        Controls.Add(buttons);
        Controls.Add(rememberBar);

        // PaintList switches these lists to owner drawing, with fixed-height entries, dark
        // category headers and the amber marking.
        PaintList(_iniList);
        PaintList(_luaList);
        PaintList(_expList);
        PaintList(_zombieList);
        PaintList(_lootList);
        PaintList(_carList);

        // The tooltip is owner drawn. Popup fixes its width and Draw paints the background, a
        // border and word-wrapped text.
        var tips = new ToolTip
        {
            OwnerDraw = true,
            ShowAlways = true,
            AutoPopDelay = 14000,
            InitialDelay = 350,
            ReshowDelay = 150
        };
        tips.Popup += (_, e) =>
        {
            var measured = e.ToolTipSize;
            // The width is fixed at 520 pixels. The height is the measured height plus 8, but at
            // least 72: a measured 40 gives 72, and 100 gives 108.
            e.ToolTipSize = new Size(520, Math.Max(72, measured.Height + 8));
        };
        tips.Draw += (_, e) =>
        {
            using var bgBrush = new SolidBrush(Color.FromArgb(255, 252, 245));
            using var borderPen = new Pen(Color.FromArgb(168, 88, 12), 2);
            e.Graphics.FillRectangle(bgBrush, e.Bounds);
            // The 2-pixel border is inset by 1 and shrunk by 3, so the whole line stays inside the
            // tooltip's bounds.
            e.Graphics.DrawRectangle(borderPen, new Rectangle(1, 1, e.Bounds.Width - 3, e.Bounds.Height - 3));
            var textBounds = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 8, e.Bounds.Width - 20, e.Bounds.Height - 16);
            TextRenderer.DrawText(
                e.Graphics,
                e.ToolTipText,
                Font,
                textBounds,
                Color.FromArgb(40, 32, 24),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        };
        // Each list shows the same help text as its side panel when the pointer rests on a row.
        AttachTips(tips, _iniList);
        AttachTips(tips, _luaList);
        AttachTips(tips, _expList);
        AttachTips(tips, _zombieList);
        AttachTips(tips, _lootList);
        AttachTips(tips, _carList);

        // Each Bind call gets a setter so a list can record its current row in its own field.
        Bind(_iniList, _iniRows, _iniFilter, _iniValue, _iniHelp, () => _iniCurrent, row => _iniCurrent = row);
        Bind(_luaList, _luaRows, _luaFilter, _luaValue, _luaHelp, () => _luaCurrent, row => _luaCurrent = row);
        Bind(_expList, _luaRows, _expFilter, _expValue, _expHelp, () => _expCurrent, row => _expCurrent = row);
        Bind(_zombieList, _allRows, _zombieFilter, _zombieValue, _zombieHelp, () => _zombieCurrent, row => _zombieCurrent = row);
        Bind(_lootList, _allRows, _lootFilter, _lootValue, _lootHelp, () => _lootCurrent, row => _lootCurrent = row);
        Bind(_carList, _allRows, _carFilter, _carValue, _carHelp, () => _carCurrent, row => _carCurrent = row);
        // The first fill uses an empty filter. Refill selects the first row in flat view, which
        // fires the Bind handler and loads that row's editor.
        Refill(_iniList, _iniRows, "");
        Refill(_luaList, _luaRows, "");
        Refill(_expList, _luaRows, "", include: IsExpRow);
        Refill(_zombieList, _allRows, "", include: IsZombieRow);
        Refill(_lootList, _allRows, "", include: IsLootRow);
        Refill(_carList, _allRows, "", include: IsCarRow);
        // Runs once the whole control tree exists, so it covers the tabs, the bars and the Quick
        // setup cards.
        UiScale.Apply(this);
    }

    /// <summary>
    /// The Quick setup controls read row values when they are built and write straight into
    /// SettingRow.Value when moved. Nothing is written to disk until Save settings, and the
    /// Advanced tabs show the new values after their next refresh.
    /// </summary>
    private TabPage BuildQuick(Color wash)
    {
        var page = new TabPage("Quick setup")
        {
            Padding = new Padding(16),
            BackColor = wash,
            UseVisualStyleBackColor = false
        };
        var scroller = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = wash
        };
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = wash,
            Padding = new Padding(8)
        };

        // Named presets only. The XP control stays as a separate row below so it cannot be
        // mistaken for a preset.
        AddQuick(stack, "Presets", "A preset changes only the settings it lists. Everything else stays as it is.", PresetPicker());
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddQuick(stack, "XP speed", "1 is the normal skill speed. 2 means skills level up twice as fast.", XpControl());
        AddQuick(stack, "Zombie count", "How many zombies are in the world. Normal is the usual start.", ZombieControl());
        AddQuick(stack, "Loot amount", "How much useful gear is in houses and stores. 1 is about normal.", LootControl());
        AddQuick(stack, "Day length", "How long one in-game day takes in real time.", DayControl());
        AddQuick(stack, "PVP", "On lets players hurt each other. Off keeps combat between players disabled.", PvpControl());
        AddQuick(stack, "Respawn", "On lets zombies come back into cleared areas. Off leaves a cleared town empty.", RespawnControl());

        scroller.Controls.Add(stack);
        page.Controls.Add(scroller);
        return page;
    }

    /// <summary>
    /// Creates the preset combo box and the action buttons, and stores the combo box and three of
    /// the buttons in fields that other methods use later.
    /// </summary>
    private Control PresetPicker()
    {
        var stack = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Top
        };
        _presetList = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 420,
            Font = Font
        };
        var blurb = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(880, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 6, 0, 8)
        };
        // Only saved presets have Custom set, so Rename and Delete stay disabled for built-in
        // presets.
        _presetList.SelectedIndexChanged += (_, _) =>
        {
            blurb.Text = (_presetList.SelectedItem as SettingsPreset)?.Blurb ?? "";
            bool custom = (_presetList.SelectedItem as SettingsPreset)?.Custom == true;
            _renamePreset.Enabled = custom;
            _deletePreset.Enabled = custom;
        };
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Dock = DockStyle.Top
        };
        var use = new Button { Text = "Preview and apply", AutoSize = true, MinimumSize = new Size(200, 48), Margin = new Padding(0, 4, 12, 0) };
        use.Click += (_, _) =>
        {
            if (_presetList.SelectedItem is SettingsPreset preset)
            {
                ApplyPreset(preset);
            }
        };
        var save = new Button { Text = "Save current as preset", AutoSize = true, MinimumSize = new Size(220, 48), Margin = new Padding(0, 4, 12, 0) };
        save.Click += (_, _) => SaveCustomPreset();
        var export = new Button { Text = "Export settings", AutoSize = true, MinimumSize = new Size(180, 48), Margin = new Padding(0, 4, 12, 0) };
        export.Click += (_, _) => ExportSettings();
        var import = new Button { Text = "Import settings", AutoSize = true, MinimumSize = new Size(180, 48), Margin = new Padding(0, 4, 12, 0) };
        import.Click += (_, _) => ImportSettings();
        _undoImport = new Button { Text = "Undo last import", AutoSize = true, MinimumSize = new Size(180, 48), Margin = new Padding(0, 4, 12, 0), Enabled = false };
        _undoImport.Click += (_, _) => UndoLastImport();
        _renamePreset = new Button { Text = "Rename", AutoSize = true, MinimumSize = new Size(120, 48), Margin = new Padding(0, 4, 12, 0), Enabled = false };
        _renamePreset.Click += (_, _) => RenameCustomPreset();
        _deletePreset = new Button { Text = "Delete", AutoSize = true, MinimumSize = new Size(120, 48), Margin = new Padding(0, 4, 12, 0), Enabled = false };
        _deletePreset.Click += (_, _) => DeleteCustomPreset();
        actions.Controls.Add(use);
        actions.Controls.Add(save);
        actions.Controls.Add(export);
        actions.Controls.Add(import);
        actions.Controls.Add(_undoImport);
        actions.Controls.Add(_renamePreset);
        // Enabled only when the last-import pointer still leads to a backup folder that holds its
        // backup.json.
        RefreshUndoImport();
        actions.Controls.Add(_deletePreset);
        stack.Controls.Add(_presetList, 0, 0);
        stack.Controls.Add(blurb, 0, 1);
        stack.Controls.Add(actions, 0, 2);
        // Selecting the first preset fires the handler above, which fills the blurb and sets the
        // Rename and Delete buttons.
        ReloadPresetList(null);
        return stack;
    }

    /// <summary>
    /// Built-in presets come first, then saved ones sorted by name. A name passed in is matched
    /// case-insensitively; with no name or no match the first preset is selected.
    /// </summary>
    private void ReloadPresetList(string? selectName)
    {
        if (_presetList is null)
        {
            return;
        }
        _presetList.Items.Clear();
        foreach (SettingsPreset preset in BuiltInPresets())
        {
            _presetList.Items.Add(preset);
        }
        foreach (SettingsPreset preset in LoadCustomPresets())
        {
            _presetList.Items.Add(preset);
        }
        int wanted = 0;
        if (!string.IsNullOrWhiteSpace(selectName))
        {
            for (int i = 0; i < _presetList.Items.Count; i++)
            {
                // The loop does not stop at a match, so with duplicate names the last one wins.
                if (_presetList.Items[i] is SettingsPreset named && named.Name.Equals(selectName, StringComparison.OrdinalIgnoreCase))
                {
                    wanted = i;
                }
            }
        }
        if (_presetList.Items.Count > 0)
        {
            _presetList.SelectedIndex = wanted;
        }
    }

    /// <summary>
    /// Commit copies each editor's text into its current row even without focus. A value typed but
    /// never moved away from is then part of the preset.
    /// </summary>
    private void SaveCustomPreset()
    {
        Commit(_iniValue, _iniCurrent);
        Commit(_luaValue, _luaCurrent);
        Commit(_expValue, _expCurrent);
        Commit(_zombieValue, _zombieCurrent);
        Commit(_lootValue, _lootCurrent);
        Commit(_carValue, _carCurrent);
        using var dialog = new Form
        {
            Text = "Save preset",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(520, 460),
            Font = FormLayout.Ui(),
            MinimizeBox = false,
            MaximizeBox = false
        };
        var name = new TextBox { Location = new Point(16, 48), Width = 470 };
        var boxes = new List<(string Area, CheckBox Box)>();
        // Eight checkboxes stacked 36 pixels apart from y=96 end at y=348, so the buttons go below
        // the last box at y+8.
        int y = 96;
        foreach (string area in new[] { "XP", "Zombies", "Loot", "Cars", "Time", "PVP", "Mods", "Spawns" })
        {
            var box = new CheckBox { Text = area, Checked = true, AutoSize = true, Location = new Point(16, y) };
            boxes.Add((area, box));
            dialog.Controls.Add(box);
            y += 36;
        }
        var ok = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(16, y + 8), Size = new Size(140, 48) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(168, y + 8), Size = new Size(140, 48) };
        dialog.Controls.Add(new Label { Text = "Preset name", AutoSize = true, Location = new Point(16, 16) });
        dialog.Controls.Add(name);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        UiScale.Apply(dialog, remember: false);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        string title = name.Text.Trim();
        if (title.Length == 0)
        {
            MessageBox.Show(this, "Type a name for the preset.", "Save preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Built-in preset names are reserved, compared case-insensitively. "vanilla" is refused as
        // well.
        if (BuiltInPresets().Any(preset => preset.Name.Equals(title, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "That name is used by a built-in preset. Pick another name.", "Save preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var categories = boxes.Where(pair => pair.Box.Checked).Select(pair => pair.Area).ToList();
        if (categories.Count == 0)
        {
            MessageBox.Show(this, "Tick at least one category.", "Save preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var changes = new List<(string Section, string Key, string Value)>();
        // A key containing "Password" is skipped whatever category is ticked. A row that matches
        // several ticked categories is still added only once.
        foreach (SettingRow row in _allRows)
        {
            if (row.Key.Contains("Password", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (categories.Any(category => InPresetCategory(row, category)))
            {
                changes.Add((row.Section, row.Key, row.Value));
            }
        }
        string? spawnRegions = null;
        string? spawnPoints = null;
        // The spawn lists are stored as the full text of each file. A missing file leaves its
        // field null, and the preset then does not touch that file when applied.
        if (categories.Contains("Spawns"))
        {
            string regions = SpawnPath("_spawnregions.lua");
            string points = SpawnPath("_spawnpoints.lua");
            if (File.Exists(regions))
            {
                spawnRegions = File.ReadAllText(regions);
            }
            if (File.Exists(points))
            {
                spawnPoints = File.ReadAllText(points);
            }
        }
        // A preset must change at least one setting or carry one spawn list, otherwise nothing
        // would be saved.
        if (changes.Count == 0 && spawnRegions is null && spawnPoints is null)
        {
            MessageBox.Show(this, "None of the ticked categories are in this server's files.", "Save preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var stored = new StoredPreset
        {
            Name = title,
            Blurb = "Saved preset. Includes " + string.Join(", ", categories) + ".",
            Changes = changes.Select(change => new StoredChange { Section = change.Section, Key = change.Key, Value = change.Value }).ToList(),
            SpawnRegions = spawnRegions,
            SpawnPoints = spawnPoints
        };
        Directory.CreateDirectory(PresetFolder());
        // The file name comes from SafePresetFile. "A/B" and "A-B" both become "A-B.json", so the
        // second save asks before replacing the first.
        string path = Path.Combine(PresetFolder(), SafePresetFile(title));
        if (File.Exists(path) && MessageBox.Show(this, $"Replace the saved preset named {title}?", "Save preset",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        File.WriteAllText(path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        // Reloads from disk and selects the preset just saved, which also enables Rename and
        // Delete for it.
        ReloadPresetList(title);
    }

    /// <summary>Chooses which sections of the open server to write to a .solvirel file.</summary>
    private void ExportSettings()
    {
        // Commits all six editors so the export uses what is on screen. The export reads the
        // in-memory rows, not the files on disk, and saves nothing back to the server files.
        Commit(_iniValue, _iniCurrent);
        Commit(_luaValue, _luaCurrent);
        Commit(_expValue, _expCurrent);
        Commit(_zombieValue, _zombieCurrent);
        Commit(_lootValue, _lootCurrent);
        Commit(_carValue, _carCurrent);
        using var dialog = new Form
        {
            Text = "Export settings",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 520),
            Font = FormLayout.Ui(),
            MinimizeBox = false,
            MaximizeBox = false
        };
        var boxes = new List<(string Area, CheckBox Box)>();
        // Eight boxes from y=48 in 36-pixel steps leave front at 336, so the password box goes at
        // 344 and the buttons at 388.
        int front = 48;
        foreach (string area in new[] { "XP", "Zombies", "Loot", "Cars", "Time", "PVP", "Mods", "Spawns" })
        {
            var box = new CheckBox { Text = area, Checked = true, AutoSize = true, Location = new Point(16, front) };
            boxes.Add((area, box));
            dialog.Controls.Add(box);
            front += 36;
        }
        var includePasswords = new CheckBox { Text = "Include passwords", AutoSize = true, Location = new Point(16, front + 8) };
        var save = new Button { Text = "Export", DialogResult = DialogResult.OK, Location = new Point(16, front + 52), Size = new Size(140, 48) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(168, front + 52), Size = new Size(140, 48) };
        dialog.Controls.Add(new Label { Text = "Choose what goes in the .solvirel file.", AutoSize = true, Location = new Point(16, 16) });
        dialog.Controls.Add(includePasswords);
        dialog.Controls.Add(save);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        UiScale.Apply(dialog, remember: false);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var chosen = boxes.Where(pair => pair.Box.Checked).Select(pair => pair.Area).ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, "Tick at least one category.", "Export settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Including passwords needs a second confirmation whose default button is No, so pressing
        // Enter on it cancels the export.
        if (includePasswords.Checked && MessageBox.Show(this,
                "This file will contain the join password and any other password stored in the server settings.\r\n\r\n" +
                "Anyone with the file can use them. Include them anyway?", "Include passwords",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // The suggested file name is the server's ini name with the export extension, for example
        // "servertest.solvirel".
        using var picker = new SaveFileDialog
        {
            Filter = "Solvirel settings (*.solvirel)|*.solvirel",
            FileName = Path.GetFileNameWithoutExtension(_iniPath) + ".solvirel",
            AddExtension = true,
            DefaultExt = "solvirel"
        };
        if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(picker.FileName))
        {
            return;
        }
        // WriteExport returns false before touching the chosen path, so an existing file there is
        // left as it was.
        if (!WriteExport(picker.FileName, chosen, includePasswords.Checked))
        {
            MessageBox.Show(this, "None of the ticked categories are in this server's files.", "Export settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // One category gives "Exported 1 category"; three give "Exported 3 categories".
        MessageBox.Show(this, $"Exported {chosen.Count} categor{(chosen.Count == 1 ? "y" : "ies")}.\r\n\r\n{picker.FileName}",
            "Export settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Flow: refuse while the server runs, pick a file, read it, warn on a game build mismatch,
    /// list only the differences, preview them with ticks, then hand the ticked items to
    /// ApplyChosen.
    /// </summary>
    private void ImportSettings()
    {
        if (ServerSession.Running)
        {
            MessageBox.Show(this,
                "The server is still running. The game rewrites these files when it quits, so an import saved now would be wiped.\r\n\r\n" +
                "Stop the server, import again, then start it.", "Stop the server first", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var picker = new OpenFileDialog
        {
            Filter = "Solvirel settings (*.solvirel)|*.solvirel|Server settings (*.ini)|*.ini|Gameplay rules (*.lua)|*.lua|All files (*.*)|*.*",
            Title = "Import settings"
        };
        if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(picker.FileName))
        {
            return;
        }
        ImportedSettings imported;
        try
        {
            imported = ReadImport(picker.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"That file could not be read.\r\n\r\n{ex.Message}", "Import settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // A build of 0 or less on either side skips the question, so plain ini or Lua imports,
        // which carry no build, are never asked about.
        int installed = WorkshopClient.ReadInstalledGameBuild();
        if (imported.GameBuild > 0 && installed > 0 && imported.GameBuild != installed
            && MessageBox.Show(this,
                $"This export is from game build {imported.GameBuild}. This server is build {installed}.\r\n\r\n" +
                "Some settings may belong to a different game version. Continue?", "Different game build",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // Split the file into what this server already has at that value, what is new, and spawn
        // files. Only new and changed lines are listed, so reopening an old export stays quiet.
        var differences = new List<ImportItem>();
        // A null section or key is treated as empty, and an entry with no key is dropped.
        foreach (StoredChange change in imported.Changes)
        {
            string section = change.Section ?? "";
            string key = change.Key ?? "";
            if (key.Length == 0)
            {
                continue;
            }
            string value = change.Value ?? "";
            // FindExact needs both section and key to match, case-insensitively. SameValue counts
            // "1" and "1.0" as equal, so a value the server already has is not listed.
            var match = FindExact(section, key);
            if (match is null || !SameValue(match.Value, value))
            {
                differences.Add(new ImportItem
                {
                    Section = section,
                    Key = key,
                    Next = value,
                    Row = match,
                    Missing = match is null,
                    Category = ImportCategory(section, key)
                });
            }
        }
        // Spawn lists are always listed when the file carries them; their text is not compared
        // with the server's current files.
        if (imported.SpawnRegions is not null)
        {
            differences.Add(new ImportItem { Category = "Spawns", IsSpawn = true, SpawnKind = "regions", SpawnText = imported.SpawnRegions, Key = "Starting towns" });
        }
        if (imported.SpawnPoints is not null)
        {
            differences.Add(new ImportItem { Category = "Spawns", IsSpawn = true, SpawnKind = "points", SpawnText = imported.SpawnPoints, Key = "Extra starting points" });
        }
        if (differences.Count == 0)
        {
            MessageBox.Show(this, "Nothing in that file differs from this server.", "Import settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Confirmation: a checked list with categories in groups, and a note when private values
        // are included. Everything ticked is applied.
        using var preview = new Form
        {
            Text = "Import settings",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(860, 640),
            Font = FormLayout.Ui(),
            MinimizeBox = false,
            MaximizeBox = false
        };
        // Matched rows use IsPrivateSetting and missing keys use IsPrivateKey. Both apply the same
        // key test, so "AdminPassword" flags the note either way.
        bool hasPrivate = differences.Any(item => item.Row is not null && IsPrivateSetting(item.Row))
                          || differences.Any(item => item.Missing && IsPrivateKey(item.Key));
        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(12, 8, 12, 0),
            Text = "Red lines are not on this server. They may come from a mod or another game build."
                   + (hasPrivate ? "\r\nThis file includes passwords or other private values. Untick them to leave them out." : "")
        };
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            ShowGroups = true,
            HeaderStyle = ColumnHeaderStyle.None
        };
        list.Columns.Add("Change", 800);
        // Groups are created only for categories that occur, in this fixed order, so the preview
        // shows no empty headings.
        string[] order = ["XP", "Zombies", "Loot", "Cars", "Time", "PVP", "Mods", "Spawns", "Other"];
        foreach (string category in order)
        {
            if (differences.Any(item => item.Category == category))
            {
                list.Groups.Add(new ListViewGroup(category, category));
            }
        }
        foreach (ImportItem item in differences)
        {
            // A known row reads like "Label:  4  →  2". A missing one shows "Section / Key" or the
            // bare key, then "not on this server" and the incoming value.
            string line = item.IsSpawn
                ? $"{item.Key}:  replace the saved list"
                : item.Missing
                    ? $"{(item.Section.Length == 0 ? item.Key : item.Section + " / " + item.Key)}:  not on this server  →  {item.Next}"
                    : $"{item.Row!.Label}:  {item.Row.Value}  →  {item.Next}";
            // Each group was created with the category as its key, so list.Groups[item.Category]
            // finds it by name.
            var row = new ListViewItem(line) { Tag = item, Group = list.Groups[item.Category] };
            if (item.Missing)
            {
                row.ForeColor = Color.DarkRed;
            }
            list.Items.Add(row);
        }
        // Every row is ticked once the dialog has loaded, so importing everything is a single
        // click.
        preview.Load += (_, _) =>
        {
            // Everything in the preview starts ticked.
            foreach (ListViewItem row in list.Items)
            {
                row.Checked = true;
            }
        };
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 72,
            Padding = new Padding(12)
        };
        var apply = new Button { Text = "Import ticked changes", AutoSize = true, MinimumSize = new Size(220, 48) };
        var abandon = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(140, 48), DialogResult = DialogResult.Cancel };
        // The import button has no DialogResult of its own, so it sets the form's result before
        // closing. Cancel closes with Cancel.
        apply.Click += (_, _) =>
        {
            preview.DialogResult = DialogResult.OK;
            preview.Close();
        };
        footer.Controls.Add(apply);
        footer.Controls.Add(abandon);
        preview.Controls.Add(list);
        preview.Controls.Add(note);
        preview.Controls.Add(footer);
        preview.CancelButton = abandon;
        UiScale.Apply(preview, remember: false);
        if (preview.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Each list item's Tag holds its ImportItem, so the ticked items are collected without
        // parsing the line text.
        var chosen = new List<ImportItem>();
        foreach (ListViewItem row in list.Items)
        {
            if (row.Checked && row.Tag is ImportItem item)
            {
                chosen.Add(item);
            }
        }
        if (chosen.Count == 0)
        {
            return;
        }
        ApplyChosen(chosen);
    }

    /// <summary>
    /// Applies imported rows through the same save path as the editors. The previous server files are
    /// copied first and any write failure puts them back, so a partial import does not live on.
    /// </summary>
    private void ApplyChosen(List<ImportItem> chosen)
    {
        // Order: back up the files, set the matched rows and save them through SaveAll, then write
        // the missing keys straight into the files, then the spawn files, and only then record the
        // backup as the last import. Any exception copies the backup back.
        if (chosen.Count == 0)
        {
            return;
        }
        // Checked again because the server may have started while the preview was open.
        if (ServerSession.Running)
        {
            MessageBox.Show(this,
                "The server is still running. The game rewrites these files when it quits, so an import saved now would be wiped.\r\n\r\n" +
                "Stop the server, import again, then start it.", "Stop the server first", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The backup is made before any row or file changes, so it holds the files exactly as they
        // were.
        string backup = CreateImportBackup();
        var priorValues = new Dictionary<SettingRow, string>();
        try
        {
            foreach (ImportItem item in chosen)
            {
                // Only matched rows are set here. Their old values are kept, so a refused or
                // failed save can put them back on screen.
                if (item.Row is not null)
                {
                    priorValues[item.Row] = item.Row.Value;
                    item.Row.Value = item.Next;
                }
            }
            if (priorValues.Count > 0)
            {
                ReloadEditors();
                if (!SaveAll(announce: false))
                {
                    foreach (var pair in priorValues)
                    {
                        pair.Key.Value = pair.Value;
                    }
                    ReloadEditors();
                    // The save was refused or failed, so the files are copied back from the new
                    // backup, which is then deleted. The last-import pointer still names the
                    // previous import's backup.
                    RestoreImportBackup(backup);
                    Directory.Delete(backup, true);
                    return;
                }
            }
            // Counts missing keys meant for the rules file when this server has none. They are
            // reported instead of written.
            int skippedRules = 0;
            foreach (ImportItem item in chosen)
            {
                if (item.Missing && !item.IsSpawn)
                {
                    // An empty section goes to the ini as a bare key. SaveAll writes from the
                    // in-memory rows, which have no entry for these keys, so they are added after
                    // it.
                    if (item.Section.Length == 0)
                    {
                        ConfigText.SetIniValue(_iniPath, item.Key, item.Next);
                    }
                    else if (_luaPath is not null)
                    {
                        InsertLuaAssignment(_luaPath, item.Section, item.Key, item.Next);
                    }
                    else
                    {
                        skippedRules++;
                    }
                }
            }
            // Each spawn item replaces the whole matching spawn file with the imported text.
            foreach (ImportItem item in chosen)
            {
                if (item.IsSpawn && item.SpawnText is not null)
                {
                    string suffix = item.SpawnKind == "points" ? "_spawnpoints.lua" : "_spawnregions.lua";
                    File.WriteAllText(SpawnPath(suffix), item.SpawnText);
                }
            }
            // The pointer is written after every file write has succeeded, so Undo last import
            // only ever points at the backup of a completed import.
            File.WriteAllText(LastImportPointer(), backup);
            // Rereads both files so keys inserted into the text appear as rows, and the change
            // snapshot starts from the new values.
            ReloadFromDisk();
            RefreshUndoImport();
            int notOnServer = chosen.Count(item => item.Missing && !item.IsSpawn);
            MessageBox.Show(this,
                $"Imported {chosen.Count} change" + (chosen.Count == 1 ? "" : "s") + "." +
                (notOnServer == 0 ? "" : $"\r\n\r\n{notOnServer} of those were not on this server before.") +
                (skippedRules == 0 ? "" : $"\r\n\r\n{skippedRules} gameplay rules were skipped because this server has no gameplay rules file yet. Start the server once, then import again.") +
                "\r\n\r\nThe previous files are saved. Undo last import puts them back.",
                "Import settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Copies back every file recorded in the backup, including the deletion of spawn files
            // the import created. The pointer is left as it was.
            RestoreImportBackup(backup);
            ReloadFromDisk();
            MessageBox.Show(this, ex.Message, "Could not import", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Puts back the server files saved before the last import.</summary>
    private void UndoLastImport()
    {
        // Undo is refused while the server runs, matching the import check.
        if (ServerSession.Running)
        {
            MessageBox.Show(this, "The server is still running. Stop it before putting the previous files back.", "Stop the server first",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The pointer is not cleared after an undo, so a second undo restores the same backup
        // again.
        string? folder = LastImportFolder();
        if (folder is null)
        {
            MessageBox.Show(this, "There is no import to undo for this server.", "Undo last import", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshUndoImport();
            return;
        }
        if (MessageBox.Show(this, "Put back the server files from before the last import?", "Undo last import",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            RestoreImportBackup(folder);
            ReloadFromDisk();
            MessageBox.Show(this, "The files from before the last import are back.", "Undo last import", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not undo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Called after building the button and after each import, so the button follows whether a
    /// usable backup exists.
    /// </summary>
    private void RefreshUndoImport()
    {
        if (_undoImport is not null)
        {
            _undoImport.Enabled = LastImportFolder() is not null;
        }
    }

    /// <summary>Copies the server settings and Lua rules that an import changes.</summary>
    private string CreateImportBackup()
    {
        // Timestamps have one-second resolution. Two imports within the same second share a
        // folder, and the later copies overwrite the earlier ones.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        string folder = Path.Combine(ImportBackupRoot(), stamp);
        Directory.CreateDirectory(folder);
        var note = new ImportBackupNote();
        // Every path is recorded with whether it existed. That lets a restore delete a file the
        // import created, such as a spawn file the server did not have before.
        foreach (string source in ImportPaths())
        {
            string file = Path.GetFileName(source);
            bool existed = File.Exists(source);
            note.Files.Add(new ImportBackupFile { Name = file, Existed = existed });
            if (existed)
            {
                File.Copy(source, Path.Combine(folder, file), true);
            }
        }
        File.WriteAllText(Path.Combine(folder, "backup.json"), JsonSerializer.Serialize(note, new JsonSerializerOptions { WriteIndented = true }));
        return folder;
    }

    /// <summary>
    /// Restores into the ini's folder by file name. Files that existed are copied back. Files that
    /// did not exist then but exist now are deleted. A missing backup.json throws, and both callers
    /// catch it.
    /// </summary>
    private void RestoreImportBackup(string folder)
    {
        string notePath = Path.Combine(folder, "backup.json");
        // JSON that deserializes to null becomes an empty note, and then nothing is restored.
        ImportBackupNote note = JsonSerializer.Deserialize<ImportBackupNote>(File.ReadAllText(notePath)) ?? new ImportBackupNote();
        string serverFolder = Path.GetDirectoryName(_iniPath)!;
        foreach (ImportBackupFile file in note.Files)
        {
            string target = Path.Combine(serverFolder, file.Name);
            string saved = Path.Combine(folder, file.Name);
            // A file marked as existing but missing from the folder is skipped, so the current
            // file stays.
            if (file.Existed && File.Exists(saved))
            {
                File.Copy(saved, target, true);
            }
            else if (!file.Existed && File.Exists(target))
            {
                File.Delete(target);
            }
        }
    }

    /// <summary>
    /// Yields up to four paths: the ini, the rules file when it was found at open, and both spawn
    /// files, whether or not they exist.
    /// </summary>
    private IEnumerable<string> ImportPaths()
    {
        yield return _iniPath;
        if (_luaPath is not null)
        {
            yield return _luaPath;
        }
        yield return SpawnPath("_spawnregions.lua");
        yield return SpawnPath("_spawnpoints.lua");
    }

    /// <summary>
    /// One backup root per server, named after the ini file with any character not allowed in file
    /// names replaced by '-'. It sits under the local application data folder.
    /// </summary>
    private string ImportBackupRoot()
    {
        string name = Path.GetFileNameWithoutExtension(_iniPath);
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '-');
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorroZo", "import-backups", name);
    }

    /// <summary>
    /// A text file that holds the full path of the newest backup folder.
    /// </summary>
    private string LastImportPointer() => Path.Combine(ImportBackupRoot(), "last.txt");

    /// <summary>The newest backup with its manifest, or null when nothing has been imported yet.</summary>
    private string? LastImportFolder()
    {
        // Returns null when the pointer file is missing, or when the folder or its backup.json has
        // since been removed.
        string pointer = LastImportPointer();
        if (!File.Exists(pointer))
        {
            return null;
        }
        string folder = File.ReadAllText(pointer).Trim();
        return Directory.Exists(folder) && File.Exists(Path.Combine(folder, "backup.json")) ? folder : null;
    }

    private void ReloadFromDisk()
    {
        // The current rows are cleared first, so ReloadEditors does not load rows from the old
        // lists into the editors.
        _iniCurrent = null;
        _luaCurrent = null;
        _expCurrent = null;
        _zombieCurrent = null;
        _lootCurrent = null;
        _carCurrent = null;
        _iniRows.Clear();
        _iniRows.AddRange(ConfigText.ReadIni(_iniPath));
        _luaRows.Clear();
        // The rules file is reread only if it still exists, because a restore may have changed it.
        if (_luaPath is not null && File.Exists(_luaPath))
        {
            _luaRows.AddRange(ConfigText.ReadLua(_luaPath));
        }
        _allRows.Clear();
        _allRows.AddRange(_iniRows.Concat(_luaRows));
        // The snapshot is rebuilt for the new row objects, since it is keyed by row instance and
        // the old rows are gone.
        _original.Clear();
        foreach (SettingRow row in _allRows)
        {
            _original[row] = row.Value;
        }
        ReloadEditors();
    }

    /// <summary>Reads a .solvirel export, or a plain ini/lua copy of one.</summary>
    internal static ImportedSettings ReadImport(string path)
    {
        // Chosen by extension, ignoring case. Anything that is neither .solvirel nor .lua,
        // including files picked under All files, is read as an ini.
        string extension = Path.GetExtension(path);
        if (extension.Equals(".solvirel", StringComparison.OrdinalIgnoreCase))
        {
            return ReadSolvirel(path);
        }
        // A straight copy of an ini or lua file carries no build.
        if (extension.Equals(".lua", StringComparison.OrdinalIgnoreCase))
        {
            return new ImportedSettings
            {
                Changes = ConfigText.ReadLua(path).Select(row => new StoredChange { Section = row.Section, Key = row.Key, Value = row.Value }).ToList()
            };
        }
        // Each ini row becomes a StoredChange with its own section, key and value.
        return new ImportedSettings
        {
            Changes = ConfigText.ReadIni(path).Select(row => new StoredChange { Section = row.Section, Key = row.Key, Value = row.Value }).ToList()
        };
    }

    private static ImportedSettings ReadSolvirel(string path)
    {
        // Zip or JSON errors here propagate to ImportSettings, which shows them as an unreadable
        // file.
        using var zip = ZipFile.OpenRead(path);
        ZipArchiveEntry settings = zip.GetEntry("settings.json")
            ?? throw new InvalidDataException("The .solvirel file has no settings.json.");
        var imported = new ImportedSettings
        {
            Changes = JsonSerializer.Deserialize<List<StoredChange>>(ReadZipText(settings)) ?? []
        };
        // The manifest is optional. Without it GameBuild keeps its default value, and the build
        // check depends on that value.
        ZipArchiveEntry? mark = zip.GetEntry("manifest.json");
        if (mark is not null)
        {
            ExportManifest? manifest = JsonSerializer.Deserialize<ExportManifest>(ReadZipText(mark));
            if (manifest is not null)
            {
                imported.GameBuild = manifest.GameBuild;
            }
        }
        // Spawn entries are optional. A missing entry leaves its field null, and the import then
        // does not touch that spawn file.
        ZipArchiveEntry? regions = zip.GetEntry("spawnregions.lua");
        if (regions is not null)
        {
            imported.SpawnRegions = ReadZipText(regions);
        }
        ZipArchiveEntry? points = zip.GetEntry("spawnpoints.lua");
        if (points is not null)
        {
            imported.SpawnPoints = ReadZipText(points);
        }
        return imported;
    }

    private static string ReadZipText(ZipArchiveEntry entry)
    {
        // The two-argument StreamReader also detects a byte order mark, so text written with or
        // without one reads the same.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Which Quick setup section a changed line belongs to, for preview grouping.</summary>
    internal static string ImportCategory(string section, string key)
    {
        // Only section and key matter to the category tests. A probe row is built so the import
        // preview can reuse InPresetCategory.
        var probe = new SettingRow { LineIndex = -1, Section = section, Key = key, Value = "", Description = "" };
        // The first matching category wins. Key "ZombieLoot" lands in Zombies, not Loot, because
        // Zombies is tested first. Spawns is left out, because spawn items get that category
        // directly.
        foreach (string area in new[] { "XP", "Zombies", "Loot", "Cars", "Time", "PVP", "Mods" })
        {
            if (InPresetCategory(probe, area))
            {
                return area;
            }
        }
        return "Other";
    }

    /// <summary>Keys that identify a person or a shared secret, so exports can leave them out by default.</summary>
    internal static bool IsPrivateKey(string key)
    {
        // Case-insensitive. Any key containing "Password" or "SteamID" counts, while the other
        // four names must match exactly.
        return key.Contains("Password", StringComparison.OrdinalIgnoreCase)
               || key.Contains("SteamID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("ResetID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("ServerPlayerID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("PlayerServerID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("server_browser_announced_ip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Adds a top-level Lua assignment before the final brace, inside the SandboxVars table.</summary>
    internal static void InsertLuaAssignment(string path, string section, string key, string value)
    {
        // Three cases: a top-level assignment, an assignment inside a named nested table, or a new
        // nested table when no table of that name is found.
        var lines = System.IO.File.ReadAllLines(path).ToList();
        // Line breaks are removed so the assignment stays on one line. The value is written
        // verbatim, so a text value must already carry its Lua quotes.
        string clean = value.Trim().Replace("\r", "").Replace("\n", "");
        if (section.Length == 0 || section.Equals("SandboxVars", StringComparison.OrdinalIgnoreCase))
        {
            // The last line starting with '}' is taken as the close of the outer table. With no
            // such line the assignment is appended at the end.
            int finish = lines.FindLastIndex(line => line.TrimStart().StartsWith('}'));
            if (finish < 0)
            {
                finish = lines.Count;
            }
            lines.Insert(finish, "    " + key + " = " + clean + ",");
            File.WriteAllLines(path, lines);
            return;
        }
        // Nested tables like ZombieConfig are common. Insert before that table's closing brace, not before
        // the SandboxVars close, or the rule lands at top level where the game ignores it.
        for (int index = 0; index < lines.Count; index++)
        {
            string trimmed = lines[index].Trim();
            int equals = trimmed.IndexOf('=');
            // A table opening is a line with '=' after at least one character, a '{', and a left
            // side equal to the section. "    ZombieLore = {" matches section "zombielore".
            if (equals <= 0 || !trimmed.Contains('{') || !trimmed[..equals].Trim().Equals(section, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The brace count starts on the opening line, so after it depth is 1. The first later
            // line where it falls to 0 or below is the table's closing line.
            int depth = 0;
            for (int walk = index; walk < lines.Count; walk++)
            {
                depth += lines[walk].Count(ch => ch == '{');
                depth -= lines[walk].Count(ch => ch == '}');
                if (walk > index && depth <= 0)
                {
                    lines.Insert(walk, "        " + key + " = " + clean + ",");
                    File.WriteAllLines(path, lines);
                    return;
                }
            }
        }
        // No table of that name exists, so a new one is inserted before the outer close, holding
        // just this key. The key line has no comma because it is the table's only entry.
        int tableStart = lines.FindLastIndex(line => line.TrimStart().StartsWith('}'));
        if (tableStart < 0)
        {
            tableStart = lines.Count;
        }
        lines.Insert(tableStart, "    " + section + " = {");
        lines.Insert(tableStart + 1, "        " + key + " = " + clean);
        lines.Insert(tableStart + 2, "    },");
        File.WriteAllLines(path, lines);
    }

    /// <summary>Writes one .solvirel file with the ticked categories and optional spawn files.</summary>
    private bool WriteExport(string path, IReadOnlyList<string> chosen, bool includePasswords)
    {
        // The export reads the in-memory rows, so it carries edits that have not been saved yet.
        var changes = new List<StoredChange>();
        foreach (SettingRow row in _allRows)
        {
            // Private rows are left out unless the user confirmed including them. This uses the
            // same key test as the import note.
            if (!includePasswords && IsPrivateSetting(row))
            {
                continue;
            }
            // A row matching any ticked category is written once. "Spawns" matches no row and only
            // adds the two spawn files.
            if (chosen.Any(category => InPresetCategory(row, category)))
            {
                changes.Add(new StoredChange { Section = row.Section, Key = row.Key, Value = row.Value });
            }
        }
        string? spawnRegions = null;
        string? spawnPoints = null;
        if (chosen.Contains("Spawns"))
        {
            string regions = SpawnPath("_spawnregions.lua");
            string points = SpawnPath("_spawnpoints.lua");
            if (File.Exists(regions))
            {
                spawnRegions = File.ReadAllText(regions);
            }
            if (File.Exists(points))
            {
                spawnPoints = File.ReadAllText(points);
            }
        }
        if (changes.Count == 0 && spawnRegions is null && spawnPoints is null)
        {
            return false;
        }
        // The manifest records the installed game build, which the import check compares. It also
        // holds the assembly version, a default string when the version is missing, the export
        // time, the categories and whether passwords were included.
        var mark = new ExportManifest
        {
            GameBuild = WorkshopClient.ReadInstalledGameBuild(),
            SolvirelVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
            Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Categories = chosen.ToList(),
            PasswordsIncluded = includePasswords
        };
        var options = new JsonSerializerOptions { WriteIndented = true };
        // ZipFile.Open in Create mode refuses an existing file, so an earlier file at the chosen
        // path is deleted first.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        // The archive is finished when it is disposed as the method returns, so the file is
        // complete only after this method ends.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        WriteZipText(zip, "manifest.json", JsonSerializer.Serialize(mark, options));
        WriteZipText(zip, "settings.json", JsonSerializer.Serialize(changes, options));
        if (spawnRegions is not null)
        {
            WriteZipText(zip, "spawnregions.lua", spawnRegions);
        }
        if (spawnPoints is not null)
        {
            WriteZipText(zip, "spawnpoints.lua", spawnPoints);
        }
        return true;
    }

    internal static void WriteZipText(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte order mark. The entry stream is closed before the next entry is
        // created, because a zip in Create mode can only have one entry open at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>The private-value rule matched to what an export ships.</summary>
    internal static bool IsPrivateSetting(SettingRow row)
    {
        // Applies the same key rule as IsPrivateKey to a row's key, for the export filter and the
        // import note.
        string key = row.Key;
        return key.Contains("Password", StringComparison.OrdinalIgnoreCase)
               || key.Contains("SteamID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("ResetID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("ServerPlayerID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("PlayerServerID", StringComparison.OrdinalIgnoreCase)
               || key.Equals("server_browser_announced_ip", StringComparison.OrdinalIgnoreCase);
    }

    private void RenameCustomPreset()
    {
        if (_presetList.SelectedItem is not SettingsPreset preset || !preset.Custom || preset.Path is null)
        {
            return;
        }
        string? next = PromptPresetName(preset.Name);
        // An empty answer or the same name in different letter case ends the rename without
        // changes.
        if (string.IsNullOrWhiteSpace(next) || next.Equals(preset.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The new name may not match any built-in or saved preset, ignoring case.
        if (BuiltInPresets().Any(item => item.Name.Equals(next, StringComparison.OrdinalIgnoreCase))
            || LoadCustomPresets().Any(item => item.Name.Equals(next, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A preset already uses that name.", "Rename preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        StoredPreset? stored = JsonSerializer.Deserialize<StoredPreset>(File.ReadAllText(preset.Path));
        if (stored is null)
        {
            return;
        }
        stored.Name = next;
        // The new file is written before the old one is deleted, so a failed write leaves the old
        // preset in place.
        File.WriteAllText(Path.Combine(PresetFolder(), SafePresetFile(next)), JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        File.Delete(preset.Path);
        ReloadPresetList(next);
    }

    private void DeleteCustomPreset()
    {
        if (_presetList.SelectedItem is not SettingsPreset preset || !preset.Custom || preset.Path is null)
        {
            return;
        }
        // Deletion needs a Yes answer, and No is the default button.
        if (MessageBox.Show(this, $"Delete the saved preset {preset.Name}?", "Delete preset",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        File.Delete(preset.Path);
        ReloadPresetList(null);
    }

    private string? PromptPresetName(string current)
    {
        using var dialog = new Form
        {
            Text = "Rename preset",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(480, 180),
            Font = FormLayout.Ui(),
            MinimizeBox = false,
            MaximizeBox = false
        };
        var box = new TextBox { Text = current, Location = new Point(16, 48), Width = 430 };
        var ok = new Button { Text = "Rename", DialogResult = DialogResult.OK, Location = new Point(16, 100), Size = new Size(140, 48) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(168, 100), Size = new Size(140, 48) };
        dialog.Controls.Add(new Label { Text = "New name", AutoSize = true, Location = new Point(16, 16) });
        dialog.Controls.Add(box);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        UiScale.Apply(dialog, remember: false);
        // Returns the trimmed text on Rename and null on Cancel. An empty text comes back as "",
        // which the caller treats as no change.
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    /// <summary>
    /// One shared preset folder under local application data. Saved presets are not tied to one
    /// server.
    /// </summary>
    internal static string PresetFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "presets");
    }

    /// <summary>
    /// Each character not allowed in file names becomes '-', then the result is trimmed: "Low lag:
    /// v2" becomes "Low lag- v2.json".
    /// </summary>
    internal static string SafePresetFile(string name)
    {
        string safe = name;
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '-');
        }
        return safe.Trim() + ".json";
    }

    /// <summary>Reads saved preset files. A broken file is skipped so the rest still list.</summary>
    internal static List<SettingsPreset> LoadCustomPresets()
    {
        // Returns an empty list when the folder does not exist yet.
        string folder = PresetFolder();
        var found = new List<SettingsPreset>();
        if (!Directory.Exists(folder))
        {
            return found;
        }
        foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                StoredPreset? stored = JsonSerializer.Deserialize<StoredPreset>(File.ReadAllText(file));
                // A file with no name is skipped like a broken one, so every preset shown has a
                // usable name.
                if (stored is null || string.IsNullOrWhiteSpace(stored.Name))
                {
                    continue;
                }
                // Null fields become empty strings, so preset entries always carry three usable
                // parts.
                var changes = (stored.Changes ?? [])
                    .Select(change => (change.Section ?? "", change.Key ?? "", change.Value ?? ""))
                    .ToArray();
                found.Add(new SettingsPreset(stored.Name, stored.Blurb ?? "Saved preset.", changes,
                    stored.SpawnRegions, stored.SpawnPoints, custom: true, path: file));
            }
            catch
            {
            }
        }
        // Sorted by name ignoring case. Each preset keeps its file path, which Rename and Delete
        // act on.
        return found.OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The spawn file sits beside the ini: "servertest.ini" with "_spawnregions.lua" gives
    /// "servertest_spawnregions.lua".
    /// </summary>
    private string SpawnPath(string suffix)
    {
        string dir = Path.GetDirectoryName(_iniPath)!;
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(_iniPath) + suffix);
    }

    /// <summary>Whether a row belongs to one of the named preset and export categories.</summary>
    internal static bool InPresetCategory(SettingRow row, string category)
    {
        // Matching is by substrings of the key and section, ignoring case. A key containing "XP"
        // counts as XP unless it also contains "Player". Any key containing "Car" or "Vehicle"
        // counts as Cars.
        string key = row.Key;
        string section = row.Section;
        // Time also accepts any row that SettingGroups puts in its "Time" group. Unknown names,
        // including "Spawns", return false.
        return category switch
        {
            "XP" => section.Contains("Multiplier", StringComparison.OrdinalIgnoreCase)
                    || (key.Contains("XP", StringComparison.OrdinalIgnoreCase) && !key.Contains("Player", StringComparison.OrdinalIgnoreCase)),
            "Zombies" => section.Contains("Zombie", StringComparison.OrdinalIgnoreCase)
                         || key.Contains("Zombie", StringComparison.OrdinalIgnoreCase),
            "Loot" => section.Contains("Loot", StringComparison.OrdinalIgnoreCase)
                      || key.Contains("Loot", StringComparison.OrdinalIgnoreCase),
            "Cars" => key.Contains("Vehicle", StringComparison.OrdinalIgnoreCase)
                      || key.Contains("Car", StringComparison.OrdinalIgnoreCase)
                      || key.Equals("EnableVehicles", StringComparison.OrdinalIgnoreCase),
            "Time" => key.Equals("DayLength", StringComparison.OrdinalIgnoreCase)
                      || key.Contains("StartHour", StringComparison.OrdinalIgnoreCase)
                      || key.Contains("StartDay", StringComparison.OrdinalIgnoreCase)
                      || key.Contains("StartMonth", StringComparison.OrdinalIgnoreCase)
                      || SettingGroups.Category(row) == "Time",
            "PVP" => key.Contains("PVP", StringComparison.OrdinalIgnoreCase) || key.Contains("Safety", StringComparison.OrdinalIgnoreCase),
            "Mods" => key.Equals("Mods", StringComparison.OrdinalIgnoreCase) || key.Equals("WorkshopItems", StringComparison.OrdinalIgnoreCase)
                      || key.Equals("Map", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>Writes the whole preset through the same editor rows as a saved file, with a preview first.</summary>
    private void ApplyPreset(SettingsPreset preset)
    {
        // Refused while the server runs, like Save, import and undo.
        if (ServerSession.Running)
        {
            MessageBox.Show(this,
                "The server is still running. The game rewrites the gameplay rules when it quits, so a change saved now would be wiped.\r\n\r\n" +
                "Stop the server, apply the preset again, then start it.",
                "Stop the server first", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only settings this server has and whose value differs are planned. Keys missing from the
        // server are dropped without notice, unlike an import, which lists them.
        var planned = new List<(SettingRow Row, string Next)>();
        foreach (var (section, key, next) in ExpandPreset(preset))
        {
            var match = FindExact(section, key);
            if (match is not null && !SameValue(match.Value, next))
            {
                planned.Add((match, next));
            }
        }
        // A preset that carries spawn lists adds one extra preview line even when no setting
        // changes.
        bool hasSpawnFiles = preset.SpawnRegions is not null || preset.SpawnPoints is not null;
        if (planned.Count == 0 && !hasSpawnFiles)
        {
            MessageBox.Show(this, $"Those settings already match {preset.Name}, or they are not in this file.", preset.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var preview = new Form
        {
            Text = preset.Name,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(760, 560),
            Font = FormLayout.Ui(),
            MinimizeBox = false,
            MaximizeBox = false
        };
        // The preview items follow planned in order, so item i belongs to planned[i]. The spawn
        // line, when present, is the last item.
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Font = preview.Font };
        foreach (var (row, next) in planned)
        {
            int added = list.Items.Add(row.Label + ":  " + row.Value + "  →  " + next);
            list.SetItemChecked(added, true);
        }
        if (hasSpawnFiles)
        {
            int added = list.Items.Add("Starting towns: replace the saved spawn lists");
            list.SetItemChecked(added, true);
        }
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(12) };
        var apply = new Button { Text = "Apply ticked changes", AutoSize = true, MinimumSize = new Size(220, 48) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(140, 48), DialogResult = DialogResult.Cancel };
        apply.Click += (_, _) => { preview.DialogResult = DialogResult.OK; preview.Close(); };
        footer.Controls.Add(apply);
        footer.Controls.Add(cancel);
        preview.Controls.Add(list);
        preview.Controls.Add(footer);
        preview.CancelButton = cancel;
        UiScale.Apply(preview, remember: false);
        if (preview.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Remember what each changed row had, so a blocked-save warning or a failed write can be
        // unwound without leaving the preset half applied on screen.
        var priorValues = new Dictionary<SettingRow, string>();
        // Ticked rows get their new values now and keep their old ones, so a refused save can put
        // the screen back.
        for (int i = 0; i < planned.Count; i++)
        {
            if (list.GetItemChecked(i))
            {
                priorValues[planned[i].Row] = planned[i].Row.Value;
                planned[i].Row.Value = planned[i].Next;
            }
        }
        // The spawn line's index equals planned.Count, because it was added after every planned
        // row.
        bool spawnTicked = hasSpawnFiles && list.GetItemChecked(planned.Count);
        if (priorValues.Count == 0 && !spawnTicked)
        {
            return;
        }
        // Push the ticked values through the editors, so the same blocked-setting warnings as a
        // manual save apply, then save both files at once.
        if (priorValues.Count > 0)
        {
            // The editors are reloaded first, so any warning from SaveAll matches what is on
            // screen.
            ReloadEditors();
            if (!SaveAll(announce: true))
            {
                foreach (var pair in priorValues)
                {
                    pair.Key.Value = pair.Value;
                }
                ReloadEditors();
                return;
            }
        }
        if (!spawnTicked)
        {
            return;
        }
        // Spawn files are written only after the settings saved, and directly, with no backup. A
        // preset with one list leaves the other spawn file alone.
        if (preset.SpawnRegions is not null)
        {
            File.WriteAllText(SpawnPath("_spawnregions.lua"), preset.SpawnRegions);
        }
        if (preset.SpawnPoints is not null)
        {
            File.WriteAllText(SpawnPath("_spawnpoints.lua"), preset.SpawnPoints);
        }
    }

    private void ReloadEditors()
    {
        // Lists are refilled first, then every editor that has a current row is loaded again, so
        // edits made outside the editors show in them.
        RefreshLists();
        if (_iniCurrent is not null)
        {
            _iniValue.Load(_iniCurrent);
        }
        if (_luaCurrent is not null)
        {
            _luaValue.Load(_luaCurrent);
        }
        if (_expCurrent is not null)
        {
            _expValue.Load(_expCurrent);
        }
        if (_zombieCurrent is not null)
        {
            _zombieValue.Load(_zombieCurrent);
        }
        if (_lootCurrent is not null)
        {
            _lootValue.Load(_lootCurrent);
        }
        if (_carCurrent is not null)
        {
            _carValue.Load(_carCurrent);
        }
    }

    /// <summary>
    /// Both values are trimmed, then compared as text ignoring case, then as invariant numbers
    /// within 0.001. "True" equals "true", "1" equals "1.0", and "0.3" equals "0.3005".
    /// </summary>
    internal static bool SameValue(string left, string right)
    {
        left = left.Trim();
        right = right.Trim();
        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // NumberStyles.Float has no thousands separator, so "1,5" fails to parse and only equals
        // an identical text.
        return double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
               && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
               && Math.Abs(a - b) < 0.001;
    }

    /// <summary>Expands LootNew to every container loot row this server has.</summary>
    private IEnumerable<(string Section, string Key, string Value)> ExpandPreset(SettingsPreset preset)
    {
        // The "*LootNew" entry becomes one change for every row whose key ends in "LootNew", each
        // with that row's own section. A server with no such rows gets nothing from it.
        foreach (var change in preset.Changes)
        {
            if (change.Key == "*LootNew")
            {
                foreach (SettingRow row in _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase)))
                {
                    yield return (row.Section, row.Key, change.Value);
                }
            }
            else
            {
                yield return change;
            }
        }
    }

    /// <summary>
    /// The first row where both section and key match, ignoring case. An empty section matches only
    /// rows whose section is empty.
    /// </summary>
    private SettingRow? FindExact(string section, string key)
    {
        return _allRows.FirstOrDefault(row => row.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                             && row.Section.Equals(section, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A new list on each call, so nothing holds on to it. Each entry is a section, key and value.
    /// Built-in presets have Custom false and no path, so they cannot be renamed or deleted.
    /// </summary>
    internal static List<SettingsPreset> BuiltInPresets()
    {
        return new()
        {
            new SettingsPreset(
                "Vanilla",
                "The game's usual settings: normal zombies, normal loot, and normal skill speed.",
                new[]
                {
                    ("", "Zombies", "4"), ("", "PVP", "true"), ("", "ZombieRespawn", "4"),
                    ("", "EnableVehicles", "true"), ("", "MaxPlayers", "32"),
                    ("", "BloodSplatLifespanDays", "0"), ("", "BloodLevel", "3"),
                    ("", "HoursForCorpseRemoval", "216.0"), ("", "HoursForWorldItemRemoval", "24.0"),
                    ("", "ZombieMigrate", "true"),
                    ("MultiplierConfig", "Global", "1.0"), ("MultiplierConfig", "GlobalToggle", "true"),
                    ("ZombieConfig", "PopulationMultiplier", "1.0"), ("ZombieConfig", "PopulationStartMultiplier", "1.0"),
                    ("ZombieConfig", "PopulationPeakMultiplier", "1.0"), ("ZombieConfig", "RespawnHours", "72.0"),
                    ("ZombieConfig", "RespawnUnseenHours", "16.0"), ("ZombieConfig", "RespawnMultiplier", "0.1"),
                    ("ZombieLore", "Speed", "4"), ("ZombieLore", "SprinterPercentage", "0"),
                    ("ZombieLore", "Cognition", "3"), ("ZombieLore", "CrawlUnderVehicle", "5"),
                    ("", "MaxFogIntensity", "1"), ("", "MaxRainFxIntensity", "1"),
                    ("", "*LootNew", "1.0")
                }, null, null, false, null),
            new SettingsPreset(
                "Casual co-op",
                "Skills level up faster, and houses have more useful loot.",
                new[]
                {
                    ("MultiplierConfig", "Global", "2.0"), ("MultiplierConfig", "GlobalToggle", "true"),
                    ("", "Zombies", "5"), ("", "*LootNew", "2.0")
                }, null, null, false, null),
            new SettingsPreset(
                "Hardcore",
                "Zombies are sprinters, and loot is scarce.",
                new[]
                {
                    ("ZombieLore", "Speed", "1"), ("ZombieLore", "SprinterPercentage", "100"),
                    ("", "Zombies", "2"), ("MultiplierConfig", "Global", "1.0"), ("MultiplierConfig", "GlobalToggle", "true"),
                    ("", "*LootNew", "0.2")
                }, null, null, false, null),
            new SettingsPreset(
                "Low lag",
                "Fewer zombies, faster cleanup of blood, bodies, and dropped items, and no respawn.",
                new[]
                {
                    ("", "Zombies", "5"), ("", "EnableVehicles", "false"), ("", "MaxPlayers", "16"),
                    ("", "BloodSplatLifespanDays", "7"), ("", "BloodLevel", "1"),
                    ("", "HoursForCorpseRemoval", "24.0"), ("", "HoursForWorldItemRemoval", "12.0"),
                    ("", "ZombieRespawn", "4"), ("", "ZombieMigrate", "false"),
                    ("ZombieConfig", "PopulationMultiplier", "0.35"), ("ZombieConfig", "PopulationStartMultiplier", "0.5"),
                    ("ZombieConfig", "PopulationPeakMultiplier", "0.5"), ("ZombieConfig", "RespawnHours", "0.0"),
                    ("ZombieConfig", "RespawnUnseenHours", "0.0"), ("ZombieConfig", "RespawnMultiplier", "0.0"),
                    ("ZombieLore", "SprinterPercentage", "0"),
                    ("ZombieLore", "Speed", "3"), ("ZombieLore", "Cognition", "3"),
                    ("ZombieLore", "CrawlUnderVehicle", "2"),
                    ("", "MaxFogIntensity", "4"), ("", "MaxRainFxIntensity", "3")
                }, null, null, false, null),
            new SettingsPreset(
                "Big public server",
                "Listed publicly, with room for a large group and player combat left on.",
                new[]
                {
                    ("", "MaxPlayers", "32"), ("", "Open", "true"), ("", "Public", "true"),
                    ("", "PVP", "true"), ("", "PingLimit", "250"), ("", "Zombies", "4"),
                    ("MultiplierConfig", "Global", "1.0"), ("MultiplierConfig", "GlobalToggle", "true")
                }, null, null, false, null)
        };
    }

    // ---- Quick setup controls -------------------------------------------------

    private static void AddQuick(TableLayoutPanel stack, string title, string description, Control control)
    {
        // The new card goes into the next free row. RowCount is raised and an AutoSize row style
        // is added, so every card is as tall as its content.
        int row = stack.RowCount;
        stack.RowCount += 1;
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var section = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0, 0, 0, 16),
            BackColor = Color.White,
            Padding = new Padding(12)
        };
        section.Controls.Add(new Label { Text = title, AutoSize = true, Font = FormLayout.Ui(1.05f, FontStyle.Bold), Dock = DockStyle.Top }, 0, 0);
        section.Controls.Add(new Label { Text = description, AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Color.DimGray, Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 8) }, 0, 1);
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 4, 0, 0);
        section.Controls.Add(control, 0, 2);
        stack.Controls.Add(section, 0, row);
    }

    /// <summary>
    /// Drives one row on a 0 to 10 scale in tenths. Only the user's drag or arrow keys write a
    /// value; building the control does not.
    /// </summary>
    private Control XpControl()
    {
        // Tries key "Global" in any section first, then "XpMultiplier". FindKey also accepts
        // "Section.Key".
        var row = FindKey("Global", "XpMultiplier");
        // Slider positions are tenths: 25 means 2.5 times normal.
        var slider = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 420, Height = 48 };
        var label = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        void Show() => label.Text = (slider.Value / 10.0).ToString("0.0") + " times normal";
        double current = ReadNumber(row, 1.0);
        // A stored 1.3 becomes 13. Values outside 0 to 10 are pinned to the ends, so 12.0 shows as
        // 10.0 until the slider moves.
        slider.Value = (int)Math.Clamp(Math.Round(current * 10), 0, 100);
        Show();
        // WriteNumber writes one decimal with the invariant culture, so 2.5 is stored as "2.5".
        slider.Scroll += (_, _) =>
        {
            Show();
            WriteNumber(row, slider.Value / 10.0);
        };
        // Without a matching row the slider is disabled and the label explains why.
        return Pair(slider, label, row is null);
    }

    /// <summary>
    /// A "Zombies" row, when present, is edited through its labelled codes. Otherwise
    /// PopulationMultiplier gets a 0 to 4 slider that shows 0.65 when the row is missing or
    /// unreadable.
    /// </summary>
    private Control ZombieControl()
    {
        var named = FindKey("Zombies");
        if (named is not null)
        {
            // The engine enum is 1=Insane … 6=None.
            string[] labels = { "1|Insane", "2|Very high", "3|High", "4|Normal", "5|Low", "6|None" };
            return NamedDrop(named, labels);
        }
        return NumberSlider(FindKey("PopulationMultiplier"), 0.0, 4.0, 0.65, "zombies compared with the normal amount");
    }

    private Control LootControl()
    {
        // Newer servers have several rows ending in "LootNew". The slider shows the first one's
        // value and writes the same value into all of them.
        var newStyle = _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase)).ToList();
        if (newStyle.Count > 0)
        {
            return NumberSlider(newStyle[0], 0.0, 4.0, 0.6, "times the normal amount of loot", newStyle);
        }
        // Older servers: the dropdown shows the first row found for "OtherLoot", then "FoodLoot".
        var food = FindKey("OtherLoot", "FoodLoot");
        if (food is null)
        {
            return Missing();
        }
        string[] labels = { "1|Extremely rare", "2|Rare", "3|Normal", "4|Common", "5|Abundant" };
        // NamedDrop already writes the chosen code to its own row. The handler added below also
        // writes it to all three keys that exist.
        var drop = NamedDrop(food, labels);
        drop.Enabled = true;
        if (drop is ComboBox box)
        {
            // Older servers have coarse toggles, not a world loot table. Write all three together
            // so the control always moves the whole loot level.
            box.SelectedIndexChanged += (_, _) =>
            {
                if (box.SelectedItem is not NamedOption option)
                {
                    return;
                }
                foreach (string candidate in new[] { "FoodLoot", "WeaponLoot", "OtherLoot" })
                {
                    SettingRow? row = FindKey(candidate);
                    if (row is not null)
                    {
                        row.Value = option.Value;
                    }
                }
            };
        }
        return drop;
    }

    /// <summary>
    /// DayLength is stored as a code from 1 to 27. With no such row NamedDrop shows a disabled box.
    /// </summary>
    private Control DayControl()
    {
        var row = FindKey("DayLength");
        string[] labels =
        {
            "1|15 minutes", "2|30 minutes", "3|1 hour", "4|1 hour 30 minutes", "5|2 hours", "6|3 hours", "7|4 hours",
            "8|5 hours", "9|6 hours", "10|7 hours", "11|8 hours", "12|9 hours", "13|10 hours", "14|11 hours", "15|12 hours",
            "16|13 hours", "17|14 hours", "18|15 hours", "19|16 hours", "20|17 hours", "21|18 hours", "22|19 hours", "23|20 hours",
            "24|21 hours", "25|22 hours", "26|23 hours", "27|Real time"
        };
        return NamedDrop(row, labels);
    }

    private Control PvpControl()
    {
        var row = FindKey("PVP");
        var box = new CheckBox { Text = "Players can hurt each other", AutoSize = true, Checked = IsTrue(row) };
        // Writes the lowercase "true" or "false" into the row. With no row the box is disabled, so
        // the handler has nothing to write.
        box.CheckedChanged += (_, _) =>
        {
            if (row is not null)
            {
                row.Value = box.Checked ? "true" : "false";
            }
        };
        if (row is null)
        {
            box.Enabled = false;
        }
        return box;
    }

    private Control RespawnControl()
    {
        var box = new CheckBox
        {
            Text = "Zombies return to cleared areas",
            AutoSize = true,
            Checked = RespawnIsOn()
        };
        box.CheckedChanged += (_, _) => SetRespawn(box.Checked);
        // Disabled only when neither key exists. SetRespawn still writes whichever keys are
        // present.
        if (FindKey("ZombieRespawn") is null && FindKey("RespawnHours") is null)
        {
            box.Enabled = false;
        }
        return box;
    }

    private bool RespawnIsOn()
    {
        // Older servers: ZombieRespawn 4 is "None". Newer ones put it on ZombieConfig.RespawnHours in game hours.
        var hours = FindKey("RespawnHours");
        // RespawnHours wins when present: 72 means on, and 0 or an unreadable value means off.
        if (hours is not null)
        {
            return ReadNumber(hours, 0.0) > 0.0;
        }
        var old = FindKey("ZombieRespawn");
        // Without RespawnHours, any trimmed ZombieRespawn other than "4" counts as on. No row at
        // all counts as off.
        return old is not null && old.Value.Trim() != "4";
    }

    /// <summary>
    /// Writes every key that exists, so servers with either layout change together. On sets 2, 72.0
    /// and 0.1; off sets 4, 0.0 and 0.0.
    /// </summary>
    private void SetRespawn(bool on)
    {
        var old = FindKey("ZombieRespawn");
        if (old is not null)
        {
            old.Value = on ? "2" : "4";
        }
        var hours = FindKey("RespawnHours");
        if (hours is not null)
        {
            hours.Value = on ? "72.0" : "0.0";
        }
        var chances = FindKey("RespawnMultiplier");
        if (chances is not null)
        {
            chances.Value = on ? "0.1" : "0.0";
        }
    }

    private Control NumberSlider(SettingRow? row, double min, double max, double fallback, string caption, List<SettingRow>? also = null)
    {
        // Tenths, so 0.1, 0.5, and 1.0 all stop on an arrow key or drag.
        var slider = new TrackBar { Minimum = (int)Math.Round(min * 10), Maximum = (int)Math.Round(max * 10), TickFrequency = 5, Width = 420, Height = 48 };
        var label = new Label { AutoSize = true };
        void Show() => label.Text = (slider.Value / 10.0).ToString("0.0") + "  " + caption;
        double current = ReadNumber(row, fallback);
        // A stored 1.23 becomes 12 and shows as "1.2". Values outside the range are pinned to its
        // ends.
        slider.Value = (int)Math.Clamp(Math.Round(current * 10), slider.Minimum, slider.Maximum);
        Show();
        slider.Scroll += (_, _) =>
        {
            Show();
            string value = (slider.Value / 10.0).ToString("0.0");
            // With a shared list every row in it gets the same text. The single row passed in is
            // only written when there is no list.
            if (also is not null)
            {
                foreach (SettingRow extra in also)
                {
                    extra.Value = value;
                }
            }
            else
            {
                WriteNumber(row, slider.Value / 10.0);
            }
        };
        // Disabled only when there is neither a row nor any shared row.
        return Pair(slider, label, row is null && (also is null || also.Count == 0));
    }

    /// <summary>
    /// Options are "code|label" pairs. The item whose code equals the trimmed value is selected, so
    /// a DayLength of "3" shows "1 hour".
    /// </summary>
    private Control NamedDrop(SettingRow? row, string[] options)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = Font };
        foreach (string option in options)
        {
            // Only the first '|' matters, so a label must not contain one.
            string[] parts = option.Split('|');
            combo.Items.Add(new NamedOption(parts[0], parts[1]));
        }
        if (row is not null)
        {
            string? current = row.Value.Trim();
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is NamedOption opt && opt.Value == current)
                {
                    combo.SelectedIndex = i;
                }
            }
            // An unknown code shows the first option. The row is not changed, because the write
            // handler is attached after this.
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
            // Attached after the first selection, so opening the window never writes a value.
            combo.SelectedIndexChanged += (_, _) =>
            {
                if (combo.SelectedItem is NamedOption opt)
                {
                    row.Value = opt.Value;
                }
            };
        }
        else
        {
            combo.Enabled = false;
        }
        return combo;
    }

    /// <summary>
    /// Puts the input and its label side by side. A missing setting disables the input and replaces
    /// the label text with the reason.
    /// </summary>
    private static Control Pair(Control input, Control label, bool missing)
    {
        var holder = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        holder.Controls.Add(input);
        holder.Controls.Add(label);
        if (missing)
        {
            input.Enabled = false;
            label.Text = "This choice is not in the file yet. Start the server once, then open settings again.";
        }
        return holder;
    }

    /// <summary>
    /// Shown in place of a control when none of the keys it needs exist.
    /// </summary>
    private static Control Missing()
    {
        return new Label { AutoSize = true, Text = "This choice is not in the file yet. Start the server once, then open settings again." };
    }

    /// <summary>
    /// Keys are tried in the order given. For each, the first row in _allRows, ini before Lua,
    /// whose bare key or "Section.Key" matches, ignoring case, is returned.
    /// </summary>
    private SettingRow? FindKey(params string[] keys)
    {
        foreach (string key in keys)
        {
            var row = _allRows.FirstOrDefault(row => row.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                                     || (row.Section + "." + row.Key).Equals(key, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Parsed with the invariant culture. A null row or an unreadable value returns the fallback.
    /// </summary>
    private static double ReadNumber(SettingRow? row, double fallback)
    {
        return row is not null && double.TryParse(row.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Always one decimal with a dot: 2 becomes "2.0". A null row is ignored.
    /// </summary>
    private static void WriteNumber(SettingRow? row, double value)
    {
        if (row is not null)
        {
            row.Value = value.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// True only for a row whose trimmed value reads "true", in any letter case.
    /// </summary>
    private static bool IsTrue(SettingRow? row)
    {
        return row is not null && row.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lays out the filter and path caption on top, the list on the left at 44 percent, and the
    /// value editor and help on the right at 56 percent. include narrows the shared rows to this
    /// tab's settings.
    /// </summary>
    private TabPage BuildTab(
        string title,
        string path,
        List<SettingRow> rows,
        ListBox list,
        TextBox filter,
        ValueEditor value,
        TextBox help,
        bool enabled,
        Func<SettingRow?> getCurrent,
        Color accent,
        Color wash,
        Func<SettingRow, bool>? include = null)
    {
        var page = new TabPage(title)
        {
            Padding = new Padding(12),
            BackColor = wash,
            UseVisualStyleBackColor = false
        };
        // The first row is a fixed 84 pixels for the filter and caption. The second row takes the
        // rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = wash };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        filter.PlaceholderText = "Filter settings";
        filter.Dock = DockStyle.Fill;
        filter.Enabled = enabled;
        filter.Margin = new Padding(0, 8, 12, 8);
        // Every keystroke refills only this tab's list, keeping its include filter.
        filter.TextChanged += (_, _) => Refill(list, rows, filter.Text, include);
        layout.Controls.Add(filter, 0, 0);
        // Captions that start with "Advanced:" are file paths and use a smaller font. Notes use
        // the form's font.
        var where = new Label
        {
            Text = path,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = Color.FromArgb(60, 60, 60),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 0, 0, 0),
            Font = path.StartsWith("Advanced:", StringComparison.Ordinal) ? FormLayout.Ui(0.85f) : Font
        };
        layout.Controls.Add(where, 1, 0);

        list.BorderStyle = BorderStyle.None;
        list.IntegralHeight = false;
        // A disabled tab has its filter, list and editor all off, so nothing can be selected or
        // typed.
        list.Enabled = enabled;
        list.BackColor = Color.White;
        layout.Controls.Add(Outline(list, accent), 0, 1);

        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = wash, Margin = new Padding(8, 0, 0, 8) };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        right.Controls.Add(new Label { Text = "Value", Dock = DockStyle.Fill, ForeColor = accent, TextAlign = ContentAlignment.BottomLeft }, 0, 0);
        value.Dock = DockStyle.Fill;
        value.Enabled = enabled;
        value.BackColor = Color.White;
        // Typing writes straight into the current row and refreshes the help text, so the amber
        // state and help follow each keystroke.
        value.Changed += (_, _) =>
        {
            var current = getCurrent();
            // The focus check skips changes that come from Load, so loading a row into the editor
            // never writes it back.
            if (current is not null && value.ContainsFocus)
            {
                current.Value = value.Text;
                help.Text = Explain(current);
                // The amber mark is drawn on the list entry, not on the details panel.
                list.Invalidate();
            }
        };
        right.Controls.Add(Outline(value, accent), 0, 1);
        layout.Controls.Add(right, 1, 1);

        help.BorderStyle = BorderStyle.None;
        help.Dock = DockStyle.Fill;
        help.Multiline = true;
        help.ReadOnly = true;
        help.ScrollBars = ScrollBars.Vertical;
        help.BackColor = Color.FromArgb(214, 230, 248);
        help.Font = FormLayout.Ui(0.85f);
        var helpStrip = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 8, 0, 0),
            BackColor = wash
        };
        helpStrip.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        helpStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        helpStrip.Controls.Add(new Label
        {
            Text = "What this does",
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(24, 88, 168),
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 0);
        helpStrip.Controls.Add(Outline(help, Color.FromArgb(24, 88, 168)), 0, 1);
        right.Controls.Add(helpStrip, 0, 2);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>Draws a tab in its accent colour: filled with a white label when selected, washed otherwise.</summary>
    private static void DrawTab(TabControl tabs, DrawItemEventArgs e, Color[] accents, Color[] washes)
    {
        // Tabs are matched to colours by position. Any index past the last colour uses the last
        // one.
        bool selected = e.Index == tabs.SelectedIndex;
        Color accent = accents[Math.Clamp(e.Index, 0, accents.Length - 1)];
        Color wash = washes[Math.Clamp(e.Index, 0, washes.Length - 1)];
        var rect = e.Bounds;
        using var back = new SolidBrush(selected ? accent : wash);
        e.Graphics.FillRectangle(back, rect);
        using var border = new Pen(accent, selected ? 3f : 2f);
        // Drawn one pixel short on width and height, so the right and bottom edges stay inside the
        // tab.
        e.Graphics.DrawRectangle(border, new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1));
        string text = tabs.TabPages[e.Index].Text;
        TextRenderer.DrawText(e.Graphics, text, tabs.Font, rect,
            selected ? Color.White : accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>Wraps a control in a colored frame.</summary>
    private static Control Outline(Control inner, Color accent)
    {
        // The 2-pixel padding lets the accent-coloured panel show as a frame around the inner
        // control.
        var frame = new Panel { Dock = DockStyle.Fill, BackColor = accent, Padding = new Padding(2), Margin = new Padding(0, 0, 8, 0) };
        inner.Dock = DockStyle.Fill;
        frame.Controls.Add(inner);
        return frame;
    }

    private static void AttachTips(ToolTip tips, ListBox list)
    {
        // last is kept per list. The tooltip is reset only when the pointer moves onto a different
        // entry, not on every mouse move.
        int last = -1;
        list.MouseMove += (_, e) =>
        {
            int index = list.IndexFromPoint(e.Location);
            if (index == last)
            {
                return;
            }
            last = index;
            // Empty space and category headers hide the tooltip; only setting rows have help to
            // show.
            if (index < 0 || list.Items[index] is not SettingRow row)
            {
                tips.Hide(list);
                return;
            }
            tips.SetToolTip(list, Explain(row));
        };
        list.MouseLeave += (_, _) =>
        {
            last = -1;
            tips.Hide(list);
        };
    }

    /// <summary>
    /// Keeps each list's selection, editor and help in step, and makes category headers toggle on
    /// click.
    /// </summary>
    private void Bind(
        ListBox list,
        List<SettingRow> rows,
        TextBox filter,
        ValueEditor value,
        TextBox help,
        Func<SettingRow?> current,
        Action<SettingRow?> setCurrent)
    {
        list.SelectedIndexChanged += (_, _) =>
        {
            var existing = current();
            // Text typed into the editor is saved into the previous row before switching. The
            // focus check keeps a value set by code from being written.
            if (existing is not null && value.ContainsFocus)
            {
                existing.Value = value.Text;
            }
            // A header or an empty selection clears the current row, the editor and the help box.
            if (list.SelectedItem is not SettingRow row)
            {
                setCurrent(null);
                value.Load(null);
                help.Text = "";
                return;
            }
            setCurrent(row);
            value.Load(row);
            help.Text = Explain(row);
        };
        list.MouseClick += (_, e) =>
        {
            // SelectedItem alone does not notice a second click on the same entry, so match
            // the clicked header by its position.
            int index = list.IndexFromPoint(e.Location);
            // Only headers toggle. A click on a setting row or on empty space is left to the
            // selection handler.
            if (index < 0 || list.Items[index] is not CategoryHeader header)
            {
                return;
            }
            // HashSet.Add returns false when the title is already open, so a second click on an
            // open header closes it.
            if (!_openCategories.Add(header.Title))
            {
                _openCategories.Remove(header.Title);
            }
            RefreshLists();
        };
    }

    private static void PaintList(ListBox list)
    {
        list.DrawMode = DrawMode.OwnerDrawFixed;
        // Extra height so each entry has room around its text.
        list.ItemHeight = TextRenderer.MeasureText("Ag", list.Font).Height + 16;
        // Headers are drawn dark with an arrow. Setting rows use one of four colour pairs, from
        // their OffPopular flag and whether they are selected.
        list.DrawItem += (_, e) =>
        {
            if (e.Index < 0 || e.Index >= list.Items.Count)
            {
                return;
            }
            if (list.Items[e.Index] is CategoryHeader header)
            {
                // Headers expand and collapse by clicking.
                using var headerBackground = new SolidBrush(Color.FromArgb(32, 32, 32));
                e.Graphics.FillRectangle(headerBackground, e.Bounds);
                var headerBounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 12), e.Bounds.Height);
                var markPrefix = header.Open ? "▾  " : "▸  ";
                TextRenderer.DrawText(
                    e.Graphics,
                    markPrefix + header.Title,
                    list.Font,
                    headerBounds,
                    Color.White,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                return;
            }
            // Amber marks a value that differs from the one most servers use.
            var row = (SettingRow)list.Items[e.Index];
            // Selected amber rows get a dark amber fill with white text, so the selection and the
            // marking both stay visible.
            bool picked = (e.State & DrawItemState.Selected) != 0;
            Color back;
            Color ink;
            if (row.OffPopular && picked)
            {
                back = Color.FromArgb(176, 88, 16);
                ink = Color.White;
            }
            else if (row.OffPopular)
            {
                back = Color.FromArgb(255, 232, 204);
                ink = Color.FromArgb(120, 58, 0);
            }
            else if (picked)
            {
                back = SystemColors.Highlight;
                ink = SystemColors.HighlightText;
            }
            else
            {
                back = Color.White;
                ink = Color.Black;
            }
            using var fill = new SolidBrush(back);
            e.Graphics.FillRectangle(fill, e.Bounds);
            var textBounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 12), e.Bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                row.Label,
                list.Font,
                textBounds,
                ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }

    /// <summary>The help text for a row, with a lag tip where one applies.</summary>
    internal static string Explain(SettingRow row)
    {
        // The help is the description, then a note when the row is marked amber, then a lag tip
        // for rows in the "Server lag" group.
        string summary = row.OffPopular
            ? row.Description + "\r\n\r\nThis row is highlighted because your value is not the one most servers use."
            : row.Description;
        string? tip = LagTip(row);
        return tip is null ? summary : summary + "\r\n\r\nTo reduce lag, try: " + tip;
    }

    /// <summary>What to set for a row in the "Server lag" category, in plain words.</summary>
    private static string? LagTip(SettingRow row)
    {
        // Only rows that SettingGroups puts in "Server lag" get a tip. The tests run in order and
        // the first match wins.
        if (SettingGroups.Category(row) != "Server lag")
        {
            return null;
        }
        string key = row.Key;
        if (key.Equals("Zombies", StringComparison.OrdinalIgnoreCase))
        {
            return "5 (Low) or 6 (None).";
        }
        if (key.Equals("EnableVehicles", StringComparison.OrdinalIgnoreCase))
        {
            return "false, if cars are part of the lag. Leave true if you still want vehicles.";
        }
        if (key.Equals("MaxPlayers", StringComparison.OrdinalIgnoreCase))
        {
            return "16. Counts above 32 are the ones the game warns about.";
        }
        if (key.Contains("BloodSplat", StringComparison.OrdinalIgnoreCase))
        {
            return "7, so old blood is deleted. 0 keeps every splat.";
        }
        if (key.Contains("BloodLevel", StringComparison.OrdinalIgnoreCase))
        {
            return "1 (None) or 2 (Low).";
        }
        if (key.Contains("HoursForCorpse", StringComparison.OrdinalIgnoreCase))
        {
            return "24, so bodies disappear after one in-game day. 0 stops maggots but also skips normal cleanup.";
        }
        // "HoursForWorldItemRemoval" is caught by this test before the more general
        // "WorldItemRemoval" one below.
        if (key.Contains("HoursForWorldItem", StringComparison.OrdinalIgnoreCase))
        {
            return "12. 0 means dropped items are never removed.";
        }
        if (key.Contains("WorldItemRemoval", StringComparison.OrdinalIgnoreCase))
        {
            return "keep the default list, and lower HoursForWorldItemRemoval.";
        }
        if (key.Contains("ItemRemovalListBlacklist", StringComparison.OrdinalIgnoreCase))
        {
            return "true only if you want every dropped item removed except the ones on the list.";
        }
        // Plain ZombieRespawn only. Keys that also contain "Multiplier" or "Hours" fall through to
        // the population and respawn tests below.
        if (key.Contains("ZombieRespawn", StringComparison.OrdinalIgnoreCase) && !key.Contains("Multiplier", StringComparison.OrdinalIgnoreCase)
            && !key.Contains("Hours", StringComparison.OrdinalIgnoreCase))
        {
            return "4 (None).";
        }
        if (key.Contains("ZombieMigrate", StringComparison.OrdinalIgnoreCase))
        {
            return "false.";
        }
        if (key.Contains("PopulationMultiplier", StringComparison.OrdinalIgnoreCase) && !key.Contains("Start", StringComparison.OrdinalIgnoreCase)
            && !key.Contains("Peak", StringComparison.OrdinalIgnoreCase))
        {
            return "0.35 or 0.15.";
        }
        if (key.Contains("PopulationStart", StringComparison.OrdinalIgnoreCase) || key.Contains("PopulationPeak", StringComparison.OrdinalIgnoreCase))
        {
            return "0.5.";
        }
        if (key.Contains("RespawnMultiplier", StringComparison.OrdinalIgnoreCase))
        {
            return "0.";
        }
        if (key.Contains("RespawnHours", StringComparison.OrdinalIgnoreCase) || key.Contains("RespawnUnseen", StringComparison.OrdinalIgnoreCase))
        {
            return "0, with RespawnMultiplier at 0, so new zombies are not added.";
        }
        if (key.Contains("HoursForLootRespawn", StringComparison.OrdinalIgnoreCase) || key.Contains("SeenHoursPrevent", StringComparison.OrdinalIgnoreCase))
        {
            return "0, which turns loot respawn off.";
        }
        if (key.Contains("MaxItemsForLootRespawn", StringComparison.OrdinalIgnoreCase))
        {
            return "1, so fewer containers refill.";
        }
        if (key.Contains("RollsMultiplier", StringComparison.OrdinalIgnoreCase))
        {
            return "1. Higher values spawn more loot and cost more.";
        }
        if (key.Contains("ZombiePopLoot", StringComparison.OrdinalIgnoreCase))
        {
            return "0.";
        }
        if (key.Contains("Sprinter", StringComparison.OrdinalIgnoreCase))
        {
            return "0.";
        }
        if (key.Contains("MaxFog", StringComparison.OrdinalIgnoreCase))
        {
            return "4 (None).";
        }
        if (key.Contains("MaxRain", StringComparison.OrdinalIgnoreCase))
        {
            return "3 (Low).";
        }
        // Speed counts only in a ZombieLore section, so other speed keys in this group get no
        // specific tip.
        if (row.Section.Contains("ZombieLore", StringComparison.OrdinalIgnoreCase) && key.Contains("Speed", StringComparison.OrdinalIgnoreCase))
        {
            return "3 (Shamblers). Avoid 1 (Sprinters) and 4 (Random).";
        }
        if (key.Contains("Cognition", StringComparison.OrdinalIgnoreCase))
        {
            return "3 (Basic Navigation).";
        }
        if (key.Contains("CrawlUnder", StringComparison.OrdinalIgnoreCase))
        {
            return "2 (Extremely Rare) or 1 (Crawlers Only).";
        }
        // A "Server lag" row that matches no test still gets a general tip.
        return "a lower population, faster cleanup, or the off value for this option.";
    }

    private void RefreshLists()
    {
        // Each list is rebuilt with its own current filter text and tab filter, so grouping, the
        // unusual-only switch and changed values show everywhere.
        Refill(_iniList, _iniRows, _iniFilter.Text);
        Refill(_luaList, _luaRows, _luaFilter.Text);
        Refill(_expList, _luaRows, _expFilter.Text, IsExpRow);
        Refill(_zombieList, _allRows, _zombieFilter.Text, IsZombieRow);
        Refill(_lootList, _allRows, _lootFilter.Text, IsLootRow);
        Refill(_carList, _allRows, _carFilter.Text, IsCarRow);
    }

    internal static bool IsExpRow(SettingRow row)
    {
        // The section must be exactly "MultiplierConfig". A key containing "XP" counts from any
        // section.
        return row.Section.Equals("MultiplierConfig", StringComparison.OrdinalIgnoreCase)
               || row.Key.Contains("XP", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsZombieRow(SettingRow row)
    {
        // Population and infection tuning.
        return row.Section.Contains("Zombie", StringComparison.OrdinalIgnoreCase)
               || row.Key.Equals("Zombies", StringComparison.OrdinalIgnoreCase)
               || row.Key.Equals("Distribution", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsLootRow(SettingRow row)
    {
        // Any row whose section or key contains "Loot".
        return row.Section.Contains("Loot", StringComparison.OrdinalIgnoreCase)
               || row.Key.Contains("Loot", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCarRow(SettingRow row)
    {
        // A row in MultiplierConfig never shows on the Cars tab, even when its key starts with
        // "Car".
        return !row.Section.Equals("MultiplierConfig", StringComparison.OrdinalIgnoreCase)
               && (row.Key.Equals("EnableVehicles", StringComparison.OrdinalIgnoreCase)
                   || row.Key.StartsWith("Car", StringComparison.OrdinalIgnoreCase)
                   || row.Key.Contains("Vehicle", StringComparison.OrdinalIgnoreCase));
    }

    private void Refill(ListBox list, List<SettingRow> rows, string filter, Func<SettingRow, bool>? include = null)
    {
        // The selected row is remembered before the list is cleared, so the same row can be
        // selected again after the rebuild.
        var selected = list.SelectedItem as SettingRow;
        var found = new List<SettingRow>();
        foreach (var row in rows)
        {
            if (include is not null && !include(row))
            {
                continue;
            }
            if (_onlyUnusual && !row.OffPopular)
            {
                continue;
            }
            // A non-empty filter must appear, ignoring case, in the label, the description or the
            // category name. "loot" therefore also finds rows whose help mentions loot.
            if (filter.Length > 0
                && !row.Label.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !row.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !SettingGroups.Category(row).Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            found.Add(row);
        }
        // BeginUpdate and EndUpdate wrap the rebuild, so the list repaints once.
        list.BeginUpdate();
        list.Items.Clear();
        // Flat view keeps file order. Grouped view orders groups by SettingGroups.Order, and a
        // closed group shows only its header.
        if (!_groupByCategory)
        {
            foreach (var row in found)
            {
                list.Items.Add(row);
            }
        }
        else
        {
            foreach (var group in found.GroupBy(SettingGroups.Category).OrderBy(group => SettingGroups.Order(group.Key)))
            {
                bool expanded = _openCategories.Contains(group.Key);
                list.Items.Add(new CategoryHeader { Title = group.Key, Open = expanded });
                if (expanded)
                {
                    foreach (var row in group)
                    {
                        list.Items.Add(row);
                    }
                }
            }
        }
        list.DisplayMember = "Label";
        // The previous row is selected again if it is still listed. Flat view otherwise falls back
        // to the first row. Grouped view leaves nothing selected, so a header is never
        // auto-selected.
        if (selected is not null && list.Items.Contains(selected))
        {
            list.SelectedItem = selected;
        }
        else if (!_groupByCategory && list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
        list.EndUpdate();
    }

    /// <summary>
    /// Checks blocked changes first, then refuses while the server runs if there is a rules file,
    /// then writes the ini and then the rules file. Returns false on a refusal or a write error, so
    /// callers can put row values back.
    /// </summary>
    private bool SaveAll(bool announce = true)
    {
        if (!ConfirmBlockedChanges())
        {
            return false;
        }
        // Without a rules file, a running server does not block saving the ini.
        if (_luaPath is not null && ServerSession.Running)
        {
            MessageBox.Show(this,
                "The server is still running. The game rewrites the gameplay rules when it quits, so a skill change saved now would be wiped.\r\n\r\n" +
                "Stop the server, save again, then start it.",
                "Stop the server first", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            // Both files are written from the in-memory rows. announce is false for imports, which
            // show their own message.
            ConfigText.WriteIni(_iniPath, _iniRows);
            if (_luaPath is not null)
            {
                ConfigText.WriteLua(_luaPath, _luaRows);
            }
            if (announce)
            {
                MessageBox.Show(this,
                    "Saved. Start the server after this so it reads the changes. Do not leave it running while you edit skill experience.\r\n\r\n" +
                    "Advanced:\r\n" + _iniPath + (_luaPath is null ? "" : "\r\n" + _luaPath),
                    "Settings saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private bool ConfirmBlockedChanges()
    {
        // Checks rows from both files against all rows, so a block can depend on a setting in the
        // other file.
        var all = _iniRows.Concat(_luaRows).ToList();
        var hits = new List<SettingBlock>();
        foreach (var row in all)
        {
            // Only rows whose text differs exactly from the value read from disk are checked. Here
            // "1.0" against "1" counts as a change, unlike SameValue.
            if (!_original.TryGetValue(row, out var old) || row.Value == old)
            {
                continue;
            }
            // SettingBlocks.Check returns null when nothing blocks the change. A non-null hit
            // carries the message shown below.
            var hit = SettingBlocks.Check(row, all);
            if (hit is not null)
            {
                hits.Add(hit);
            }
        }
        if (hits.Count == 0)
        {
            return true;
        }
        // When any hit can turn off its block, Yes runs those corrections, No saves as is, and
        // Cancel stops. Otherwise only OK or Cancel is offered.
        bool canCorrect = hits.Any(hit => hit.Correct is not null);
        string body = string.Join("\r\n\r\n", hits.Select(hit => hit.Message));
        if (!canCorrect)
        {
            body += "\r\n\r\nSave these changes anyway?";
            return MessageBox.Show(this, body, "These changes will not do anything", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }
        body += "\r\n\r\nYes turns off the block so the change is used. No saves it anyway. Cancel does not save.";
        var answer = MessageBox.Show(this, body, "These changes will not do anything", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (answer == DialogResult.Cancel)
        {
            return false;
        }
        // Only hits that carry a correction act. The editors are then reloaded, so the screen
        // shows the values that will be saved.
        if (answer == DialogResult.Yes)
        {
            foreach (var hit in hits)
            {
                hit.Correct?.Invoke();
            }
            // Reload the boxes so the screen matches what will be saved.
            if (_iniCurrent is not null)
            {
                _iniValue.Load(_iniCurrent);
            }
            if (_expCurrent is not null)
            {
                _expValue.Load(_expCurrent);
            }
            if (_zombieCurrent is not null)
            {
                _zombieValue.Load(_zombieCurrent);
            }
            if (_lootCurrent is not null)
            {
                _lootValue.Load(_lootCurrent);
            }
            if (_carCurrent is not null)
            {
                _carValue.Load(_carCurrent);
            }
            if (_luaCurrent is not null)
            {
                _luaValue.Load(_luaCurrent);
            }
        }
        return true;
    }

    /// <summary>
    /// Copies the editor text into its row with no focus check, so a value typed but not yet moved
    /// away from is kept. A null row is ignored.
    /// </summary>
    private static void Commit(ValueEditor box, SettingRow? row)
    {
        if (row is not null)
        {
            row.Value = box.Text;
        }
    }
}
