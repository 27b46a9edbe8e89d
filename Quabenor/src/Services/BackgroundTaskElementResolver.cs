/*
 * Turns catalog entities, task kind strings and command-line arguments into labelled
 * BackgroundTaskElement values (type, identity, label, optional detail) that name background work.
 * The entity factories clean the human name and record the resulting label in a shared, bounded
 * cache keyed by (type, identity). Display and Resolved prefer that cached label over an element's
 * own label. When no element is supplied, Fallback maps the kind string to a fixed system
 * category. Stage and ForWork add a detail suffix only when none is set yet. Clean strips paths,
 * URLs, hashes and placeholder strings from every label before it is shown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
namespace FusePlayer.Services;

internal static class BackgroundTaskElementResolver
{
    /// <summary>
    /// Process-wide label cache shared by all threads; a later label for the same (type, identity)
    /// overwrites the earlier one.
    /// </summary>
    static readonly ConcurrentDictionary<(string Type, string Identity), string> Names = new();
    /// <summary>
    /// Caches the already-cleaned target.Label, not the raw name, and only when the identity is
    /// non-empty and the raw name survives Clean; placeholder names such as "Inconnu" are never
    /// cached.
    /// </summary>
    static BackgroundTaskElement Named(BackgroundTaskElement target, string name)
    {
        if (target.Identity.Length > 0 && Clean(name) is not null)
        {
            // Once 8192 entries exist, up to 1024 keys are dropped in whatever order enumeration
            // yields them before the new entry is added.
            if (Names.Count >= 8192) foreach (var old in Names.Keys.Take(1024)) Names.TryRemove(old, out _);
            Names[(target.Type, target.Identity)] = target.Label;
        }
        return target;
    }
    internal static BackgroundTaskElement System(string identity, string label) =>
        new("system", identity, label);
    internal static BackgroundTaskElement AllLibraries => new("libraries", "all", "Toutes les médiathèques");
    internal static BackgroundTaskElement Health => System("health", "Centre de santé");

    internal static BackgroundTaskElement Library(string identity, string name) =>
        Named(new("library", identity, Clean(name) ?? "Médiathèque"), name);
    internal static BackgroundTaskElement Person(int id, string name, string detail = "") =>
        Named(new("person", id.ToString(CultureInfo.InvariantCulture), Clean(name) ?? "Acteur", detail), name);
    internal static BackgroundTaskElement Playlist(string id, string name) =>
        Named(new("playlist", id, Clean(name) ?? "Playlist"), name);
    internal static BackgroundTaskElement Media(string id, string? title,
        string? path = null, int? season = null, int? episode = null,
        string? episodeTitle = null)
    {
        // A title is preferred over a path; a path reduces to its basename without extension, e.g.
        // "C:\Films\Movie.mkv" gives "Movie".
        var fallback = Clean(title) ?? Clean(path) ?? "Média";
        // Example: title "Show", season 1, episode 2, episodeTitle "Pilot" gives "Show — S01E02 —
        // Pilot"; without an episode it gives "Show — Saison 1". Negative numbers skip the
        // locator.
        if (season is >= 0)
        {
            var locator = episode is >= 0 ? $"S{season:00}E{episode:00}"
                : $"Saison {season}";
            if (!fallback.Contains(locator, StringComparison.OrdinalIgnoreCase))
                fallback += " — " + locator;
            if (episode is >= 0 && Clean(episodeTitle) is { } name
                && !fallback.Contains(name, StringComparison.OrdinalIgnoreCase))
                fallback += " — " + name;
        }
        // The type follows nullness, not sign, so a negative season still yields "season", and an
        // episode without a season yields "episode".
        var type = episode is not null ? "episode"
            : season is not null ? "season" : "media";
        // Caching depends on the title alone, so an item named only by its path is not added to
        // the cache.
        return Named(new(type, id, fallback), title);
    }
    /// <summary>
    /// The checks run in order and the first match wins. For example, "health.thumbnail" maps to
    /// Health, "tmdb.image-download" maps to artwork before the tmdb rule is reached, and
    /// "library.thumbnail" maps to thumbnails.
    /// </summary>
    internal static BackgroundTaskElement Fallback(string kind)
    {
        if (kind.StartsWith("health.", StringComparison.Ordinal)) return Health;
        if (kind.Contains("thumbnail", StringComparison.Ordinal))
            return System("thumbnails", "Miniatures");
        if (kind.Contains("actor", StringComparison.Ordinal)
            || kind.StartsWith("person.", StringComparison.Ordinal))
            return System("actors", "Cache acteurs");
        if (kind.StartsWith("artwork.", StringComparison.Ordinal)
            || kind == "tmdb.image-download") return System("artwork", "Cache d’illustrations");
        if (kind.StartsWith("sql.", StringComparison.Ordinal))
            return System("database", "Base de données");
        if (kind.StartsWith("search.", StringComparison.Ordinal))
            return System("search", "Index de recherche");
        if (kind.StartsWith("diagnostic.", StringComparison.Ordinal))
            return System("diagnostics", "Diagnostic Quabenor");
        if (kind == "dialog.folder-size") return System("folders", "Dossiers des médias");
        if (kind.StartsWith("movie.version.", StringComparison.Ordinal))
            return System("versions", "Versions des médias");
        if (kind.StartsWith("storage.", StringComparison.Ordinal))
            return System("storage", "Gestion du stockage");
        if (kind.StartsWith("cache.", StringComparison.Ordinal))
            return System("cache", "Cache");
        if (kind.StartsWith("backup.", StringComparison.Ordinal))
            return System("backup", "Sauvegardes Quabenor");
        if (kind.StartsWith("player.", StringComparison.Ordinal)
            || kind.Contains("lecture", StringComparison.OrdinalIgnoreCase))
            return System("player", "Lecteur média");
        if (kind.StartsWith("home.", StringComparison.Ordinal))
            return System("home", "Accueil");
        if (kind.StartsWith("settings.", StringComparison.Ordinal)
            || kind.StartsWith("Préférences", StringComparison.Ordinal))
            return System("settings", "Paramètres Quabenor");
        if (kind.StartsWith("smart-playlist.", StringComparison.Ordinal))
            return System("playlists", "Playlists intelligentes");
        if (kind.Contains("statistique", StringComparison.OrdinalIgnoreCase))
            return System("statistics", "Statistiques locales");
        if (kind.StartsWith("tmdb.", StringComparison.Ordinal)
            || kind.StartsWith("library.", StringComparison.Ordinal)
            || kind == "watcher") return AllLibraries;
        if (kind.StartsWith("catalog.", StringComparison.Ordinal)
            || kind.StartsWith("worker.", StringComparison.Ordinal)
            || kind.StartsWith("local-", StringComparison.Ordinal)
            || kind.StartsWith("duplicate.", StringComparison.Ordinal)
            || kind.StartsWith("rename.", StringComparison.Ordinal)
            || kind == "main-window") return System("catalog", "Catalogue Quabenor");
        return System("fuse", "Tâche système Quabenor");
    }
    internal static string Display(
        string kind, BackgroundTaskElement? element, string? item = null)
    {
        // The cache lookup uses the fallback's key when no element is given, so a system
        // category's label can also be overridden by a cached entry.
        var target = element ?? Fallback(kind);
        var name = Names.GetValueOrDefault((target.Type, target.Identity))
            ?? Clean(target.Label) ?? Fallback(kind).Label;
        // Passing an explicit target from a task must never inherit the window's
        // retained title. Only unscoped legacy calls may use the fallback item.
        if (element is null && Clean(item, true) is { } value) name = value;
        // The detail is appended once; a name already ending in " — detail" is left unchanged.
        return Clean(target.Detail) is { } detail
            && !name.EndsWith(" — " + detail, StringComparison.OrdinalIgnoreCase)
            ? name + " — " + detail : name;
    }
    /// <summary>
    /// Maps field names to French labels. Any other name ending in "Thumbnails" becomes
    /// "Miniatures", and unknown fields become "Données locales".
    /// </summary>
    internal static string Field(string field) => field switch
    {
        "Portrait" or "PortraitOriginal" or "PortraitReference" => "Portrait",
        "PortraitThumbnails" => "Miniatures du portrait",
        "Synopsis" => "Synopsis", "Biography" => "Biographie",
        "KnownFor" or "Filmography" => "Filmographie",
        "Poster" or "PosterOriginal" or "SeasonPoster" => "Affiche",
        "Backdrop" or "BackdropOriginal" => "Fond",
        "EpisodeStill" or "EpisodeStillOriginal" => "Image",
        "EpisodeTitle" or "Title" => "Titre",
        "Metadata" => "Métadonnées",
        "Cast" => "Distribution",
        "Profile" => "Fiche acteur",
        _ when field.EndsWith("Thumbnails", StringComparison.Ordinal) => "Miniatures",
        _ => "Données locales"
    };
    internal static BackgroundTaskElement Stage(
        BackgroundTaskElement? element, string kind, string stage)
    {
        var inherited = element ?? Fallback(kind);
        // Keywords are tested in order, so "miniature" wins over "image"; e.g. stage
        // "Téléchargement des affiches" yields "Illustrations".
        var detail = stage.Contains("acteur", StringComparison.OrdinalIgnoreCase)
            ? "Acteurs"
            : stage.Contains("épisode", StringComparison.OrdinalIgnoreCase)
            ? "Épisodes"
            : stage.Contains("miniature", StringComparison.OrdinalIgnoreCase)
            ? "Miniatures"
            : stage.Contains("image", StringComparison.OrdinalIgnoreCase)
              || stage.Contains("affiche", StringComparison.OrdinalIgnoreCase)
            ? "Illustrations" : "";
        // An existing detail is never replaced.
        return detail.Length > 0 && inherited.Detail.Length <= 0
            ? inherited.WithDetail(detail) : inherited;
    }
    internal static BackgroundTaskElement? ForWork(
        string kind, BackgroundTaskElement? inherited)
    {
        // Null, or an element that already has a detail, passes through unchanged.
        if (inherited is null || inherited.Detail.Length > 0) return inherited;
        // Skips details that would repeat the element itself: actor work on a person, or episode
        // work on an episode or season. Image downloads become "Portrait" for a person and
        // "Illustrations" otherwise.
        var detail = kind.Contains("thumbnail", StringComparison.Ordinal)
            ? "Miniatures"
            : kind.Contains("actor", StringComparison.Ordinal)
              && inherited.Type != "person" ? "Acteurs"
            : kind.Contains("episode", StringComparison.Ordinal)
              && inherited.Type is not "episode" and not "season" ? "Épisodes"
            : kind == "tmdb.image-download"
            ? inherited.Type == "person" ? "Portrait" : "Illustrations"
            : "";
        // A detail equal to the label is not added, so "Miniatures" never becomes "Miniatures —
        // Miniatures".
        return detail.Length > 0 && inherited.Label != detail
            ? inherited.WithDetail(detail) : inherited;
    }
    internal static BackgroundTaskElement? FromArguments(string[] arguments)
    {
        static string? Option(string[] values, string option)
        {
            // Only the first occurrence of an option is read; an option given as the last argument
            // yields null.
            var index = Array.IndexOf(values, option);
            return index >= 0 && index + 1 < values.Length
                ? values[index + 1] : null;
        }
        // An explicit name is used as-is, without Clean. The type defaults to "library", and the
        // identity falls back to --sync-key and then to the empty string, which keeps Named from
        // caching it.
        if (Option(arguments, "--task-element-name") is { } explicitName)
            return new(Option(arguments, "--task-element-type") ?? "library",
                Option(arguments, "--task-element-id")
                    ?? Option(arguments, "--sync-key") ?? "", explicitName);
        // Take(2) is enough to tell one distinct file from several; paths are compared
        // case-insensitively.
        var items = arguments
            .Select((value, index) => (value, index))
            .Where(pair => pair.value == "--file" && pair.index + 1 < arguments.Length)
            .Select(pair => arguments[pair.index + 1])
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        // Legacy automatic indexing did not carry a name. Exactly one item is
        // enough to display its real basename; never use the opaque hash, and
        // keep whole-library work neutral so concurrent libraries are honest.
        return items.Length == 1
            ? Media(items[0], null, items[0]) : null;
    }
    /// <summary>
    /// Never returns null despite the nullable signature. With an element, the label is computed
    /// from a copy built from type, identity and label only, so the element's own Detail does not
    /// reach the display name.
    /// </summary>
    internal static BackgroundTaskElement? Resolved(
        string kind, BackgroundTaskElement? element, string? item = null) =>
        (element ?? Fallback(kind)) with
        {Label = element is null ? Display(kind, null, item) : Display(kind,
            new(element.Type, element.Identity, element.Label), null)};
    static string? Clean(string? value, bool technical = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var clean = value!.Trim();
        // Dashes, "Inconnu" and URLs count as absent values, so callers move on to their next
        // candidate name.
        if (clean is "—" or "Inconnu" || clean.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || clean.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        // Precedence groups this as rooted, or contains a backslash, or (contains a slash and ends
        // in a 2–5 character extension); "a/b" is therefore kept whole, while "x/y.mkv" reduces to
        // "y".
        if (Path.IsPathRooted(clean) || clean.Contains('\\') || clean.Contains('/')
            && Regex.IsMatch(clean, @"\.[a-zA-Z0-9]{2,5}\z", RegexOptions.CultureInvariant))
        {
            // Trailing slashes are trimmed first so "dir/" yields "dir" and not an empty string.
            clean = clean.Replace('\\', '/').TrimEnd('/');
            clean = clean[(clean.LastIndexOf('/') + 1)..];
            if (Path.HasExtension(clean)) clean = Path.GetFileNameWithoutExtension(clean);
        }
        // Rejects GUIDs and hex runs of at least 16 characters that stand alone or sit between
        // separators. In technical mode it also rejects all-digit strings and values with a
        // person:, media:, tmdb:, task: or request: prefix.
        if (clean.Length == 0 || Guid.TryParse(clean, out _)
            || Regex.IsMatch(clean, @"(?:\A|[-_])[a-fA-F0-9]{16,}(?:[-_.]|\z)",
                RegexOptions.CultureInvariant)
            || technical && Regex.IsMatch(clean,
                @"\A(?:\d+|(?:person|media|tmdb|task|request):.*)\z",
                RegexOptions.CultureInvariant)
        ) return null;
        // Line breaks become spaces so a label stays on one line.
        return clean.Replace('\r', ' ').Replace('\n', ' ');
    }
}
