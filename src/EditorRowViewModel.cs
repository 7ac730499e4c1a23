/*
 * Wraps one SettingRow as a widget model. Pull copies the row's value into the bool, number,
 * choice and text properties while _quiet is set, so no change handler writes back during loading.
 * After that, property change handlers route into Write, which updates the row, raises Help and
 * Unusual and calls the edited callback. Numbers pass through Snap and FormatNumber so the slider,
 * the entry box and the stored string agree. Reset puts DefaultValue into the property that
 * matches Kind, falling back to the text.
 */
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorroZo;

/// <summary>
/// One setting as a widget. Numbers tick by tenths when the step is below one,
/// and a row with a default value can be reset to it.
/// </summary>
public partial class EditorRowViewModel : ObservableObject
{
    private readonly SettingRow _row;
    private readonly Action _edited;
    /// <summary>
    /// Starts true so property changes made before the first Pull finishes cannot reach Write; Pull
    /// clears it at its end.
    /// </summary>
    private bool _quiet = true;

    public EditorRowViewModel(SettingRow row, bool ini, Action edited)
    {
        _row = row;
        IsIni = ini;
        _edited = edited;
        Options = new ObservableCollection<ChoiceItem>();
        Pull();
    }

    internal SettingRow Row => _row;

    public bool IsIni { get; }
    public string Label => _row.Label;
    public string Help => EditorForm.Explain(_row);
    public bool Unusual => _row.OffPopular;
    public string? DefaultValue { get; private set; }
    public bool HasDefault => !string.IsNullOrEmpty(DefaultValue);
    public string Category => SettingGroups.Category(_row);

    [ObservableProperty] private string kind = "Text";
    [ObservableProperty] private string warning = "";

    // Bool.
    [ObservableProperty] private bool boolValue;

    // Number.
    [ObservableProperty] private double numberValue;
    [ObservableProperty] private string numberText = "";
    [ObservableProperty] private double minimum;
    [ObservableProperty] private double maximum = 1;
    [ObservableProperty] private double step = 1;

    // Choice.
    public ObservableCollection<ChoiceItem> Options { get; }
    [ObservableProperty] private ChoiceItem? selectedChoice;

    // Plain text.
    [ObservableProperty] private string textValue = "";
    [ObservableProperty] private string numberEntry = "";

    public void Pull()
    {
        _quiet = true;
        Kind = ValueEditor.KindOf(_row, out var options, out var min, out var max, out var st);
        Minimum = min;
        // With a positive step the range is never empty: min 5, max 5, step 1 gives a maximum of
        // 6.
        Maximum = Math.Max(min + st, max);
        // A step of zero or less becomes 1, which makes Snap and FormatNumber work in whole
        // numbers.
        Step = st <= 0 ? 1 : st;

        // Option names drop everything from " Usual" on.
        Options.Clear();
        ChoiceItem? current = null;
        foreach (var option in options)
        {
            var name = option.Name;
            var cut = name.IndexOf(" Usual", StringComparison.OrdinalIgnoreCase);
            // A match at index 0 is ignored so the name never becomes empty; "Normal Usual"
            // becomes "Normal".
            if (cut > 0)
            {
                name = name[..cut].Trim();
            }
            var item = new ChoiceItem(option.Value, name);
            Options.Add(item);
            // This is an exact comparison against the trimmed row value, unlike Reset, which
            // ignores case.
            if (option.Value == _row.Value.Trim())
            {
                current = item;
            }
        }

        BoolValue = _row.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        // A trailing comma is dropped, so "3.5," reads as 3.5; if parsing fails, NumberValue keeps
        // its previous value.
        if (double.TryParse(_row.Value.Trim().TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            NumberValue = Math.Clamp(number, Minimum, Maximum);
        }
        NumberText = FormatNumber(NumberValue);
        NumberEntry = NumberText;

        // The popular value wins, the cleaned default is the fallback.
        DefaultValue = ServerCatalog.PopularValue(_row.Section, _row.Key) ?? CleanDefault(_row.Usual);
        // If no option matched, this clears the selection, and OnSelectedChoiceChanged writes
        // nothing for null.
        SelectedChoice = current;
        TextValue = _row.Value;
        _quiet = false;

        // These are computed from the row, so a reload has to raise them by hand.
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(Unusual));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(HasDefault));
    }

    public void RefreshWarning(IReadOnlyList<SettingRow> all)
    {
        // An empty Warning means the check found nothing.
        Warning = ProjectZomboidProfile.Instance.Blocks.Check(_row, all)?.Message ?? "";
    }

    [RelayCommand]
    private void Reset()
    {
        // Only the property is set here; its change handler does the write. A Number default that
        // does not parse, or a Choice default that matches no option, falls through to TextValue.
        var value = DefaultValue;
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        if (Kind == "Bool")
        {
            BoolValue = value.Equals("true", StringComparison.OrdinalIgnoreCase);
            return;
        }
        if (Kind == "Number" && TryParse(value, out var number))
        {
            NumberValue = Math.Clamp(number, Minimum, Maximum);
            return;
        }
        if (Kind == "Choice")
        {
            var match = Options.FirstOrDefault(option => option.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                SelectedChoice = match;
                return;
            }
        }
        TextValue = value;
    }

    /// <summary>
    /// With step 0.5, 2.46 becomes 2.5; with step 1, 2.5 becomes 3. The result is then clamped.
    /// </summary>
    private double Snap(double value)
        => Math.Clamp(Step < 1 ? Math.Round(value, 1, MidpointRounding.AwayFromZero) : Math.Round(value, MidpointRounding.AwayFromZero),
            Minimum, Maximum);

    /// <summary>
    /// Uses the same precision as Snap, in invariant culture so the stored text always uses a dot.
    /// </summary>
    private string FormatNumber(double value)
        => Step < 1 ? value.ToString("0.0", CultureInfo.InvariantCulture) : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture is tried first, so "2.5" works everywhere; the current culture then
    /// accepts a local form such as "2,5".
    /// </summary>
    private static bool TryParse(string text, out double number)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out number);

    // "Default" may hide a SandboxOptions alternative, for example "1 Extreme PlantResilienceModifier=2.0".
    internal static string? CleanDefault(string usual)
    {
        if (string.IsNullOrWhiteSpace(usual))
        {
            return null;
        }
        var trimmed = usual.Trim();
        // The input is trimmed, so cut is never 0 here; text with no space is returned whole.
        var cut = trimmed.IndexOf(' ');
        if (cut <= 0)
        {
            return trimmed;
        }
        var head = trimmed[..cut];
        var rest = trimmed[(cut + 1)..];
        // For "1 Extreme PlantResilienceModifier=2.0" the head "1" parses and the rest has '=', so
        // "1" is returned; "Very high" is kept whole.
        if ((head.Equals("true", StringComparison.OrdinalIgnoreCase)
                || head.Equals("false", StringComparison.OrdinalIgnoreCase)
                || double.TryParse(head, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            && rest.Contains('='))
        {
            return head;
        }
        return trimmed;
    }

    private void Write(string value)
    {
        // Skips the row during Pull and when EditorForm.SameValue reports no change, so _edited
        // fires only for real edits.
        if (_quiet || EditorForm.SameValue(_row.Value, value))
        {
            return;
        }
        _row.Value = value;
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(Unusual));
        _edited();
    }

    partial void OnSelectedChoiceChanged(ChoiceItem? value)
    {
        if (value != null)
        {
            Write(value.Value);
        }
    }

    partial void OnBoolValueChanged(bool value)
    {
        Write(value ? "true" : "false");
    }

    // Lands on a whole number or one tenth.
    partial void OnNumberValueChanged(double value)
    {
        var snapped = Snap(value);
        // An off-grid value is replaced, and that assignment re-enters this handler with the
        // snapped value, which then formats and writes; 1e-7 absorbs floating-point error.
        if (Math.Abs(snapped - value) > 1e-7)
        {
            NumberValue = snapped;
            return;
        }
        NumberText = FormatNumber(snapped);
        // Its handler parses this back to the same number, so nothing further happens.
        if (!string.Equals(NumberEntry, NumberText, StringComparison.Ordinal))
        {
            NumberEntry = NumberText;
        }
        Write(NumberText);
    }

    partial void OnTextValueChanged(string value)
    {
        Write(value ?? "");
    }

    partial void OnNumberEntryChanged(string value)
    {
        if (_quiet)
        {
            return;
        }
        if (!TryParse(value, out var number))
        {
            // An empty box is left alone, anything else goes back to the current number.
            if (value.Trim().Length == 0)
            {
                return;
            }
            // _quiet keeps this restore from re-entering the handler.
            _quiet = true;
            NumberEntry = FormatNumber(NumberValue);
            _quiet = false;
            return;
        }
        // With step 1 and range 0 to 10, typing "12.7" clamps and snaps to 10.
        number = Snap(Math.Clamp(number, Minimum, Maximum));
        // A changed value goes through NumberValue, whose handler writes the row and refreshes
        // this box.
        if (Math.Abs(number - NumberValue) > 1e-7)
        {
            NumberValue = number;
            return;
        }
        // Rewrite the box so it shows what was kept.
        if (!string.Equals(value, FormatNumber(number), StringComparison.Ordinal))
        {
            _quiet = true;
            NumberEntry = FormatNumber(number);
            _quiet = false;
        }
    }
}
