using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>Player artwork for the phone: at most the given width, as JPEG.</summary>
    private static byte[]? EncodeMobileArtwork(string path, int width) =>
        MobilePhotoImage.NormalizedJpeg(path, width);

    /// <summary>
    /// Local artwork re-encoded for the phone: the first frame, scaled down (never up) to the
    /// width, orientation and metadata dropped, JPEG quality 85. Null when the file is missing,
    /// larger than 40 MB or not a readable image.
    /// </summary>
    private static class MobilePhotoImage
    {
        internal static byte[]? NormalizedJpeg(string path, int maxWidth)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.Length is 0 or > 40L * 1024 * 1024) return null;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                BitmapSource frame = decoder.Frames[0];
                if (frame.PixelWidth > maxWidth)
                {
                    var scale = (double)maxWidth / frame.PixelWidth;
                    frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                }
                if (frame.Format != PixelFormats.Bgr24 && frame.Format != PixelFormats.Bgr32)
                    frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using var output = new MemoryStream();
                encoder.Save(output);
                return output.ToArray();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException or InvalidOperationException or FormatException
                or System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }
    }
}
