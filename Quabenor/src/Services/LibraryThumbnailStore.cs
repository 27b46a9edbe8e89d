/*
 * Keeps a disk cache of JPEG thumbnails resized from local poster, episode still, backdrop and
 * cast profile images. BuildPath names each variant from the source's full path, last write time
 * and width, so a variant's presence is a single file check. EnsureThumbnail draws a missing
 * variant through a temporary file and the cache quota service. PrepareMetadata and
 * PrepareImageVariants fill the cache, CountPreparedVariants and GetExistingThumbnailPath read it,
 * and TrimToMaximumSize deletes the oldest files once it grows past its cap. Which widths get
 * prepared depends on the kind of image and on the current cache profile.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using FusePlayer.Models;

namespace FusePlayer.Services;

public static class LibraryThumbnailStore
{
    /// <summary>
    /// Default cap of 2 GiB; TrimToMaximumSize lowers it to the profile's configured limit when
    /// that one is smaller.
    /// </summary>
    public const long MaximumCacheBytes = 2147483648L;
    /// <summary>
    /// Each width set is ascending: SelectWidth takes the first width at or above a request, and
    /// index 0 is the only size used when the profile asks for a single size.
    /// </summary>
    private static readonly int[] PosterWidths = [256, 512, 1024];
    private static readonly int[] ProfileWidths = [256, 512];
    private static readonly int[] BackdropWidths = [640, 1280];

    public static string DirectoryPath => QuabenorStoragePaths.ThumbnailsDirectory;

    public static string? GetExistingThumbnailPath(string sourcePath, int requestedWidth)
    {
        // A missing source yields null without building any cache name, since BuildPath depends on
        // the source's write time.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        int width = SelectWidth(requestedWidth, PosterWidths);
        string candidate = BuildPath(sourcePath, width);
        if (File.Exists(candidate)) return candidate;
        // Any poster width is then accepted, nearest first: for a request of 300 the order is 256,
        // 512, 1024, so 512 is checked twice. Backdrop widths are tried after that, then null.
        foreach (int fallback in PosterWidths.OrderBy(width => Math.Abs(width - requestedWidth)))
        {
            candidate = BuildPath(sourcePath, fallback);
            if (File.Exists(candidate)) return candidate;
        }
        foreach (int fallback in BackdropWidths.OrderBy(width => Math.Abs(width - requestedWidth)))
        {
            candidate = BuildPath(sourcePath, fallback);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Counts which variants of a kind exist (only index 0 when multiple is false) and returns the
    /// first absent or rejected path so a caller can check it later.
    /// </summary>
    internal static PreparedVariants CountPreparedVariants(
        string sourcePath,
        string kind,
        bool multiple,
        Func<string, bool>? isValid = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return new(0, 0, sourcePath);
        int[] widths = kind switch
        {
            "backdrop" when !multiple => [BackdropWidths[0]],
            "backdrop" => BackdropWidths,
            "person" when !multiple => [ProfileWidths[0]],
            "person" => ProfileWidths,
            _ when !multiple => [PosterWidths[0]],
            _ => PosterWidths
        };
        int available = 0;
        string? verificationPath = null;
        foreach (int width in widths)
        {
            string candidate = BuildPath(sourcePath, width);
            try
            {
                // Without a validator, a non-empty file counts; a missing file makes
                // FileInfo.Length throw FileNotFoundException, an IOException, so it ends up in
                // the catch and is recorded as the verification path.
                if (isValid?.Invoke(candidate) ?? new FileInfo(candidate).Length > 0)
                    available++;
                else
                    verificationPath ??= candidate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                verificationPath ??= candidate;
            }
        }

        return new(available, widths.Length, verificationPath);
    }

	    public static void PrepareMetadata(
	        IEnumerable<TmdbMediaMetadata> metadata,
	        IProgress<string>? progress = null,
	        CancellationToken cancellationToken = default,
	        bool includeProfiles = true,
	        bool forceRefresh = false)
    {
	        CachePolicy policy = CacheProfileService.Current;
	        // Widths come from the cache profile, not from the caller.
	        int[] posterWidths = policy.PrepareMultipleThumbnailSizes ? PosterWidths : [PosterWidths[0]];
	        int[] profileWidths = policy.PrepareMultipleThumbnailSizes ? ProfileWidths : [ProfileWidths[0]];
	        int[] backdropWidths = policy.PrepareMultipleThumbnailSizes ? BackdropWidths : [BackdropWidths[0]];
	        TmdbMediaMetadata[] values = metadata.Where(item => item is not null).ToArray();
	        List<(string path, int[] widths)> requests = [];
	        // Paths are deduplicated case-insensitively and the first collection wins, so a file
	        // used as both poster and backdrop is drawn only at poster widths.
	        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
	        // The first report has no counts because the number of variants is not known until
	        // collection ends.
	        BackgroundTaskScheduler.Shared.ReportCurrentWork("Calcul du volume…", null, null, "éléments", DirectoryPath);
	        void Collect(string? path, int[] widths)
	        {
	            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellationToken);
	            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
	            string full = path;
	            if (seen.Add(full)) requests.Add((full, widths));
	        }
	        foreach (TmdbMediaMetadata item in values)
	            Collect(item.PosterLocalPath, posterWidths);
	        foreach (TmdbMediaMetadata item in values)
	            Collect(item.EpisodeStillLocalPath, posterWidths);
	        foreach (TmdbMediaMetadata item in values)
	            Collect(item.BackdropLocalPath, backdropWidths);
	        if (includeProfiles)
	        {
	            foreach (TmdbMediaMetadata item in values)
	            {
	                foreach (TmdbCastMemberMetadata member in item.Cast ?? [])
	                    Collect(member.ProfileLocalPath, profileWidths);
	            }
	        }
	        // The directory must exist before EnsureThumbnail writes its temporary files there.
	        Directory.CreateDirectory(DirectoryPath);
	        long completed = 0;
	        // The total counts variants, not sources: with multiple sizes, three posters and one
	        // backdrop give 3 × 3 + 2 = 11.
	        long total = requests.Sum(request => (long)request.widths.Length);
	        BackgroundTaskScheduler.Shared.ReportCurrentWork("Préparation des miniatures", 0, total, "variantes", "");
	        foreach ((string path, int[] widths) in requests)
	        {
	            cancellationToken.ThrowIfCancellationRequested();
	            progress?.Report(Path.GetFileName(path));
	            foreach (int width in widths)
	            {
	                cancellationToken.ThrowIfCancellationRequested();
	                BackgroundTaskScheduler.Shared.YieldToPlayback(cancellationToken);
	                BackgroundTaskScheduler.Shared.ReportCurrentWork("Préparation des miniatures", completed, total, "variantes", path);
	                // A forced refresh drops the existing copy so that it is drawn again.
	                if (forceRefresh) TryDelete(BuildPath(path, width));
	                // Without forceRefresh an existing variant is kept unchecked, because
	                // validateExisting is left false here.
	                EnsureThumbnail(path, width);
	                // Progress is reported before and after each variant, so the path being drawn
	                // is visible while it is in progress.
	                BackgroundTaskScheduler.Shared.ReportCurrentWork("Préparation des miniatures", ++completed, total, "variantes", path);
	            }
	        }
	    }

    public static void TrimToMaximumSize(long maximumBytes = MaximumCacheBytes)
    {
        CachePolicy policy = CacheProfileService.Current;
        // A profile that protects owned media data turns trimming off entirely.
        if (policy.ProtectOwnedMediaData) return;
        if (policy.MaxCacheBytes is long configured)
            maximumBytes = Math.Min(maximumBytes, configured);
        if (!Directory.Exists(DirectoryPath) || maximumBytes <= 0) return;
        try
        {
            // Only .jpg files are counted and deleted, oldest write time first; leftover .tmp
            // files are never counted or removed.
            FileInfo[] files = new DirectoryInfo(DirectoryPath).EnumerateFiles("*.jpg")
                .OrderBy(file => file.LastWriteTimeUtc)
                .ToArray();
            long total = files.Sum(file => file.Length);
            // Trimming goes down to 90% of the cap: with 2 GiB, files are deleted until the total
            // is at most 1,932,735,283 bytes.
            long target = (long)(maximumBytes * 0.9);
            foreach (FileInfo file in files)
            {
                if (total <= target) break;
                long size = file.Length;
                TryDelete(file.FullName);
                file.Refresh();
                // Bytes are subtracted only when the file is really gone, so a failed delete keeps
                // its size counted and the loop moves on to the next oldest file.
                if (!file.Exists) total -= size;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static int SelectWidth(int requestedWidth, IReadOnlyList<int> widths)
    {
        // Picks the smallest width that fits: with poster widths, 300 gives 512, 2000 gives the
        // largest, 1024, and 0 or less is treated as 1 and gives 256.
        requestedWidth = Math.Max(1, requestedWidth);
        foreach (int width in widths)
        {
            if (width >= requestedWidth) return width;
        }
        return widths[^1];
    }

    /// <summary>
    /// Decodes the whole file and reports false on a zero-sized image or on any of the listed load
    /// errors.
    /// </summary>
    internal static bool IsImageReadable(string path)
    {
        try
        {
            using Image image = Image.FromFile(path);
            return image.Width > 0 && image.Height > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or ExternalException or OutOfMemoryException)
        {
            return false;
        }
    }

    internal static void PrepareImageVariants(
        string sourcePath,
        string kind,
        CancellationToken cancellationToken,
        Func<string, bool>? isValid = null)
    {
        // All widths of the kind are drawn whatever the profile says;
        // EnsureInModernCacheWithResult then counts only those the profile asks for.
        int[] widths = kind switch
        {
            "person" => ProfileWidths,
            "backdrop" => BackdropWidths,
            _ => PosterWidths
        };
        Directory.CreateDirectory(DirectoryPath);
        foreach (int width in widths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Existing variants are reopened and replaced when they cannot be decoded or the
            // validator rejects them.
            EnsureThumbnail(sourcePath, width, validateExisting: true, isValid);
        }
    }

    private static void EnsureThumbnail(
        string sourcePath,
        int width,
        bool validateExisting = false,
        Func<string, bool>? isValid = null)
    {
        string destinationPath = BuildPath(sourcePath, width);
        if (File.Exists(destinationPath))
        {
            if (!validateExisting) return;
            try
            {
                using Image existing = Image.FromFile(destinationPath);
                if (existing.Width > 0 && existing.Height > 0 && (isValid?.Invoke(destinationPath) ?? true))
                    return;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or ExternalException or OutOfMemoryException) { }
            // Reached when the existing file is unreadable, has zero size or was rejected; it is
            // removed before being drawn again.
            TryDelete(destinationPath);
        }
        // A unique temporary name per call means the final path only ever receives a fully written
        // file, through the move below.
        string temporaryPath = destinationPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            using Image original = Image.FromFile(sourcePath, useEmbeddedColorManagement: true);
            if (original.Width <= 0 || original.Height <= 0) return;
            // Height keeps the aspect ratio: a 1000 × 1500 source at width 256 gives round(1500 ×
            // 0.256) = 384, never less than 1.
            int height = Math.Max(1, (int)Math.Round(original.Height * (width / (double)original.Width)));
            using Bitmap output = new(width, height, PixelFormat.Format24bppRgb);
            output.SetResolution(96f, 96f);
            using Graphics graphics = Graphics.FromImage(output);
            graphics.Clear(Color.Black);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(original, 0, 0, width, height);
            ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(encoder => encoder.FormatID == ImageFormat.Jpeg.Guid);
            using EncoderParameters parameters = new(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
            output.Save(temporaryPath, encoder, parameters);
            long size = new FileInfo(temporaryPath).Length;
            // The quota is checked after encoding because only then is the size known; if it
            // refuses, no variant is stored.
            if (!CacheQuotaService.CanWrite(size, false))
            {
                TryDelete(temporaryPath);
                return;
            }
            // The write is recorded with the quota service only after the move succeeds.
            File.Move(temporaryPath, destinationPath, overwrite: true);
            CacheQuotaService.RecordWrite(size);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or ExternalException or OutOfMemoryException)
        {
            // On any failure the temporary file is removed, and the destination stays absent, as
            // before the call.
            TryDelete(temporaryPath);
        }
    }

    private static string BuildPath(string sourcePath, int width)
    {
        string full = Path.GetFullPath(sourcePath);
        long modified;
        try { modified = File.GetLastWriteTimeUtc(full).Ticks; }
        catch { modified = 0; }
        // The upper-cased full path matches the case-insensitive path handling elsewhere, and the
        // write time in the key means an edited source gets new names, while its old variants stay
        // until trimmed.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{full.ToUpperInvariant()}|{modified}|{width}")));
        return Path.Combine(DirectoryPath, $"{key}-{width}.jpg");
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored; TrimToMaximumSize checks whether the file is gone afterwards.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Prepares the thumbnails of a local image at the sizes the cache profile asks, and tells
    /// whether every one of them is now in the cache.
    /// </summary>
    internal static (bool Prepared, int Available, int Expected) EnsureInModernCacheWithResult(
        string sourcePath, string kind, CancellationToken cancellationToken)
    {
        // A missing source reports nothing expected, so Prepared is false.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return (false, 0, 0);
        bool multiple = CacheProfileService.Current.PrepareMultipleThumbnailSizes;
        PrepareImageVariants(sourcePath, kind, cancellationToken);
        // Counting follows the profile, so a single-size profile expects one variant even though
        // every width was just drawn.
        var (available, expected, _) = CountPreparedVariants(sourcePath, kind, multiple);
        return (expected > 0 && available == expected, available, expected);
    }
}

/// <summary>
/// The prepared variants of one source. Its callers name the counts in two ways: Available,
/// Prepared or Ready for the variants present, Expected or Total for those wanted, and
/// VerificationPath or ProbablePath for the first one missing.
/// </summary>
internal readonly record struct PreparedVariants(int Available, int Expected, string? VerificationPath)
{
    public int Prepared => Available;
    public int Ready => Available;
    public int Total => Expected;
    public string? ProbablePath => VerificationPath;
}
