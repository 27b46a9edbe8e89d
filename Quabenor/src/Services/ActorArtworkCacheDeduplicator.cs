using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

/// <summary>
/// Finds portraits cached more than once for one actor. The image cache names a portrait
/// "person-{id}-{16 hex of its TMDB path}-{size}{extension}" (older files lack the hex part), so a
/// changed TMDB path leaves a second file for the same person and size. Only byte-identical files
/// of one person and one size count as a real duplicate; nothing is deleted here.
/// </summary>
internal static partial class ActorArtworkCacheDeduplicator
{
    [GeneratedRegex(@"^person-(\d+)(?:-[0-9A-Fa-f]{16})?-([^-.]+)\.[^.]+$", RegexOptions.CultureInvariant)]
    private static partial Regex PortraitName();

    private static (int PersonId, string Size)? Parse(string path)
    {
        var match = PortraitName().Match(Path.GetFileName(path.Trim()));
        return match.Success && int.TryParse(match.Groups[1].ValueSpan, out var id) && id > 0
            ? (id, match.Groups[2].Value.ToLowerInvariant()) : null;
    }

    /// <summary>
    /// True when there are at least two paths and all name the same person and the same size. A
    /// stored finding whose files no longer read that way is out of date.
    /// </summary>
    internal static bool SameLogicalVariant(IReadOnlyList<string> paths) =>
        paths.Count > 1 && paths.Select(Parse).Distinct().Count() == 1 && Parse(paths[0]) is not null;

    /// <summary>
    /// Groups the cached portraits of the given people (all people when null) by person and size,
    /// then by length and SHA-256; each set of two or more identical files is one duplicate, its
    /// paths sorted. An unreadable file is left out of the comparison.
    /// </summary>
    internal static IReadOnlyList<ActorArtworkDuplicate> FindConfirmedDuplicates(string directory,
        CancellationToken token, IReadOnlySet<int>? people = null, Action? yieldToPlayback = null)
    {
        if (!Directory.Exists(directory)) return [];
        var duplicates = new List<ActorArtworkDuplicate>();
        var portraits = Directory.EnumerateFiles(directory, "person-*")
            .Select(path => (Path: path, Name: Parse(path)))
            .Where(item => item.Name is { } name && (people is null || people.Contains(name.PersonId)))
            .GroupBy(item => item.Name!.Value);
        foreach (var variant in portraits.Where(group => group.Count() > 1))
        {
            foreach (var sameLength in variant.GroupBy(item => Length(item.Path)).Where(group => group.Key > 0 && group.Count() > 1))
            {
                var byHash = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var (path, _) in sameLength)
                {
                    token.ThrowIfCancellationRequested();
                    yieldToPlayback?.Invoke();
                    if (Hash(path) is not { } hash) continue;
                    if (!byHash.TryGetValue(hash, out var paths)) byHash[hash] = paths = [];
                    paths.Add(path);
                }
                duplicates.AddRange(byHash.Values.Where(paths => paths.Count > 1).Select(paths =>
                    new ActorArtworkDuplicate(variant.Key.PersonId.ToString(), paths.Order(StringComparer.OrdinalIgnoreCase).ToArray())));
            }
        }
        return duplicates;
    }

    private static long Length(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }

    private static string? Hash(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
