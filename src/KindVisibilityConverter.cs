/*
 * Shows an editor row's control only for the row's Kind ("Bool", "Number", "Choice", "Text"),
 * given as the converter parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorroZo;

public sealed class KindVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Equals(value as string, parameter as string) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
