/*
 * Makes every cached episode in a series library's association scope point to one canonical
 * series, and serves cached actor data and portraits. ReconcileDuplicateSeriesAssociations groups
 * cached entries by scope, picks a winning series id, then repairs titles or rebinds entries, and
 * saves all changes in one batch. Person loading treats entries below data version 8 or older than
 * 30 days as non-hits and strips fields of older versions. Portrait loading checks the cached path
 * and recent unavailability evidence first, then starts a download that concurrent callers share
 * and that runs through a gate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Returns the number of entries saved, or 0 when the library is not a series library, nothing
    /// needs changing, or the batch save fails. A null indexedFiles skips index filtering, but an
    /// empty collection filters out every entry.
    /// </summary>
    public int ReconcileDuplicateSeriesAssociations(
        MediaLibraryData library,
        IReadOnlyCollection<string>? indexedFiles = null)
    {
        if (!IsSeriesLibrary(library.Type)) return 0;
        var indexed = indexedFiles?
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeFilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Roots are normalized once so each cached path is checked against the same scope form
        // that NormalizePathScope produces.
        var roots = (library.Folders ?? [])
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(NormalizePathScope)
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .ToArray();
        if (roots.Length == 0) return 0;

        // An entry is kept only if it has a file path, is in the index when one is given, sits
        // under a library root and resolves to a non-empty association scope.
        var cachedSeries = LoadCachedMetadata().Values
            .Where(entry => !string.IsNullOrWhiteSpace(entry.FilePath))
            .Where(entry => indexed is null || indexed.Contains(NormalizeFilePath(entry.FilePath)))
            .Where(entry => IsPathUnderAnyRoot(entry.FilePath, roots))
            .Select(entry => new
            {
                Entry = entry,
                Scope = GetSeriesAssociationScope(library,
                    entry.FilePath)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Scope))
            .ToArray();
        if (cachedSeries.Length == 0) return 0;

        var changes = new List<TmdbMediaMetadata>();
        // Scopes are grouped case-insensitively, matching the comparer used for the index and the
        // scope check below.
        foreach (var scoped in cachedSeries.GroupBy(item => item.Scope, StringComparer.OrdinalIgnoreCase))
        {
            // The canonical series is chosen by the most manual associations first, then the most
            // entries, then the most recent match. Example: three unmanual entries on id 10 and
            // one manual entry on id 20 make 20 win.
            var canonical = scoped
                .Where(item => GetAssociatedSeriesId(item.Entry) > 0)
                .GroupBy(item => GetAssociatedSeriesId(item.Entry))
                .Where(group => group.Key > 0)
                .OrderByDescending(group => group.Count(item => item.Entry.IsManualAssociation))
                .ThenByDescending(group => group.Count())
                .ThenByDescending(group => group.Max(item => item.Entry.MatchedUtc))
                .FirstOrDefault();
            if (canonical is null) continue;

            // Within the winning group, the entry that supplies title and metadata is chosen in
            // this order: user-edited display title, a real TmdbId, media type "tv", manual
            // association, higher cast data version, latest match.
            var canonicalMetadata = canonical
                .OrderByDescending(item => (item.Entry.UserEditedFields &
                    TmdbMediaEditedFields.DisplayTitle) != 0)
                .ThenByDescending(item => item.Entry.TmdbId > 0)
                .ThenByDescending(item => string.Equals(item.Entry.MediaType, "tv",
                    StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(item => item.Entry.IsManualAssociation)
                .ThenByDescending(item => item.Entry.CastDataVersion)
                .ThenByDescending(item => item.Entry.MatchedUtc)
                .Select(item => item.Entry)
                .First();
            var canonicalSeriesId = GetAssociatedSeriesId(canonicalMetadata);
            if (canonicalSeriesId <= 0) continue;
            var canonicalTitle = GetCachedSeriesBaseTitle(canonicalMetadata);
            // Titles are only pushed to siblings when a base title exists and the canonical entry
            // came from a TMDB id or a manual association, so unmatched guesses do not overwrite
            // other entries.
            var canRepairCachedTitle = !string.IsNullOrWhiteSpace(canonicalTitle)
                && (canonicalMetadata.TmdbId > 0 || canonicalMetadata.IsManualAssociation);

            foreach (var item in scoped)
            {
                var actualSeriesId = GetAssociatedSeriesId(item.Entry);
                var normalizedScope = scoped.Key;
                // An entry counts as already bound only if both its series id and its stored scope
                // match the group. An entry with the right id but a different stored scope is
                // still rebound.
                var sameAssociation = actualSeriesId == canonicalSeriesId
                    && string.Equals(NormalizePathScope(item.Entry.AssociationScope),
                        normalizedScope, StringComparison.OrdinalIgnoreCase);
                if (sameAssociation)
                {
                    if (!canRepairCachedTitle) continue;
                    var represented = RepairCachedSeriesTitle(item.Entry, canonicalTitle, library);
                    if (represented is not null) changes.Add(represented);
                    continue;
                }

                var changed = RebindSeriesMetadataToCanonical(
                    item.Entry, canonicalMetadata, library, normalizedScope);
                changes.Add(changed);
            }
        }
        if (changes.Count == 0) return 0;
        // All changes are written in one call, and a failed save reports 0 even though changes
        // were computed.
        return TrySaveMetadataRange(changes) ? changes.Count : 0;
    }

    /// <summary>
    /// Strips the episode suffix from a display title, e.g. "Show — S01E02" becomes "Show". A
    /// suffix found at index 0 leaves the title unchanged because of the &gt; 0 check.
    /// </summary>
    private static string GetCachedSeriesBaseTitle(TmdbMediaMetadata metadata)
    {
        var display = metadata.DisplayTitle?.Trim() ?? string.Empty;
        var episodeSuffixStart = display.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
        return episodeSuffixStart > 0
            ? display[..episodeSuffixStart].Trim()
            : display;
    }

    /// <summary>
    /// Returns null when the user edited the display title or the title already matches. Season and
    /// episode from the file name win over stored values. Example: "Show" with season 1 and episode
    /// 2 gives "Show — S01E02". A missing or negative number gives the bare title.
    /// </summary>
    private static TmdbMediaMetadata? RepairCachedSeriesTitle(
        TmdbMediaMetadata current,
        string canonicalTitle,
        MediaLibraryData library)
    {
        if ((current.UserEditedFields & TmdbMediaEditedFields.DisplayTitle) != 0) return null;
        var parsed = ParseFileName(library, current.FilePath);
        int? season = parsed.Season ?? current.SeasonNumber;
        int? episode = parsed.Episode ?? current.EpisodeNumber;
        var desired = season is >= 0 && episode is >= 0
            ? $"{canonicalTitle} — S{season:00}E{episode:00}"
            : canonicalTitle;
        if (string.Equals(current.DisplayTitle, desired, StringComparison.Ordinal)) return null;

        var repaired = current.CreateSynchronizationSnapshot();
        repaired.DisplayTitle = desired;
        // A sort title that merely mirrored the old display title, and was not user-edited, is
        // cleared so it does not keep the stale name.
        if ((current.UserEditedFields & TmdbMediaEditedFields.SortTitle) == 0
            && string.Equals(current.SortTitle, current.DisplayTitle, StringComparison.OrdinalIgnoreCase))
            repaired.SortTitle = string.Empty;
        repaired.MatchedUtc = DateTime.UtcNow;
        return repaired;
    }

    /// <summary>
    /// Returns null for a non-positive id or a missing row. HasCacheHit is true only for data
    /// version 8 or later cached under 30 days ago, so callers can refetch older or stale entries.
    /// </summary>
    public (TmdbPersonMetadata Person, bool HasCacheHit)? LoadCachedPerson(
        int personId, string? language = null)
    {
        if (personId <= 0) return null;
        var value = _repository.LoadPerson(personId, ResolveLanguage(language));
        if (value is null) return null;
        var person = SanitizeLegacyPersonMetadata(value.Value.Metadata);
        var hasCacheHit = value.Value.Metadata.DataVersion >= 8
            && DateTime.UtcNow - value.Value.CachedAtUtc < TimeSpan.FromDays(30);
        return (person, hasCacheHit);
    }

    public async Task<string?> LoadPersonProfileImageAsync(int personId, string? language = null,
        CancellationToken cancellationToken = default)
    {
        // Network work is avoided when a cached path exists or recent evidence says the portrait
        // is unavailable. Verified unavailable Profile or Portrait evidence, or Portrait marked
        // unavailable in the person's SourceData, within 30 days, returns null.
        if (personId <= 0) return null;
        var cachedPath = _repository.LoadPersonProfileImagePath(personId);
        if (!string.IsNullOrWhiteSpace(cachedPath)) return cachedPath;
        var resolvedLanguage = ResolveLanguage(language);
        var value = _repository.LoadPerson(personId, resolvedLanguage);
        var profileEvidence = _repository.LoadPersonSourceEvidence(personId, "Profile", resolvedLanguage);
        var portraitEvidence = _repository.LoadPersonSourceEvidence(personId, "Portrait", resolvedLanguage);
        if (new[] { profileEvidence, portraitEvidence }.Any(evidence =>
                SourceData.IsVerified(evidence)
                && evidence.Availability == SourceDataAvailability.Unavailable
                && DateTime.UtcNow - evidence.VerifiedUtc < TimeSpan.FromDays(30)))
            return null;
        if (value.HasValue && SourceData.IsUnavailable(value.Value.Metadata.SourceData, "Portrait")
            && DateTime.UtcNow - value.Value.Metadata.SourceData["Portrait"].VerifiedUtc < TimeSpan.FromDays(30))
            return null;

        // Concurrent requests for the same portrait share one download.
        var load = _personProfileImageLoads.GetOrAdd(personId,
            id => new Lazy<Task<string?>>(() => FetchPersonProfileImageAsync(id, ResolveLanguage(language)),
                LazyThreadSafetyMode.ExecutionAndPublication));
        // Cancelling only stops this caller's wait, and the shared download keeps running. The
        // finally removes the entry only once its task has completed and only if the dictionary
        // still holds this same Lazy, so a newer load is never removed.
        try { return await load.Value.WaitAsync(cancellationToken); }
        finally
        {
            if (load.IsValueCreated && load.Value.IsCompleted)
                _personProfileImageLoads.TryRemove(
                    new KeyValuePair<int, Lazy<Task<string?>>>(personId, load));
        }
    }

    /// <summary>
    /// A two-minute deadline covers both the gate wait and the HTTP and image work. After the gate
    /// is acquired the cache is checked again, because another fetch may already have stored the
    /// path.
    /// </summary>
    private async Task<string?> FetchPersonProfileImageAsync(
        int personId, string language)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // The gate is awaited before the try, so Release in the finally only runs after a
        // successful wait.
        using (BackgroundTaskScheduler.EnterExternalWait(
            "WaitingForLock", "Portrait acteur — slot partagé"))
            await _personProfileImageLoadGate.WaitAsync(deadline.Token);
        try
        {
            var cachedPath = _repository.LoadPersonProfileImagePath(personId);
            if (!string.IsNullOrWhiteSpace(cachedPath)) return cachedPath;
            var token = _credentials.LoadToken();
            if (string.IsNullOrWhiteSpace(token)) return null;
            var detail = await GetAsync<TmdbPersonProfileDetail>(
                $"person/{personId}?language={Uri.EscapeDataString(language)}", token,
                deadline.Token, true);
            // A null detail is recorded as a verified unavailable Profile, which makes later calls
            // return null early for 30 days.
            if (detail is null)
            {
                _repository.SavePersonSourceEvidence(personId, "Profile", language, SourceData.Verified(false));
                BackgroundSchedulerTrace.Event("PERSON_SYNC_DATA_UNAVAILABLE_AT_SOURCE",
                    $"person={personId} field=Profile status=404");
            }
            else
            {
                // A mismatched or nameless response is thrown as JsonException so the handler
                // below logs it and returns null.
                if (detail.Id != personId || string.IsNullOrWhiteSpace(detail.Name))
                    throw new JsonException("Réponse de portrait TMDB sans identité valide.");
                using var background = BackgroundTaskScheduler.EnterElementScope(
                    BackgroundTaskElementResolver.Person(personId, detail.Name, "Portrait"));
                _repository.SavePersonSourceEvidence(personId, "Profile", language, SourceData.Verified(true));
                var profilePath = SourceData.Verified(!string.IsNullOrWhiteSpace(detail.ProfilePath));
                // Portrait evidence is first written as failed whenever a profile path exists,
                // then rewritten after caching. If the download is interrupted, the entry stays
                // marked as failed.
                _repository.SavePersonSourceEvidence(personId, "Portrait", language, profilePath with
                {
                    SynchronizationFailed = profilePath.Availability == SourceDataAvailability.Available
                });
                var cachedProfilePath = await CacheImageAsync(detail.ProfilePath, "person", personId, token,
                    deadline.Token, false);
                _repository.SavePersonSourceEvidence(personId, "Portrait", language,
                    SourceData.Verified(!string.IsNullOrWhiteSpace(detail.ProfilePath))
                        with { SynchronizationFailed = !string.IsNullOrWhiteSpace(detail.ProfilePath)
                            && string.IsNullOrWhiteSpace(cachedProfilePath) });
                // The path is persisted only when caching produced a file, so later calls can
                // return it straight from the repository.
                if (!string.IsNullOrWhiteSpace(cachedProfilePath))
                    _repository.SavePersonProfileImagePath(personId, language, cachedProfilePath);
                return cachedProfilePath;
            }
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            BackgroundSchedulerTrace.Event("TMDB_PERSON_PROFILE_FETCH_FAILED",
                $"person={personId} language={language} error={exception.GetType().Name}:{exception.Message}");
            return null;
        }
        finally { _personProfileImageLoadGate.Release(); }
    }

    /// <summary>
    /// Data at version 8 or later is returned as is. Older data is copied with its SourceData
    /// dictionary duplicated, StageName blanked below version 7, KnownFor emptied and null lists
    /// replaced by empty ones.
    /// </summary>
    private static TmdbPersonMetadata SanitizeLegacyPersonMetadata(TmdbPersonMetadata person)
    {
        if (person.DataVersion >= 8) return person;
        return new TmdbPersonMetadata
        {
            DataVersion = person.DataVersion,
            SourceData = new Dictionary<string, SourceDataEvidence>(
                person.SourceData ?? new Dictionary<string, SourceDataEvidence>()),
            CachedDetailFlags = person.CachedDetailFlags,
            TmdbId = person.TmdbId,
            Name = person.Name,
            StageName = person.DataVersion >= 7 ? person.StageName : string.Empty,
            AlsoKnownAs = person.AlsoKnownAs ?? [],
            Biography = person.Biography,
            KnownForDepartment = person.KnownForDepartment,
            Gender = person.Gender,
            Birthday = person.Birthday,
            PlaceOfBirth = person.PlaceOfBirth,
            ProfileLocalPath = person.ProfileLocalPath,
            Instagram = person.Instagram,
            Facebook = person.Facebook,
            Twitter = person.Twitter,
            TikTok = person.TikTok,
            YouTube = person.YouTube,
            KnownFor = [],
            Credits = person.Credits ?? []
        };
    }
}
