/*
 * Defines the request and projection types a mobile API uses over the local library, plus two
 * helpers. The query classes expose IsValid checks that bound text lengths, allowed values and
 * offsets. LocalArtworkFileWriter stages an incoming image in a temporary file beside its
 * destination, checks it, asks a caller-supplied quota callback, and only then moves it over the
 * destination. LocalAvailabilityCopy recognises fixed French availability phrases and re-renders
 * them through LocalizationService keys, keeping counts and suffixes extracted from the text.
 * LocalAvailabilityTarget turns an availability row into string keys made of owner kind, identity,
 * language and field.
 */
using System.IO;

namespace FusePlayer.Services;

/// <summary>Immutable mobile projection of a top-level main-library entry.</summary>
internal sealed record MobileLibrary(
    string Id,
    string Name,
    string Type,
    string Cover);

/// <summary>Closed mobile catalogue request.</summary>
internal sealed class MobileCatalogQuery
{
    /// <summary>
    /// An empty Search is accepted here, unlike MobileLibrarySearchQuery; a null set through init
    /// fails IsValid because the property pattern requires a non-null string.
    /// </summary>
    public string Search { get; init; } = "";

    /// <summary>
    /// Only the four exact lowercase values "all", "movie", "series" and "video" pass IsValid; the
    /// constant-pattern comparison is case-sensitive, so "Movie" is rejected.
    /// </summary>
    public string Type { get; init; } = "all";

    public string Genre { get; init; } = "";

    public string Sort { get; init; } = "title";

    public bool Descending { get; init; }

    /// <summary>
    /// IsValid accepts 0 to 1,000,000 inclusive; negative offsets fail.
    /// </summary>
    public int Offset { get; init; }

    /// <summary>
    /// Every condition must hold. A null Search or Genre fails the { Length: ... } pattern, and
    /// Sort must be exactly "title", "year" or "saga".
    /// </summary>
    internal bool IsValid =>
        Search is { Length: <= 100 }
        && Genre is { Length: <= 80 }
        && Type is "all" or "movie" or "series" or "video"
        && Sort is "title" or "year" or "saga"
        && Offset is >= 0 and <= 1_000_000;
}

/// <summary>Closed local search projection. Empty queries are deliberately
/// invalid: the mobile API must not return an unbounded library scan.</summary>
internal sealed class MobileLibrarySearchQuery
{
    public string? Search { get; init; }

    public int Offset { get; init; }

    /// <summary>
    /// The length cap applies to the raw text but the minimum applies to the trimmed text, so " a "
    /// (length 3) trims to "a" (length 1) and is invalid, as is null.
    /// </summary>
    internal bool IsValid =>
        Search is { Length: <= 100 } value && value.Trim().Length >= 2
        && Offset is >= 0 and <= 1_000_000;
}

/// <summary>Crash-safe publication of an authenticated mobile image. The
/// destination is replaced only after an exact copy has been decoded and proved
/// to fit the current thumbnail-cache budget.</summary>
internal static class LocalArtworkFileWriter
{
    internal static async Task<long> PublishAsync(
        Stream source, string destination, Func<long, bool> quota, CancellationToken ct)
    {
        // The temporary name sits in the destination's directory with a 32-character hex GUID, so
        // concurrent publishes to one destination never share a staging file and the final move
        // stays inside one directory.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The using block closes the output before the file is measured, decoded and moved.
            await using (FileStream output = File.Create(temporary))
            {
                await source.CopyToAsync(output, ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            // A cancellation arriving after the copy still stops the publish before the
            // destination is touched; the finally block then removes the staged file.
            ct.ThrowIfCancellationRequested();

            // The size comes from the file on disk rather than from the source stream, so a
            // non-seekable source also works.
            long length = new FileInfo(temporary).Length;
            // An empty or undecodable file throws an IOException, leaving any existing destination
            // image in place.
            if (length == 0 || !LibraryThumbnailStore.IsImageReadable(temporary))
                throw new IOException(
                    "L’image téléchargée est vide ou non décodable ; "
                    + "l’ancienne image est conservée.");
            // The quota callback receives the byte count of the checked file; returning false
            // aborts with an IOException and nothing is replaced.
            if (!quota(length))
                throw new IOException(
                    "Quota de cache atteint ; téléchargement à réessayer.");

            // Overwrite is true, so an older image is replaced in one move; once moved, the
            // temporary path no longer exists and the finally block has nothing to delete. The
            // returned value is the published size in bytes.
            File.Move(temporary, destination, true);
            return length;
        }
        finally
        {
            // This runs on every exit, including exceptions and cancellation, so a failed publish
            // leaves no staging file behind.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}

/// <summary>French presentation strings kept away from the JSON availability
/// engine. Stable field identities remain unchanged for the mobile application.</summary>
internal static class LocalAvailabilityCopy
{
    /// <summary>
    /// Splits the name at the first " — " into a label and an untranslated suffix, then moves a
    /// trailing episode code into the suffix. Example: "Image saison 2 S02E05 — absent" gives label
    /// "Image saison 2 S02E05" and suffix " — absent". The code becomes part of the suffix, leaving
    /// label "Image saison 2", which is formatted with "2" via SeasonPoster and then gets " S02E05
    /// — absent" appended.
    /// </summary>
    internal static string Name(string name)
    {
        int explanation = name.IndexOf(" — ", StringComparison.Ordinal);
        string label = explanation < 0 ? name : name[..explanation];
        string suffix = explanation < 0 ? "" : name[explanation..];
        // Only the last " S" is examined, and the anchored regex requires the whole rest of the
        // label to be S, digits, E, digits; a label like "Fond S2" is left intact.
        int marker = label.LastIndexOf(" S", StringComparison.Ordinal);
        if (marker >= 0
            && System.Text.RegularExpressions.Regex.IsMatch(
                label[(marker + 1)..], @"^S[0-9]+E[0-9]+$"))
        {
            suffix = label[marker..] + suffix;
            label = label[..marker];
        }
        // The three season prefixes do not overlap, so their order does not matter; the text after
        // the prefix, usually the season number, is passed as the format argument.
        if (label.StartsWith("Image saison ", StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.Field.SeasonPoster",
                label["Image saison ".Length..]) + suffix;
        if (label.StartsWith(
                "Image haute résolution saison ", StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.Field.SeasonOriginal",
                label["Image haute résolution saison ".Length..]) + suffix;
        if (label.StartsWith("Miniatures saison ", StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.Field.SeasonThumbnails",
                label["Miniatures saison ".Length..]) + suffix;
        // Matching is exact and ordinal, including the typographic apostrophe ’, so a label typed
        // with a straight apostrophe falls through. Unknown labels are returned unchanged rather
        // than sent to LocalizationService.Get.
        string translated = label switch
        {
            "Association TMDB" => LocalizationService.GetKey(
                "Library.Availability.Field.Association"),
            "Titre" => LocalizationService.GetKey(
                "Library.Availability.Field.Title"),
            "Titre local" => LocalizationService.GetKey(
                "Library.Availability.Field.LocalTitle"),
            "Synopsis" => LocalizationService.GetKey(
                "Library.Availability.Field.Synopsis"),
            "Métadonnées" => LocalizationService.GetKey(
                "Library.Availability.Field.Metadata"),
            "Affiche" => LocalizationService.GetKey(
                "Library.Availability.Field.Poster"),
            "Affiche haute résolution" => LocalizationService.GetKey(
                "Library.Availability.Field.HighResolutionPoster"),
            "Fond" => LocalizationService.GetKey(
                "Library.Availability.Field.Backdrop"),
            "Fond haute résolution" => LocalizationService.GetKey(
                "Library.Availability.Field.HighResolutionBackdrop"),
            "Miniatures d’affiche" => LocalizationService.GetKey(
                "Library.Availability.Field.PosterThumbnails"),
            "Miniatures de fond" => LocalizationService.GetKey(
                "Library.Availability.Field.BackdropThumbnails"),
            "Distribution" => LocalizationService.GetKey(
                "Library.Availability.Field.Cast"),
            "Fiches d’acteurs" => LocalizationService.GetKey(
                "Library.Availability.Field.PersonProfiles"),
            "Portraits d’acteurs" => LocalizationService.GetKey(
                "Library.Availability.Field.PersonPortraits"),
            "Portraits haute résolution" => LocalizationService.GetKey(
                "Library.Availability.Field.HighResolutionPortraits"),
            "Miniatures de portraits" => LocalizationService.GetKey(
                "Library.Availability.Field.PortraitThumbnails"),
            "Biographies" => LocalizationService.GetKey(
                "Library.Availability.Field.Biographies"),
            "Filmographies" => LocalizationService.GetKey(
                "Library.Availability.Field.Filmographies"),
            "Saisons" => LocalizationService.GetKey(
                "Library.Availability.Field.Seasons"),
            "Images des saisons" => LocalizationService.GetKey(
                "Library.Availability.Field.SeasonImages"),
            "Titres d’épisodes" => LocalizationService.GetKey(
                "Library.Availability.Field.EpisodeTitles"),
            "Images d’épisodes" => LocalizationService.GetKey(
                "Library.Availability.Field.EpisodeImages"),
            "Fiche" => LocalizationService.GetKey(
                "Library.Availability.Field.Profile"),
            "Portrait" => LocalizationService.GetKey(
                "Library.Availability.Field.Portrait"),
            "Référence locale du portrait" => LocalizationService.GetKey(
                "Library.Availability.Field.PortraitLocalReference"),
            "Portrait haute résolution" => LocalizationService.GetKey(
                "Library.Availability.Field.HighResolutionPortrait"),
            "Miniatures du portrait" => LocalizationService.GetKey(
                "Library.Availability.Field.PortraitThumbnailVariants"),
            "Biographie" => LocalizationService.GetKey(
                "Library.Availability.Field.Biography"),
            "Filmographie" => LocalizationService.GetKey(
                "Library.Availability.Field.Filmography"),
            "Synchronisation" => LocalizationService.GetKey(
                "Library.Availability.Field.Sync"),
            "Image" => LocalizationService.GetKey(
                "Library.Availability.Field.Image"),
            "Image haute résolution" => LocalizationService.GetKey(
                "Library.Availability.Field.HighResolutionImage"),
            "Miniatures" => LocalizationService.GetKey(
                "Library.Availability.Field.Thumbnails"),
            _ => label,
        };
        return translated + suffix;
    }

    /// <summary>
    /// Aggregate form: with " · " present and the fixed ending, "3/5 · 2 non disponible(s)" yields
    /// the arguments "3/5" and "2". The +3 skips the three-character separator, and LastIndexOf
    /// picks the last separator.
    /// </summary>
    internal static string Detail(string value)
    {
        int separator = value.LastIndexOf(" · ", StringComparison.Ordinal);
        if (separator >= 0 && value.EndsWith(
                " non disponible(s)", StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.AggregateWithUnavailable",
                value[..separator],
                value[(separator + 3)..^" non disponible(s)".Length]);
        // Only this exact sentence maps to a key; any other detail is handed to
        // LocalizationService.Get as is.
        return value == "Une association doit être choisie avant la synchronisation."
            ? LocalizationService.GetKey("Library.Availability.AssociationRequired")
            : LocalizationService.Get(value);
    }

    /// <summary>
    /// Each line is translated on its own and the lines are rejoined with '\n', so multi-line
    /// explanations keep their line structure.
    /// </summary>
    internal static string Explanation(string value) => string.Join(
        "\n", value.Split('\n').Select(ExplanationLine));

    /// <summary>
    /// Checks are tried in order, and each count is the raw text before the fixed ending, passed as
    /// a string without parsing. Example: "4 donnée(s) récupérable(s) à synchroniser." gives
    /// CanSyncCount with "4".
    /// </summary>
    private static string ExplanationLine(string value)
    {
        if (value == "Synchronisation ciblée en cours. Les données déjà présentes sont conservées.")
            return LocalizationService.GetKey(
                "Library.Availability.SyncInProgress");
        if (value.EndsWith(
                " donnée(s) récupérable(s) à synchroniser.", StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.CanSyncCount",
                value[..^" donnée(s) récupérable(s) à synchroniser.".Length]);
        if (value.EndsWith(
                " élément(s) non disponible(s) à la source — ce n’est pas une erreur.",
                StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.UnavailableCount",
                value[..^" élément(s) non disponible(s) à la source — ce n’est pas une erreur."
                    .Length]);
        if (value.EndsWith(
                " disponibilité(s) à vérifier sur demande, "
                + "sans requête automatique à l’ouverture.",
                StringComparison.Ordinal))
            return LocalizationService.FormatKey(
                "Library.Availability.VerifyCount",
                value[..^(" disponibilité(s) à vérifier sur demande, "
                    + "sans requête automatique à l’ouverture.").Length]);
        // Lines matching no known form fall back to a direct LocalizationService.Get lookup.
        return LocalizationService.Get(value);
    }
}

/// <summary>Closed mobile projection of one local availability row.</summary>
internal sealed record LocalAvailabilityTarget(
    string Identity,
    string Field,
    string Language,
    int PersonId = 0,
    string MediaPath = "",
    int SeriesId = 0,
    int? SeasonNumber = null)
{
    /// <summary>
    /// The kind is chosen with person first, then season, then media, so a row with PersonId &gt; 0
    /// is a person even if SeasonNumber is set. The four portrait fields of a person use "*" as the
    /// language, so all languages share one key. Example: PersonId 7, Identity "7", Field
    /// "Portrait" gives "person:7:*". Other person fields use the normalised language, and media
    /// and season rows use Language verbatim.
    /// </summary>
    internal string ObjectKey =>
        (PersonId > 0 ? "person" : SeasonNumber.HasValue ? "season" : "media")
        + ":" + Identity + ":"
        + (PersonId > 0 && Field is "Portrait" or "PortraitOriginal"
            or "PortraitReference" or "PortraitThumbnails" ? "*"
            : PersonId > 0 ? TmdbPersonStore.NormalizeLanguage(Language)
            : Language);

    /// <summary>
    /// Appends the field to the object key, for example "media:abc:fr:Title", so rows of one object
    /// share the ObjectKey prefix.
    /// </summary>
    internal string Key => ObjectKey + ":" + Field;

    /// <summary>What the row belongs to: a person, a season, a movie collection ("collection:{id}") or a media.</summary>
    internal string Owner => PersonId > 0 ? "Person" : SeasonNumber.HasValue ? "SeriesSeason"
        : Identity.StartsWith("collection:", StringComparison.Ordinal) ? "MovieCollection" : "Media";
}
