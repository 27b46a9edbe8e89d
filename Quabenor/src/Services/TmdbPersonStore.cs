/*
 * Stores TMDB person sheets in the catalog's person_metadata table and resolves portrait files
 * from them. Each row is keyed by person id and language and holds a JSON payload plus an update
 * time in ticks. Languages are compared after NormalizeLanguage, so "fr" and "fr_FR" both match
 * "fr-FR". LoadFreshPersonIds, Load and ResolveLocalized read rows of one language and decide
 * which are fresh, or merge them newest first. ResolvePortrait tries sources in turn: sheets, then
 * cast entries in media metadata and a caller fallback, then files in the images directory. Save
 * replaces a whole payload and its timestamp, while SaveProfileImagePath patches only the portrait
 * path inside a transaction and rereads each row to check it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

/// <summary>Résout les portraits acteurs sans relancer TMDB.</summary>
public sealed class TmdbPersonStore
{
    /// <summary>
    /// Trims, turns underscores into hyphens and widens a neutral culture to its default specific
    /// culture, so "fr" becomes "fr-FR" and "en_US" becomes "en-US".
    /// </summary>
    internal static string NormalizeLanguage(string language)
    {
        try
        {
            var culture = CultureInfo
                .GetCultureInfo(language.Trim().Replace('_', '-'));
            return (culture.IsNeutralCulture
                ? CultureInfo.CreateSpecificCulture(culture.Name)
                : culture).Name;
        }
        catch (CultureNotFoundException)
        {
            // An unknown culture name comes back exactly as given, untrimmed, so it only matches
            // the same raw text.
            return language;
        }
    }
    /// <summary>Identifie les acteurs dont le catalogue possède une fiche canonique récente.
    /// </summary>
    public HashSet<int> LoadFreshPersonIds(
        IReadOnlyCollection<int> requestedIds,
        string language,
        int minimumDataVersion,
        IReadOnlySet<int>? portraitRequiredIds = null,
        int requiredDetailFlags = 3)
    {
        // Duplicate ids collapse here, and an empty request returns an empty set without opening
        // the database.
        var ids = requestedIds.ToHashSet();
        var result = new HashSet<int>();
        if (ids.Count == 0) return result;

        using var conn = QuabenorCatalogDatabase.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Every row is read and filtered in C#, so the language test goes through
        // NormalizeLanguage instead of an exact SQL comparison.
        cmd.CommandText = """
            SELECT person_id,payload,updated_ticks,language FROM person_metadata;
            """;
        using var reader = cmd.ExecuteReader();
        // Rows updated more than 30 days ago are stale. A row first created by
        // SaveProfileImagePath has updated_ticks 0, so it stays stale until Save rewrites it.
        var staleBefore = (DateTime.UtcNow - TimeSpan.FromDays(30)).Ticks;
        while (reader.Read())
        {
            if (NormalizeLanguage(reader.GetString(3)) != NormalizeLanguage(language)) continue;
            var id = reader.GetInt32(0);
            if (!ids.Contains(id) || reader.GetInt64(2) < staleBefore) continue;
            try
            {
                using var document = JsonDocument.Parse(reader.GetString(1));
                var root = document.RootElement;
                // The payload must repeat the row's id and carry a DataVersion of at least
                // minimumDataVersion. If either property is missing, the row is skipped.
                if (!root.TryGetProperty("TmdbId", out var idProperty)
                    || idProperty.GetInt32() != id
                    || !root.TryGetProperty("DataVersion", out var version)
                    || version.GetInt32() < minimumDataVersion) continue;
                // A payload without CachedDetailFlags counts as 3. Every required bit must be set:
                // flags 1 against the default requirement 3 gives 1 & 3 = 1, which is not 3, so
                // the row is skipped.
                var detailFlags = root.TryGetProperty(
                    nameof(TmdbPersonMetadata.CachedDetailFlags),
                    out var flags) ? flags.GetInt32() : 3;
                if ((detailFlags & requiredDetailFlags) != requiredDetailFlags)
                    continue;
                var profilePath = root.TryGetProperty(
                    "ProfileLocalPath", out var path) ? path.GetString() : null;
                // For an id that needs a portrait but has no local path, the row counts only if
                // the Portrait evidence is verified, says Unavailable and is not due for
                // revalidation. In other words, the missing portrait must be confirmed.
                if (portraitRequiredIds is not null
                    && portraitRequiredIds.Contains(id)
                    && string.IsNullOrWhiteSpace(profilePath))
                {
                    var evidence = root.TryGetProperty(
                        nameof(TmdbPersonMetadata.SourceData), out var sources)
                        && sources.TryGetProperty(
                            "Portrait", out var portrait)
                        ? portrait.Deserialize<SourceDataEvidence>() : null;
                    if (!SourceData.IsVerified(evidence)
                        || evidence!.Availability != SourceDataAvailability.Unavailable
                        || SourceData.IsRevalidationDue(evidence)) continue;
                }
                // Because && binds tighter than ||, a row passes with no path at all, or with a
                // path to an existing non-empty file.
                if (string.IsNullOrWhiteSpace(profilePath)
                    || File.Exists(profilePath)
                    && new FileInfo(profilePath).Length > 0) result.Add(id);
            }
            catch (Exception exception) when (exception is JsonException
                or InvalidOperationException or FormatException
                or IOException or UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>
    /// Each stage returns as soon as a readable candidate appears. The seen set and the diagnostics
    /// list are shared by all stages, so a path is judged only once, and the result carries the
    /// whole trail whether or not a file was found.
    /// </summary>
    internal PortraitResolution ResolvePortrait(
        int personId, string language = "", string? fallback = null,
        Func<string, bool>? isValid = null)
    {
        // Callers may pass their own readability check; the default checks that the image can be
        // read.
        isValid ??= LibraryThumbnailStore.IsImageReadable;
        var candidates = new List<(string Path, string Source, string Language)>();
        var diagnostics = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A non-positive id returns before any database work, with the reason in Diagnostics.
        if (personId <= 0)
            return new PortraitResolution(null, "none", language,
                false, "invalid_person_id");
        using var conn = QuabenorCatalogDatabase.OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            // Rows come newest first, and the stable OrderBy below keeps that order within each
            // language rank.
            cmd.CommandText = """
                SELECT payload,language FROM person_metadata
                WHERE person_id = $person_id ORDER BY updated_ticks DESC;
                """;
            cmd.Parameters.AddWithValue("$person_id", personId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var person = JsonSerializer.Deserialize<TmdbPersonMetadata>(
                        reader.GetString(0));
                    var path = person?.ProfileLocalPath;
                    // A sheet whose TmdbId disagrees with the row key is dropped without a
                    // diagnostic entry.
                    if (person is null || person.TmdbId != personId) continue;
                    var rowLanguage = reader.GetString(1);
                    diagnostics.Add($"sql[{rowLanguage}]=" + (path ?? "null"));
                    if (!string.IsNullOrWhiteSpace(path))
                        candidates.Add((
                            path,
                            "person_metadata", rowLanguage));
                }
                catch (JsonException)
                {
                    // Unparseable sheets are recorded with their row language so the trail shows
                    // which ones failed.
                    diagnostics.Add("invalid_sheet=" + reader.GetString(1));
                }
            }
            reader.Close();
            // Sheets whose normalized language equals the requested one are tried first, then
            // every other language.
            var resolved = Resolve(candidates.OrderBy(
                c => NormalizeLanguage(c.Language) == NormalizeLanguage(language) ? 0 : 1));
            if (resolved is not null) return resolved;
            // Second stage: for each media, in file_path order, whose cast table lists the person,
            // the ProfileLocalPath of that person's first cast entry in the media payload becomes
            // a candidate with language "*".
            using var castCmd = conn.CreateCommand();
            castCmd.CommandText = """
                SELECT m.payload FROM media_metadata m JOIN media_cast c ON c.file_path=m.file_path
                WHERE c.person_id=$id ORDER BY m.file_path;
                """;
            castCmd.Parameters.AddWithValue("$id", personId);
            using var castReader = castCmd.ExecuteReader();
            while (castReader.Read())
            {
                try
                {
                    var cast = JsonSerializer.Deserialize<TmdbMediaMetadata>(
                        castReader.GetString(0))?.Cast?.FirstOrDefault(
                            p => p.TmdbId == personId)?.ProfileLocalPath;
                    if (cast is not null) candidates.Add((cast, "media_cast", "*"));
                }
                catch (JsonException) { }
            }
            castReader.Close();
            if (fallback is not null) candidates.Add((fallback, "display_fallback", language));
            // The list still holds the first-stage sheet paths, but seen skips them, so only the
            // cast and fallback paths are judged now.
            var impactResolved = Resolve(candidates);
            if (impactResolved is not null) return impactResolved;

            // Last stage: files named person-{id}-[16 hex digits-]w1280, w780, w500 or w342 with
            // any extension, that pass isValid, are grouped by their hash; names without a hash
            // form the empty group.
            if (Directory.Exists(QuabenorStoragePaths.ImagesDirectory))
            {
                var discovered = Directory.EnumerateFiles(
                        QuabenorStoragePaths.ImagesDirectory, $"person-{personId}-*.*")
                    .Select(path => (Path: path, Match: Regex.Match(
                        Path.GetFileName(path),
                        $@"^person-{personId}-(?:([A-Fa-f0-9]{{16}})-)?w(?:1280|780|500|342)\.[^.]+$")))
                    .Where(item => item.Match.Success && isValid(item.Path))
                    .ToArray();
                var sources = discovered
                    .GroupBy(item => item.Match.Groups[1].Value,
                        StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Only a single group is unambiguous, and its w1280 file is preferred. For
                // example, person-42-w500.jpg and a hashed person-42 w780 file form two groups, so
                // nothing is returned and the count is recorded.
                if (sources.Length == 1)
                {
                    var cache = sources[0].OrderByDescending(
                        item => item.Path.Contains("-w1280.", StringComparison.OrdinalIgnoreCase))
                        .First().Path;
                    return Candidate(cache, "person_id_cache", "*");
                }
                diagnostics.Add($"unreferenced_versions={sources.Length}");
            }

            // Nothing usable gives a null path with source "none" and the diagnostics joined by
            // semicolons.
            return new PortraitResolution(null, "none", language, false,
                string.Join(";", diagnostics));
        }

        // Tries entries in order. Paths already seen are skipped, compared case-insensitively.
        // Files whose person-N prefix names another id are also skipped.
        PortraitResolution? Resolve(
            IEnumerable<(string Path, string Source, string Language)> entries)
        {
            foreach (var (path, source, rowLanguage) in entries)
            {
                if (!seen.Add(path)) continue;
                var fileName = System.IO.Path.GetFileName(path);
                var fileOwner = Regex.Match(
                    fileName, @"^person-(\d+)(?:-|\.)", RegexOptions.IgnoreCase);
                // The captured digits are compared as text, so person-042-... for id 42 counts as
                // another person because "042" is not "42".
                if (fileOwner.Success && fileOwner.Groups[1].Value != personId.ToString())
                {
                    diagnostics.Add($"wrong_person={path}");
                    continue;
                }
                var decodable = isValid(path);
                diagnostics.Add($"{source}:{path}:decodable={decodable}");
                // Hashed names look like person-{id}-{16 hex}-w{width}.{ext}; only these can be
                // swapped for siblings of the same hash below.
                var match = Regex.Match(fileName,
                    $@"^person-{personId}-([A-Fa-f0-9]{{16}})-w\d+\.[^.]+$");
                if (!match.Success)
                {
                    // Legacy cache names carry no source hash; only the W1280 sibling of the
                    // same name is accepted in their place.
                    var legacyName = Regex.IsMatch(
                        fileName,
                        $@"^person-{personId}-w(?:342|500|780)\.[^.]+$",
                        RegexOptions.IgnoreCase);
                    // Swaps the width for w1280 in the same directory, so person-42-w500.jpg
                    // becomes person-42-w1280.jpg. If that sibling is unreadable, the legacy path
                    // itself is still judged by decodable below.
                    var legacyCache = legacyName ? Path.Combine(
                        Path.GetDirectoryName(path)!,
                        Regex.Replace(fileName, @"-w\d+(?=\.)", "-w1280")) : null;
                    if (legacyCache is not null && isValid(legacyCache))
                        return Candidate(legacyCache, "same_source_legacy_cache", rowLanguage);
                }
                // Siblings with the same hash are searched in the images directory when the path
                // is unreadable, or when KeepOriginalImages is on and the path is not already
                // w1280. They are ordered w1280 first. An unreadable path accepts any valid
                // sibling, while a readable one only trades up to a w1280 sibling.
                if (match.Success && Directory.Exists(QuabenorStoragePaths.ImagesDirectory)
                    && (!decodable
                        || CacheProfileService.Current.KeepOriginalImages
                            && !path.Contains("-w1280.", StringComparison.OrdinalIgnoreCase)))
                    foreach (var candidate in Directory.EnumerateFiles(
                        QuabenorStoragePaths.ImagesDirectory,
                        $"person-{personId}-{match.Groups[1].Value}-w*.*")
                        .OrderByDescending(p => p.Contains("-w1280.", StringComparison.OrdinalIgnoreCase)))
                        if (isValid(candidate)
                            && (!decodable || candidate.Contains(
                                "-w1280.", StringComparison.OrdinalIgnoreCase)))
                            return Candidate(candidate, "same_source_cache", rowLanguage);
                // An unreadable path with no usable sibling falls through to the next entry.
                if (decodable) return Candidate(path, source, rowLanguage);
            }
            return null;
        }

        // The diagnostics are joined at the moment of the call, so the trail ends at the chosen
        // candidate. IsThumbnail reports whether the file sits directly in the library thumbnail
        // directory.
        PortraitResolution Candidate(string path, string source, string rowLanguage)
            => new(path, source, rowLanguage,
                IsThumbnailPath(path), string.Join(";", diagnostics));
    }

    /// <summary>
    /// Path is null only when no candidate was accepted; Source names the stage or the cache rule
    /// that produced it.
    /// </summary>
    internal sealed record PortraitResolution(
        string? Path, string Source, string Language, bool IsThumbnail,
        string Diagnostics);

    /// <summary>Retourne vrai si le chemin est une vignette de la bibliothèque.</summary>
    /// <remarks>Le répertoire de vignettes est la source de vérité.</remarks>
    internal static bool IsThumbnailPath(string path)
        => string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.GetFullPath(LibraryThumbnailStore.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Retourne la référence du portrait d’une personne, quelle que soit sa langue.</summary>
    public string? LoadProfileImagePath(int personId)
        => ResolvePortrait(personId).Path;

    /// <summary>Enregistre la référence du portrait local d’une personne pour une langue.</summary>
    public bool SaveProfileImagePath(
        int personId, string language, string profileLocalPath)
    {
        // Bad arguments throw ArgumentException. An unreadable image, or a file name that claims
        // another person id, throws IOException before the database is opened.
        if (personId <= 0 || string.IsNullOrWhiteSpace(language)
            || string.IsNullOrWhiteSpace(profileLocalPath))
            throw new ArgumentException("Identité ou référence du portrait invalide.");
        if (!LibraryThumbnailStore.IsImageReadable(profileLocalPath))
            throw new IOException("Le portrait local n’est pas exploitable.");
        var fileOwner = Regex.Match(Path.GetFileName(profileLocalPath),
            @"^person-(\d+)(?:-|\.)", RegexOptions.IgnoreCase);
        if (fileOwner.Success && fileOwner.Groups[1].Value != personId.ToString())
            throw new IOException("Le portrait appartient à une autre personne.");
        using var conn = QuabenorCatalogDatabase.OpenConnection();
        // The read, the upserts and the checks share one transaction. Any throw disposes it
        // without Commit, which rolls back every write made here.
        using var transaction = conn.BeginTransaction();
        using var guard = conn.CreateCommand();
        guard.Transaction = transaction;
        guard.CommandText = """
            SELECT language,payload FROM person_metadata WHERE person_id=$id
            """;
        guard.Parameters.AddWithValue("$id", personId);
        var rows = new List<(string Language, string? Path)>();
        using (var reader = guard.ExecuteReader())
            while (reader.Read())
            {
                var rowLanguage = reader.GetString(0);
                // Only rows whose normalized language matches are touched; other languages keep
                // their own portrait. A matching row whose payload names another id, or is null,
                // aborts the whole save.
                if (!NormalizeLanguage(rowLanguage).Equals(
                    NormalizeLanguage(language),
                    StringComparison.OrdinalIgnoreCase)) continue;
                var row = JsonSerializer.Deserialize<TmdbPersonMetadata>(
                    reader.GetString(1));
                if (row?.TmdbId != personId) throw new IOException(
                    "La fiche personne persistante ne correspond pas à son identité.");
                rows.Add((rowLanguage, row.ProfileLocalPath));
            }
        // Paths are compared case-insensitively here, so a row differing only in case already
        // counts as holding the portrait.
        var replaceable = rows.Where(row => !string.Equals(
            row.Path, profileLocalPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Toutes les fiches de cette langue portent déjà ce portrait : rien à écrire.
        if (rows.Count > 0 && replaceable.Length == 0)
        {
            // The transaction commits even though nothing was written, and false tells the caller
            // there was no change.
            transaction.Commit();
            return false;
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        // A new row gets a minimal payload with CachedDetailFlags 0 and updated_ticks 0. An
        // existing row keeps its payload and timestamp, and json_set rewrites only
        // ProfileLocalPath.
        cmd.CommandText = """
            INSERT INTO person_metadata(person_id,language,payload,updated_ticks)
            VALUES($id,$language,$new,0)
            ON CONFLICT(person_id,language) DO UPDATE SET payload=json_set(
                person_metadata.payload,'$.ProfileLocalPath',$path);
            """;
        cmd.Parameters.AddWithValue("$id", personId);
        cmd.Parameters.AddWithValue("$language", language);
        cmd.Parameters.AddWithValue("$path", profileLocalPath);
        cmd.Parameters.AddWithValue("$new", JsonSerializer.Serialize(
            new TmdbPersonMetadata {
                TmdbId = personId, ProfileLocalPath = profileLocalPath,
                CachedDetailFlags = 0 }));
        // With no matching row, one insert uses the caller's language string as given, without
        // normalizing it. Otherwise each row is updated under its own stored language, so rows
        // "fr" and "fr-FR" both receive the path.
        var adoptUnknown = replaceable.Length == 0;
        foreach (var row in adoptUnknown ? [language] : replaceable.Select(r => r.Language))
        {
            cmd.Parameters["$language"].Value = row;
            // Exactly one affected row is expected from each upsert.
            if (cmd.ExecuteNonQuery() != 1) throw new IOException(
                "La référence du portrait n’a pas été enregistrée.");
            // The reread compares the path with case-sensitive equality and checks the id before
            // the next language is written.
            using var verify = conn.CreateCommand();
            verify.Transaction = transaction;
            verify.CommandText = """
                SELECT payload FROM person_metadata WHERE person_id=$id AND language=$language
                """;
            verify.Parameters.AddWithValue("$id", personId);
            verify.Parameters.AddWithValue("$language", row);
            var persisted = JsonSerializer.Deserialize<TmdbPersonMetadata>(
                (string)verify.ExecuteScalar()!);
            if (persisted?.TmdbId != personId
                || persisted.ProfileLocalPath != profileLocalPath)
                throw new IOException(
                    "La référence persistée du portrait n’a pas pu être validée.");
        }
        // The commit happens only after every row has been written and checked, and true reports
        // the change.
        transaction.Commit();
        return true;
    }

    /// <summary>Charge la fiche TMDB mise en cache d’une personne, si elle existe.</summary>
    /// <remarks>Retourne null quand la personne n’est pas connue.</remarks>
    public (TmdbPersonMetadata Person, DateTime UpdatedUtc)? Load(
        int personId, string language)
    {
        // A non-positive id returns null without opening the database.
        if (personId <= 0) return null;
        // Any SqliteException, JsonException or ArgumentException raised inside returns null, the
        // same result as an unknown person.
        try
        {
            using var conn = QuabenorCatalogDatabase.OpenConnection();
            using var cmd = conn.CreateCommand();
            // The SQL order does not decide the result, because rows are filtered by normalized
            // language below and reordered by ResolveLocalized.
            cmd.CommandText = """
                SELECT payload, updated_ticks, language
                FROM person_metadata
                WHERE person_id = $person_id
                ORDER BY updated_ticks DESC, CASE WHEN language=$language THEN 0 ELSE 1 END;
                """;
            cmd.Parameters.AddWithValue("$person_id", personId);
            cmd.Parameters.AddWithValue(
                "$language", NormalizeLanguage(language));
            using var reader = cmd.ExecuteReader();
            var rows = new List<(string Language, string Payload, long UpdatedTicks)>();
            while (reader.Read())
            {
                var rowLanguage = reader.GetString(2);
                if (!NormalizeLanguage(rowLanguage).Equals(
                    NormalizeLanguage(language),
                    StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var person = JsonSerializer.Deserialize<TmdbPersonMetadata>(reader.GetString(0));
                    if (person is null || person.TmdbId != personId) continue;
                    var updatedTicks = reader.GetInt64(1);
                    // Clamping keeps out-of-range tick values from throwing in the DateTime
                    // constructor; a negative value becomes DateTime.MinValue.
                    var updatedUtc = new DateTime(
                        Math.Clamp(updatedTicks, DateTime.MinValue.Ticks,
                            DateTime.MaxValue.Ticks),
                        DateTimeKind.Utc);
                    // The payload text is passed on rather than the parsed object, and
                    // ResolveLocalized parses it again.
                    rows.Add((rowLanguage, reader.GetString(0), updatedUtc.Ticks));
                }
                catch (JsonException) { }
            }
            return ResolveLocalized(personId, language, rows);
        }
        catch (Exception ex) when (ex is SqliteException or JsonException or ArgumentException)
        { return null; }
    }

    /// <summary>Résout des fiches localisées sans recopier les biographies traduites.</summary>
    internal static (TmdbPersonMetadata Person, DateTime UpdatedUtc)? ResolveLocalized(
        int personId, string language,
        IEnumerable<(string Language, string Payload, long UpdatedTicks)> rows)
    {
        // Only rows whose normalized language matches, and whose payload repeats the id, are kept,
        // newest first.
        var loaded = new List<(TmdbPersonMetadata Person, long UpdatedTicks)>();
        foreach (var row in rows.Where(row => NormalizeLanguage(row.Language) == NormalizeLanguage(language))
            .OrderByDescending(row => row.UpdatedTicks))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<TmdbPersonMetadata>(row.Payload);
                if (parsed?.TmdbId == personId)
                    loaded.Add((parsed, row.UpdatedTicks));
            }
            catch (JsonException) { }
        }
        if (loaded.Count == 0) return null;
        // The newest sheet is the base, and it is modified in place. The remaining rows, none
        // newer than the base, only fill its gaps.
        var person = loaded[0].Person;
        foreach (var newer in loaded[1..].Select(row => row.Person))
        {
            // A true health flag in any row sets it on the base; a false or null one never clears
            // it.
            if (newer.HasCachedBiography == true) person.HasCachedBiography = true;
            if (newer.HasCachedFilmography == true) person.HasCachedFilmography = true;
            // The first later row with a biography supplies its text and language, and bit 1 is
            // set, so base flags 2 become 3.
            if (string.IsNullOrWhiteSpace(person.Biography) && !string.IsNullOrWhiteSpace(newer.Biography))
            {
                person.Biography = newer.Biography;
                person.BiographyLanguage = newer.BiographyLanguage;
                person.CachedDetailFlags |= 1;
            }
            // A blank name or portrait path is filled from the first later row that has one, since
            // the test fails once the field is filled.
            if (string.IsNullOrWhiteSpace(person.Name))
                person.Name = newer.Name;
            if (string.IsNullOrWhiteSpace(person.ProfileLocalPath))
                person.ProfileLocalPath = newer.ProfileLocalPath;
        }
        // The date is the base row's, clamped again because callers can pass any ticks.
        return (person, new DateTime(
            Math.Clamp(loaded[0].UpdatedTicks, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks),
            DateTimeKind.Utc));
    }

    /// <summary>Enregistre une fiche TMDB par clé stable et langue d’affichage.</summary>
    public void Save(TmdbPersonMetadata person, string language)
    {
        // Only payloads whose two health flags are both null may be saved; ResolveLocalized is the
        // code here that sets them.
        if (person.HasCachedBiography is not null || person.HasCachedFilmography is not null)
            throw new InvalidOperationException(
                "Un instantané de santé partiel ne peut pas remplacer une fiche acteur complète.");
        // A non-positive id is ignored silently, without an error.
        if (person.TmdbId <= 0) return;
        try
        {
            using var conn = QuabenorCatalogDatabase.OpenConnection();
            using var cmd = conn.CreateCommand();
            // The whole payload and updated_ticks are replaced. This is what makes a row fresh for
            // the 30-day window in LoadFreshPersonIds.
            cmd.CommandText = """
                INSERT INTO person_metadata(person_id, language, payload, updated_ticks)
                VALUES($person_id, $language, $payload, $updated_ticks)
                ON CONFLICT(person_id, language) DO UPDATE SET
                    payload = excluded.payload,
                    updated_ticks = excluded.updated_ticks;
                """;
            cmd.Parameters.AddWithValue("$person_id", person.TmdbId);
            // The language is stored normalized, unlike the first insert in SaveProfileImagePath,
            // which stores the caller's text as given.
            cmd.Parameters.AddWithValue("$language", NormalizeLanguage(language));
            cmd.Parameters.AddWithValue(
                "$payload", JsonSerializer.Serialize(person));
            cmd.Parameters.AddWithValue(
                "$updated_ticks", DateTime.UtcNow.Ticks);
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            // Only SQLite failures are wrapped in an IOException; other exceptions, such as
            // serialization errors, propagate unchanged.
            throw new IOException(
                "La fiche acteur n’a pas pu être enregistrée dans le catalogue.", ex);
        }
    }
}
