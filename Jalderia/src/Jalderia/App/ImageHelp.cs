using Microsoft.UI.Xaml.Media.Imaging;

namespace Jalderia.App;

public static class ImageHelp
{
    /// <summary>An encoded image (PNG, JPEG, GIF…) held in memory, as an image source.</summary>
    public static BitmapImage Load(byte[] bytes)
    {
        var image = new BitmapImage();
        image.SetSource(new MemoryStream(bytes).AsRandomAccessStream());
        return image;
    }
}
