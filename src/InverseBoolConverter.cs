/*
 * Two binding converters that flip a bool: one yields the negated bool, and the other yields
 * Visible when the flag is false. Input that is not a bool counts as not set, giving true and
 * Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorroZo;

/// <summary>
/// Inverts a bool for binding a control's built-in IsEnabled straight to a flag, so the
/// buttons lock exactly the way the rest of the app's greyed controls do without a
/// custom trigger on every button.
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag ? !flag : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag ? !flag : true;
}

/// <summary>Visible when the flag is false, for swapping a blocked notice in for the content it stands in for.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Both Collapsed and Hidden convert back to true; only Visible gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility visibility && visibility != Visibility.Visible;
}
