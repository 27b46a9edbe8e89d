/*
 * Cleans episode titles taken from metadata and builds display labels. NormalizeName strips an
 * "Episode N –" prefix only when N equals the given episode number, and rejects bare placeholders.
 * ResolveName tries SecondaryText first and then DisplayTitle, while Format joins the formatted
 * number with the cleaned name.
 */
using System.Text.RegularExpressions;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal static class EpisodeTitleResolver
{
    internal static string? NormalizeName(string? value, int episodeNumber)
    {
        var name = value?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return null;

        // With episodeNumber 3, "Episode 3 – The Fall" becomes "The Fall", but "Episode 4 – The
        // Fall" returns null; the separator may be an en dash, an em dash or a hyphen.
        var prefixed = Regex.Match(name, @"^(?:Épisode|Episode)\s+(\d+)\s*[–—-]\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (prefixed.Success)
        {
            if (!int.TryParse(prefixed.Groups[1].Value, out var number) || number != episodeNumber) return null;
            name = prefixed.Groups[2].Value.Trim();
        }

        // Reject placeholder titles: a bare episode label, a year, or a trailing SxxExx marker.
        var explicitSeasonAndEpisode = Regex.IsMatch(
            name,
            @"(?:^|\s|[–—-])S\d{1,3}E\d{1,4}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var placeholder = Regex.IsMatch(
            name,
            @"^(?:(?:Épisode|Episode)\s*\d+|(?:19|20)\d{2}|S\d{1,3}E\d{1,4})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return !placeholder && !explicitSeasonAndEpisode ? name : null;
    }

    internal static string? ResolveName(TmdbMediaMetadata? metadata, int episodeNumber)
    {
        var name = NormalizeName(metadata?.SecondaryText, episodeNumber);
        // DisplayTitle is used only when MediaType is "episode", compared case-insensitively.
        if (name is null && metadata is not null && string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase))
        {
            name = NormalizeName(metadata.DisplayTitle, episodeNumber);
        }

        return name;
    }

    internal static string Format(int episodeNumber, string? name, string episodeFormat)
    {
        // Episode 0 is passed as the string "00"; any other number stays an int.
        var episodePrefix = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            episodeFormat,
            episodeNumber == 0 ? "00" : episodeNumber);
        var normalized = NormalizeName(name, episodeNumber);
        // A null, empty or placeholder name leaves only the prefix.
        return normalized is null ? episodePrefix : $"{episodePrefix} – {normalized}";
    }

    internal static object NumberLabel(int episodeNumber)
        => episodeNumber == 0 ? "00" : episodeNumber;

    /// <summary>
    /// "Show – S01E02" becomes "Show"; a null title yields an empty string.
    /// </summary>
    internal static string SeriesTitle(string displayTitle)
        => Regex.Replace(
               displayTitle ?? string.Empty,
               @"\s*[–—-]\s*S\d{1,3}E\d{1,4}$",
               string.Empty,
               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
           .Trim();
}
