/*
 * Snapshots and checks the SQLite catalogue rows that belong to a set of media files, and
 * validates file renames against that catalogue. CreateFileScope gathers, inside the caller's
 * transaction, every key linked to the target files: alias-chain media ids, playlists, movie works
 * and library keys. FileCondition turns that scope into a WHERE clause for each table, and
 * CaptureFileRows uses it to copy matching rows into JSON values. BumpFileState advances the
 * revision counters in the same transaction. On the rename side, ReadRenameSelection resolves
 * which files a rename covers, and ValidateRenameCatalogue checks planned moves against catalogue
 * identities and displacement archives without writing. RenameSourceIdentitiesMatch and the two
 * series lookups are narrower single-purpose reads.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;
namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    private static void BumpFileState(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx)
    {
        QuabenorCatalogDatabase.IncrementRevision(c, tx);
        // For a new key the value starts at the current UTC ticks; otherwise it becomes the larger
        // of old+1 and now, so it always rises even if the clock steps back. Example: stored 1000
        // and now 900 gives 1001. Both bumps use the caller's transaction, so they commit or roll
        // back with the changes they mark.
        Execute(c, tx, "INSERT INTO catalog_state(key,value) VALUES('session_media_revision',$now) ON CONFLICT(key) DO UPDATE SET value=MAX(CAST(value AS INTEGER)+1,CAST(excluded.value AS INTEGER))", ("$now", DateTime.UtcNow.Ticks.ToString()));
    }
    private static void Execute(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string sql, params (string, object)[] parameters)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = sql;
        // Parameters are bound by name in the order given; the command runs in the caller's
        // transaction, not in one of its own.
        foreach (var (name,value) in parameters) q.Parameters.AddWithValue(name,value);
        q.ExecuteNonQuery();
    }
    private static string SqlSet(IEnumerable<string> values)
    {
        // Null and empty values are dropped and exact duplicates removed, so ["a","o'b","a",""]
        // becomes ('a','o''b').
        var set = values.Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
        // An empty set yields "(NULL)", because "x IN (NULL)" matches no row, while "IN ()" would
        // not parse. Single quotes are doubled to keep each value a single string literal.
        return set.Length == 0 ? "(NULL)" : "(" + string.Join(',', set.Select(v=>"'"+v.Replace("'","''")+"'")) + ")";
    }
    /// <summary>
    /// Picks the key columns to filter on for each table. Path filters include the target's new
    /// path only when it is non-empty, and any table not listed falls back to a media_id filter.
    /// media_progress matches paths through its location column and also accepts relation ids,
    /// which may be null.
    /// </summary>
    private static string FileCondition(string table, CatalogueFileScope s) => table switch
    {
        "media_entities" => $"media_id IN {SqlSet(s.Targets.Select(t=>t.MediaId).Concat(s.ExtraMediaIds))} OR file_path IN {SqlSet(s.Targets.SelectMany(t=>t.NewPath.Length > 0 ? new[]{t.Path,t.NewPath} : new[]{t.Path}))}",
        "media_metadata" or "media_cast" or "catalogue_removed_files" => $"file_path IN {SqlSet(s.Targets.SelectMany(t=>t.NewPath.Length > 0 ? new[]{t.Path,t.NewPath} : new[]{t.Path}))}",
        "media_progress" => $"media_id IN {SqlSet(s.Targets.Select(t=>t.MediaId).Concat(s.ExtraMediaIds).Concat(s.RelationMediaIds ?? Array.Empty<string>()))} OR location IN {SqlSet(s.Targets.SelectMany(t=>t.NewPath.Length > 0 ? new[]{t.Path,t.NewPath} : new[]{t.Path}))}",
        "playlist_media" or "custom_playlists" => $"playlist_id IN {SqlSet(s.PlaylistIds)}",
        "movie_versions" or "movie_works" => $"work_id IN {SqlSet(s.WorkIds)}",
        "library_recent_baseline" or "library_files" or "library_indexes" => $"library_key IN {SqlSet(s.LibraryKeys)}",
        _ => $"media_id IN {SqlSet(s.Targets.Select(t=>t.MediaId).Concat(s.ExtraMediaIds))}"
    };
    private static CatalogueFileScope CreateFileScope(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, CatalogueFileTarget[] targets)
    {
        // The alias closure is read once inside this transaction; all referenced
        // rows then follow deterministically by ascending stable identifiers.
        string[] Keys(string sql)
        {
            var values = new List<string>();
            using var q = c.CreateCommand();
            q.Transaction = tx; q.CommandText = sql;
            using var r = q.ExecuteReader();
            while(r.Read()) values.Add(r.GetString(0));
            return values.Distinct().Order().ToArray();
        }
        // The recursive query starts from target ids that exist in media_entities and follows
        // watch_media_aliases to older ids, but only to old ids that no longer have an entity row.
        // UNION drops repeats, so an alias cycle ends instead of looping.
        var media = Keys("WITH RECURSIVE ids(id) AS (SELECT media_id FROM media_entities WHERE media_id IN "+SqlSet(targets.Select(t=>t.MediaId))+" UNION SELECT a.old_media_id FROM watch_media_aliases a JOIN ids ON a.media_id=ids.id WHERE NOT EXISTS(SELECT 1 FROM media_entities WHERE media_id=a.old_media_id)) SELECT id FROM ids");
        // Target ids are added back here, so a target whose entity row is already gone still
        // counts toward playlist and work lookups.
        string MediaSql() => SqlSet(targets.Select(t=>t.MediaId).Concat(media));
        // Both old and new paths are included; an empty new path is removed by SqlSet.
        string PathSql() => SqlSet(targets.SelectMany(t=>new[]{t.Path,t.NewPath}));
        // The scope carries the targets, then playlist ids, movie work ids, library keys from both
        // file tables, and extra media ids. The extra ids are entities found by path merged with
        // the alias closure, each list sorted and deduplicated by Keys.
        return new CatalogueFileScope(
            targets,
            Keys("SELECT playlist_id FROM playlist_media WHERE media_id IN "+MediaSql()+" OR location IN "+PathSql()),
            Keys("SELECT work_id FROM movie_versions WHERE version_id IN "+MediaSql()),
            Keys("SELECT library_key FROM library_files WHERE file_path IN "+PathSql()+" UNION SELECT library_key FROM library_recent_baseline WHERE file_path IN "+PathSql()),
            Keys("SELECT media_id FROM media_entities WHERE file_path IN "+PathSql()).Concat(media).Distinct().Order().ToArray());
    }
    private static HashSet<string> TableColumns(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string table)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "PRAGMA table_info(\"" + table + "\")";
        using var r = q.ExecuteReader();
        var columns = new HashSet<string>();
        while(r.Read()) columns.Add(r.GetString(1));
        return columns;
    }
    private static CatalogueFileSnapshot CaptureFileRows(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, CatalogueFileScope scope)
    {
        var tables = new Dictionary<string, Dictionary<string, JsonElement>[]>();
        foreach(var table in FileTables)
        {
            using var q = c.CreateCommand();
            q.Transaction = tx;
            var keys = TableColumns(c,tx,table).ToArray();
            // Rows are ordered by all of their columns, so they come back in a fixed order rather
            // than storage order, keyed by table name.
            q.CommandText = $"SELECT * FROM \"{table}\" WHERE {FileCondition(table,scope)} ORDER BY {string.Join(',',keys.Select(key=>"\""+key+"\""))}";
            using var r = q.ExecuteReader();
            var rows = new List<Dictionary<string, JsonElement>>();
            while(r.Read())
            {
                var row = new Dictionary<string, JsonElement>();
                // Each value is stored under its column name as a JsonElement; a NULL becomes JSON
                // null and an integer 5 becomes the JSON number 5.
                for(int i=0;i<r.FieldCount;i++) row[r.GetName(i)] = JsonSerializer.SerializeToElement(r.IsDBNull(i) ? null : r.GetValue(i));
                rows.Add(row);
            }
            tables[table] = rows.ToArray();
        }
        return new CatalogueFileSnapshot(scope,tables);
    }

    internal IReadOnlyList<MediaRenameLocalFile> ReadRenameSelection(MediaLibraryData library, MediaRenameContext context, CancellationToken cancellation)
    {
        var libraryKey = LibraryIndexStore.GetLibraryKey(library);
        using var c=QuabenorCatalogDatabase.OpenConnection(readOnly:true);
        // The identity check and the file query below share one read transaction.
        using var tx=c.BeginTransaction(deferred:true);
        var seriesId=context.SeriesId;
        if(context.Scope is MediaRenameScope.Movie or MediaRenameScope.Episode or MediaRenameScope.Series)
        {
            // Movie, episode and series scopes need a media id that parses as a GUID, either 32
            // plain digits or any other standard GUID form.
            if(!Guid.TryParseExact(context.MediaId,"N",out _) && !Guid.TryParse(context.MediaId,out _))
                throw new InvalidOperationException(LocalizationService.Get("Identité du média introuvable. Actualisez la fiche."));
            using var identity=c.CreateCommand();
            identity.Transaction=tx;
            // Yields the series id for the media: 0 for a movie, series_tmdb_id when positive,
            // tmdb_id for a tv root, and 0 otherwise. Only media whose file belongs to this
            // library is found.
            identity.CommandText="""
            SELECT CASE WHEN m.media_type='movie' COLLATE NOCASE THEN 0 WHEN m.series_tmdb_id>0 THEN m.series_tmdb_id
                WHEN m.media_type='tv' COLLATE NOCASE THEN m.tmdb_id ELSE 0 END,m.media_type
            FROM media_entities e JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE
            LEFT JOIN media_metadata m ON m.file_path=e.file_path COLLATE NOCASE
            WHERE f.library_key=$library AND e.media_id=$media;
            """;
            identity.Parameters.AddWithValue("$library",libraryKey);
            identity.Parameters.AddWithValue("$media",context.MediaId);
            using(var reader=identity.ExecuteReader())
            {
                if(!reader.Read()) throw new InvalidOperationException(LocalizationService.Get("Identité du média introuvable. Actualisez la fiche."));
                if(context.Scope==MediaRenameScope.Series)
                {
                    int current=reader.GetInt32(0);
                    // For a series rename, there must be a positive series id, the media must not
                    // be a movie, and any series id given by the context must equal the stored
                    // one. Example: context 0 with stored 1399 adopts 1399, while context 1400
                    // with stored 1399 throws.
                    if(current<=0 || !reader.IsDBNull(1) && reader.GetString(1)=="movie" || seriesId>0 && current!=seriesId)
                        throw new InvalidOperationException(LocalizationService.Get("Association de série absente ou modifiée. Actualisez la fiche."));
                    seriesId=current;
                }
            }
        }
        // A season rename needs a known series and a season number of zero or more.
        if(context.Scope==MediaRenameScope.Season && (seriesId<=0 || context.SeasonNumber is null or < 0))
            throw new InvalidOperationException(LocalizationService.Get("Identité de saison introuvable. Actualisez la fiche."));

        using var q=c.CreateCommand();
        q.Transaction=tx;
        // A short timeout keeps a locked catalog a safe failure; cancellation
        // interrupts the running query.
        q.CommandTimeout=10;
        // Season and series scopes select every non-movie file of the series, matched through
        // series_tmdb_id or a tv root's tmdb_id, and a season scope adds a season filter. Other
        // scopes select the single media id. Because the metadata filters sit in WHERE, files
        // without metadata drop out of the series-bound case.
        bool seriesBound=context.Scope is MediaRenameScope.Season or MediaRenameScope.Series;
        // summary_payload is preferred when non-empty. Rows are ordered by season and then
        // episode, with nulls last and media id breaking ties.
        q.CommandText="""
        SELECT e.media_id,e.file_path,CASE WHEN m.summary_payload<>'' THEN m.summary_payload ELSE m.payload END
        FROM library_files f JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
        LEFT JOIN media_metadata m ON m.file_path=e.file_path COLLATE NOCASE
        WHERE f.library_key=$library AND
        """+(seriesBound ? " (m.media_type<>'movie' COLLATE NOCASE AND (m.series_tmdb_id=$series OR (m.media_type='tv' COLLATE NOCASE AND m.tmdb_id=$series))) " + (context.Scope==MediaRenameScope.Season ? " AND m.season_number=$season " : "") : " e.media_id=$media ") + """
        ORDER BY m.season_number IS NULL,m.season_number,m.episode_number IS NULL,m.episode_number,e.media_id;
        """;
        q.Parameters.AddWithValue("$library",libraryKey);
        if(seriesBound) q.Parameters.AddWithValue("$series",seriesId);
        else q.Parameters.AddWithValue("$media",context.MediaId);
        if(context.Scope==MediaRenameScope.Season) q.Parameters.AddWithValue("$season",context.SeasonNumber!.Value);
        // Cancellation calls Cancel on the running command; disposing the registration detaches it
        // once reading ends.
        using var cancellationRegistration=cancellation.Register(q.Cancel);
        using var r=q.ExecuteReader();
        var result=new List<MediaRenameLocalFile>();
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var ids=new HashSet<string>(StringComparer.Ordinal);
        while(r.Read())
        {
            cancellation.ThrowIfCancellationRequested();
            var id=r.GetString(0); var path=r.GetString(1);
            // Only the first row for each media id and each path (compared case-insensitively) is
            // kept, in the query's order. A row whose id is new but whose path repeats still
            // records its id.
            if(!ids.Add(id) || !paths.Add(path)) continue;
            TmdbMediaMetadata? metadata=null;
            // Metadata that fails to parse as JSON leaves metadata null and keeps the file.
            if(!r.IsDBNull(2)) { try { metadata=JsonSerializer.Deserialize<TmdbMediaMetadata>(r.GetString(2)); } catch(JsonException) { } }
            result.Add(new(id,path,metadata));
        }
        return result;
    }

    /// <summary>Pure read-only preflight for the planned catalogue path moves.</summary>
    internal RenameCatalogueValidation ValidateRenameCatalogue(IReadOnlyList<TmdbMetadataPathMove> moves,IReadOnlyDictionary<string,string>? expectedSources=null,CancellationToken token=default,string phase="preflight",IReadOnlyList<RenameDisplacedMedia>? knownDisplacements=null,bool allowDisplacement=true,IReadOnlyList<RenameDisplacedMedia>? restoreDisplacements=null)
    {
        // Paths are normalised with GetFullPath and compared case-insensitively throughout this
        // method.
        var plannedSources=moves.Select(move=>Path.GetFullPath(move.OldPath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var identities=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var displaced=new List<RenameDisplacedMedia>();
        using var c=QuabenorCatalogDatabase.OpenConnection();
        // This method's own queries are SELECTs only, and the transaction is never committed.
        using var tx=c.BeginTransaction(deferred:true);
        using var query=c.CreateCommand();
        query.Transaction=tx;
        query.CommandText="""
        SELECT (SELECT media_id FROM media_entities WHERE file_path=$path),
            EXISTS(SELECT 1 FROM media_metadata WHERE file_path=$path),
            EXISTS(SELECT 1 FROM media_cast WHERE file_path=$path);
        """;
        // One command is reused for every lookup; Identity rebinds $path and reports the media id
        // plus whether any metadata or cast row exists for that path.
        var parameter=query.Parameters.Add("$path",SqliteType.Text);
        (string? MediaId,bool HasMetadata) Identity(string path)
        {
            parameter.Value=path;
            using var reader=query.ExecuteReader();
            if(!reader.Read()) return (null,false);
            return (reader.IsDBNull(0) ? null : reader.GetString(0),reader.GetBoolean(1) || reader.GetBoolean(2));
        }
        foreach(var move in moves)
        {
            token.ThrowIfCancellationRequested();
            var source=Path.GetFullPath(move.OldPath); var destination=Path.GetFullPath(move.NewPath);
            // Rejects a move onto its own source and two moves onto the same destination.
            if(string.Equals(source,destination,StringComparison.OrdinalIgnoreCase) || !destinations.Add(destination)) throw new IOException("Le plan contient une destination de catalogue ambiguë.");
            // A source listed twice makes Add throw, since keys are case-insensitive.
            var sourceIdentity=Identity(source); identities.Add(source,sourceIdentity.MediaId);
            // When the caller supplies expected ids, the current id of each listed source must be
            // equal to it.
            if(expectedSources is not null && expectedSources.TryGetValue(source,out var expectedId) && !string.Equals(sourceIdentity.MediaId,expectedId)) { UiPerformanceTrace.Event("RENAME_CATALOGUE_SOURCE_CHANGED",$"old={source} expected_id={expectedId} actual_id={sourceIdentity.MediaId}"); throw new IOException("L’identité du fichier a changé depuis l’aperçu : "+source); }
            // A destination that is also a planned source is vacated by the plan, so it is not
            // checked. Example: with A→B and B→C, B is skipped.
            if(plannedSources.Contains(destination)) continue;
            var occupant=Identity(destination);
            var known=knownDisplacements?.SingleOrDefault(item=>string.Equals(item.OriginalPath,destination,StringComparison.OrdinalIgnoreCase));
            if(occupant.MediaId is null && !occupant.HasMetadata)
            {
                if(known is not null) throw new IOException("L’ancienne fiche a changé depuis la préparation du renommage.");
                continue;
            }
            // An occupied destination is refused when displacement is off. Outside the commit
            // phase it is also refused if a real file or directory exists there, so only
            // catalogue-only leftovers may be displaced then.
            if(!allowDisplacement || phase is not "commit" && (File.Exists(destination) || Directory.Exists(destination))) throw new IOException("Une destination réellement occupée ne peut pas être remplacée : "+destination);
            // With a recorded displacement list, the occupant must match its entry by media id and
            // metadata flag.
            if(knownDisplacements is not null && (known is null || occupant.MediaId!=known.MediaId || occupant.HasMetadata!=known.HadMetadata)) throw new IOException("La fiche réservant le nom a changé ; rouvrez l’aperçu : "+destination);
            // A recorded plan is reused; otherwise a new archive is planned for the occupant.
            var archive=known ?? RenameCatalogueArchive.Plan(destination,occupant.MediaId,occupant.HasMetadata);
            // The archive target must pass RenameCatalogueArchive.Valid and must not already exist
            // on disk.
            if(!RenameCatalogueArchive.Valid(archive) || File.Exists(archive.ArchivePath) || Directory.Exists(archive.ArchivePath)) throw new IOException("L’adresse interne de conservation de la fiche n’est pas disponible.");
            displaced.Add(archive);
            UiPerformanceTrace.Event("RENAME_STALE_ENTRY_PLANNED",$"old={source} new={destination} source_id={sourceIdentity.MediaId} preserved_id={occupant.MediaId} archive={archive.ArchiveId} phase={phase} read_only=true");
        }
        // Every expected source must still be in the plan; with the per-move check above, this
        // catches a scope that shrank or grew.
        if(expectedSources is not null && expectedSources.Keys.Any(source=>!plannedSources.Contains(Path.GetFullPath(source)))) throw new IOException("Le périmètre du catalogue a changé depuis l’aperçu.");
        // The recorded displacements must all have been met again, one for one.
        if(knownDisplacements is not null && knownDisplacements.Count!=displaced.Count) throw new IOException("Le périmètre des anciennes fiches a changé depuis la préparation.");
        // Each displacement to restore must still match its archived state. If its original path
        // is not vacated by the plan, that path must be empty in both the catalogue and on disk.
        foreach(var displacement in restoreDisplacements ?? Array.Empty<RenameDisplacedMedia>())
        {
            if(!RenameCatalogueArchive.Matches(c,tx,displacement,archived:true)) throw new IOException("La fiche conservée a été réassociée depuis ce renommage ; annulation à vérifier.");
            if(!plannedSources.Contains(displacement.OriginalPath))
            {
                var original=Identity(displacement.OriginalPath);
                if(original.MediaId is not null || original.HasMetadata || File.Exists(displacement.OriginalPath) || Directory.Exists(displacement.OriginalPath)) throw new IOException("L’ancienne fiche ne peut pas être rétablie sur un chemin occupé.");
            }
        }
        UiPerformanceTrace.Event("RENAME_CATALOGUE_PREFLIGHT_COMPLETE",$"paths={moves.Count} phase={phase} read_only=true");
        // Returns each source's current media id (null where none) and the planned displacements.
        return new(identities,displaced);
    }
    internal bool RenameSourceIdentitiesMatch(IReadOnlyDictionary<string,string> expected)
    {
        using var connection=QuabenorCatalogDatabase.OpenConnection();
        using var tx=connection.BeginTransaction(deferred:true);
        using var command=connection.CreateCommand();
        command.Transaction=tx;
        command.CommandText="SELECT media_id FROM media_entities WHERE file_path=$path";
        var parameter=command.Parameters.Add("$path",SqliteType.Text);
        // Paths are looked up exactly as given, with no normalisation. The loop stops at the first
        // mismatch, and a missing row reads as null.
        foreach(var (path,id) in expected)
        {
            parameter.Value=path;
            if(!string.Equals(command.ExecuteScalar() as string,id)) return false;
        }
        return true;
    }

    /// <summary>Series roots with their media entity, root file and display title.</summary>
    internal (int SeriesId,string MediaId,string FilePath,string MediaTitle)[] LoadSeriesStructureOwners()
    {
        using var connection=QuabenorCatalogDatabase.OpenConnection();
        using var command=connection.CreateCommand();
        // Groups tv, episode and season rows by series id (series_tmdb_id when positive, else
        // tmdb_id) and takes the smallest file path as the root. A root without an entity gets an
        // empty media id.
        command.CommandText="""
        WITH roots AS (
            SELECT CASE WHEN series_tmdb_id>0 THEN series_tmdb_id ELSE tmdb_id END AS series_id,
                   MIN(file_path) AS file_path
            FROM media_metadata
            WHERE media_type IN ('tv','episode','season')
              AND (series_tmdb_id>0 OR (media_type='tv' AND tmdb_id>0))
            GROUP BY CASE WHEN series_tmdb_id>0 THEN series_tmdb_id ELSE tmdb_id END
        )
        SELECT roots.series_id,COALESCE(entity.media_id,''),roots.file_path,metadata.display_title
        FROM roots JOIN media_metadata metadata ON metadata.file_path=roots.file_path
        LEFT JOIN media_entities entity ON entity.file_path=roots.file_path;
        """;
        using var reader=command.ExecuteReader();
        var rows=new List<(int,string,string,string)>();
        while(reader.Read()) rows.Add((reader.GetInt32(0),reader.GetString(1),reader.GetString(2),reader.GetString(3)));
        return rows.ToArray();
    }

    internal (string FilePath,string DisplayTitle)? FindSeriesCountRepresentative(int seriesId,Func<string,bool> inScope)
    {
        using var connection=QuabenorCatalogDatabase.OpenConnection();
        using var command=connection.CreateCommand();
        command.CommandText="""
        SELECT file_path,display_title FROM media_metadata
        WHERE series_tmdb_id=$series AND media_type IN ('tv','episode','season')
        ORDER BY file_path;
        """;
        command.Parameters.AddWithValue("$series",seriesId);
        using var reader=command.ExecuteReader();
        // Scans the series' files in path order and returns the first one the predicate accepts,
        // or null if none. Unlike the root query, rows match here only through series_tmdb_id.
        while(reader.Read())
        {
            var path=reader.GetString(0);
            if(inScope(path)) return (path,reader.GetString(1));
        }
        return null;
    }
}
