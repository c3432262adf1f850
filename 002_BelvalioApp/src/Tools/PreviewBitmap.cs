/*
 * Builds frozen WPF bitmaps for previews, either from a file path, optionally scaled to a decode
 * width, or from JPEG bytes held in memory. Both paths use OnLoad caching, so the pixels are read
 * at EndInit and no file or stream stays open. Freezing the result lets it be shared across
 * threads.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Belvalio.App.Tools;

internal static class PreviewBitmap
{
    public static BitmapImage FromJpeg(byte[] jpeg)
    {
        // Disposing the stream on return is fine because FromStream reads all pixels during
        // EndInit.
        using var stream = new MemoryStream(jpeg, writable: false);
        return FromStream(stream);
    }

    public static BitmapImage FromFile(string path, int decodeWidth = 280)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        image.CacheOption = BitmapCacheOption.OnLoad;
        // IgnoreImageCache decodes the file anew, so a preview rewritten at the same address shows
        // its new picture.
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
        // A decodeWidth of 0 or less decodes at full size; a positive width makes WPF scale the
        // height to keep the aspect ratio.
        if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static BitmapImage FromStream(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
