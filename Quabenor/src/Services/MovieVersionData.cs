/*
 * Records describe the alternate files of one movie work, each carrying its path, size, duration
 * and a JSON blob of technical details parsed only when a label is built. The display label
 * combines the label, edition or file name with resolution, HDR, availability and duration. The
 * work record picks a version by trying the LastVersionId match, then the DefaultVersionId match,
 * then any file present on disk. The index holds work data keyed by work id and by path, both
 * compared case-insensitively.
 */
using System.Text.Json;
namespace FusePlayer.Services;
internal sealed record MovieVersionData(
    string VersionId,
    string WorkId,
    string MediaId,
    string Path,
    string Label,
    string Edition,
    long FileSize,
    long DurationMilliseconds,
    string TechnicalJson,
    int Ordinal)
{
    /// <summary>
    /// Evaluated on every access, so Preferred and DisplayLabel each query the file system at call
    /// time.
    /// </summary>
    public bool IsAvailable => System.IO.File.Exists(Path);
    public string DisplayLabel
    {
        get
        {
            MovieVersionTechnicalData? technical = null;
            // Malformed JSON leaves technical null, which drops the resolution part instead of
            // failing the label.
            try
            {
                technical = System.Text.Json.JsonSerializer.Deserialize<MovieVersionTechnicalData>(TechnicalJson);
            }
            catch (JsonException)
            {
            }

            var score = !string.IsNullOrWhiteSpace(Label) ? Label
                : !string.IsNullOrWhiteSpace(Edition) ? Edition : System.IO.Path.GetFileNameWithoutExtension(Path);
            // Edition is appended only when Label lacks it, so Label "Director's Cut" with Edition
            // "director's cut" stays unchanged.
            if (!string.IsNullOrWhiteSpace(Label) && !string.IsNullOrWhiteSpace(Edition)
                && !Label.Contains(Edition, StringComparison.OrdinalIgnoreCase)) score += $" — {Edition}";
            // Height 1440 yields "1080p"; below 720 gives "", yet HDR can still add " HDR",
            // trimmed when appended.
            var resolution = technical?.Height >= 2160 ? "4K"
                : technical?.Height >= 1080 ? "1080p"
                : technical?.Height >= 720 ? "720p" : "";
            if (technical?.DolbyVision == true) resolution += " Dolby Vision";
            else if (technical?.Hdr == true) resolution += " HDR";
            if (!string.IsNullOrWhiteSpace(resolution) && !score.Contains(resolution, StringComparison.OrdinalIgnoreCase))
                score += $" — {resolution.Trim()}";
            if (!IsAvailable) score += " — Indisponible";
            if (DurationMilliseconds <= 0) return score;
            var duration = TimeSpan.FromMilliseconds(DurationMilliseconds);
            // Hours are total, not wrapped at a day: 5,430,000 ms gives "1 h 30".
            return $"{score} — {(int)duration.TotalHours} h {duration.Minutes:00}";
        }
    }
}

internal sealed record MovieVersionTechnicalData(
    int Width,
    int Height,
    string VideoCodec,
    bool Hdr,
    bool DolbyVision,
    IReadOnlyList<string> AudioLanguages,
    IReadOnlyList<string> SubtitleLanguages,
    IReadOnlyList<string> AudioCodecs,
    long DurationMilliseconds);

internal sealed record MovieWorkData(
    string WorkId,
    string CanonicalMediaId,
    string DefaultVersionId,
    string LastVersionId,
    IReadOnlyList<MovieVersionData> Versions)
{
    public MovieVersionData? Preferred => Versions.FirstOrDefault(version => version.VersionId == LastVersionId && version.IsAvailable)
        ?? Versions.FirstOrDefault(version => version.VersionId == DefaultVersionId && version.IsAvailable)
        ?? Versions.FirstOrDefault(version => version.IsAvailable);
    /// <summary>
    /// Ignores availability, falling back to the first version even when its file is missing.
    /// </summary>
    public MovieVersionData? Canonical => Versions.FirstOrDefault(version => version.VersionId == CanonicalMediaId)
        ?? Versions.FirstOrDefault();
}

internal sealed class MovieVersionIndex
{
    internal Dictionary<string, MovieWorkData> ByWork { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, MovieWorkData> ByPath { get; } = new(StringComparer.OrdinalIgnoreCase);
}
