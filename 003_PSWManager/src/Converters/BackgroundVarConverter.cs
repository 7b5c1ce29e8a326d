using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PSWManager;

/// <summary>
/// Highlighted background when the bound value is true, transparent otherwise.
/// </summary>
public class BackgroundVarConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Brushes.LightYellow : Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
