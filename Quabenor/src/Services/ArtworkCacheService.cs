using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FusePlayer.Services;

/// <summary>
/// Artwork files decoded for display, kept in memory by path and decode width so a card, a gallery
/// thumbnail or a poster shown again is not decoded again. The least recently used images go
/// first once the cache holds its capacity. Images are frozen, so any thread may read them.
/// </summary>
internal sealed class ArtworkCacheService
{
    private const int Capacity = 600;

    private readonly object _gate = new();
    private readonly Dictionary<(string Path, int Width), LinkedListNode<((string Path, int Width) Key, BitmapImage Image)>> _entries = new();
    private readonly LinkedList<((string Path, int Width) Key, BitmapImage Image)> _recent = new();

    internal static ArtworkCacheService Shared { get; } = new();

    internal bool TryGet(string path, int decodePixelWidth, out BitmapImage image)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(Key(path, decodePixelWidth), out var node))
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                image = node.Value.Image;
                return true;
            }
        }
        image = null!;
        return false;
    }

    /// <summary>
    /// The image of path, else that of the fallback; false when neither is in the cache.
    /// </summary>
    internal bool TryGetWithFallback(string path, string? fallbackPath, int decodePixelWidth, out BitmapImage image)
        => TryGet(path, decodePixelWidth, out image)
           || !string.IsNullOrWhiteSpace(fallbackPath) && TryGet(fallbackPath, decodePixelWidth, out image);

    /// <summary>
    /// The cached image, or the file decoded now and kept; null when the file cannot be decoded.
    /// </summary>
    internal BitmapImage LoadCached(string path, int decodePixelWidth)
    {
        if (TryGet(path, decodePixelWidth, out var image)) return image;
        image = DecodeImage(path, decodePixelWidth);
        if (image is not null) Store(path, decodePixelWidth, image);
        return image;
    }

    /// <summary>
    /// As LoadCached, decoding on the scheduler's image slots at the given priority.
    /// </summary>
    internal async Task<BitmapImage?> LoadThumbnailAsync(string path, int decodePixelWidth, BackgroundWorkPriority priority, CancellationToken cancellationToken)
    {
        if (TryGet(path, decodePixelWidth, out var cached)) return cached;
        var image = await BackgroundTaskScheduler.Shared.Schedule(
            "artwork.decode", priority, BackgroundResource.Image,
            _ => DecodeImage(path, decodePixelWidth), cancellationToken: cancellationToken).ConfigureAwait(false);
        if (image is not null) Store(path, decodePixelWidth, image);
        return image;
    }

    /// <summary>
    /// The image of path, else that of the fallback, decoded off the calling thread; null when
    /// neither decodes or cancelled() turns true. An image turned upright from its EXIF
    /// orientation is not cached, so the plain entry of the same file stays as it is.
    /// </summary>
    internal async Task<BitmapImage?> LoadAsync(string path, string? fallbackPath, int decodePixelWidth, bool normalizeExifOrientation, Func<bool> cancelled)
    {
        if (!normalizeExifOrientation && TryGetWithFallback(path, fallbackPath, decodePixelWidth, out var cached)) return cached;
        foreach (var candidate in new[] { path, fallbackPath })
        {
            if (cancelled()) return null;
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var image = await Task.Run(() => normalizeExifOrientation
                ? DecodeUpright(candidate, decodePixelWidth)
                : DecodeImage(candidate, decodePixelWidth)).ConfigureAwait(false);
            if (image is null) continue;
            if (cancelled()) return null;
            if (!normalizeExifOrientation) Store(candidate, decodePixelWidth, image);
            return image;
        }
        return null;
    }

    /// <summary>
    /// DecodeImage, then turned by the EXIF orientation tag (2-8: mirrored and/or rotated) and
    /// re-encoded as PNG so the result is still a frozen BitmapImage.
    /// </summary>
    private static BitmapImage? DecodeUpright(string path, int decodePixelWidth)
    {
        var image = DecodeImage(path, decodePixelWidth);
        if (image is null) return null;
        ushort orientation;
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            orientation = (frame.Metadata as BitmapMetadata)?.GetQuery("/app1/ifd/{ushort=274}") is ushort value ? value : (ushort)1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                                          or ArgumentException or InvalidOperationException)
        {
            return image;
        }
        if (orientation is < 2 or > 8) return image;
        var transform = new TransformGroup();
        if (orientation is 2 or 4 or 5 or 7) transform.Children.Add(new ScaleTransform(-1, 1));
        double angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0) transform.Children.Add(new RotateTransform(angle));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(image, transform)));
        var buffer = new MemoryStream();
        encoder.Save(buffer);
        buffer.Position = 0;
        var upright = new BitmapImage();
        upright.BeginInit();
        upright.CacheOption = BitmapCacheOption.OnLoad;
        upright.StreamSource = buffer;
        upright.EndInit();
        upright.Freeze();
        return upright;
    }

    /// <summary>
    /// Decodes the requested images into the cache ahead of display, in order, on the
    /// scheduler's image slots at Warm priority; stops as soon as shouldStop() turns true.
    /// </summary>
    internal async Task WarmupAsync(IReadOnlyList<(string Path, int Width)> requests, Func<bool> shouldStop)
    {
        foreach (var (path, width) in requests)
        {
            if (shouldStop()) return;
            if (TryGet(path, width, out _)) continue;
            var image = await BackgroundTaskScheduler.Shared.Schedule(
                "artwork.warmup", BackgroundWorkPriority.Warm, BackgroundResource.Image,
                _ => DecodeImage(path, width)).ConfigureAwait(false);
            if (image is not null) Store(path, width, image);
        }
    }

    /// <summary>
    /// Forgets every width of path, after the file changed; true when something was cached.
    /// </summary>
    internal bool Invalidate(string path)
    {
        lock (_gate)
        {
            var keys = _entries.Keys.Where(key => string.Equals(key.Path, Normalize(path), StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var key in keys)
            {
                _recent.Remove(_entries[key]);
                _entries.Remove(key);
            }
            return keys.Length > 0;
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _recent.Clear();
        }
    }

    /// <summary>
    /// The file decoded at the given width (0 keeps its own size) and frozen; null when it is
    /// missing, unreadable or not an image.
    /// </summary>
    internal static BitmapImage? DecodeImage(string path, int decodePixelWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (decodePixelWidth > 0) image.DecodePixelWidth = decodePixelWidth;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                                          or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private void Store(string path, int decodePixelWidth, BitmapImage image)
    {
        var key = Key(path, decodePixelWidth);
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing)) _recent.Remove(existing);
            _entries[key] = _recent.AddFirst((key, image));
            while (_entries.Count > Capacity && _recent.Last is { } oldest)
            {
                _recent.RemoveLast();
                _entries.Remove(oldest.Value.Key);
            }
        }
    }

    private static (string Path, int Width) Key(string path, int decodePixelWidth) => (Normalize(path), decodePixelWidth);

    private static string Normalize(string path) => path.ToUpperInvariant();
}
