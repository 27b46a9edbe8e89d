/*
 * Composes a circular logo from three packaged PNG masks, which are loaded together once, on first
 * use, and frozen. Create paints a black disc sized to the letter mask's pixel dimensions and
 * draws the letter inset to its middle 70%. Clipped to the arrow mask's shape, it then fills that
 * same inset with black and overlays the light mask tinted with the caller's brush. ArrowMask
 * shows the arrow mask alone at the same inset on a transparent canvas, and Rasterize turns such
 * an image into a square bitmap frame.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FusePlayer.Services;

/// <summary>
/// Loads the packaged Fuse letter, arrow, and light masks and composes the logo.
/// The accent paint is supplied by the caller.
/// </summary>
public static class FuseLogoArtwork
{
    /// <summary>
    /// Reading this property forces the shared masks to load if nothing has used them yet.
    /// </summary>
    public static System.Windows.Media.ImageSource ArrowMask => PositionedArrow.Value;

    /// <summary>
    /// All three masks load in one step, so a missing or unreadable asset throws from the first
    /// Value access.
    /// </summary>
    private static readonly Lazy<(
        BitmapSource Letter,
        BitmapSource Arrow,
        BitmapSource ArrowLight
    )> Masks = new(() =>
        (
            LoadMask("FuseLetter.png"),
            LoadMask("FuseArrowMask.png"),
            LoadMask("FuseArrowLight.png")
        )
    );

    /// <summary>
    /// The caller's brush becomes the accent that tints the light layer inside the arrow shape.
    /// </summary>
    public static System.Windows.Media.DrawingImage Create(
        System.Windows.Media.Brush arrow
    ) => Create(Masks.Value.Letter, Masks.Value.Arrow, Masks.Value.ArrowLight, arrow);

    internal static System.Windows.Media.DrawingImage Create(
        BitmapSource letter,
        BitmapSource arrow,
        BitmapSource light,
        System.Windows.Media.Brush accent
    )
    {
        // Fills area with paint and keeps only the pixels where the stretched mask has alpha; the
        // mask fills the group's content bounds, which is exactly area.
        static System.Windows.Media.DrawingGroup Layer(
            BitmapSource mask,
            System.Windows.Media.Brush paint,
            Rect area
        )
        {
            var layer = new System.Windows.Media.DrawingGroup
            {
                OpacityMask = new System.Windows.Media.ImageBrush(mask)
                {
                    Stretch = System.Windows.Media.Stretch.Fill,
                },
            };
            layer.Children.Add(
                new System.Windows.Media.GeometryDrawing(
                    paint,
                    null,
                    new System.Windows.Media.RectangleGeometry(area)
                )
            );
            return layer;
        }

        // The letter mask's pixel size sets the canvas, so a 512×512 letter gives a 512-wide disc
        // and a symbol rectangle of (76.8, 76.8, 358.4, 358.4).
        var bounds = new Rect(0, 0, letter.PixelWidth, letter.PixelHeight);
        var symbol = SymbolBounds(bounds);
        var root = new System.Windows.Media.DrawingGroup();
        // The disc is added first so that it sits behind every later layer.
        root.Children.Add(
            new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.Black,
                null,
                new System.Windows.Media.EllipseGeometry(bounds)
            )
        );
        root.Children.Add(new System.Windows.Media.ImageDrawing(letter, symbol));
        // The arrow mask clips both children, so the black fill and the tinted light show only in
        // the arrow's shape, with the light drawn over the black.
        var placement = new System.Windows.Media.DrawingGroup
        {
            OpacityMask = new System.Windows.Media.ImageBrush(arrow)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
            },
        };
        placement.Children.Add(
            new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.Black,
                null,
                new System.Windows.Media.RectangleGeometry(symbol)
            )
        );
        placement.Children.Add(Layer(light, accent, symbol));
        root.Children.Add(placement);
        return new System.Windows.Media.DrawingImage(root);
    }

    /// <summary>
    /// Keeps a 15% margin on each side and a 70% size, so 200×100 bounds give (30, 15, 140, 70).
    /// </summary>
    private static System.Windows.Rect SymbolBounds(System.Windows.Rect bounds) =>
        new(
            bounds.Width * 0.15,
            bounds.Height * 0.15,
            bounds.Width * 0.7,
            bounds.Height * 0.7
        );

    /// <summary>
    /// The transparent rectangle holds the image extent at the full bounds, so the 15% margin
    /// around the arrow survives when the image is scaled. Freezing lets the cached image be shared
    /// across threads.
    /// </summary>
    private static readonly Lazy<DrawingImage> PositionedArrow = new(() =>
    {
        var source = Masks.Value.Arrow;
        var bounds = new Rect(0, 0, source.PixelWidth, source.PixelHeight);
        var root = new DrawingGroup();
        root.Children.Add(
            new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(bounds))
        );
        root.Children.Add(new ImageDrawing(source, SymbolBounds(bounds)));
        var image = new DrawingImage(root);
        image.Freeze();
        return image;
    });

    /// <summary>
    /// With OnLoad the pixels are read during EndInit, and freezing lets the one bitmap be reused
    /// from any thread.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource LoadMask(string name)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(
            "pack://application:,,,/Quabenor;component/Assets/Branding/" + name
        );
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Stretches the source into a size×size square at 96 DPI, so pixel and device-independent
    /// units match and a non-square source is distorted.
    /// </summary>
    internal static BitmapFrame Rasterize(ImageSource source, int size)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawImage(source, new Rect(0, 0, size, size));
        var bitmap = new RenderTargetBitmap(
            size,
            size,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32
        );
        bitmap.Render(visual);
        bitmap.Freeze();
        var frame = BitmapFrame.Create(bitmap);
        frame.Freeze();
        return frame;
    }
}
