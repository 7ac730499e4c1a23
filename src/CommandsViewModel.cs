/*
 * Builds console command lines from a catalog and hands them to whatever is wired to Accept,
 * either for editing in the bar or to send at once. The catalog is shown as collapsible groups
 * filtered by CommandSearch. A "Used most" group sits on top, ranked by per-command use counts
 * that are saved in AppSettings along with the last player name. Selecting a command fills Detail,
 * the user, count and picker flags and, for item or vehicle commands, a filterable list of script
 * choices. BuildLine then puts the user, id and count into the command's template, and Status
 * shows either that line or a note about the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>
/// The commands tab. Commands run in the server console, which has no slash in front of a
/// line (the slash is a chat thing). In the game chat the same command needs a slash
/// added, and the tab says so.
///
/// Lines are handed to the console bar through Accept instead of the tab keeping its
/// own box. Item and vehicle ids read the game's script folder when it is there, so a
/// command can come with a pick list; nothing needs to be typed from memory.
/// </summary>
public partial class CommandsViewModel : ObservableObject
{
    /// <summary>
    /// Whatever name was typed last, so the next command tab starts with it instead of
    /// asking again for everyone who only ever plays on one account.
    /// </summary>
    private static string _rememberedUser = "";

    /// <summary>
    /// The parameterless form uses the profile's catalog and the no-slash intro, while the second
    /// constructor takes any catalog and intro text.
    /// </summary>
    public CommandsViewModel()
        : this(ProjectZomboidProfile.Instance.Commands,
            "This line is for the server console, so it has no slash.") { }

    public CommandsViewModel(IReadOnlyList<ConsoleCommand> commands, string intro)
    {
        _catalog = commands;
        Intro = intro;
        Commands = new ObservableCollection<ConsoleCommand>(commands);

        // The static name is read from settings only while it is empty, so a name kept earlier in
        // this run wins over the saved one. The counts are copied into a case-insensitive
        // dictionary to match the keys NoteUse writes.
        var settings = AppSettings.Load();
        if (_rememberedUser.Length == 0) _rememberedUser = settings.CommandUser ?? "";
        if (settings.CommandUses is not null)
            _uses = new Dictionary<string, int>(settings.CommandUses, StringComparer.OrdinalIgnoreCase);
        // A non-blank name assigned here also sets UserName through OnAutofillChanged.
        Autofill = _rememberedUser;

        RebuildGroups();
        // Selecting the first command runs ShowCommand, so the detail, flags and status are filled
        // from the start; an empty catalog leaves Selected null.
        if (Commands.Count > 0) Selected = Commands[0];
    }

    /// <summary>
    /// Narrows the command groups to what matches. Clearing it brings them all back.
    /// </summary>
    [ObservableProperty]
    private string commandSearch = "";

    [ObservableProperty]
    private bool hasCommandMatches = true;

    partial void OnCommandSearchChanged(string value) => RebuildGroups();

    /// <summary>The expanders show what the filter found, and groups with nothing left go away.</summary>
    private void RebuildGroups()
    {
        var query = CommandSearch.Trim();
        var searching = query.Length > 0;
        var groups = new List<CommandGroup>();

        if (!searching)
        {
            // Takes only commands used at least once, highest count first with ties by name. For
            // example, counts 3, 3 and 1 for Save, Ban and Kick give Ban, Save, Kick. These
            // commands still appear in their own category as well.
            var most = _catalog
                .Where(c => Uses(c) > 0)
                .OrderByDescending(Uses)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Left out while searching, so a filter only shows category groups.
            if (most.Count > 0) groups.Add(MakeGroup("Used most", most, searching));
        }

        // Categories keep the order in which they first appear in the catalog.
        foreach (var group in _catalog.GroupBy(c => c.Category))
        {
            var items = group.Where(c => !searching || Matches(c, query)).ToList();
            if (items.Count > 0) groups.Add(MakeGroup(group.Key, items, searching));
        }

        Groups.Clear();
        foreach (var group in groups) Groups.Add(group);
        // This is false only when no group is left, which happens on a search with no hits or with
        // an empty catalog.
        HasCommandMatches = Groups.Count > 0;
    }

    private CommandGroup MakeGroup(string name, List<ConsoleCommand> commands, bool searching)
    {
        // A search opens every group; otherwise a group keeps its remembered state and starts open
        // if it was never toggled.
        var open = searching || (!_open.TryGetValue(name, out var was) || was);
        return new CommandGroup(name, commands, open, RememberOpen);
    }

    /// <summary>The open state is kept, but a filter is temporary and shouldn't be saved over it.</summary>
    private void RememberOpen(string name, bool open)
    {
        if (CommandSearch.Trim().Length > 0) return;
        _open[name] = open;
    }

    private void NoteUse(ConsoleCommand command)
    {
        // The key has the form Category|Name, the same one Uses reads, so equal names in different
        // categories are counted apart.
        var key = command.Category + "|" + command.Name;
        _uses[key] = Uses(command) + 1;

        // Settings are loaded fresh and only CommandUses is replaced before saving. The rebuild
        // reorders Used most at once.
        var settings = AppSettings.Load();
        settings.CommandUses = new Dictionary<string, int>(_uses);
        settings.Save();
        RebuildGroups();
    }

    private int Uses(ConsoleCommand command) =>
        _uses.TryGetValue(command.Category + "|" + command.Name, out var count) ? count : 0;

    private readonly IReadOnlyList<ConsoleCommand> _catalog;
    private readonly Dictionary<string, bool> _open = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _uses = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive substring test on the name, category, description or syntax.
    /// </summary>
    private static bool Matches(ConsoleCommand command, string query) =>
        command.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || command.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
        || command.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
        || command.Syntax.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>Set once the window has wired it to the console bar.</summary>
    public Action<string, bool>? Accept { get; set; }

    public string Intro { get; }
    public ObservableCollection<ConsoleCommand> Commands { get; }

    /// <summary>Whether a line run at once is reported as sent rather than as put in the bar.</summary>
    public bool ClaimSent { get; set; } = true;

    public ObservableCollection<CommandGroup> Groups { get; } = new();
    public ObservableCollection<ScriptChoice> Choices { get; } = new();
    public ObservableCollection<string> PlayerNames { get; } = new();

    /// <summary>Adds a name from the player list, without doubling one already there.</summary>
    public void AddPlayer(string name)
    {
        // Blank names and exact, case-sensitive duplicates are skipped.
        if (string.IsNullOrWhiteSpace(name) || PlayerNames.Contains(name)) return;
        PlayerNames.Add(name);
        // The first name added while nothing is picked becomes the pick, which also fills
        // UserName.
        if (Autofill.Length == 0) Autofill = name;
    }

    /// <summary>Leaving the tab keeps the name for the next one, even without pressing a button.</summary>
    public void Remember() => RememberUser();

    [ObservableProperty]
    private ConsoleCommand? selected;

    [ObservableProperty]
    private string detail = "";

    [ObservableProperty]
    private bool needsUser;

    [ObservableProperty]
    private bool needsCount;

    [ObservableProperty]
    private bool hasPicker;

    [ObservableProperty]
    private string filterHint = "Filter items";

    /// <summary>
    /// What's shown, and what the filter pares down. Several hundred items, or thousands
    /// of vehicle parts, aren't something to scroll.
    /// </summary>
    [ObservableProperty]
    private string choiceFilter = "";

    [ObservableProperty]
    private ScriptChoice? selectedChoice;

    [ObservableProperty]
    private string userName = "";

    /// <summary>The picked player name; a non-empty one fills the user name.</summary>
    [ObservableProperty]
    private string autofill = "";

    [ObservableProperty]
    private string countText = "1";

    [ObservableProperty]
    private string status = "";

    private IReadOnlyList<ScriptChoice> _loaded = Array.Empty<ScriptChoice>();
    private string _pickerNote = "";

    [RelayCommand]
    private void UseLine() => AcceptLine(false);

    [RelayCommand]
    private void RunNow() => AcceptLine(true);

    private void AcceptLine(bool sendNow)
    {
        // With nothing selected, both buttons do nothing, not even remember the name.
        if (Selected is null) return;

        RememberUser();
        var line = BuildLine(Selected);
        // If Accept was never wired, the line goes nowhere, yet the status and the use count are
        // still updated.
        Accept?.Invoke(line, sendNow);

        // "Sent" is claimed only for a run-now line while ClaimSent is true.
        Status = sendNow && ClaimSent
            ? "Sent: " + line
            : "In the console bar: " + line;
        NoteUse(Selected);
    }

    partial void OnSelectedChanged(ConsoleCommand? value) => ShowCommand();

    partial void OnChoiceFilterChanged(string value) => ApplyFilter();

    partial void OnSelectedChoiceChanged(ScriptChoice? value) => UpdateStatus();

    partial void OnUserNameChanged(string value) => UpdateStatus();

    partial void OnAutofillChanged(string value)
    {
        // Blank picks are ignored, so clearing the picker leaves both the typed name and the
        // remembered one.
        var trimmed = value.Trim();
        if (trimmed.Length == 0) return;
        _rememberedUser = trimmed;
        UserName = trimmed;
    }

    partial void OnCountTextChanged(string value) => UpdateStatus();

    private void ShowCommand()
    {
        if (Selected is null) return;

        // Each newly selected command resets UserName to the picked player, overwriting a name
        // typed since.
        if (Autofill.Trim().Length > 0) UserName = Autofill.Trim();

        Detail = Selected.Description + Environment.NewLine + Environment.NewLine + "Syntax: " + Selected.Syntax + Environment.NewLine + Environment.NewLine +
            "This line is for the server console, so it has no slash. In the game chat the same command starts with /.";

        NeedsUser = Selected.NeedsUser;
        NeedsCount = Selected.NeedsCount;
        HasPicker = Selected.Picker != CommandPicker.None;
        FilterHint = Selected.Picker == CommandPicker.Vehicle ? "Filter vehicles" : "Filter items";

        if (Selected.Picker == CommandPicker.None)
        {
            _loaded = Array.Empty<ScriptChoice>();
            Choices.Clear();
            _pickerNote = "";
        }
        else
        {
            // The list is fetched again each time a picker command is selected, and an empty
            // result is read as a missing script folder.
            _loaded = Selected.Picker == CommandPicker.Vehicle ? ServerCommands.Vehicles() : ServerCommands.Items();
            // Filtering can run UpdateStatus before _pickerNote holds the new note, which is why
            // UpdateStatus runs again at the end.
            ApplyFilter();
            _pickerNote = _loaded.Count == 0
                ? "The game script folder was not found, so the list is empty. You can still put the command in the bar and type the id."
                : _loaded.Count + " choices. Pick one, then put the line in the console bar.";
        }

        UpdateStatus();
    }

    /// <summary>Narrows the list to what the filter matches, without losing your pick when it still does.</summary>
    private void ApplyFilter()
    {
        var query = ChoiceFilter.Trim();
        var keep = SelectedChoice;
        Choices.Clear();

        var shown = 0;
        const int cap = 400; // enough to scroll through, not enough to hang the list on a repeated key
        foreach (var choice in _loaded)
        {
            // A choice passes when its label or id contains the query, ignoring case; an empty
            // query passes all of them.
            if (query.Length > 0
                && !choice.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !choice.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Choices.Add(choice);
            // Stops after 400 shown choices, so later matches are reached only by narrowing the
            // filter.
            if (++shown == cap) break;
        }

        // A pick that is no longer shown, whether filtered out or past the cap, is cleared.
        SelectedChoice = keep is not null && Choices.Contains(keep) ? keep : null;
    }

    private void UpdateStatus()
    {
        if (Selected is null) return;

        // Recognises the missing-folder note from ShowCommand by its opening words, so both texts
        // must change together. That note always wins over a line preview.
        if (Selected.Picker != CommandPicker.None && _pickerNote.StartsWith("The game script", StringComparison.Ordinal))
        {
            Status = _pickerNote;
            return;
        }

        // Commands without a picker show the built line as a preview, and picker commands show the
        // choice-count note instead.
        Status = Selected.Picker == CommandPicker.None || _pickerNote.Length == 0 ? BuildLine(Selected) : _pickerNote;
    }

    private string BuildLine(ConsoleCommand command)
    {
        // Without a pick, the id falls back to a placeholder for the picker kind, so the line
        // stays complete for editing.
        var id = SelectedChoice?.Id ?? (command.Picker == CommandPicker.Vehicle ? "Base.Vehicle" : "Base.Item");
        // Count text is trimmed and clamped to 0..10000, and text that is not a whole number gives
        // 1. For example, " 25 " gives 25, "-3" gives 0, "50000" gives 10000 and "ten" gives 1.
        var count = int.TryParse(CountText.Trim(), out var n) ? Math.Clamp(n, 0, 10000) : 1;
        var user = UserName.Trim();

        // Every occurrence of each placeholder is replaced, a template without one comes back
        // unchanged, and an empty name becomes "username".
        return command.Template
            .Replace("{user}", user.Length == 0 ? "username" : user)
            .Replace("{item}", id)
            .Replace("{count}", count.ToString());
    }

    /// <summary>
    /// Keeps the name for the next command and saves it with the settings when it changed.
    /// </summary>
    private void RememberUser()
    {
        var name = UserName.Trim();
        // A blank name never clears the remembered one.
        if (name.Length == 0) return;
        _rememberedUser = name;

        var settings = AppSettings.Load();
        // The comparison is exact, so a change of case alone is still written.
        if (string.Equals(settings.CommandUser, name, StringComparison.Ordinal)) return;

        settings.CommandUser = name;
        settings.Save();
    }
}
