/*
 * A panel that shows one of four editors for a setting's text value: a check box, a drop-down of
 * named options, a slider with a readout, or a plain text box. Load picks the editor from the
 * value and the row's description, and sets _loading so the change events it triggers do not raise
 * Changed. Text reads the value back from whichever editor is visible. KindOf applies the same
 * choice rules without any control.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

namespace DorroZo;

sealed class NamedOption
{
    public NamedOption(string value, string name)
    {
        Value = value;
        Name = name;
    }

    public string Value { get; }
    public string Name { get; }

    public override string ToString() => Name;
}

sealed class ValueEditor : Panel
{
    readonly TextBox _box;
    readonly CheckBox _check;
    readonly ComboBox _combo;
    readonly TrackBar _slider;
    readonly Label _readout;
    readonly Panel _sliderHost;
    /// <summary>
    /// True only while Load runs, so Notify stays silent for changes made by code.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Value of one slider position, either 1 or 0.1. TrackBar positions are integers, so the real
    /// value is position times _step.
    /// </summary>
    double _step = 1;

    public event EventHandler? Changed;

    public ValueEditor()
    {
        _box = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        _check = new CheckBox
        {
            AutoSize = true,
            Text = "On",
            Dock = DockStyle.Left,
            Padding = new Padding(8),
        };
        _combo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        _slider = new TrackBar
        {
            Dock = DockStyle.Fill,
            TickFrequency = 1,
        };
        _readout = new Label
        {
            Dock = DockStyle.Right,
            Width = 120,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _sliderHost = new Panel { Dock = DockStyle.Fill };
        _sliderHost.Controls.Add(_slider);
        _sliderHost.Controls.Add(_readout);

        Controls.Add(_box);
        Controls.Add(_check);
        Controls.Add(_combo);
        Controls.Add(_sliderHost);

        _box.TextChanged += (_, _) => Notify();
        _check.CheckedChanged += (_, _) => Notify();
        _combo.SelectedIndexChanged += (_, _) => Notify();
        // Scroll fires only when the user moves the thumb, so the readout is refreshed here;
        // ShowSlider sets it when loading.
        _slider.Scroll += (_, _) =>
        {
            _readout.Text = SliderText();
            Notify();
        };

        // A null row gives an empty value, which is not a bool, has no options and does not parse,
        // so the text box shows first.
        Load(null);
    }

    public void Load(SettingRow? row)
    {
        _loading = true;
        var value = row?.Value ?? "";
        var options = row == null ? new List<NamedOption>() : ReadOptions(row.Description);

        // Tests run in order: bool, then choice, then number, then text. A number that is listed
        // among at least two parsed options becomes a drop-down, not a slider.
        if (IsBool(value))
        {
            ShowCheck(value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
        else if (options.Count >= 2 && options.Any(option => option.Value == value.Trim()))
        {
            ShowCombo(options, value.Trim());
        }
        else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // A number can only come from a non-null row, because a null row yields an empty
            // string that never parses.
            ShowSlider(row!, number);
        }
        else
        {
            ShowBox(value);
        }

        _loading = false;
    }

    public override string Text
    {
        get
        {
            if (_check.Visible)
            {
                return _check.Checked ? "true" : "false";
            }

            if (_combo.Visible && _combo.SelectedItem is NamedOption option)
            {
                return option.Value;
            }

            if (_sliderHost.Visible)
            {
                return SliderText();
            }

            return _box.Text;
        }
    }

    void Notify()
    {
        if (!_loading)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    void ShowCheck(bool on)
    {
        _check.Checked = on;
        _check.Visible = true;
        _box.Visible = false;
        _combo.Visible = false;
        _sliderHost.Visible = false;
    }

    void ShowCombo(List<NamedOption> options, string current)
    {
        _combo.Items.Clear();
        foreach (var option in options)
        {
            _combo.Items.Add(option);
        }

        // There is no break, so if two options share a value the last one is selected.
        for (var i = 0; i < _combo.Items.Count; i++)
        {
            if (_combo.Items[i] is NamedOption option && option.Value == current)
            {
                _combo.SelectedIndex = i;
            }
        }

        _combo.Visible = true;
        _box.Visible = false;
        _check.Visible = false;
        _sliderHost.Visible = false;
    }

    void ShowSlider(SettingRow row, double number)
    {
        var (min, max) = ReadRange(row, number);
        // 0.1 steps apply only when the range spans 20 or less and the value, min or max has a
        // fraction. Example: value 1.5 with no range in the text gives (0, 4), step 0.1, positions
        // 0 to 40, thumb at 15, readout "1.5".
        _step = max - min <= 20 && (number % 1 != 0 || min % 1 != 0 || max % 1 != 0) ? 0.1 : 1;

        var low = (int)Math.Round(min / _step);
        // Max keeps at least one position between ends even when min and max round to the same
        // position.
        var high = (int)Math.Max(low + 1, Math.Round(max / _step));
        _slider.Minimum = low;
        _slider.Maximum = high;
        // Values outside the range are held at the nearest end. With Min 0 and Max 10, a value of
        // 50 shows at 10, and Text then returns "10".
        _slider.Value = (int)Math.Clamp(Math.Round(number / _step), low, high);
        // Aims for about ten tick marks across the range, and never fewer than one position per
        // tick.
        _slider.TickFrequency = Math.Max(1, (high - low) / 10);
        _readout.Text = SliderText();

        _sliderHost.Visible = true;
        _box.Visible = false;
        _check.Visible = false;
        _combo.Visible = false;
    }

    void ShowBox(string text)
    {
        _box.Text = text;
        _box.Visible = true;
        _check.Visible = false;
        _combo.Visible = false;
        _sliderHost.Visible = false;
    }

    string SliderText()
    {
        var value = _slider.Value * _step;
        return _step < 1
            ? value.ToString("0.0", CultureInfo.InvariantCulture)
            : value.ToString("0", CultureInfo.InvariantCulture);
    }

    static bool IsBool(string text)
    {
        var value = text.Trim();
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    static List<NamedOption> ReadOptions(string description)
    {
        var result = new List<NamedOption>();
        // Reads "number = name" pairs. A name runs lazily until whitespace followed by the next
        // "digits =" or the end. "0 = Off 1 = Low 2 = High" gives (0, Off), (1, Low) and (2,
        // High).
        foreach (Match match in Regex.Matches(description, @"(\d+)\s*=\s*(.+?)(?=\s+\d+\s*=|$)"))
        {
            var name = match.Groups[2].Value.Trim().TrimEnd('.', ',');
            // Names that are empty after trimming, or longer than 40 characters, are skipped. At
            // most 30 options are kept.
            if (name.Length == 0 || name.Length > 40)
            {
                continue;
            }

            result.Add(new NamedOption(match.Groups[1].Value, name));
            if (result.Count == 30)
            {
                break;
            }
        }

        return result;
    }

    static (double Min, double Max) ReadRange(SettingRow? row, double number)
    {
        // Needs "Min:" before "Max:", in any letter case, with Max greater than Min; for example
        // "Min: 0.0 Max: 10.0" gives (0, 10).
        var match = Regex.Match(row?.Description ?? "", @"Min:\s*(-?[0-9.]+).*?Max:\s*(-?[0-9.]+)", RegexOptions.IgnoreCase);
        if (match.Success
            && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var low)
            && double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var high)
            && high > low)
        {
            return (low, high);
        }

        // With no usable range: values from -4 to 4 get (0, 4). Otherwise the span is the larger
        // of 10 and twice the value rounded up, so 25 gives (0, 50) and -7 gives (-14, 14).
        if (Math.Abs(number) <= 4)
        {
            return (0, 4);
        }

        var span = Math.Max(10, Math.Ceiling(Math.Abs(number) * 2));
        return number < 0 ? (-span, span) : (0, span);
    }

    /// <summary>
    /// Returns "Bool", "Choice", "Number" or "Text". It fills options, min, max and step by Load's
    /// rules. Non-number kinds keep min 0, max 1 and step 1. It also trims the value and a trailing
    /// comma before parsing, so "5," counts as a Number here.
    /// </summary>
    internal static string KindOf(SettingRow row, out List<NamedOption> options, out double min, out double max, out double step)
    {
        options = new List<NamedOption>();
        min = 0;
        max = 1;
        step = 1;

        var value = row.Value ?? "";
        if (IsBool(value))
        {
            return "Bool";
        }

        options = ReadOptions(row.Description);
        if (options.Count >= 2 && options.Any(option => option.Value == value.Trim()))
        {
            return "Choice";
        }

        if (double.TryParse(value.Trim().TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            var range = ReadRange(row, number);
            (min, max) = range;
            step = max - min <= 20 && (number % 1 != 0 || min % 1 != 0 || max % 1 != 0) ? 0.1 : 1;
            return "Number";
        }

        return "Text";
    }
}
