using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace PSWManager;

/// <summary>
/// Image source of the icon named by the XAML argument "IconFactory.NAME.GetBitmap()": the NAME.png
/// shipped in Resources/Icons (refresh and show are blank placeholders, their art is missing).
/// </summary>
public class BitmapToImageSource : MarkupExtension
{
    private readonly string _icon;

    public BitmapToImageSource(string source)
    {
        _icon = source.Split('.')[1];
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new BitmapImage(new Uri($"pack://application:,,,/Resources/Icons/{_icon}.png"));
    }
}
