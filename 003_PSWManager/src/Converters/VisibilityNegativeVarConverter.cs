using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSWManager;

/// <summary>
/// Collapsed when the bound value is true, visible otherwise.
/// </summary>
public class VisibilityNegativeVarConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
