/*
 * Reads workshop ids and mod ids from the server's settings file, shows placeholder rows at once,
 * then fills them in from a workshop lookup and groups any leftover mod ids into one extra row.
 * Remove, reorder and the mod finder all change the in-memory _installed list, and
 * RefreshInstalled copies that list into the ListBox. Nothing reaches the file until WriteToIni
 * runs, either from Save or through the mod finder, which is handed that method. Map folders of
 * removed mods are remembered so that OrderedMaps can drop them from the Map value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorroZo;

internal sealed class ModsForm : Form
{
    readonly string _iniPath; readonly string? _serverDir;
    readonly List<WorkshopMod> _installed = new(); readonly ListBox _installedList = new() { IntegralHeight = false };
    readonly Label _status = new() { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new(1200, 0) };
    readonly TextBox _detail = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Map folders of mods removed since the form opened, without duplicates (case-insensitive).
    /// OrderedMaps uses them to strip those folders from the Map value.
    /// </summary>
    readonly List<string> _removedMaps = new(); readonly CheckBox _maps = new() { Text = "Also add map folders listed on the workshop page", Checked = true, AutoSize = true };
    /// <summary>
    /// Ids from the Mods setting that no looked-up workshop item lists. WriteToIni puts them first
    /// in Mods.
    /// </summary>
    readonly List<string> _extraModIds = new();
    public ModsForm(string iniPath, string? serverDir = null)
    {
        _iniPath = iniPath; _serverDir = serverDir;
        Text = "Mods"; StartPosition = FormStartPosition.CenterScreen; ClientSize = new(1480, 980); MinimumSize = new(1200, 820);
        Font = FormLayout.Ui();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(16) };
        root.RowStyles.Add(new(SizeType.Percent, 64)); root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Percent, 200)); root.RowStyles.Add(new(SizeType.Percent, 220));
        root.Controls.Add(new Label { Text = "Mods on this server", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        // The build is stored in a shared static before the list is painted or loaded, so both the
        // red flagging and the status text can use it. A value of 0 means the version could not be
        // read.
        WorkshopMod.InstalledGameBuild = WorkshopClient.ReadInstalledGameBuild();
        _installedList.Font = Font; ModUi.PaintModList(_installedList);
        _installedList.Dock = DockStyle.Fill; root.Controls.Add(_installedList, 0, 1);
        root.Controls.Add(_detail, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true, Padding = new(0, 8, 0, 0) };
        buttons.Controls.Add(ModUi.MakeButton("Find new mods", (_, _) => OpenFinder()));
        buttons.Controls.Add(ModUi.MakeButton("Client mods", (_, _) => { using var f = new ClientModsForm(); f.ShowDialog(this); }));
        buttons.Controls.Add(ModUi.MakeButton("GitHub installers", (_, _) => OpenGithub()));
        buttons.Controls.Add(ModUi.MakeButton("Remove", (_, _) => RemoveSelected()));
        buttons.Controls.Add(ModUi.MakeButton("Move up", (_, _) => MoveSelected(-1)));
        buttons.Controls.Add(ModUi.MakeButton("Move down", (_, _) => MoveSelected(1)));
        _maps.Margin = new(8, 16, 16, 8);
        buttons.Controls.Add(_maps);
        buttons.Controls.Add(ModUi.MakeButton("Save mods", (_, _) => Save()));
        buttons.Controls.Add(ModUi.MakeButton("Close", (_, _) => Close()));
        _status.Margin = new(8, 16, 8, 4);
        buttons.Controls.Add(_status);
        root.Controls.Add(buttons, 0, 3);
        _installedList.SelectedIndexChanged += (_, _) => ShowDetail(_installedList.SelectedItem as WorkshopMod);
        Controls.Add(root);
        UiScale.Apply(this);
        // The load starts on Load rather than in the constructor, and any failure of the lookup is
        // caught inside LoadInstalledAsync.
        Load += async (_, _) => await LoadInstalledAsync();
    }

    async Task LoadInstalledAsync()
    {
        // Split trims entries and drops empty ones, so "123; ;456" becomes ["123","456"].
        List<string> workshop = Split(ConfigText.GetIniValue(_iniPath, "WorkshopItems")), modIds = Split(ConfigText.GetIniValue(_iniPath, "Mods"));
        _installed.Clear(); _extraModIds.Clear();
        // The placeholder title is shown while the lookup runs and is also the marker that later
        // finds items the lookup did not return.
        foreach (var id in workshop) _installed.Add(new() { WorkshopId = id, Title = "Looking up…" });
        RefreshInstalled();
        _status.Text = WorkshopMod.InstalledGameBuild == 0
            ? "Could not read your game version from Zomboid\\version.txt. Launch Project Zomboid once, then open this screen again."
            : $"Your game is Build {WorkshopMod.InstalledGameBuild}. Mods for an older build are shown in red.";
        try
        {
            var details = await WorkshopClient.DetailsAsync(workshop);
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in details)
            {
                // Results are matched by workshop id, and results for ids not on the list are
                // skipped. If an id appears twice, only the first row is filled, and the second
                // later becomes "Workshop item".
                var match = _installed.FirstOrDefault(existing => existing.WorkshopId == mod.WorkshopId);
                if (match is null) continue;
                match.Title = mod.Title; match.ModIds.Clear(); match.ModIds.AddRange(mod.ModIds); match.MapFolders.AddRange(mod.MapFolders);
                match.BuildLabel = mod.BuildLabel; match.BuildNumber = mod.BuildNumber; match.Updated = mod.Updated; match.Blurb = mod.Blurb;
                WorkshopClient.ApplyInstalledFiles(match);
                foreach (var id in match.ModIds) covered.Add(id);
            }
            foreach (var missing in _installed.Where(mod => mod.Title == "Looking up…")) missing.Title = "Workshop item";
            // Unmatched ids keep their order. For example, Mods "A;B;C" with items listing A and B
            // leaves just C as an extra id.
            foreach (var id in modIds.Where(id => !covered.Contains(id))) _extraModIds.Add(id);
            if (_extraModIds.Count > 0)
            {
                // The empty WorkshopId marks this as the made-up row. RemoveSelected and
                // WriteToIni recognise it by that.
                var extras = new WorkshopMod { WorkshopId = "", Title = "Mod ids with no matching workshop item" };
                extras.ModIds.AddRange(_extraModIds);
                _installed.Add(extras);
            }
            RefreshInstalled();
            _status.Text = $"{workshop.Count} workshop item(s) on this server. Advanced: {_iniPath}";
        }
        catch (Exception ex) { _status.Text = "Could not look up names: " + ex.Message; }
    }

    void OpenGithub()
    {
        var serverDir = _serverDir;
        if (string.IsNullOrWhiteSpace(serverDir))
        {
            // With no server folder given, the installed server whose name matches the settings
            // file name is used, so "servertest.ini" matches "servertest". If none matches,
            // serverDir stays null.
            var saveName = Path.GetFileNameWithoutExtension(_iniPath);
            serverDir = ServerFiles.ListInstalled().FirstOrDefault(server => server.State.ServerName.Equals(saveName, StringComparison.OrdinalIgnoreCase))?.State.ServerDir;
        }
        using var dialog = new GithubInstallersForm(serverDir);
        dialog.ShowDialog(this);
    }
    void OpenFinder()
    {
        // The finder gets the live list and the save method. The refresh afterwards shows any
        // change it made to the shared list.
        using var finder = new FindModsForm(_installed, WriteToIni);
        finder.ShowDialog(this);
        RefreshInstalled();
        _status.Text = $"{_installed.Count} mod(s) on this server. Added mods are already saved.";
    }

    void RemoveSelected()
    {
        if (_installedList.SelectedItem is not WorkshopMod mod)
        {
            _status.Text = "Select a mod on the server first.";
            return;
        }

        _installed.Remove(mod);
        // Folders are only remembered here, and the Map value changes only when WriteToIni runs.
        foreach (var folder in mod.MapFolders)
            if (!_removedMaps.Contains(folder, StringComparer.OrdinalIgnoreCase)) _removedMaps.Add(folder);
        // Removing the made-up row also clears the extra ids, so they are no longer written to
        // Mods.
        if (mod.WorkshopId.Length == 0) _extraModIds.Clear();
        RefreshInstalled();
        _status.Text = $"Removed {mod.Summary}. Save mods to keep this change.";
    }

    void Save()
    {
        try { WriteToIni(); MessageBox.Show(this, $"Saved the mod list.\r\nRestart the server so Project Zomboid downloads new workshop files.\r\nPlayers need the same mods.\r\n\r\nAdvanced:\r\n{_iniPath}", "Mods saved", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Could not save", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void WriteToIni()
    {
        // Only non-empty, all-digit workshop ids are written, which leaves out the made-up row.
        var ids = _installed.Select(m => m.WorkshopId).Where(id => id.Length > 0 && id.All(char.IsDigit)).ToList();
        var mods = new List<string>(_extraModIds);
        // Mods order is the extra ids first, then each row's ids in list order, skipping
        // case-insensitive duplicates. This is why moving a row changes the saved order.
        foreach (var mod in _installed) foreach (var id in mod.ModIds) if (!mods.Contains(id, StringComparer.OrdinalIgnoreCase)) mods.Add(id);
        ConfigText.SetIniValue(_iniPath, "WorkshopItems", string.Join(";", ids));
        ConfigText.SetIniValue(_iniPath, "Mods", string.Join(";", mods));
        // With the box unticked, the Map setting is left as it is in the file.
        if (_maps.Checked) ConfigText.SetIniValue(_iniPath, "Map", string.Join(";", OrderedMaps()));
    }

    void MoveSelected(int delta)
    {
        if (_installedList.SelectedItem is not WorkshopMod selected)
        {
            _status.Text = "Select a mod on the server to move it.";
            return;
        }

        var from = _installed.IndexOf(selected);
        var to = from + delta;
        // The bounds check makes Move up on the first row, or Move down on the last, do nothing.
        // For example, with 3 rows, from 2 and delta 1 gives to 3, so it returns.
        if (from < 0 || to < 0 || to >= _installed.Count) return;

        _installed.RemoveAt(from);
        _installed.Insert(to, selected);
        RefreshInstalled();
        // The moved row is reselected so that repeated clicks keep moving the same mod.
        _installedList.SelectedItem = selected;
        _status.Text = "Order updated in the list. Click Save mods to keep this order.";
    }

    void ShowDetail(WorkshopMod? mod)
    {
        if (mod is null)
        {
            // With nothing selected, only the build line is shown, and it is left empty when the
            // build is unknown.
            _detail.Text = WorkshopMod.InstalledGameBuild == 0 ? "" : $"Your game is Build {WorkshopMod.InstalledGameBuild}.";
            return;
        }

        var header = WorkshopMod.InstalledGameBuild == 0
            ? "Your game version was not found. Launch Project Zomboid once so version.txt is written."
            : $"Your game is Build {WorkshopMod.InstalledGameBuild}.";
        _detail.Text = header + Environment.NewLine + mod.Details();
    }

    List<string> OrderedMaps()
    {
        var values = Split(ConfigText.GetIniValue(_iniPath, "Map"));
        var folders = _installed.SelectMany(mod => mod.MapFolders).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A removed folder is dropped only if no remaining row still lists it.
        foreach (var folder in _removedMaps)
        {
            if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) values.RemoveAll(item => item.Equals(folder, StringComparison.OrdinalIgnoreCase));
        }
        // Current folders are taken out and then put back as one group in mod order, so they stay
        // together.
        foreach (var folder in folders) values.RemoveAll(item => item.Equals(folder, StringComparison.OrdinalIgnoreCase));
        // New folders go just before the default map. "A;Muldraugh, KY" with folders [B] gives
        // "A;B;Muldraugh, KY". When the default is absent, the folders and then the default are
        // appended.
        var defaultMap = values.FindIndex(item => item.Equals("Muldraugh, KY", StringComparison.OrdinalIgnoreCase));
        if (defaultMap < 0) { values.AddRange(folders); values.Add("Muldraugh, KY"); }
        else values.InsertRange(defaultMap, folders);
        return values;
    }

    void RefreshInstalled()
    {
        // The selection is kept by reference across the rebuild. BeginUpdate and EndUpdate stop
        // the list from repainting for each added item.
        var selected = _installedList.SelectedItem as WorkshopMod;
        _installedList.BeginUpdate();
        _installedList.Items.Clear();
        foreach (var item in _installed) _installedList.Items.Add(item);
        if (selected is not null && _installedList.Items.Contains(selected)) _installedList.SelectedItem = selected;
        _installedList.EndUpdate();
    }

    static List<string> Split(string value) => value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
