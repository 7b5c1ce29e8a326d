using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSWManager;

/// <summary>
/// Visible when the bound value is true, collapsed otherwise.
/// </summary>
public class VisibilityVarConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
