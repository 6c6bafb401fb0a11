/*
 * Supplies two one-way XAML binding converters: one turns a non-blank URL string into a
 * BitmapImage, the other turns a bool into a Visibility value that can be inverted. ConvertBack on
 * both throws NotSupportedException.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Jalderia.App;

public sealed class StringToImageSourceConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, string language)
    {
        // Non-string values and blank strings give null, so the bound image shows nothing.
        if (value is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                // A malformed URL makes the Uri constructor throw, and the catch turns that into
                // null instead of failing the binding.
                return new BitmapImage(new Uri(url));
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    public object? ConvertBack(object value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, string language)
    {
        var visible = value is bool b && b;
        // The converter parameter "invert", in any case, flips the result: true becomes Collapsed,
        // and false or a non-bool value becomes Visible.
        if (parameter is string p && p.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}
