using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pelvanex.App;

/// The app's icon (the resource pelvanex.ico), for window title bars and the marks drawn beside the name.
static class AppIcon
{
    static ImageSource? image;

    public static ImageSource Image => image ??= BitmapFrame.Create(new Uri("pack://application:,,,/pelvanex.ico"));

    /// The icon drawn at a size, as an element to place.
    public static FrameworkElement Small(double size) => new Image
    {
        Source = Image, Width = size, Height = size, Stretch = Stretch.Uniform, SnapsToDevicePixels = true,
    };
}
