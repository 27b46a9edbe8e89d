using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// A stable release announced by the update feed. The setup is trusted only if its size and
/// SHA-256 match, and the record itself stops being usable once it expires.
/// </summary>
internal sealed record WindowsUpdateRelease(Version Version, string FileName, Uri DownloadUrl, string Sha256, long Size, DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// Three parts, as the About view shows the installed version: 1.4 reads "1.4.0".
    /// </summary>
    public string DisplayVersion => $"{Version.Major}.{Version.Minor}.{Math.Max(0, Version.Build)}";

    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresUtc;

    /// <summary>
    /// Missing parts count as 0, so 1.4 and 1.4.0.0 are the same version.
    /// </summary>
    public bool IsNewerThan(Version installed) => Normalize(Version) > Normalize(installed);

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}

/// <summary>
/// Checks the stable update feed and downloads the setup it names. Nothing runs without an
/// explicit call. The feed is a small JSON document:
/// {"stable": {"version", "file", "url", "sha256", "size", "expires"}}; "stable" null or absent
/// means no stable release. "url" may be relative to the feed and must stay on the feed's scheme
/// and host. QUABENOR_UPDATE_FEED replaces the feed address (for a local stand-in).
/// </summary>
internal static class WindowsUpdateService
{
    private const string DefaultFeed = "https://quabenor.example/releases/stable.json";
    private const int MaximumFeedBytes = 64 * 1024;
    private const long MaximumSetupBytes = 1L << 30;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    internal static Uri FeedUri =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("QUABENOR_UPDATE_FEED"), UriKind.Absolute, out var custom)
            ? custom : new Uri(DefaultFeed);

    /// <summary>
    /// A value of the application's AssemblyMetadata attributes, or null.
    /// </summary>
    internal static string? DistributionMetadata(string key) =>
        typeof(WindowsUpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    /// <summary>
    /// A site-stable build run from its installation, not from a portable folder.
    /// </summary>
    internal static bool IsInstalledStable =>
        DistributionMetadata("QuabenorDistributionChannel") == "site-stable" && !File.Exists(StorageRootService.PortableMarkerPath);

    internal static async Task<WindowsUpdateRelease?> CheckAsync(CancellationToken cancellation)
    {
        var feed = FeedUri;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await Http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await body.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaximumFeedBytes)
                throw new InvalidDataException("Update feed too large.");
            buffer.Write(chunk, 0, read);
        }
        return ParseFeed(buffer.ToArray(), feed);
    }

    /// <summary>
    /// Throws InvalidDataException for a field that is missing or out of bounds, FormatException
    /// for an unreadable version or hash, and JsonException for text that is not JSON.
    /// </summary>
    internal static WindowsUpdateRelease? ParseFeed(byte[] json, Uri feed)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Update feed is not an object.");
        if (!document.RootElement.TryGetProperty("stable", out var stable) || stable.ValueKind == JsonValueKind.Null)
            return null;
        var version = Version.Parse(Text(stable, "version"));
        var file = Text(stable, "file");
        if (file != Path.GetFileName(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.Length > 128)
            throw new InvalidDataException("Unsafe setup file name.");
        if (!Uri.TryCreate(feed, Text(stable, "url"), out var url) || url.Scheme != feed.Scheme ||
            !string.Equals(url.Host, feed.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Setup address outside the update site.");
        var sha = Text(stable, "sha256");
        if (Convert.FromHexString(sha).Length != SHA256.HashSizeInBytes)
            throw new InvalidDataException("Invalid setup hash.");
        if (!stable.TryGetProperty("size", out var sizeValue) || !sizeValue.TryGetInt64(out var size) ||
            size <= 0 || size > MaximumSetupBytes)
            throw new InvalidDataException("Invalid setup size.");
        if (!stable.TryGetProperty("expires", out var expiresValue) || !expiresValue.TryGetDateTimeOffset(out var expires))
            throw new InvalidDataException("Missing expiry.");
        return new WindowsUpdateRelease(version, file, url, sha.ToLowerInvariant(), size, expires.ToUniversalTime());
    }

    /// <summary>
    /// Writes the setup to a new file at destination, reporting whole percents. A size or hash
    /// that differs from the release deletes the file and throws InvalidDataException.
    /// </summary>
    internal static async Task DownloadAsync(WindowsUpdateRelease release, string destination, IProgress<int>? progress,
        CancellationToken cancellation)
    {
        if (release.IsExpired)
            throw new InvalidDataException("Update record expired.");
        try
        {
            using var response = await Http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } announced && announced != release.Size)
                throw new InvalidDataException("Setup size differs from the update record.");
            await using var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long total = 0;
                var reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > release.Size)
                        throw new InvalidDataException("Setup larger than the update record.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    var percent = (int)(total * 100 / release.Size);
                    if (percent != reported)
                        progress?.Report(reported = percent);
                }
                if (total != release.Size)
                    throw new InvalidDataException("Setup shorter than the update record.");
            }
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), release.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException("Setup hash differs from the update record.");
        }
        catch
        {
            try { File.Delete(destination); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text : throw new InvalidDataException($"Missing \"{name}\".");
}

/// <summary>
/// Checks a downloaded setup again just before it is opened: same size and SHA-256 as the
/// release, read from the caller's open stream so the file cannot change in between.
/// </summary>
internal static class WindowsSetupTrust
{
    internal static bool Verify(Stream setup, WindowsUpdateRelease release)
    {
        if (setup.Length != release.Size)
            return false;
        setup.Position = 0;
        var hash = Convert.ToHexStringLower(SHA256.HashData(setup));
        return string.Equals(hash, release.Sha256, StringComparison.Ordinal);
    }
}
