/*
 * Builds the elements that name what a background task works on (type, identity, label, optional
 * detail) and turns them into French display strings. The factory methods remember each identified
 * element's cleaned name in a shared, size-capped dictionary. Display and Resolved then show that
 * remembered name for any element with the same type and identity. Fallback maps a bare kind
 * string to a system element, and Stage and ForWork add a detail only when none is set. Clean
 * filters every name, reducing paths to file names and dropping URLs, GUIDs and long hex tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

/// <summary>
/// Type and Identity together form the lookup key for remembered names; Display appends Detail
/// after " — ".
/// </summary>
internal sealed record BackgroundTaskElement(string Type, string Identity, string Label, string Detail = "")
{
    /// <summary>
    /// Non-destructive copy; the original element keeps its own detail.
    /// </summary>
    internal BackgroundTaskElement WithDetail(string detail) => this with { Detail = detail };
}

internal static class BackgroundTaskElementResolver
{
    /// <summary>
    /// Keyed by (Type, Identity), so the same id under two element types stays separate; shared by
    /// every caller of the factories.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Type, string Identity), string> Names = new();
    /// <summary>
    /// Stores the label only when the element has an identity and the raw name survives Clean, so
    /// placeholders such as "Acteur" are never remembered. At 8192 entries it first drops 1024 keys
    /// in enumeration order, which is not an age order; the element is returned unchanged either
    /// way.
    /// </summary>
    private static BackgroundTaskElement Named(BackgroundTaskElement target, string? name)
    { if (target.Identity.Length > 0 && Clean(name) is not null) { if (Names.Count>=8192) foreach(var key in Names.Keys.Take(1024)) Names.TryRemove(key,out _); Names[(target.Type,target.Identity)]=target.Label; } return target; }
    internal static BackgroundTaskElement System(string identity, string label) => new("system", identity, label, "");
    internal static BackgroundTaskElement AllLibraries => new("libraries", "all", "Toutes les médiathèques");
    internal static BackgroundTaskElement Health => System("health", "Centre de santé");
    internal static BackgroundTaskElement Library(string identity, string? name) => Named(new("library", identity, Clean(name) ?? "Médiathèque"), name);
    /// <summary>
    /// The id is formatted with the invariant culture so the identity key does not change with the
    /// locale.
    /// </summary>
    internal static BackgroundTaskElement Person(int id, string? name, string detail = "") => Named(new("person", id.ToString(CultureInfo.InvariantCulture), Clean(name) ?? "Acteur", detail), name);
    internal static BackgroundTaskElement Playlist(string id, string? name) => Named(new("playlist", id, Clean(name) ?? "Playlist"), name);
    internal static BackgroundTaskElement Media(string id, string? title, string? path = null, int? season = null, int? episode = null, string? episodeTitle = null)
    {
        // Falls back from the title to the file name taken from the path, then to "Média"; only
        // the title reaches Named below, so a label taken from a path is not remembered.
        var label = Clean(title) ?? Clean(path) ?? "Média";
        // A null season compares false, so nothing is appended; a negative season also skips the
        // suffix but still makes the type "season".
        if (season >= 0)
        {
            // Example: title "Dark", season 1, episode 3, episode title "Origine" gives "Dark —
            // S01E03 — Origine"; season 2 with no episode gives "Dark — Saison 2". Each part is
            // skipped if the label already contains it, ignoring case.
            var code = episode >= 0 ? $"S{season:00}E{episode:00}" : $"Saison {season}";
            if (!label.Contains(code, StringComparison.OrdinalIgnoreCase)) label += " — " + code;
            if (episode >= 0 && Clean(episodeTitle) is { } episodeName && !label.Contains(episodeName, StringComparison.OrdinalIgnoreCase))
                label += " — " + episodeName;
        }
        // The type depends on whether episode or season was supplied at all, not on their sign, so
        // episode -1 still yields "episode".
        return Named(new(episode is not null ? "episode" : season is not null ? "season" : "media", id, label), title);
    }
    /// <summary>
    /// Arms are tested top to bottom and the first match wins: "tmdb.image-download" hits the
    /// artwork arm before the broader "tmdb." arm, and "person.thumbnail" counts as thumbnails, not
    /// actors. Matching is case-sensitive except for "lecture" and "statistique"; anything
    /// unmatched becomes the "fuse" system element.
    /// </summary>
    internal static BackgroundTaskElement Fallback(string kind) => kind switch
    {
        _ when kind.StartsWith("health.", StringComparison.Ordinal) => Health,
        _ when kind.Contains("thumbnail", StringComparison.Ordinal) => System("thumbnails", "Miniatures"),
        _ when kind.Contains("actor", StringComparison.Ordinal) || kind.StartsWith("person.", StringComparison.Ordinal) => System("actors", "Cache acteurs"),
        _ when kind.StartsWith("artwork.", StringComparison.Ordinal) || kind == "tmdb.image-download" => System("artwork", "Cache d’illustrations"),
        _ when kind.StartsWith("sql.", StringComparison.Ordinal) => System("database", "Base de données"),
        _ when kind.StartsWith("search.", StringComparison.Ordinal) => System("search", "Index de recherche"),
        _ when kind.StartsWith("diagnostic.", StringComparison.Ordinal) => System("diagnostics", "Diagnostic Quabenor"),
        _ when kind == "dialog.folder-size" => System("folders", "Dossiers des médias"),
        _ when kind.StartsWith("movie.version.", StringComparison.Ordinal) => System("versions", "Versions des médias"),
        _ when kind.StartsWith("storage.", StringComparison.Ordinal) => System("storage", "Gestion du stockage"),
        _ when kind.StartsWith("cache.", StringComparison.Ordinal) => System("cache", "Cache"),
        _ when kind.StartsWith("backup.", StringComparison.Ordinal) => System("backup", "Sauvegardes Quabenor"),
        _ when kind.StartsWith("player.", StringComparison.Ordinal) || kind.Contains("lecture", StringComparison.OrdinalIgnoreCase) => System("player", "Lecteur média"),
        _ when kind.StartsWith("home.", StringComparison.Ordinal) => System("home", "Accueil"),
        _ when kind.StartsWith("settings.", StringComparison.Ordinal) || kind.StartsWith("Préférences", StringComparison.Ordinal) => System("settings", "Paramètres Quabenor"),
        _ when kind.StartsWith("smart-playlist.", StringComparison.Ordinal) => System("playlists", "Playlists intelligentes"),
        _ when kind.Contains("statistique", StringComparison.OrdinalIgnoreCase) => System("statistics", "Statistiques locales"),
        _ when kind.StartsWith("tmdb.", StringComparison.Ordinal) || kind.StartsWith("library.", StringComparison.Ordinal) || kind == "watcher" => AllLibraries,
        _ when kind.StartsWith("catalog.", StringComparison.Ordinal) || kind.StartsWith("worker.", StringComparison.Ordinal) || kind.StartsWith("local-", StringComparison.Ordinal) || kind.StartsWith("duplicate.", StringComparison.Ordinal) || kind.StartsWith("rename.", StringComparison.Ordinal) || kind == "main-window" => System("catalog", "Catalogue Quabenor"),
        _ => System("fuse", "Tâche système Quabenor")
    };
    /// <summary>
    /// Name precedence is a remembered name for the element's type and identity, then its cleaned
    /// label, then the kind's fallback label. Only when no element was given does a cleaned item,
    /// in technical mode, override all of these.
    /// </summary>
    internal static string Display(string kind, BackgroundTaskElement? element, string? item = null)
    {
        var resolvedElement = element ?? Fallback(kind);
        var name = Names.TryGetValue((resolvedElement.Type, resolvedElement.Identity), out var remembered) ? remembered : Clean(resolvedElement.Label) ?? Fallback(kind).Label;
        if (element is null && Clean(item, technical: true) is { } fallbackName) name = fallbackName;
        var detail = Clean(resolvedElement.Detail);
        // The detail is appended once: a name already ending in " — " plus the detail (ignoring
        // case), such as "Dark — Acteurs", is left as is.
        return detail is null || name.EndsWith(" — " + detail, StringComparison.OrdinalIgnoreCase) ? name : name + " — " + detail;
    }
    /// <summary>
    /// Unknown field names ending in "Thumbnails" become "Miniatures"; any other unknown name
    /// becomes "Données locales".
    /// </summary>
    internal static string Field(string field) => field switch
    {
        "Portrait" or "PortraitOriginal" or "PortraitReference" => "Portrait", "PortraitThumbnails" => "Miniatures du portrait", "Synopsis" => "Synopsis", "Biography" => "Biographie", "KnownFor" or "Filmography" => "Filmographie", "Poster" or "PosterOriginal" or "SeasonPoster" => "Affiche", "Backdrop" or "BackdropOriginal" => "Fond", "EpisodeStill" or "EpisodeStillOriginal" => "Image", "EpisodeTitle" or "Title" => "Titre", "Metadata" => "Métadonnées", "Cast" => "Distribution", "Profile" => "Fiche acteur", _ => field.EndsWith("Thumbnails", StringComparison.Ordinal) ? "Miniatures" : "Données locales"
    };
    internal static BackgroundTaskElement? Stage(BackgroundTaskElement? element, string kind, string stage)
    {
        var target = element ?? Fallback(kind);
        // Keywords are checked in the order actor, episode, thumbnail, then image or poster, so a
        // stage mentioning both actors and images gets "Acteurs".
        var detail = stage.Contains("acteur", StringComparison.OrdinalIgnoreCase) ? "Acteurs"
            : stage.Contains("épisode", StringComparison.OrdinalIgnoreCase) ? "Épisodes"
            : stage.Contains("miniature", StringComparison.OrdinalIgnoreCase) ? "Miniatures"
            : stage.Contains("image", StringComparison.OrdinalIgnoreCase) || stage.Contains("affiche", StringComparison.OrdinalIgnoreCase) ? "Illustrations"
            : "";
        // An existing detail is never replaced.
        return detail.Length > 0 && target.Detail.Length <= 0 ? target with { Detail = detail } : target;
    }
    internal static BackgroundTaskElement? ForWork(string kind, BackgroundTaskElement? inherited)
    {
        // An element that already has a detail, or none at all, is passed through untouched.
        if (inherited is null || inherited.Detail.Length > 0) return inherited;
        // "Acteurs" is skipped for a person and "Épisodes" for an episode or season, since the
        // element already is that thing; image downloads give "Portrait" for a person and
        // "Illustrations" otherwise.
        var detail = kind.Contains("thumbnail", StringComparison.Ordinal) ? "Miniatures"
            : kind.Contains("actor", StringComparison.Ordinal) && inherited.Type != "person" ? "Acteurs"
            : kind.Contains("episode", StringComparison.Ordinal) && inherited.Type is not ("episode" or "season") ? "Épisodes"
            : kind == "tmdb.image-download" ? (inherited.Type == "person" ? "Portrait" : "Illustrations")
            : "";
        // A detail equal to the label is not added, avoiding "Miniatures — Miniatures".
        return detail.Length > 0 && inherited.Label != detail ? inherited.WithDetail(detail) : inherited;
    }
    internal static BackgroundTaskElement? FromArguments(string[] arguments)
    {
        // Returns the argument after the first occurrence of the option, or null when the option
        // is absent or last.
        string? Option(string option) { var i = Array.IndexOf(arguments, option); return i >= 0 && i + 1 < arguments.Length ? arguments[i + 1] : null; }
        var name = Option("--task-element-name");
        // An explicit name wins: the type defaults to "library", the identity to the sync key or
        // empty. This element skips Named, so its name is not remembered.
        if (name is not null) return new(Option("--task-element-type") ?? "library", Option("--task-element-id") ?? Option("--sync-key") ?? "", name);
        // Take(2) is enough to tell one distinct file (case-insensitive) from several; only a
        // single file yields a media element, with the path as identity and label source.
        var files = arguments.Select((value, index) => (value, index)).Where(pair => pair.value == "--file" && pair.index + 1 < arguments.Length).Select(pair => arguments[pair.index + 1]).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return files.Length == 1 ? Media(files[0], null, files[0]) : null;
    }
    /// <summary>
    /// Replaces the label with the display name. For a given element the detail is cleared before
    /// Display so it is not folded into the label, while the returned copy keeps its Detail field.
    /// </summary>
    internal static BackgroundTaskElement? Resolved(string kind, BackgroundTaskElement? element, string? item = null)
    { var resolved = element ?? Fallback(kind); var label = element is null ? Display(kind, null, item) : Display(kind, resolved with { Detail = "" }); return resolved with { Label = label }; }
    private static string? Clean(string? value, bool technical = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var result = value.Trim();
        // Dash placeholders, "Inconnu" and URLs count as having no name.
        if (result is "—" or "Inconnu" || result.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || result.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        // Rooted paths, backslashes, or a slash plus a 2–5 character extension mark a path,
        // reduced to its last segment without extension, e.g. "C:\Films\Dark.S01.mkv" becomes
        // "Dark.S01".
        if (Path.IsPathRooted(result) || result.Contains('\\') || (result.Contains('/') && Regex.IsMatch(result, @"\.[a-zA-Z0-9]{2,5}\z", RegexOptions.CultureInvariant)))
        {
            result = result.Replace('\\', '/').TrimEnd('/');
            result = result[(result.LastIndexOf('/') + 1)..];
            if (Path.HasExtension(result)) result = Path.GetFileNameWithoutExtension(result);
        }
        // Rejects empty results, GUIDs, and any run of 16 or more hex digits bounded by start, "-"
        // or "_" on the left and "-", "_", "." or end on the right. Technical mode also rejects
        // plain numbers and "person:", "media:", "tmdb:", "task:" or "request:" ids. Line breaks
        // become spaces.
        return result.Length == 0 || Guid.TryParse(result, out _) || Regex.IsMatch(result, @"(?:\A|[-_])[a-fA-F0-9]{16,}(?:[-_.]|\z)", RegexOptions.CultureInvariant) || (technical && Regex.IsMatch(result, @"\A(?:\d+|(?:person|media|tmdb|task|request):.*)\z", RegexOptions.CultureInvariant)) ? null : result.Replace('\r', ' ').Replace('\n', ' ');
    }
}
