/*
 * A page that creates its own ValheimSettingsViewModel and calls Load each time the page's Loaded
 * event fires. ValheimSettingTab holds a tab's title, tooltip and an observable selection flag.
 * ValheimSettingRow describes one setting with its limits and choices. Its Kind sets which Is flag
 * is true, and the value is held in the observable Text, Flag and Number properties.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorroZo;

public partial class ValheimSettingsPage : Page
{
    public ValheimSettingsPage()
    {
        InitializeComponent();
        DataContext = new ValheimSettingsViewModel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, for example when the page is shown again, so the
        // settings are reloaded each time.
        if (DataContext is ValheimSettingsViewModel { } model)
            model.Load();
    }
}

/// <summary>A settings tab with its title and tooltip.</summary>
public partial class ValheimSettingTab : ObservableObject
{
    public required string Title { get; init; }
    public required string Tip { get; init; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One editable setting. Kind decides which control shows it.</summary>
public partial class ValheimSettingRow : ObservableObject
{
    public required string Group { get; init; }
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string Help { get; init; }
    public required ValheimValueKind Kind { get; init; }
    public double Min { get; init; }
    public double Max { get; init; }
    public string[] Choices { get; init; } = [];
    /// <summary>
    /// Tick defaults to 1, while Min and Max default to 0 unless they are set.
    /// </summary>
    public double Tick { get; init; } = 1;

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private bool _flag;

    [ObservableProperty]
    private double _number;

    /// <summary>
    /// Each flag tests Kind for one value, so at most one of the four is true for a row.
    /// </summary>
    public bool IsBool => Kind == ValheimValueKind.Bool;
    public bool IsChoice => Kind == ValheimValueKind.Choice;
    public bool IsSlider => Kind == ValheimValueKind.Slider;
    public bool IsText => Kind == ValheimValueKind.Text;
}
