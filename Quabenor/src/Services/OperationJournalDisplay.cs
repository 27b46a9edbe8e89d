/*
 * Turns the operation journal's stored type codes and French descriptions into text in the user's
 * language. Type maps each known code to a localization key and returns unknown codes unchanged.
 * Description branches on the entry type and tries fixed French patterns, or a regular expression,
 * on the stored text; on a match it fills a localized template with the extracted name or count.
 * WatchState entries go through WatchDescription. TryCount and TryBetween do the prefix and suffix
 * matching, and any entry that matches no pattern is shown with its original text.
 */
namespace FusePlayer.Services;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>Présente le journal technique en langue utilisateur.</summary>
internal static class OperationJournalDisplay
{
    /// <summary>
    /// Each known code maps to the key ending in the same word, so a new journal type needs both a
    /// case here and a matching resource key, or it shows as its raw code.
    /// </summary>
    internal static string Type(string type) => type switch
    {
        "FileRename" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.FileRename"),
        "PlaylistCreate" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.PlaylistCreate"),
        "PlaylistDelete" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.PlaylistDelete"),
        "PlaylistEdit" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.PlaylistEdit"),
        "LibraryDelete" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.LibraryDelete"),
        "AutomaticRepair" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.AutomaticRepair"),
        "WatchState" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.WatchState"),
        "TmdbAssociation" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.TmdbAssociation"),
        "MediaEdit" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.MediaEdit"),
        "MediaUserState" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.MediaUserState"),
        "HealthPlaylistPathRepair" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.HealthPlaylistPathRepair"),
        "SqlIndexRepair" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.SqlIndexRepair"),
        "PlaylistAssociation" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.PlaylistAssociation"),
        "Undo" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.Undo"),
        "MovieVersionGroup" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.MovieVersionGroup"),
        "MovieVersionDetach" => LocalizationService.GetKey("Settings.Diagnostics.Journal.Type.MovieVersionDetach"),
        _ => type
    };

    /// <summary>
    /// Each case tries its patterns in order and returns on the first match; a break means no
    /// pattern fitted, and control reaches the final return, which shows the stored French text
    /// unchanged.
    /// </summary>
    internal static string Description(QuabenorJournalEntry entry)
    {
        string value = entry.Description;
        switch (entry.Type)
        {
            case "FileRename":
                // For example, "Renommage de 3 élément(s)" yields "3", which is parsed to 3 and
                // formatted; "Renommage de trois élément(s)" fails the parse and falls back to the
                // raw text.
                if (TryCount(value, "Renommage de ", " élément(s)", out int count))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.Renamed", count);
                }
                break;
            case "PlaylistCreate":
                if (TryBetween(value, "Playlist « ", " » créée", out string playlist))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.PlaylistCreated", playlist);
                }
                break;
            case "PlaylistEdit":
                if (TryBetween(value, "Playlist « ", " » modifiée", out playlist))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.PlaylistEdited", playlist);
                }
                break;
            case "PlaylistDelete":
                if (TryBetween(value, "Playlist « ", " » supprimée", out playlist))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.PlaylistDeleted", playlist);
                }
                // The single-name form is tried first; an empty prefix here means the whole text
                // before the suffix must be digits, as in "12 playlists supprimées" giving 12.
                if (TryCount(value, "", " playlists supprimées", out int deletedPlaylists))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.PlaylistsDeleted", deletedPlaylists);
                }
                break;
            case "LibraryDelete":
                if (TryBetween(
                    value,
                    "Médiathèque « ",
                    " » retirée de Quabenor",
                    out string removedLibrary))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.LibraryRemoved", removedLibrary);
                }
                break;
            case "AutomaticRepair":
                if (TryBetween(
                    value,
                    "Réparation automatique de « ",
                    " »",
                    out string repairedLibrary))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.LibraryRepaired", repairedLibrary);
                }
                break;
            case "TmdbAssociation":
                // An empty suffix makes TryBetween take everything after the prefix; because
                // TryBetween needs the source to be longer than the prefix, the extracted title is
                // never empty.
                if (TryBetween(value, "Association TMDB modifiée : ", "", out string tmdbTitle))
                {
                    return LocalizationService.FormatKey("Settings.Diagnostics.Journal.Description.TmdbChanged", tmdbTitle);
                }
                break;
            case "MediaEdit":
                if (TryBetween(value, "Image modifiée : ", "", out string artworkTitle))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.ArtworkChanged",
                        artworkTitle);
                }
                if (TryBetween(value, "Fiche modifiée : ", "", out string mediaEditedTitle))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.MediaEdited",
                        mediaEditedTitle);
                }
                break;
            case "MediaUserState":
                if (TryBetween(value, "Watchlist : ", "", out string watchlistTitle))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.WatchlistChanged",
                        watchlistTitle);
                }
                if (TryBetween(value, "Hidden : ", "", out string hiddenTitle))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.HiddenChanged",
                        hiddenTitle);
                }
                break;
            case "WatchState":
                // This case always returns, because WatchDescription does its own fallback to the
                // raw text.
                return WatchDescription(value);
            case "HealthPlaylistPathRepair":
                if (TryBetween(value, "Chemin de playlist réparé : ", "", out string repairedPlaylist))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.PlaylistPathRepaired",
                        repairedPlaylist);
                }
                break;
            case "SqlIndexRepair":
                if (TryBetween(value, "Index SQLite reconstruit : ", "", out string repairedIndex))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.IndexRebuilt",
                        repairedIndex);
                }
                break;
            case "PlaylistAssociation":
                // The count form is tried before the regex so that a bulk summary is not read as a
                // single playlist link.
                if (TryCount(value, "", " playlists associées à une médiathèque", out int linkedPlaylists))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.PlaylistsLinked",
                        linkedPlaylists);
                }
                // The lazy playlist group stops at the first " » associée à ", so "Playlist « Jazz
                // » associée à Musique" gives playlist "Jazz" and library "Musique"; the library
                // group may be empty.
                Match playlistLink = Regex.Match(
                    value,
                    @"^Playlist « (?<playlist>.+?) » associée à (?<library>.*)$",
                    RegexOptions.CultureInvariant);
                // If the rest still contains the separator, the split between playlist and library
                // is ambiguous, so the entry falls back to the raw text rather than risk cutting a
                // name in the wrong place.
                if (playlistLink.Success &&
                    !playlistLink.Groups["library"].Value.Contains(" » associée à ", StringComparison.Ordinal))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.PlaylistLinked",
                        playlistLink.Groups["playlist"].Value,
                        playlistLink.Groups["library"].Value);
                }
                break;
            case "MovieVersionDetach":
                if (TryBetween(value, "Détacher ", "", out string detachedVersion))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.VersionDetached",
                        detachedVersion);
                }
                break;
            case "MovieVersionGroup":
                // The count group allows digits only and the title group takes the rest, so
                // "Regrouper 2 versions de Alien" gives 2 and "Alien".
                Match versionGroup = Regex.Match(
                    value,
                    @"^Regrouper (?<count>[0-9]+) versions de (?<title>.+)$",
                    RegexOptions.CultureInvariant);
                // The parse can still fail on a digit string too large for an int, and such an
                // entry is shown unchanged.
                if (versionGroup.Success &&
                    int.TryParse(
                        versionGroup.Groups["count"].Value,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out int versionCount))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.VersionsGrouped",
                        versionCount,
                        versionGroup.Groups["title"].Value);
                }
                break;
            case "Undo":
                // The text after "Annuler : " is inserted as it stands and is not passed through
                // Type.
                if (TryBetween(value, "Annuler : ", "", out string undoneType))
                {
                    return LocalizationService.FormatKey(
                        "Settings.Diagnostics.Journal.Description.UndoApplied",
                        undoneType);
                }
                break;
        }
        return value;
    }

    /// <summary>
    /// The exact mobile message is checked first, then the plural counts, then the single-title
    /// forms; when the text before a plural suffix is not all digits, the count step fails and the
    /// later patterns still get a try.
    /// </summary>
    private static string WatchDescription(string description)
    {
        if (description == "État de visionnement modifié depuis Quabenor Mobile")
        {
            return LocalizationService.GetKey(
                "Settings.Diagnostics.Journal.Description.MobileWatchState");
        }
        if (TryCount(description, "", " médias marqués vus", out int watched))
        {
            return LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.MarkedWatchedCount",
                watched);
        }
        if (TryCount(description, "", " médias marqués non vus", out int unwatched))
        {
            return LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.MarkedUnwatchedCount",
                unwatched);
        }
        if (TryBetween(description, "", " marqué vu", out string oneWatched))
        {
            return LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.MarkedWatched",
                oneWatched);
        }
        if (TryBetween(description, "", " marqué non vu", out string oneUnwatched))
        {
            return LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.MarkedUnwatched",
                oneUnwatched);
        }
        return description;
    }

    /// <summary>
    /// count is set before the call because a failed TryBetween short-circuits the parse, and an
    /// out parameter must be assigned on every path.
    /// </summary>
    private static bool TryCount(string source, string prefix, string suffix, out int count)
    {
        count = 0;
        // NumberStyles.None accepts only digits, with no sign, spaces or group separators, so "-1"
        // and "1 000" are rejected, and so is any value too large for an int.
        return TryBetween(source, prefix, suffix, out string value) &&
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out count);
    }

    private static bool TryBetween(
        string source,
        string prefix,
        string suffix,
        out string value)
    {
        // The out value is set to empty first so that it is assigned on the failure path.
        value = "";
        // Requiring the source to be strictly longer than prefix plus suffix keeps the two from
        // overlapping and makes the extracted value at least one character; a source equal to
        // "Annuler : " alone is rejected.
        if (source.Length <= prefix.Length + suffix.Length ||
            !source.StartsWith(prefix, StringComparison.Ordinal) ||
            !source.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }
        // The range removes the prefix and the suffix; when the suffix is empty, ^0 is the end of
        // the string, so everything after the prefix is kept.
        value = source[prefix.Length..^suffix.Length];
        return true;
    }
}
