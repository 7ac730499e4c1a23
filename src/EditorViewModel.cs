/*
 * Drives the settings screen: it reads the server's ini rows and, when a matching _SandboxVars.lua
 * sits beside the ini, the gameplay rule rows, and wraps each row in an EditorRowViewModel whose
 * edits trigger a warning refresh. The quick setup controls write straight into the shared
 * SettingRow objects, and the list tabs pull those values again when shown. While values are
 * loaded into the controls, _quiet stops the controls from writing them back. Saves, presets and
 * imports all go through SaveAll, which checks changed rows against the _original snapshot before
 * it writes both files. Imports first copy every file they may touch into a backup folder and
 * record it in a pointer file, so Undo last import can restore it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace DorroZo;

/// <summary>
/// The whole settings screen. Views bind to these properties and start commands; the code-behind keeps only window plumbing.
/// </summary>
public partial class EditorViewModel : ObservableObject
{
    /// <summary>
    /// Path of the server ini. The gameplay rules file, the spawn files, the export file name and
    /// the backup folder name are all derived from it.
    /// </summary>
    private readonly string _iniPath;
    /// <summary>
    /// Null when no gameplay rules file sat beside the ini at construction. Every lua read, write
    /// and insert is then skipped, and NoteFor explains the gap.
    /// </summary>
    private readonly string? _luaPath;
    /// <summary>
    /// Row lists that ConfigText writes back to disk. ReloadFromDisk refills them in place, so they
    /// stay the same list objects for the life of the view model.
    /// </summary>
    private readonly List<SettingRow> _iniRows;
    private readonly List<SettingRow> _luaRows;

    /// <summary>
    /// Reads both files, builds the row models and choice lists, and then picks the opening tab.
    /// _quiet is still true throughout, so loading values into the quick controls writes nothing
    /// back.
    /// </summary>
    public EditorViewModel(string iniPath, string openTab)
    {
        _iniPath = iniPath;
        // The gameplay rules file shares the ini's folder and base name, for example MyServer.ini
        // next to MyServer_SandboxVars.lua.
        var luaPath = Path.Combine(Path.GetDirectoryName(iniPath)!, Path.GetFileNameWithoutExtension(iniPath) + "_SandboxVars.lua");
        _luaPath = File.Exists(luaPath) ? luaPath : null;

        _iniRows = ConfigText.ReadIni(iniPath);
        // With no rules file the lua list starts empty, so the rest of the code can treat both
        // lists alike.
        _luaRows = _luaPath == null ? [] : ConfigText.ReadLua(_luaPath);
        // AdoptRows must run before SelectedTab is set, because the tab change handler pulls and
        // filters the row models.
        AdoptRows();

        // Tab titles double as keys: SelectedTab, Include and NoteFor all compare against these
        // exact strings, so renaming one means changing them all.
        Tabs = new ObservableCollection<EditorTabItem>
        {
            new("Quick setup", "Shows the simple choices: presets, zombies, loot, skill speed, day length, player combat, and respawn. Save settings stores them."),
            new("Server settings", "Shows the server file settings, such as the name, ports, and player cap."),
            new("Gameplay rules", "Shows the sandbox rules the game writes after the first launch."),
            new("Skill experience", "Shows how fast each skill levels up."),
            new("Zombies", "Shows the zombie population, speed, and senses."),
            new("Loot", "Shows how much loot appears, and whether it comes back."),
            new("Cars", "Shows vehicle spawn and condition."),
        };
        DayChoices = new ObservableCollection<ChoiceItem>(DayOptions());
        // The choice values are the strings written into the Zombies row. LoadQuick picks the
        // matching item by comparing against the row's trimmed text.
        ZombieChoices = new ObservableCollection<ChoiceItem>([
            new ChoiceItem("1", "Insane"), new ChoiceItem("2", "Very high"),
            new ChoiceItem("3", "High"), new ChoiceItem("4", "Normal"),
            new ChoiceItem("5", "Low"), new ChoiceItem("6", "None")]);
        // The values are written into FoodLoot, WeaponLoot and OtherLoot when the old list style
        // of loot is in use.
        LootChoices = new ObservableCollection<ChoiceItem>([
            new ChoiceItem("1", "Extremely rare"), new ChoiceItem("2", "Rare"),
            new ChoiceItem("3", "Normal"), new ChoiceItem("4", "Common"),
            new ChoiceItem("5", "Abundant")]);

        // Without a rules file only the ini can be saved, and the button text says so.
        SaveText = _luaPath == null ? "Save server settings" : "Save settings";
        // An empty or unknown tab name falls back to Quick setup, so the window never opens on a
        // tab that does not exist.
        var target = string.IsNullOrEmpty(openTab) || openTab == "Quick setup" ? "Quick setup" : openTab;
        if (Tabs.All(item => item.Title != target)) target = "Quick setup";
        SelectedTab = target; // raises OnSelectedTabChanged, which builds the current setting list
        // Loads the quick controls from the rows. LoadQuick clears _quiet at its end, and the next
        // line clears it again after the presets are loaded.
        LoadQuick();
        ReloadPresets(null);
        RefreshUndo();
        // From here on, user changes to the quick controls write into rows.
        _quiet = false;
    }

    /// <summary>Set by the view so dialogs open over this window.</summary>
    public Window? DialogOwner { get; set; }

    /// <summary>Loaded value per row, so Save can name the rows you actually changed.</summary>
    private readonly Dictionary<SettingRow, string> _original = [];

    /// <summary>
    /// Every ini row followed by every lua row. Lookups, loot sweeps, exports and block checks all
    /// search this single list.
    /// </summary>
    private readonly List<SettingRow> _allRows = [];
    /// <summary>
    /// One model per row, in the same order as _allRows. Rebuild filters this list to make the
    /// groups shown.
    /// </summary>
    private readonly List<EditorRowViewModel> _models = [];
    /// <summary>
    /// Titles of the expanded category groups, compared case-insensitively. Each group's toggle
    /// callback updates this set, so expand state survives a Rebuild.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while the code itself sets quick control values. The change handlers then update
    /// captions but leave the rows untouched.
    /// </summary>
    private bool _quiet = true;

    private static readonly string[] CategoryNames = ["XP", "Zombies", "Loot", "Cars", "Time", "PVP", "Mods", "Spawns"];

    public ObservableCollection<EditorGroupViewModel> Groups { get; } = [];

    public ObservableCollection<PresetChoice> Presets { get; } = [];

    // ---- Tabs and defaults ---------------------------------------------------------------

    public ObservableCollection<EditorTabItem> Tabs { get; }

    public ObservableCollection<ChoiceItem> DayChoices { get; }

    /// <summary>
    /// Produces 27 choices with values "1" to "27", in list order. For example "1 hour" is the
    /// third name, so its value is "3", and "Real time" gets "27".
    /// </summary>
    private static IEnumerable<ChoiceItem> DayOptions()
    {
        var names = new[]
        {
            "15 minutes", "30 minutes", "1 hour", "1 hour 30 minutes", "2 hours",
            "3 hours", "4 hours", "5 hours", "6 hours", "7 hours",
            "8 hours", "9 hours", "10 hours", "11 hours", "12 hours",
            "13 hours", "14 hours", "15 hours", "16 hours", "17 hours",
            "18 hours", "19 hours", "20 hours", "21 hours", "22 hours",
            "23 hours", "Real time",
        };
        for (var i = 0; i < names.Length; i++)
            yield return new ChoiceItem((i + 1).ToString(CultureInfo.InvariantCulture), names[i]);
    }

    public ObservableCollection<ChoiceItem> ZombieChoices { get; }

    public ObservableCollection<ChoiceItem> LootChoices { get; }

    // ---- Observable state ----------------------------------------------------------------

    [ObservableProperty]
    private string filter = "";

    /// <summary>
    /// Each keystroke in the search box rebuilds the visible groups.
    /// </summary>
    partial void OnFilterChanged(string value) => Rebuild();

    [ObservableProperty]
    private bool groupByCategory;

    /// <summary>
    /// Only the switch to grouped mode clears the expanded set. The flat list ignores _open, so
    /// switching grouping off leaves the set unchanged.
    /// </summary>
    partial void OnGroupByCategoryChanged(bool value)
    {
        if (value)
        {
            // Starting from grouping: collapse everything once, then leave it alone.
            _open.Clear();
        }

        Rebuild();
    }

    [ObservableProperty]
    private bool onlyUnusual;

    partial void OnOnlyUnusualChanged(bool value) => Rebuild();

    [ObservableProperty]
    private string selectedTab = "";

    /// <summary>
    /// Handles every tab switch, including the first one set by the constructor.
    /// </summary>
    partial void OnSelectedTabChanged(string value)
    {
        foreach (var tab in Tabs) tab.IsSelected = tab.Title == value;
        // Quick setup and preset changes write SettingRow values directly, so the models re-read
        // their rows here before the list shows them.
        foreach (var model in _models) model.Pull();
        QuickVisible = value == "Quick setup";
        ListVisible = !QuickVisible;
        TabNote = NoteFor(value);
        Rebuild();
    }

    [ObservableProperty]
    private string tabNote = "";

    [ObservableProperty]
    private string saveText = "Save settings";

    /// <summary>
    /// Which body is on screen. The Quick setup tab has no search box, filters or setting list, so it shows
    /// this panel instead, and the other tabs show the list.
    /// </summary>
    [ObservableProperty]
    private bool quickVisible = true;

    [ObservableProperty]
    private bool listVisible;

    // ---- Quick setup tab -----------------------------------------------------------------

    [ObservableProperty]
    private PresetChoice? selectedPreset;

    /// <summary>
    /// Only custom presets can be renamed or deleted. While a preset is hovered, its text stays in
    /// the description and the selected preset's text waits.
    /// </summary>
    partial void OnSelectedPresetChanged(PresetChoice? value)
    {
        CanEditPreset = value?.Custom == true;
        if (HoveredPreset == null) PresetBlurb = value?.Tip ?? "";
    }

    /// <summary>The preset under the pointer, so its description can show before you pick it.</summary>
    [ObservableProperty]
    private PresetChoice? hoveredPreset;

    /// <summary>
    /// When the pointer leaves every preset, the description falls back to the selected preset's
    /// text, or to empty.
    /// </summary>
    partial void OnHoveredPresetChanged(PresetChoice? value) => PresetBlurb = value?.Tip ?? SelectedPreset?.Tip ?? "";

    /// <summary>Moves the preset description. Called from a row's code-behind, like the search box.</summary>
    public void HoverPreset(PresetChoice? choice) => HoveredPreset = choice;

    [ObservableProperty]
    private string presetBlurb = "";

    [ObservableProperty]
    private bool canEditPreset;

    [ObservableProperty]
    private bool canUndoImport;

    [ObservableProperty]
    private bool xpEnabled;

    [ObservableProperty]
    private double xpValue = 1;

    /// <summary>
    /// Clamps to 0 to 10 and rounds to one decimal. If that changes the value, for example 3.46 to
    /// 3.5 or 12 to 10.0, the handler sets the rounded value and returns, and the handler then runs
    /// again with the clean value.
    /// </summary>
    partial void OnXpValueChanged(double value)
    {
        var rounded = Math.Round(Math.Clamp(value, 0.0, 10.0), 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded - value) > 0.0000001) { XpValue = rounded; return; }
        XpCaption = rounded.ToString("0.0", CultureInfo.InvariantCulture) + " times normal";
        // The caption above is always updated, but the row is only written once loading is over.
        if (_quiet) return;
        // Writes the first row found under Global, then XpMultiplier, as text with one decimal.
        WriteNumber(FindKey("Global", "XpMultiplier"), rounded);
        RefreshWarnings();
    }

    [ObservableProperty]
    private string xpCaption = "1.0 times normal";

    [ObservableProperty]
    private bool zombieIsList = true;

    [ObservableProperty]
    private bool zombieEnabled;

    [ObservableProperty]
    private ChoiceItem? selectedZombie;

    /// <summary>
    /// Writes only in list mode. When there is no Zombies row, the slider drives
    /// PopulationMultiplier instead.
    /// </summary>
    partial void OnSelectedZombieChanged(ChoiceItem? value)
    {
        if (_quiet || !ZombieIsList || value == null) return;
        var row = FindKey("Zombies");
        if (row != null) row.Value = value.Value;
        RefreshWarnings();
    }

    [ObservableProperty]
    private double zombieValue = 1;

    /// <summary>
    /// Same clamp and round pattern as the XP slider, with a range of 0 to 4. It writes
    /// PopulationMultiplier only in slider mode, which LoadQuick chooses when no Zombies row
    /// exists.
    /// </summary>
    partial void OnZombieValueChanged(double value)
    {
        var rounded = Math.Round(Math.Clamp(value, 0.0, 4.0), 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded - value) > 0.0000001) { ZombieValue = rounded; return; }
        ZombieCaption = rounded.ToString("0.0", CultureInfo.InvariantCulture) + "  zombies compared with the normal amount";
        if (_quiet || ZombieIsList) return;
        WriteNumber(FindKey("PopulationMultiplier"), rounded);
        RefreshWarnings();
    }

    [ObservableProperty]
    private string zombieCaption = "";

    [ObservableProperty]
    private bool lootIsSlider = true;

    [ObservableProperty]
    private bool lootEnabled;

    [ObservableProperty]
    private double lootValue = 1;

    /// <summary>
    /// Clamped to 0 to 4 and rounded to one decimal. In slider mode the one value is written to
    /// every row whose key ends in LootNew, so all those loot categories share it. For example 1.25
    /// becomes 1.3 and each such row gets "1.3".
    /// </summary>
    partial void OnLootValueChanged(double value)
    {
        var rounded = Math.Round(Math.Clamp(value, 0.0, 4.0), 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded - value) > 0.0000001) { LootValue = rounded; return; }
        LootCaption = rounded.ToString("0.0", CultureInfo.InvariantCulture) + "  times the normal amount of loot";
        if (_quiet || !LootIsSlider) return;
        var text = rounded.ToString("0.0", CultureInfo.InvariantCulture);
        foreach (var row in _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase))) row.Value = text;
        RefreshWarnings();
    }

    [ObservableProperty]
    private string lootCaption = "";

    [ObservableProperty]
    private ChoiceItem? selectedLoot;

    /// <summary>
    /// List mode writes the same choice to the three old loot keys. Each key that this server lacks
    /// is skipped.
    /// </summary>
    partial void OnSelectedLootChanged(ChoiceItem? value)
    {
        if (_quiet || LootIsSlider || value == null) return;
        foreach (var key in new[] { "FoodLoot", "WeaponLoot", "OtherLoot" })
        {
            var row = FindKey(key);
            if (row != null) row.Value = value.Value;
        }
        RefreshWarnings();
    }

    [ObservableProperty]
    private bool dayEnabled;

    [ObservableProperty]
    private ChoiceItem? selectedDay;

    partial void OnSelectedDayChanged(ChoiceItem? value)
    {
        if (_quiet || value == null) return;
        var row = FindKey("DayLength");
        if (row != null) row.Value = value.Value;
        RefreshWarnings();
    }

    [ObservableProperty]
    private bool pvpEnabled;

    [ObservableProperty]
    private bool pvpOn;

    /// <summary>
    /// The PVP row stores the lowercase words true and false.
    /// </summary>
    partial void OnPvpOnChanged(bool value)
    {
        if (_quiet) return;
        var row = FindKey("PVP");
        if (row != null) row.Value = value ? "true" : "false";
        RefreshWarnings();
    }

    [ObservableProperty]
    private bool respawnEnabled;

    [ObservableProperty]
    private bool respawnOn;

    /// <summary>
    /// One switch drives three rows together. On writes "2", "72.0" and "0.1", and off writes "4",
    /// "0.0" and "0.0". Any of the three rows this server lacks is skipped.
    /// </summary>
    partial void OnRespawnOnChanged(bool value)
    {
        if (_quiet) return;
        var row = FindKey("ZombieRespawn");
        if (row != null) row.Value = value ? "2" : "4";
        var hours = FindKey("RespawnHours");
        if (hours != null) hours.Value = value ? "72.0" : "0.0";
        var multiplier = FindKey("RespawnMultiplier");
        if (multiplier != null) multiplier.Value = value ? "0.1" : "0.0";
        RefreshWarnings();
    }

    // ---- Quick setup resets --------------------------------------------------------------

    [RelayCommand]
    private void ResetXp() => XpValue = 1;

    /// <summary>
    /// In list mode the reset picks the choice with value "4", which is Normal. In slider mode it
    /// uses the row's cleaned default, or 0.65 when that is missing or not a number.
    /// </summary>
    [RelayCommand]
    private void ResetZombies()
    {
        if (ZombieIsList)
        {
            SelectedZombie = ZombieChoices.FirstOrDefault(item => item.Value == "4");
            return;
        }

        ZombieValue = UsualNumber(FindKey("PopulationMultiplier"), 0.65);
    }

    /// <summary>
    /// In list mode the reset picks value "3", which is Normal. In slider mode each LootNew row
    /// goes back to its own default, since the rows may have different defaults.
    /// </summary>
    [RelayCommand]
    private void ResetLoot()
    {
        if (!LootIsSlider)
        {
            SelectedLoot = LootChoices.FirstOrDefault(item => item.Value == "3");
            return;
        }

        // Quiet mode keeps the LootValue assignment below from overwriting every LootNew row with
        // the first row's value.
        _quiet = true;
        foreach (var row in _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase)))
        {
            var usual = EditorRowViewModel.CleanDefault(row.Usual);
            // A row whose default is missing or not a number keeps its current value.
            if (usual != null && double.TryParse(usual, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                row.Value = number.ToString("0.0", CultureInfo.InvariantCulture);
        }
        var first = _allRows.FirstOrDefault(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase));
        LootValue = ReadNumber(first, 0.6);
        _quiet = false;
        // Set by hand because, when LootValue does not change, its change handler never runs.
        LootCaption = LootValue.ToString("0.0", CultureInfo.InvariantCulture) + "  times the normal amount of loot";
        // The rows changed behind the models, so the models re-read them.
        foreach (var model in _models) model.Pull();
        RefreshWarnings();
    }

    [RelayCommand]
    private void ResetDay() => SelectedDay = DayChoices.FirstOrDefault(item => item.Value == "4");

    [RelayCommand]
    private void ResetPvp() => PvpOn = false;

    /// <summary>
    /// Writes the three respawn rows to their on values first, then sets the switch in quiet mode
    /// so its handler does not write them again.
    /// </summary>
    [RelayCommand]
    private void ResetRespawn()
    {
        var row = FindKey("ZombieRespawn");
        if (row != null) row.Value = "2";
        var hours = FindKey("RespawnHours");
        if (hours != null) hours.Value = "72.0";
        var multiplier = FindKey("RespawnMultiplier");
        if (multiplier != null) multiplier.Value = "0.1";
        _quiet = true;
        RespawnOn = true;
        _quiet = false;
        foreach (var model in _models) model.Pull();
        RefreshWarnings();
    }

    /// <summary>
    /// Parses a row's cleaned default with the invariant culture. A null row, a missing default or
    /// text that is not a number gives the fallback.
    /// </summary>
    private static double UsualNumber(SettingRow? row, double fallback)
    {
        var usual = EditorRowViewModel.CleanDefault(row?.Usual);
        return usual != null && double.TryParse(usual, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : fallback;
    }

    // ---- Tabs and the setting list -------------------------------------------------------

    /// <summary>The tab bar lives in the view, so it asks the code-behind to move the scroll position itself.</summary>
    public event Action? TabShown;

    /// <summary>
    /// TabShown fires after the tab is set, so the view moves its scroll position with the new body
    /// already in place.
    /// </summary>
    [RelayCommand]
    private void SelectTab(EditorTabItem? tab)
    {
        if (tab == null) return;
        SelectedTab = tab.Title;
        TabShown?.Invoke();
    }

    // ---- Saving and applying -------------------------------------------------------------

    [RelayCommand]
    private void Save() => SaveAll(announce: true);

    /// <summary>
    /// Applies the selected preset once the user ticks the changes to keep. Rows are only saved if
    /// the server is stopped, and a failed save restores the old values in memory.
    /// </summary>
    [RelayCommand]
    private void ApplyPreset()
    {
        if (SelectedPreset == null) return;
        if (ServerSession.Running)
        {
            Tell("The server is still running. The game rewrites the gameplay rules when it quits, so a change saved now would be wiped.\r\n\r\nStop the server, apply the preset again, then start it.",
                "Stop the server first", MessageBoxImage.Warning);
            return;
        }

        var preset = SelectedPreset.Preset;
        var pending = new List<(SettingRow Row, string To)>();
        // Expand turns the *LootNew wildcard into one change per LootNew row. Changes for keys
        // this server lacks, and changes equal to the current value, are dropped. A key with no
        // section is the ini's, else a root key of the rules file.
        foreach (var change in Expand(preset))
        {
            var row = FindExact(change.Section, change.Key) ?? (change.Section.Length == 0 ? FindExact("SandboxVars", change.Key) : null);
            if (row != null && !EditorForm.SameValue(row.Value, change.Value)) pending.Add((row, change.Value));
        }

        var replacesSpawns = preset.SpawnRegions != null || preset.SpawnPoints != null;
        if (pending.Count == 0 && !replacesSpawns)
        {
            Tell("Those settings already match " + preset.Name + ", or they are not in this file.", preset.Name, MessageBoxImage.Information);
            return;
        }

        var picks = new List<ChangePick>();
        // Picks are built in pending order, with the spawn pick last when present. The loop below
        // depends on that: picks[i] matches pending[i], and picks[^1] is the spawn pick.
        foreach (var (row, value) in pending) picks.Add(new ChangePick { Label = $"{row.Label}:  {row.Value}  →  {value}" });
        if (replacesSpawns) picks.Add(new ChangePick { Label = "Starting towns: replace the saved spawn lists" });
        if (!EditorDialogs.PickChanges(DialogOwner, preset.Name, "Tick the changes to apply.", picks)) return;

        var applied = new Dictionary<SettingRow, string>();
        for (var i = 0; i < pending.Count; i++)
            if (picks[i].IsChecked) { applied[pending[i].Row] = pending[i].Row.Value; pending[i].Row.Value = pending[i].To; }
        var spawns = replacesSpawns && picks[^1].IsChecked;
        if (applied.Count == 0 && !spawns) return;

        if (applied.Count > 0)
        {
            // SaveAll writes every row, not only the applied ones. A block warning the user
            // cancels also counts as a failed save.
            var saved = SaveAll(announce: false);
            if (!saved)
            {
                foreach (var (row, before) in applied) row.Value = before;
                RefreshAfterEdit();
                return;
            }
        }

        // Spawn files are written only after the row save succeeded, or when only the spawn pick
        // was ticked.
        if (spawns)
        {
            if (preset.SpawnRegions != null) File.WriteAllText(SpawnPath("_spawnregions.lua"), preset.SpawnRegions);
            if (preset.SpawnPoints != null) File.WriteAllText(SpawnPath("_spawnpoints.lua"), preset.SpawnPoints);
        }
        RefreshAfterEdit();
    }

    /// <summary>
    /// Saves the current values of the chosen categories as a custom preset, as indented JSON in
    /// the preset folder. The file name comes from SafePresetFile.
    /// </summary>
    [RelayCommand]
    private void SavePreset()
    {
        if (!EditorDialogs.PickCategories(DialogOwner, "Save preset", "Preset name and categories. A preset changes only the settings it lists.", false, out var chosen, out _))
            return;

        var name = EditorDialogs.AskText(DialogOwner, "Save preset", "Preset name", "");
        if (name == null) return;
        // AskText returns null on cancel, which quietly aborts, and an empty string on an empty
        // entry, which gets a message.
        if (name.Length == 0) { Tell("Type a name for the preset.", "Save preset", MessageBoxImage.Information); return; }
        if (EditorForm.BuiltInPresets().Any(preset => preset.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { Tell("That name is used by a built-in preset. Pick another name.", "Save preset", MessageBoxImage.Information); return; }
        if (chosen.Count == 0) { Tell("Tick at least one category.", "Save preset", MessageBoxImage.Information); return; }

        var changes = new List<StoredChange>();
        foreach (var row in _allRows)
        {
            // Any key containing Password is left out of presets whatever categories are ticked.
            if (row.Key.Contains("Password", StringComparison.OrdinalIgnoreCase)) continue;
            if (chosen.Any(category => EditorForm.InPresetCategory(row, category)))
                changes.Add(new StoredChange { Section = row.Section, Key = row.Key, Value = row.Value });
        }
        string? regions = null, points = null;
        // Spawn lists are whole files, stored as text only when the Spawns category is ticked and
        // the file exists.
        if (chosen.Contains("Spawns"))
        {
            var regionsPath = SpawnPath("_spawnregions.lua");
            var pointsPath = SpawnPath("_spawnpoints.lua");
            if (File.Exists(regionsPath)) regions = File.ReadAllText(regionsPath);
            if (File.Exists(pointsPath)) points = File.ReadAllText(pointsPath);
        }
        if (changes.Count == 0 && regions == null && points == null)
        { Tell("None of the ticked categories are in this server's files.", "Save preset", MessageBoxImage.Information); return; }

        var preset = new StoredPreset
        {
            Name = name,
            Blurb = "Saved preset. Includes " + string.Join(", ", chosen) + ".",
            Changes = changes, SpawnRegions = regions, SpawnPoints = points,
        };
        Directory.CreateDirectory(EditorForm.PresetFolder());
        var path = Path.Combine(EditorForm.PresetFolder(), EditorForm.SafePresetFile(name));
        // A preset with the same file name is only overwritten after a Yes.
        if (File.Exists(path) &&
            !EditorDialogs.Confirm(DialogOwner, "Replace the saved preset named " + name + "?", "Save preset",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)) return;
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(preset, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        ReloadPresets(name);
    }

    // ---- Rename and delete the selected custom preset ------------------------------------

    [RelayCommand]
    private void RenamePreset()
    {
        var current = SelectedPreset;
        if (current == null || !current.Custom || current.Preset.Path == null) return;
        var name = EditorDialogs.AskText(DialogOwner, "Rename preset", "New name", current.Preset.Name);
        if (name == null || name.Equals(current.Preset.Name, StringComparison.OrdinalIgnoreCase)) return;
        // Both built-in and custom names are checked, so two presets can never share a name.
        if (EditorForm.BuiltInPresets().Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            EditorForm.LoadCustomPresets().Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { Tell("A preset already uses that name.", "Rename preset", MessageBoxImage.Information); return; }

        var saved = System.Text.Json.JsonSerializer.Deserialize<StoredPreset>(File.ReadAllText(current.Preset.Path));
        // A file that reads as JSON null leaves everything unchanged.
        if (saved == null) return;
        saved.Name = name;
        File.WriteAllText(Path.Combine(EditorForm.PresetFolder(), EditorForm.SafePresetFile(name)),
            System.Text.Json.JsonSerializer.Serialize(saved, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Delete(current.Preset.Path);
        ReloadPresets(name);
    }

    /// <summary>
    /// Only custom presets with a file can be deleted. The list then reloads and selects its first
    /// preset.
    /// </summary>
    [RelayCommand]
    private void DeletePreset()
    {
        var current = SelectedPreset;
        if (current == null || !current.Custom || current.Preset.Path == null) return;
        if (!EditorDialogs.Confirm(DialogOwner, "Delete the saved preset " + current.Preset.Name + "?",
                "Delete preset", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)) return;
        File.Delete(current.Preset.Path);
        ReloadPresets(null);
    }

    // ---- Export and import ---------------------------------------------------------------

    [RelayCommand]
    private void ExportSettings()
    {
        if (!EditorDialogs.PickCategories(DialogOwner, "Export settings", "Choose what goes in the .solvirel file.", true, out var chosen, out var includePasswords))
            return;
        if (chosen.Count == 0) { Tell("Tick at least one category.", "Export settings", MessageBoxImage.Information); return; }
        if (includePasswords && !EditorDialogs.Confirm(DialogOwner,
                "This file will contain the join password and any other password stored in the server settings.\r\n\r\nAnyone with the file can use them. Include them anyway?",
                "Include passwords", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)) return;

        var dialog = new SaveFileDialog
        {
            Filter = "Solvirel settings (*.solvirel)|*.solvirel",
            FileName = Path.GetFileNameWithoutExtension(_iniPath) + ".solvirel",
            AddExtension = true, DefaultExt = "solvirel",
        };
        if (dialog.ShowDialog(DialogOwner) != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;
        if (!WriteExport(dialog.FileName, chosen, includePasswords))
        { Tell("None of the ticked categories are in this server's files.", "Export settings", MessageBoxImage.Information); return; }
        Tell("Exported " + chosen.Count + " categor" + (chosen.Count == 1 ? "y" : "ies") + ".\r\n\r\n" + dialog.FileName,
            "Export settings", MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ImportSettings()
    {
        if (ServerSession.Running)
        {
            Tell("The server is still running. The game rewrites these files when it quits, so an import saved now would be wiped.\r\n\r\nStop the server, import again, then start it.",
                "Stop the server first", MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Solvirel settings (*.solvirel)|*.solvirel|Server settings (*.ini)|*.ini|Gameplay rules (*.lua)|*.lua|All files (*.*)|*.*",
            Title = "Import settings",
        };
        if (dialog.ShowDialog(DialogOwner) != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;

        ImportedSettings good;
        try { good = EditorForm.ReadImport(dialog.FileName); }
        catch (Exception ex) { Tell("That file could not be read.\r\n\r\n" + ex.Message, "Import settings", MessageBoxImage.Error); return; }

        var installed = WorkshopClient.ReadInstalledGameBuild();
        // The build warning only appears when both builds are known, meaning greater than zero,
        // and they differ.
        if (good.GameBuild > 0 && installed > 0 && good.GameBuild != installed &&
            !EditorDialogs.Confirm(DialogOwner,
                "This export is from game build " + good.GameBuild + ". This server is build " + installed + ".\r\n\r\nSome settings may belong to a different game version. Continue?",
                "Different game build", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)) return;

        // One entry per offered change: its pick, the matching row if any, the raw section, key
        // and value, and for spawn lists the kind and file text.
        var labels = new List<(ChangePick Pick, SettingRow? Row, string Section, string Key, string Value, bool Spawns, string Kind, string? Content)>();
        foreach (var change in good.Changes)
        {
            var section = change.Section ?? ""; var key = change.Key ?? "";
            // Entries without a key are skipped, and values equal to the current one are not
            // offered.
            if (key.Length == 0) continue;
            var value = change.Value ?? "";
            var row = FindExact(section, key);
            if (row != null && EditorForm.SameValue(row.Value, value)) continue;
            var label = row != null ? $"{row.Label}:  {row.Value}  →  {value}"
                : $"{(section.Length == 0 ? key : section + " / " + key)}:  not on this server  →  {value}";
            // Missing marks keys that are not on this server, which the dialog shows in red, as
            // the hint says.
            labels.Add((new ChangePick { Label = label, Missing = row == null }, row, section, key, value, false, "", null));
        }
        if (good.SpawnRegions != null) labels.Add((new ChangePick { Label = "Starting towns:  replace the saved list" }, null, "", "Starting towns", "", true, "regions", good.SpawnRegions));
        if (good.SpawnPoints != null) labels.Add((new ChangePick { Label = "Extra starting points:  replace the saved list" }, null, "", "Extra starting points", "", true, "points", good.SpawnPoints));

        if (labels.Count == 0) { Tell("Nothing in that file differs from this server.", "Import settings", MessageBoxImage.Information); return; }

        // Rows found on this server are checked by row, and unknown keys by key name alone.
        var hasPrivate = labels.Any(item => item.Row != null ? EditorForm.IsPrivateSetting(item.Row) : EditorForm.IsPrivateKey(item.Key));
        var hint = "Red lines are not on this server. They may come from a mod or another game build." +
                   (hasPrivate ? "\r\nThis file includes passwords or other private values. Untick them to leave them out." : "");
        if (!EditorDialogs.PickChanges(DialogOwner, "Import settings", hint, labels.Select(item => item.Pick).ToList())) return;
        var chosenItems = labels.Where(item => item.Pick.IsChecked).ToList();
        if (chosenItems.Count == 0) return;

        // The backup is taken before any file is written, and it covers the ini, the rules file
        // and both spawn files.
        var folder = CreateImportBackup();
        var applied = new Dictionary<SettingRow, string>();
        try
        {
            // Known rows are changed in memory first and saved through SaveAll, so block warnings
            // still apply to imported values.
            foreach (var item in chosenItems) if (item.Row != null) { applied[item.Row] = item.Row.Value; item.Row.Value = item.Value; }
            if (applied.Count > 0 && !SaveAll(announce: false))
            {
                // A refused or failed save puts the old values back, copies the files back from the
                // backup, since a failed save may have written the ini already, and deletes it.
                foreach (var (row, before) in applied) row.Value = before;
                RefreshAfterEdit();
                RestoreImportBackup(folder);
                Directory.Delete(folder, true);
                return;
            }

            // Keys not on this server are written straight into the files. An empty section means
            // the ini, and any other section is inserted into the rules file. With no rules file
            // the key is counted as skipped.
            var missingSandbox = 0;
            foreach (var item in chosenItems)
            {
                if (item.Row != null || item.Spawns) continue;
                if (item.Section.Length == 0) ConfigText.SetIniValue(_iniPath, item.Key, item.Value);
                else if (_luaPath != null) EditorForm.InsertLuaAssignment(_luaPath, item.Section, item.Key, item.Value);
                else missingSandbox++;
            }
            foreach (var item in chosenItems)
            {
                if (!item.Spawns || item.Content == null) continue;
                var name = item.Kind == "points" ? "_spawnpoints.lua" : "_spawnregions.lua";
                File.WriteAllText(SpawnPath(name), item.Content);
            }
            // The pointer is written only after all files are written, so Undo never points at a
            // half-finished import.
            File.WriteAllText(LastImportPointer(), folder);
            // Rereads both files, so keys that were new now appear as rows and the undo button
            // updates.
            ReloadFromDisk();

            var newToServer = chosenItems.Count(item => item.Row == null && !item.Spawns);
            var message = "Imported " + chosenItems.Count + " change" + (chosenItems.Count == 1 ? "" : "s") + "." +
                (newToServer == 0 ? "" : "\r\n\r\n" + newToServer + " of those were not on this server before.") +
                (missingSandbox == 0 ? "" : "\r\n\r\n" + missingSandbox + " gameplay rules were skipped because this server has no gameplay rules file yet. Start the server once, then import again.") +
                "\r\n\r\nThe previous files are saved. Undo last import puts them back.";
            Tell(message, "Import settings", MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Puts back every file as it was before this import, deleting files that did not exist
            // then, and reloads the rows.
            RestoreImportBackup(folder);
            ReloadFromDisk();
            Tell(ex.Message, "Could not import", MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void UndoImport()
    {
        if (ServerSession.Running)
        {
            Tell("The server is still running. Stop it before putting the previous files back.", "Stop the server first", MessageBoxImage.Warning);
            return;
        }
        var folder = LastImportFolder();
        // A missing pointer, folder or backup.json means no undo. The button state is refreshed to
        // match.
        if (folder == null) { Tell("There is no import to undo for this server.", "Undo last import", MessageBoxImage.Information); RefreshUndo(); return; }
        if (!EditorDialogs.Confirm(DialogOwner, "Put back the server files from before the last import?", "Undo last import",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)) return;
        try
        {
            RestoreImportBackup(folder);
            ReloadFromDisk();
            Tell("The files from before the last import are back.", "Undo last import", MessageBoxImage.Information);
        }
        catch (Exception ex) { Tell(ex.Message, "Could not undo", MessageBoxImage.Error); }
    }

    // ---- Internals -----------------------------------------------------------------------

    private void OnRowEdited() => RefreshWarnings();

    /// <summary>
    /// An unusual mark depends on other rows, so one edit can change rows on another tab too.
    /// </summary>
    private void RefreshWarnings()
    {
        // Every model is rechecked against all rows, not only the visible ones. The list is
        // rebuilt only when the unusual filter may now hide or show rows.
        foreach (var row in _models) row.RefreshWarning(_allRows);
        if (OnlyUnusual) Rebuild();
    }

    /// <summary>Reloads the setting rows after a preset or import changes them.</summary>
    private void RefreshAfterEdit()
    {
        // The models re-read their rows, the quick controls reload, and the warnings are
        // recomputed.
        foreach (var row in _models) row.Pull();
        LoadQuick();
        RefreshWarnings();
    }

    /// <summary>
    /// Writes the ini and, when present, the rules file from the in-memory rows. It returns false
    /// if the user cancels a block warning, if the server is running while a rules file exists, or
    /// if a write throws. The announce flag only controls the success message.
    /// </summary>
    private bool SaveAll(bool announce)
    {
        if (!ConfirmBlocked()) return false;

        if (_luaPath != null && ServerSession.Running)
        {
            Tell("The server is still running. The game rewrites the gameplay rules when it quits, so a skill change saved now would be wiped.\r\n\r\nStop the server, save again, then start it.",
                "Stop the server first", MessageBoxImage.Warning);
            return false;
        }
        try
        {
            // ini-only servers can be saved while the server runs, since the running check above
            // only applies when a rules file exists.
            ConfigText.WriteIni(_iniPath, _iniRows);
            if (_luaPath != null) ConfigText.WriteLua(_luaPath, _luaRows);
            _original.Clear();
            // After a successful write the snapshot becomes the saved values, so the next block
            // check only looks at edits made since.
            foreach (var row in _allRows) _original[row] = row.Value;
            if (!announce) return true;
            Tell("Saved. Start the server after this so it reads the changes. Do not leave it running while you edit skill experience.\r\n\r\nAdvanced:\r\n" +
                 _iniPath + (_luaPath == null ? "" : "\r\n" + _luaPath),
                "Settings saved", MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            Tell(ex.Message, "Could not save", MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Checks each row that changed since load or the last save against the profile's block rules.
    /// It returns true to go on saving and false when the user cancels.
    /// </summary>
    private bool ConfirmBlocked()
    {
        var hits = new List<SettingBlock>();
        foreach (var row in _allRows)
        {
            // A row missing from the snapshot, or unchanged, is not checked.
            if (!_original.TryGetValue(row, out var before) || row.Value == before) continue;
            var hit = ProjectZomboidProfile.Instance.Blocks.Check(row, _allRows);
            if (hit != null) hits.Add(hit);
        }
        if (hits.Count == 0) return true;

        var message = string.Join("\r\n\r\n", hits.Select(hit => hit.Message));
        // When no hit offers a correction, the choice is just save or cancel.
        if (hits.All(hit => hit.Correct == null))
        {
            message += "\r\n\r\nSave these changes anyway?";
            return EditorDialogs.Confirm(DialogOwner, message, "These changes will not do anything", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK);
        }
        message += "\r\n\r\nYes turns off the block so the change is used. No saves it anyway. Cancel does not save.";
        var answer = System.Windows.MessageBox.Show(DialogOwner, message, "These changes will not do anything", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes)
        {
            // Yes runs each available correction, which can change other rows, so the models and
            // quick controls reload before the save goes on.
            foreach (var hit in hits) hit.Correct?.Invoke();
            RefreshAfterEdit();
        }
        return true;
    }

    // ---- List building -------------------------------------------------------------------

    private void Rebuild()
    {
        // On Quick setup the list is hidden, yet the rebuild still runs. Include returns false for
        // every row there, so Groups ends up holding one empty group.
        if (!ListVisible && SelectedTab != "Quick setup") return;
        var shown = _models.Where(Include).ToList();
        Groups.Clear();
        if (!GroupByCategory)
        {
            Groups.Add(new EditorGroupViewModel("", false, shown, true, null));
            return;
        }

        foreach (var grouped in shown.GroupBy(model => model.Category).OrderBy(group => SettingGroups.Order(group.Key)))
        {
            var expanded = _open.Contains(grouped.Key);
            Groups.Add(new EditorGroupViewModel(grouped.Key, true, grouped, expanded,
                (title, value) => { if (value) _open.Add(title); else _open.Remove(title); }));
        }
    }

    /// <summary>
    /// A row is shown only if it belongs to the selected tab, passes the unusual filter when that
    /// is on, and contains the search text in its label, description or category, ignoring case.
    /// </summary>
    private bool Include(EditorRowViewModel model)
    {
        var row = model.Row;
        var tabMatches = SelectedTab switch
        {
            "Server settings" => model.IsIni,
            "Gameplay rules" => !model.IsIni,
            "Skill experience" => EditorForm.IsExpRow(row),
            "Zombies" => EditorForm.IsZombieRow(row),
            "Loot" => EditorForm.IsLootRow(row),
            "Cars" => EditorForm.IsCarRow(row),
            _ => false,
        };
        if (!tabMatches) return false;
        if (OnlyUnusual && !model.Unusual) return false;
        if (Filter.Length > 0 && !model.Label.Contains(Filter, StringComparison.OrdinalIgnoreCase) &&
            !row.Description.Contains(Filter, StringComparison.OrdinalIgnoreCase) && !model.Category.Contains(Filter, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Note line shown under each tab. Tabs that need the rules file say so when it was not found,
    /// and the default arm covers Quick setup.
    /// </summary>
    private string NoteFor(string tab) => tab switch
    {
        "Server settings" => "Advanced: " + _iniPath,
        "Gameplay rules" => _luaPath == null
            ? "Gameplay rules were not found yet. Start the server once so the game can write them."
            : "Advanced: " + _luaPath,
        "Skill experience" => _luaPath == null
            ? "Gameplay rules were not found yet, so the skill multipliers are not available."
            : "These are the skill XP multipliers. 1 is normal speed. Saving Global turns GlobalToggle on. Saving one skill turns GlobalToggle off, because the game ignores skill rates while GlobalToggle is on.\r\nAdvanced: " + _luaPath,
        "Zombies" => "Population, grouping, and infection. " + MissingLua(),
        "Loot" => "Container loot and loot respawn. " + MissingLua(),
        "Cars" => "Vehicle spawn and condition. These do nothing while EnableVehicles is false. " + MissingLua(),
        _ => "Simple choices for the settings people change most. Move a slider or pick a preset, then use Save settings. Nothing here is stored until you save.",
    };

    /// <summary>
    /// Empty when the rules file exists, so the note above just ends with a trailing space.
    /// </summary>
    private string MissingLua() => _luaPath != null
        ? ""
        : "Gameplay rules were not found yet. Start the server once so the game can write them. Server settings are still listed.";

    // ---- Quick setup loading -------------------------------------------------------------

    private void LoadQuick()
    {
        _quiet = true;
        var xp = FindKey("Global", "XpMultiplier");
        XpEnabled = xp != null;
        XpValue = ReadNumber(xp, 1);

        var zombies = FindKey("Zombies");
        // A Zombies row selects list mode, and without one the PopulationMultiplier slider is
        // used. The control is enabled if either row exists.
        ZombieIsList = zombies != null;
        ZombieEnabled = zombies != null || FindKey("PopulationMultiplier") != null;
        // An unknown value selects no choice rather than a wrong one.
        SelectedZombie = zombies == null ? null : ZombieChoices.FirstOrDefault(item => item.Value == zombies.Value.Trim());
        ZombieValue = ReadNumber(FindKey("PopulationMultiplier"), 0.65);

        var lootRows = _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase)).ToList();
        // Slider mode wins whenever LootNew rows exist. It is also chosen when neither OtherLoot
        // nor FoodLoot exists, in which case LootEnabled below is false.
        LootIsSlider = lootRows.Count > 0 || FindKey("OtherLoot", "FoodLoot") == null;
        LootEnabled = lootRows.Count > 0 || FindKey("FoodLoot") != null;
        // The slider shows the first LootNew row's value, or 0.6 if that does not parse, or 1 when
        // there are no LootNew rows.
        LootValue = lootRows.Count > 0 ? ReadNumber(lootRows[0], 0.6) : 1;
        var oldLoot = FindKey("FoodLoot");
        SelectedLoot = oldLoot == null ? null : LootChoices.FirstOrDefault(item => item.Value == oldLoot.Value.Trim());

        var day = FindKey("DayLength");
        DayEnabled = day != null;
        SelectedDay = day == null ? null : DayChoices.FirstOrDefault(item => item.Value == day.Value.Trim());

        var pvp = FindKey("PVP");
        PvpEnabled = pvp != null;
        PvpOn = pvp != null && pvp.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        RespawnEnabled = FindKey("ZombieRespawn") != null || FindKey("RespawnHours") != null;
        var hours = FindKey("RespawnHours");
        // RespawnHours decides when present, with any value above zero meaning on. Otherwise the
        // switch is on when ZombieRespawn exists and is not "4".
        RespawnOn = hours != null ? ReadNumber(hours, 0) > 0 : FindKey("ZombieRespawn") is { } mode && mode.Value.Trim() != "4";
        _quiet = false;

        // The XP caption is set by the value handler, but that handler only runs when the value
        // changes, so the view is told again here. The zombie and loot captions below are set
        // directly for the same reason.
        OnPropertyChanged(nameof(XpCaption));
        ZombieCaption = ZombieValue.ToString("0.0", CultureInfo.InvariantCulture) + "  zombies compared with the normal amount";
        LootCaption = LootValue.ToString("0.0", CultureInfo.InvariantCulture) + "  times the normal amount of loot";
    }

    /// <summary>
    /// Built-in presets come first, then custom ones. The named preset is selected, ignoring case,
    /// otherwise the first one, or none when the list is empty.
    /// </summary>
    private void ReloadPresets(string? selectName)
    {
        Presets.Clear();
        foreach (var preset in EditorForm.BuiltInPresets()) Presets.Add(new PresetChoice(preset));
        foreach (var preset in EditorForm.LoadCustomPresets()) Presets.Add(new PresetChoice(preset));
        SelectedPreset = Presets.FirstOrDefault(item => selectName != null && item.Preset.Name.Equals(selectName, StringComparison.OrdinalIgnoreCase))
                         ?? Presets.FirstOrDefault();
    }

    // ---- Rows ----------------------------------------------------------------------------

    private void AdoptRows()
    {
        _allRows.Clear();
        _allRows.AddRange(_iniRows.Concat(_luaRows));
        _original.Clear();
        _models.Clear();
        foreach (var row in _iniRows) { _original[row] = row.Value; _models.Add(new EditorRowViewModel(row, true, OnRowEdited)); }
        foreach (var row in _luaRows) { _original[row] = row.Value; _models.Add(new EditorRowViewModel(row, false, OnRowEdited)); }
    }

    /// <summary>
    /// Rereads both files into the existing lists. The rules file is only read if it still exists.
    /// Then the rows, quick controls, list and undo state are rebuilt.
    /// </summary>
    private void ReloadFromDisk()
    {
        _iniRows.Clear();
        _iniRows.AddRange(ConfigText.ReadIni(_iniPath));
        _luaRows.Clear();
        if (_luaPath != null && File.Exists(_luaPath)) _luaRows.AddRange(ConfigText.ReadLua(_luaPath));
        AdoptRows();
        LoadQuick();
        Rebuild();
        RefreshUndo();
    }

    /// <summary>
    /// Both the section and the key must match, ignoring case. Presets and imports use this so a
    /// key in one section never lands in another.
    /// </summary>
    private SettingRow? FindExact(string section, string key)
        => _allRows.FirstOrDefault(row => row.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && row.Section.Equals(section, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tries each key in turn and returns the first row found. A key matches either a row's bare
    /// key or its Section.Key form, ignoring case. For example FindKey("Global", "XpMultiplier")
    /// falls back to XpMultiplier when no row is keyed Global.
    /// </summary>
    private SettingRow? FindKey(params string[] keys)
    {
        foreach (var key in keys)
        {
            var row = _allRows.FirstOrDefault(row => row.Key.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                                                    (row.Section + "." + row.Key).Equals(key, StringComparison.OrdinalIgnoreCase));
            if (row != null) return row;
        }
        return null;
    }

    /// <summary>
    /// Parses with the invariant culture and the Float style, so "1.5" reads as 1.5 while "1,5"
    /// fails and gives the fallback.
    /// </summary>
    private static double ReadNumber(SettingRow? row, double fallback)
        => row != null && double.TryParse(row.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : fallback;

    /// <summary>
    /// Stores the value with one decimal, so 3 becomes "3.0". A null row is ignored.
    /// </summary>
    private static void WriteNumber(SettingRow? row, double value)
    {
        if (row != null) row.Value = value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Passes preset changes through unchanged, except the *LootNew key, which becomes one change
    /// per LootNew row on this server, all with the same value.
    /// </summary>
    private IEnumerable<(string Section, string Key, string Value)> Expand(SettingsPreset preset)
    {
        foreach (var change in preset.Changes)
        {
            if (change.Item2 != "*LootNew") { yield return change; continue; }
            foreach (var row in _allRows.Where(row => row.Key.EndsWith("LootNew", StringComparison.OrdinalIgnoreCase))) yield return (row.Section, row.Key, change.Item3);
        }
    }

    // ---- Export --------------------------------------------------------------------------

    private bool WriteExport(string path, IReadOnlyList<string> chosen, bool includePasswords)
    {
        var changes = new List<StoredChange>();
        foreach (var row in _allRows)
        {
            // Private settings are dropped unless the user chose to include passwords.
            if (!includePasswords && EditorForm.IsPrivateSetting(row)) continue;
            if (chosen.Any(category => EditorForm.InPresetCategory(row, category)))
                changes.Add(new StoredChange { Section = row.Section, Key = row.Key, Value = row.Value });
        }

        string? regions = null;
        string? points = null;
        if (chosen.Contains("Spawns"))
        {
            var regionsPath = SpawnPath("_spawnregions.lua");
            var pointsPath = SpawnPath("_spawnpoints.lua");
            if (File.Exists(regionsPath)) regions = File.ReadAllText(regionsPath);
            if (File.Exists(pointsPath)) points = File.ReadAllText(pointsPath);
        }
        if (changes.Count == 0 && regions == null && points == null) return false;

        var manifest = new ExportManifest
        {
            GameBuild = WorkshopClient.ReadInstalledGameBuild(),
            SolvirelVersion = typeof(EditorForm).Assembly.GetName().Version?.ToString() ?? "1.0.0.0",
            Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Categories = chosen.ToList(),
            PasswordsIncluded = includePasswords,
        };
        var json = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        // ZipFile.Open in Create mode will not overwrite an existing file, so any old file is
        // deleted first.
        if (File.Exists(path)) File.Delete(path);
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        {
            EditorForm.WriteZipText(zip, "manifest.json", System.Text.Json.JsonSerializer.Serialize(manifest, json));
            EditorForm.WriteZipText(zip, "settings.json", System.Text.Json.JsonSerializer.Serialize(changes, json));
            if (regions != null) EditorForm.WriteZipText(zip, "spawnregions.lua", regions);
            if (points != null) EditorForm.WriteZipText(zip, "spawnpoints.lua", points);
        }
        return true;
    }

    // ---- Import: undo copies -------------------------------------------------------------

    /// <summary>The two spawn lists that live beside this server's ini.</summary>
    private string SpawnPath(string suffix) => Path.Combine(Path.GetDirectoryName(_iniPath)!, Path.GetFileNameWithoutExtension(_iniPath) + suffix);

    /// <summary>
    /// Creates a folder named by the local time to the second and copies each import path that
    /// exists into it. backup.json records, for every path, whether it existed, so a restore can
    /// also delete files the import created.
    /// </summary>
    private string CreateImportBackup()
    {
        var folder = Path.Combine(ImportBackupRoot(), DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
        Directory.CreateDirectory(folder);
        var note = new ImportBackupNote();
        foreach (var path in ImportPaths())
        {
            var name = Path.GetFileName(path);
            var existed = File.Exists(path);
            note.Files.Add(new ImportBackupFile { Name = name, Existed = existed });
            if (existed) File.Copy(path, Path.Combine(folder, name), true);
        }
        File.WriteAllText(Path.Combine(folder, "backup.json"), System.Text.Json.JsonSerializer.Serialize(note, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return folder;
    }

    /// <summary>
    /// Copies each saved file back over its original, and deletes any file that did not exist at
    /// backup time. A backup.json that reads as null restores nothing.
    /// </summary>
    private void RestoreImportBackup(string folder)
    {
        var note = System.Text.Json.JsonSerializer.Deserialize<ImportBackupNote>(File.ReadAllText(Path.Combine(folder, "backup.json"))) ?? new();
        var directory = Path.GetDirectoryName(_iniPath)!;
        foreach (var saved in note.Files)
        {
            var target = Path.Combine(directory, saved.Name);
            var copy = Path.Combine(folder, saved.Name);
            if (saved.Existed && File.Exists(copy)) File.Copy(copy, target, true);
            else if (!saved.Existed && File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// The files an import may write: the ini, the rules file when known, and both spawn lists,
    /// whether or not those exist yet.
    /// </summary>
    private IEnumerable<string> ImportPaths()
    {
        yield return _iniPath;
        if (_luaPath != null) yield return _luaPath;
        yield return SpawnPath("_spawnregions.lua");
        yield return SpawnPath("_spawnpoints.lua");
    }

    /// <summary>%LocalAppData%\DorroZo\import-backups\&lt;server&gt;\</summary>
    private string ImportBackupRoot()
    {
        // The ini's base name, with characters invalid in file names replaced by '-', keeps each
        // server's backups in its own folder.
        var safe = Path.GetFileNameWithoutExtension(_iniPath);
        foreach (var invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '-');
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "import-backups", safe);
    }

    /// <summary>
    /// last.txt holds the full path of the newest backup folder for this server.
    /// </summary>
    private string LastImportPointer() => Path.Combine(ImportBackupRoot(), "last.txt");

    /// <summary>
    /// Returns the recorded folder only if it still exists and still holds backup.json, otherwise
    /// null.
    /// </summary>
    private string? LastImportFolder()
    {
        var pointer = LastImportPointer();
        if (!File.Exists(pointer)) return null;
        var folder = File.ReadAllText(pointer).Trim();
        return Directory.Exists(folder) && File.Exists(Path.Combine(folder, "backup.json")) ? folder : null;
    }

    private void RefreshUndo() => CanUndoImport = LastImportFolder() != null;

    // ---- Dialogs -------------------------------------------------------------------------

    private void Tell(string text, string title, MessageBoxImage image)
        => System.Windows.MessageBox.Show(DialogOwner, text, title, MessageBoxButton.OK, image);
}
