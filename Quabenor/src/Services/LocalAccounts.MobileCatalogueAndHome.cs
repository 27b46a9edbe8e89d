/*
 * Builds the mobile client's catalogue and home pages from the local SQLite catalogue.
 * ReadMobileCatalogue authenticates the bearer inside one transaction and checks the library
 * grant. It then collapses the rows into one entry per series or movie work, using Prefer to pick
 * which row represents the group, and filters, sorts and cuts the result into 24-card pages.
 * ReadMobileHome serves owners only: it replays the given or saved home sections, filters their
 * entries by grant, section, content type and watch state, and resolves each path to a media id
 * with one reused command.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>
    /// Throws UnauthorizedAccessException when the bearer fails Browse authentication, but returns
    /// null when the account simply has no grant for libraryId.
    /// </summary>
    internal static MobileCataloguePage ReadMobileCatalogue(
        string bearer,
        string libraryId,
        MediaLibraryData library,
        MobileCatalogQuery query,
        CancellationToken cancellation)
    {
        using var database = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = database.BeginTransaction(true);
        var identity = AuthenticateDevice(database, transaction, bearer, AccountPermission.Browse)
            ?? throw new UnauthorizedAccessException();
        if (!ReadMobileGrants(database, transaction, identity.AccountId).Contains(libraryId)) return null;

        // Keyed by group key, so all versions of a movie work or all episodes of a series share
        // one entry; watch tallies use the same key.
        var entries = new Dictionary<string, CatalogueEntry>(StringComparer.OrdinalIgnoreCase);
        var watch = new Dictionary<string, MobileWatchTally>(StringComparer.OrdinalIgnoreCase);
        var groupByMedia = new Dictionary<string, string>(StringComparer.Ordinal);
        // Summary payload is preferred over the full payload when non-empty. The LEFT JOINs keep
        // files with no metadata or no movie work. The fixed order makes the first row of each
        // group deterministic. $owner and $account feed MobileWatchedColumn, which is read as
        // column 5.
        using (var command = Sql(database, transaction, @"SELECT e.media_id, f.file_path,
       CASE WHEN m.summary_payload <> '' THEN m.summary_payload ELSE m.payload END,
       w.work_id, w.canonical_media_id, " + MobileWatchedColumn + @"
FROM library_files f
JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
LEFT JOIN media_metadata m ON m.file_path=f.file_path COLLATE NOCASE
LEFT JOIN movie_versions v ON v.version_id=e.media_id
LEFT JOIN movie_works w ON w.work_id=v.work_id
WHERE f.library_key=$key
ORDER BY f.ordinal, e.media_id;",
            ("$key", libraryId), ("$owner", identity.IsOwner), ("$account", identity.AccountId)))
        {
            command.CommandTimeout = 5;
            // Cancelling the token aborts the running command, not just the loop below; the
            // registration is disposed with the reader.
            using var registration = cancellation.Register(command.Cancel);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellation.ThrowIfCancellationRequested();
                if (!TryReadCatalogueEntry(reader, library, out var key, out var entry)) continue;
                // The tally counts every row in the group, not only the preferred one; the first
                // row of a group starts from the tally type's default value.
                watch[key] = watch.GetValueOrDefault(key).Add(entry, reader.GetBoolean(5));
                // A later row replaces the kept one only when Prefer says it is strictly better,
                // so ties keep the earlier row.
                if (!entries.TryGetValue(key, out var previous) || Prefer(entry, previous)) entries[key] = entry;
            }
        }
        // Built after the loop so each group maps from the id of its surviving entry only, which
        // the card step uses to find the tally.
        foreach (var (key, entry) in entries) groupByMedia[entry.Id] = key;
        transaction.Commit();

        cancellation.ThrowIfCancellationRequested();
        var all = entries.Values.ToArray();
        // Genre and type facets come from all entries before filtering, so they do not shrink as
        // the user filters.
        var genres = all.SelectMany(entry => Genres(entry.Metadata?.Genres))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, NaturalTextComparer.Instance).ToArray();
        var types = all.Select(entry => entry.Type).Distinct().Order(StringComparer.Ordinal).ToArray();
        var search = query.Search.Trim();
        // Type "all" bypasses the type test. Genre must match one comma-separated genre exactly,
        // ignoring case. Search matches title or original title.
        var filtered = all.Where(entry => (query.Type == "all" || entry.Type == query.Type)
            && (query.Genre.Length == 0 || Genres(entry.Metadata?.Genres).Contains(query.Genre, StringComparer.CurrentCultureIgnoreCase))
            && (search.Length == 0 || Contains(entry.Title, search) || Contains(entry.Metadata?.OriginalTitle, search))).ToArray();
        var saga = MovieSagaSort.AppliesToLibrary(library.Type);
        IEnumerable<CatalogueEntry> ordered;
        // Saga sorting is honoured only for library types MovieSagaSort accepts; otherwise "saga"
        // falls through to the title sort.
        if (query.Sort == "saga" && saga)
        {
            // MovieSagaSort.Order yields paths, which this map turns back into entries.
            var byPath = filtered.ToDictionary(entry => entry.Path, StringComparer.OrdinalIgnoreCase);
            ordered = MovieSagaSort.Order(filtered.Select(entry =>
                    new MovieSagaSort.Entry(entry.Path, entry.Title, entry.Id, entry.Metadata)),
                query.Descending).Select(path => byPath[path]);
        }
        else if (query.Sort == "year")
        {
            // Entries with no parsable year sort last in both directions. Example: years 2001,
            // none and 1999 give 1999, 2001, none ascending and 2001, 1999, none descending.
            ordered = query.Descending
                ? filtered.OrderBy(entry => Year(entry) == 0).ThenByDescending(Year).ThenBy(entry => entry.Title, NaturalTextComparer.Instance).ThenBy(entry => entry.Id, StringComparer.Ordinal)
                : filtered.OrderBy(entry => Year(entry) == 0).ThenBy(Year).ThenBy(entry => entry.Title, NaturalTextComparer.Instance).ThenBy(entry => entry.Id, StringComparer.Ordinal);
        }
        else
        {
            // The id tie-break stays ascending even for descending titles, keeping page boundaries
            // stable.
            ordered = query.Descending
                ? filtered.OrderByDescending(entry => entry.Title, NaturalTextComparer.Instance).ThenBy(entry => entry.Id, StringComparer.Ordinal)
                : filtered.OrderBy(entry => entry.Title, NaturalTextComparer.Instance).ThenBy(entry => entry.Id, StringComparer.Ordinal);
        }
        // Snaps the offset down to a multiple of 24 and clamps it to the last page: offset 50 with
        // 30 matches gives min(48, 24) = 24.
        var offset = filtered.Length == 0 ? 0 : Math.Min(query.Offset / 24 * 24, (filtered.Length - 1) / 24 * 24);
        var cards = ordered.Skip(offset).Take(24).Select(entry => new MobileCatalogueCard(
            entry.Id, entry.Title, Limit(entry.Metadata?.ReleaseYear, 16), entry.Type, !string.IsNullOrEmpty(entry.Metadata?.PosterLocalPath),
            MobilePosterVersion(entry.Metadata), watch[groupByMedia[entry.Id]].Badge)).ToArray();
        cancellation.ThrowIfCancellationRequested();
        // Next offset is null on the last page. Genres longer than 80 characters are dropped and
        // at most 120 are sent.
        return new MobileCataloguePage(cards, filtered.Length, offset, offset + 24 < filtered.Length ? offset + 24 : null,
            genres.Where(genre => genre.Length <= 80).Take(120).ToArray(), types, saga);
    }

    /// <summary>
    /// The version changes whenever the poster path or match time changes. With null metadata the
    /// hashed text is just "|", so all such cards share one version.
    /// </summary>
    private static string MobilePosterVersion(TmdbMediaMetadata metadata)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            metadata?.PosterLocalPath + "|" + metadata?.MatchedUtc.Ticks)))[..16];

    /// <summary>
    /// Out values are set before any early return. Ids that are not 32-digit "N" GUIDs are skipped.
    /// </summary>
    private static bool TryReadCatalogueEntry(SqliteDataReader reader, MediaLibraryData library, out string key,
        out CatalogueEntry entry)
    {
        var identifier = reader.GetString(0);
        key = "";
        entry = null;
        if (!Guid.TryParseExact(identifier, "N", out _)) return false;
        var path = reader.GetString(1);
        TmdbMediaMetadata metadata = null;
        // Malformed JSON leaves metadata null, but the entry is still produced from its path.
        if (!reader.IsDBNull(2)) try
        {
            metadata = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(2));
        }
        catch (JsonException)
        {
            // Malformed stored metadata is ignored.
        }
        var (title, type, series, subtitle) = MainWindow.DescribeMobileCatalogueEntry(path, metadata, library);
        // A series groups under its series name, or under its own file when none is known. Other
        // items group under their movie work when joined, otherwise under their own file.
        key = type == "series" ? series ?? "file:" + identifier : reader.IsDBNull(3) ? "file:" + identifier : "movie:" + reader.GetString(3);
        entry = new CatalogueEntry(
            identifier, path, Limit(title.Trim(), 300), type, metadata,
            !reader.IsDBNull(4) && identifier == reader.GetString(4), subtitle);
        return true;
    }

    /// <summary>
    /// Non-series rows: a canonical version beats a non-canonical one. Series: a positive season
    /// beats none, then the lower season wins, then the lower episode, with missing numbers
    /// counting as int.MaxValue. Example: S0E1 loses to S1E5; S2E1 loses to S1E9.
    /// </summary>
    private static bool Prefer(CatalogueEntry next, CatalogueEntry previous)
    {
        if (next.Type != "series") return next.IsCanonical && !previous.IsCanonical;
        var nextMetadata = next.Metadata;
        var previousMetadata = previous.Metadata;
        var nextEligible = nextMetadata?.SeasonNumber is > 0;
        var previousEligible = previousMetadata?.SeasonNumber is > 0;
        if (nextEligible != previousEligible) return nextEligible;
        if ((nextMetadata?.SeasonNumber ?? int.MaxValue) != (previousMetadata?.SeasonNumber ?? int.MaxValue))
            return (nextMetadata?.SeasonNumber ?? int.MaxValue) < (previousMetadata?.SeasonNumber ?? int.MaxValue);
        return (nextMetadata?.EpisodeNumber ?? int.MaxValue) < (previousMetadata?.EpisodeNumber ?? int.MaxValue);
    }

    /// <summary>
    /// Culture-aware substring test ignoring case and diacritics; a null value is treated as empty.
    /// </summary>
    private static bool Contains(string value, string text)
        => CultureInfo.CurrentCulture.CompareInfo.IndexOf(
            value ?? "", text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    private static IEnumerable<string> Genres(string value)
        => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Missing or non-numeric years count as 0, which the year sort places last.
    /// </summary>
    private static int Year(CatalogueEntry entry)
        => int.TryParse(entry.Metadata?.ReleaseYear, out var year) ? year : 0;

    /// <summary>
    /// Truncates to at most max characters; null becomes "".
    /// </summary>
    private static string Limit(string text, int max) => text?[..Math.Min(max, text.Length)] ?? "";

    /// <summary>
    /// Returns null on failed authentication, and null with preparing set when no saved snapshot
    /// exists yet. Non-owners get a disabled empty page. No enabled sections or no granted library
    /// gives an enabled empty page.
    /// </summary>
    internal static MobileHomePage ReadMobileHome(string bearer, MobileHomeSource source,
        CancellationToken cancellation, out bool preparing)
    {
        preparing = false;
        using var database = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = database.BeginTransaction(true);
        var identity = AuthenticateDevice(database, transaction, bearer, AccountPermission.Browse);
        if (identity == null) return null;
        if (!identity.IsOwner) return new(false, [], false);
        var grants = ReadMobileGrants(database, transaction, identity.AccountId);
        if (source.Enabled.Length == 0 || !source.Libraries.Values.Any(library => grants.Contains(library.Id)))
            return new(true, [], false);
        var snapshotSections = source.Sections;
        // Marks sections read from the disk store; this flag is the page's third value and
        // triggers the trace.
        var usingSnapshot = snapshotSections == null;
        var playlistPartial = false;
        if (snapshotSections == null)
        {
            if (!source.Store.TryLoad(out var snapshot) || snapshot == null
                || snapshot.SavedUtc == default)
            {
                preparing = true;
                return null;
            }
            snapshotSections = snapshot.Sections.ToArray();
            // When the library configuration changed since the snapshot, the Playlist section is
            // left out below.
            playlistPartial = !string.Equals(snapshot.LibraryConfigurationFingerprint,
                source.CurrentConfiguration, StringComparison.Ordinal);
        }

        // Prepared once with placeholder values and passed to every ReadMobileMediaId call below.
        using var identify = Sql(database, transaction, @"SELECT e.media_id FROM media_entities e
JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE
WHERE f.library_key=$library AND f.file_path=$path COLLATE NOCASE LIMIT 1;",
            ("$library", ""), ("$path", ""));
        identify.CommandTimeout = 2;
        var sections = new List<MobileHomeSection>();
        foreach (var section in source.Enabled)
        {
            var key = section.Id;
            if (playlistPartial && key == "Playlist") continue;
            // Sections follow the enabled order, not the snapshot's order, and enabled sections
            // absent from the snapshot are skipped.
            var snapshotSection = snapshotSections?.FirstOrDefault(value => value.Id == key);
            if (snapshotSection == null) continue;
            var cards = new List<MobileHomeCard>();
            foreach (var entry in snapshotSection.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                // Entries from unknown or ungranted libraries, or with blank paths, are dropped,
                // as are entries outside a section's library list when it has one.
                if (!source.Libraries.TryGetValue(entry.LibraryKey, out var librarySource)
                    || !grants.Contains(librarySource.Id) || string.IsNullOrWhiteSpace(entry.Path)) continue;
                if (section.LibraryKeys.Count > 0 && !section.LibraryKeys.Contains(entry.LibraryKey,
                        StringComparer.OrdinalIgnoreCase)) continue;
                var (title, itemType, _, _) = MainWindow.DescribeMobileCatalogueEntry(
                    entry.Path, entry.Metadata, librarySource.Data);
                var cardState = entry.CardState;
                var watched = HomeWatchBadge(cardState?.ViewedBadgeText);
                if (section.ContentType == "Films" && itemType == "series") continue;
                if (section.ContentType == "Séries" && itemType != "series") continue;
                if (section.HideWatched && watched?.Watched == true) continue;
                var mediaId = ReadMobileMediaId(identify, entry.Path, librarySource.Id);
                if (mediaId == null) continue;
                // An episode id is looked up only for series entries that have a source path or
                // sit in NextEpisodes, falling back to the entry path.
                var episodePath = itemType == "series" && (entry.SourcePath != null || key == "NextEpisodes")
                    ? ReadMobileMediaId(identify, entry.SourcePath ?? entry.Path, librarySource.Id) : null;
                var progressValue = cardState?.ProgressPercent;
                // Non-finite progress is dropped; other values are clamped, so 130 becomes 100.
                double? progress = progressValue is { } number && double.IsFinite(number)
                    ? Math.Clamp(number, 0d, 100d) : null;
                cards.Add(new(mediaId, librarySource.Id, Limit(librarySource.Data.Name, 120),
                    Limit(title, 180), Limit(entry.Metadata?.ReleaseYear, 16), !string.IsNullOrEmpty(entry.Metadata?.PosterLocalPath),
                    MobilePosterVersion(entry.Metadata), watched, progress,
                    episodePath == null ? null : Limit(cardState?.EpisodeLabel, 70), episodePath));
                // Each section holds at most 20 cards, or MaxItems when smaller.
                if (cards.Count == Math.Min(20, section.MaxItems)) break;
            }
            // Sections whose entries were all filtered out are omitted.
            if (cards.Count > 0) sections.Add(new(snapshotSection.Id, snapshotSection.Title, cards.ToArray()));
        }
        if (usingSnapshot) UiPerformanceTrace.Event("MOBILE_HOME_SNAPSHOT",
            $"source=disk sections={sections.Count} cards={sections.Sum(section => section.Items.Length)}");
        return new(true, [.. sections], usingSnapshot);
    }

    /// <summary>
    /// "Vu" or "Watched" means fully watched. "3/10" gives 3 of 10 unwatched, "10/10" watched, and
    /// anything malformed or out of range gives null.
    /// </summary>
    private static MobileWatchBadge HomeWatchBadge(string label)
    {
        if (string.Equals(label, "Vu", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, "Watched", StringComparison.OrdinalIgnoreCase))
            return new(true, null, null);
        var parts = label?.Split('/');
        return parts is not { Length: 2 } || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var watched)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)
            || total <= 0 || watched < 0 || watched > total ? null : new(watched == total, watched, total);
    }

    /// <summary>
    /// Replaces the whole map in one volatile write; names sharing an id are collected under that
    /// id.
    /// </summary>
    internal static void SetConfiguredMobileLibraries(
        IEnumerable<(string Id, string Name)> libraries)
        => Volatile.Write(ref _configuredMobileLibraries, libraries.GroupBy(library => library.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(library => library.Name).ToArray(), StringComparer.Ordinal));

    private static string MobileSharingStateKey(string scope) => "mobile_hidden_libraries:" + scope;
}
