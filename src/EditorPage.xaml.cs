/*
 * Code-behind and small view models for the server ini editor. Open creates a fresh
 * EditorViewModel for the given file and tab, sets it as the DataContext and subscribes its
 * TabShown event to scroll the settings back to the top. Hovering preset items reports them to
 * that view model, and closing the dropdown clears the hover. The remaining classes are display
 * items for choice lists, presets, tabs and collapsible categories.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

/// <summary>
/// The server ini editor. Preset hovering and scrolling live in code-behind; the
/// editing logic is in EditorViewModel.
/// </summary>
public partial class EditorPage : Page
{
    public EditorPage() => InitializeComponent();

    /// <summary>
    /// Hands the preset under the pointer to the editor; closing the list without
    /// choosing one hands it none.
    /// </summary>
    private void PresetHover(object sender, MouseEventArgs e)
    {
        // Hover events are ignored on items without a PresetChoice context, and before Open has
        // set an editor.
        if (DataContext is EditorViewModel editor
            && sender is ComboBoxItem item && item.DataContext is PresetChoice choice)
            editor.HoverPreset(choice);
    }

    private void PresetDropClosed(object? sender, EventArgs e)
    {
        if (DataContext is EditorViewModel editor) editor.HoverPreset(null);
    }

    public void Open(string iniPath, string? tab, MainWindow window)
    {
        EditorViewModel editor = new(iniPath, tab) { DialogOwner = window };
        editor.TabShown += BringSettingsToTop;
        DataContext = editor;
    }

    /// <summary>
    /// The settings begin at the top. This goes first now, and again after the pending
    /// layouts have run.
    /// </summary>
    private void BringSettingsToTop()
    {
        SettingsScroll.ScrollToVerticalOffset(0);
        // The deferred call at Loaded priority runs after the new tab's content has been laid out,
        // since that layout can move the offset again after the first call.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => SettingsScroll.ScrollToVerticalOffset(0));
    }
}

/// <summary>A value and the name shown for it in a choice list.</summary>
public sealed class ChoiceItem
{
    public ChoiceItem(string value, string name)
    {
        Value = value;
        Name = name;
    }

    public string Value { get; }
    public string Name { get; }
}

/// <summary>One entry of the preset dropdown, with its blurb and tooltip.</summary>
public sealed class PresetChoice
{
    internal PresetChoice(SettingsPreset preset) => Preset = preset;

    internal SettingsPreset Preset { get; }

    /// <summary>
    /// The preset's ToString supplies the shown name; Blurb and Custom pass straight through, while
    /// Tip is built by PresetTips.
    /// </summary>
    public string Name => Preset.ToString()!;
    public string Blurb => Preset.Blurb;
    public string Tip => PresetTips.Describe(Preset);
    public bool Custom => Preset.Custom;
}

/// <summary>
/// One tab of the server ini editor, observable so the view can restyle the selected one.
/// </summary>
public partial class EditorTabItem : ObservableObject
{
    public EditorTabItem(string title, string tip)
    {
        Title = title;
        Tip = tip;
    }

    public string Title { get; }
    public string Tip { get; }
    [ObservableProperty] private bool isSelected;
}

/// <summary>
/// One settings category, shown as an expander with its options; toggling it reports
/// back through the callback.
/// </summary>
public partial class EditorGroupViewModel : ObservableObject
{
    private readonly Action<string, bool>? _toggle;

    public EditorGroupViewModel(string title, bool showHeader, IEnumerable<EditorRowViewModel> rows, bool expanded, Action<string, bool>? toggle)
    {
        Title = title;
        ShowHeader = showHeader;
        // The rows are copied into a new collection, so later changes to the source sequence do
        // not reach the group.
        Rows = new ObservableCollection<EditorRowViewModel>(rows);
        _toggle = toggle;
        // Setting the backing field directly skips OnIsExpandedChanged, so the initial state does
        // not invoke the toggle callback.
        isExpanded = expanded;
    }

    /// <summary>The category's name, such as "Zombies".</summary>
    public string Title { get; }
    /// <summary>Whether the group draws its own header.</summary>
    public bool ShowHeader { get; }
    public ObservableCollection<EditorRowViewModel> Rows { get; }

    [ObservableProperty] private bool isExpanded;

    /// <summary>
    /// Each later expand or collapse passes the title and the new state to the callback; with a
    /// null callback, nothing is reported.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => _toggle?.Invoke(Title, value);
}
