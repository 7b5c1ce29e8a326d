using System.Globalization;
using System.Windows.Data;

namespace PSWManager;

/// <summary>
/// Automatic height when the bound value is true, zero height otherwise.
/// </summary>
public class HeightVarDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? double.NaN : 0d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
