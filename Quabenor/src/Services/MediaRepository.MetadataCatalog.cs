/*
 * Fronts the metadata store and the catalog database with four per-path read caches (details,
 * summaries, and the two sets of paths known to have neither) plus a whole-catalog copy, all
 * guarded by _gate and tied to the metadata file's modification time and length. Reads call
 * RefreshRevision first, which empties every cache once that stamp moves, and write results back
 * only if the stamp read after the query still matches. Most path-based writes go to _store or the
 * database first and, on success, call Invalidate, which evicts the touched paths, records the new
 * stamp as already seen and raises Changed. PollExternalChanges compares the stamp with the last
 * one seen to detect writes from elsewhere.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;
namespace FusePlayer.Services;
public sealed partial class MediaRepository
{
    /// <summary>
    /// The first call only records a baseline and returns false, because _observedRevisionLoaded is
    /// still false. After that, any difference counts as a change: with a recorded stamp of length
    /// 500 and a disk length of 640 at the same time, it clears the read caches, publishes an
    /// "external" change and returns true. Invalidate updates _observedRevision after this
    /// repository's own writes, so those are not reported here.
    /// </summary>
    public bool PollExternalChanges() { var disk=_store.GetMetadataFileStamp(); bool changed; lock(_gate){ changed=_observedRevisionLoaded&&(_observedRevision.Modified!=disk.Modified||_observedRevision.Length!=disk.Length); _observedRevision=disk; _observedRevisionLoaded=true; } if(!changed)return false; InvalidateReadCache(); PublishChange(new("external","","",null,null,null)); return true; }
    public string? FindMediaId(string path)
    {
        // Blank input returns null without opening a connection. The path is normalised with
        // Path.GetFullPath before the lookup, and the ArgumentException that call can raise is
        // caught along with database and I/O errors, so every failure reads as "not found".
        if(string.IsNullOrWhiteSpace(path))return null;try{using var c=QuabenorCatalogDatabase.OpenConnection();using var q=c.CreateCommand();q.CommandText="SELECT media_id FROM media_entities WHERE file_path = $path;";q.Parameters.AddWithValue("$path",Path.GetFullPath(path));return q.ExecuteScalar() as string;}catch(Exception ex)when(ex is SqliteException or IOException or ArgumentException){return null;}
    }
    /// <summary>
    /// Paths are looked up exactly as given, without Path.GetFullPath. They are deduplicated
    /// ignoring case and queried in chunks of 400, each chunk bound as $p0, $p1 and so on, which
    /// keeps every statement's parameter count bounded. Database errors propagate, and paths with
    /// no row are simply absent from the result.
    /// </summary>
    internal IReadOnlyDictionary<string,string>FindMediaIds(IEnumerable<string>paths){var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);using var c=QuabenorCatalogDatabase.OpenConnection();foreach(var chunk in paths.Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(400)){using var q=c.CreateCommand();var names=chunk.Select((_,i)=>"$p"+i).ToArray();q.CommandText="SELECT file_path,media_id FROM media_entities WHERE file_path IN ("+string.Join(",",names)+")";for(int i=0;i<chunk.Length;i++)q.Parameters.AddWithValue(names[i],chunk[i]);using var r=q.ExecuteReader();while(r.Read())result[r.GetString(0)]=r.GetString(1);}return result;}
    public string? FindPath(string mediaId)
    {
        // Blank ids return null, and database or I/O errors also give null rather than an
        // exception.
        if(string.IsNullOrWhiteSpace(mediaId))return null;try{using var c=QuabenorCatalogDatabase.OpenConnection();using var q=c.CreateCommand();q.CommandText="SELECT file_path FROM media_entities WHERE media_id = $id;";q.Parameters.AddWithValue("$id",mediaId);return q.ExecuteScalar() as string;}catch(Exception ex)when(ex is SqliteException or IOException){return null;}
    }
    /// <summary>
    /// Same chunked lookup as FindMediaIds, but ids are compared ordinally, so ids differing only
    /// in case are queried separately.
    /// </summary>
    internal IReadOnlyDictionary<string,string>FindPaths(IEnumerable<string>mediaIds){var result=new Dictionary<string,string>(StringComparer.Ordinal);using var c=QuabenorCatalogDatabase.OpenConnection();foreach(var chunk in mediaIds.Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct().Chunk(400)){using var q=c.CreateCommand();var names=chunk.Select((_,i)=>"$p"+i).ToArray();q.CommandText="SELECT media_id,file_path FROM media_entities WHERE media_id IN ("+string.Join(",",names)+")";for(int i=0;i<chunk.Length;i++)q.Parameters.AddWithValue(names[i],chunk[i]);using var r=q.ExecuteReader();while(r.Read())result[r.GetString(0)]=r.GetString(1);}return result;}
    /// <summary>
    /// Moves whose paths are equal ignoring case are dropped. Tuple Distinct is case-sensitive and
    /// removes only exact repeats. All moves share one transaction, so an exception before Commit
    /// discards every one of them. Caches and events are touched only after the commit.
    /// </summary>
    public void MoveIdentities(IEnumerable<(string OldPath,string NewPath)> moves){var values=moves.Where(m=>!string.Equals(m.OldPath,m.NewPath,StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();if(values.Length==0)return;using(var c=QuabenorCatalogDatabase.OpenConnection())using(var transaction=c.BeginTransaction()){foreach(var move in values)QuabenorCatalogDatabase.MoveMediaId(c,transaction,move.OldPath,move.NewPath);transaction.Commit();}foreach(var move in values)Invalidate([move.NewPath],"path",move.OldPath);InvalidateUserStateCache();}
    public IReadOnlyDictionary<string,TmdbMediaMetadata>Load()
    {
        // At most two attempts. If a write changes the stamp during the first full load, the load
        // is retried once. The second attempt returns its data even if the stamp moved again, but
        // it does not cache it.
        for(int attempt=0;attempt<2;attempt++){
            var before=RefreshRevision();
            lock(_gate)if(_all!=null)return SnapshotCatalog(_all);
            var loaded=_store.Load();var after=_store.GetMetadataFileStamp();
            if(before.Modified==after.Modified&&before.Length==after.Length||attempt!=0){
                // Caches only when the stamp did not move during the load and no other thread has
                // since recorded a different revision.
                if(before.Modified==after.Modified&&before.Length==after.Length)lock(_gate)if(_revision==after)_all=loaded;
                return SnapshotCatalog(loaded);
            }
        }
        return SnapshotCatalog(_store.Load());
    }
    /// <summary>
    /// Builds a new case-insensitive dictionary with each value passed through
    /// CreateSynchronizationSnapshot, so callers who add or remove keys never alter _all.
    /// </summary>
    static IReadOnlyDictionary<string,TmdbMediaMetadata>SnapshotCatalog(IReadOnlyDictionary<string,TmdbMediaMetadata>catalog)=>catalog.ToDictionary(pair=>pair.Key,pair=>pair.Value.CreateSynchronizationSnapshot(),StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadForFiles(IEnumerable<string> files) => LoadCached(files, summary: false);
    /// <summary>
    /// Requests that include cast always bypass the summary cache and go straight to the store.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(IEnumerable<string> files, bool includeCast = false) => includeCast ? _store.LoadSummariesForFiles(files, true) : LoadCached(files, summary: true);
    IReadOnlyDictionary<string,TmdbMediaMetadata>LoadCached(IEnumerable<string>files,bool summary)
    {
        // Path.GetFullPath is not guarded here, so a malformed path throws to the caller.
        // Normalising first makes cache keys agree with FindMediaId.
        var requested=files.Where(path=>!string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(requested.Length==0)return new Dictionary<string,TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        for(int attempt=0;attempt<2;attempt++){
            var before=RefreshRevision();var result=new Dictionary<string,TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            // Paths in the absent set are neither returned nor queried again until the next
            // invalidation or revision change.
            string[] missing;lock(_gate){var cache=summary?_summaries:_details;var absent=summary?_missingSummaries:_missingDetails;foreach(var path in requested)if(cache.TryGetValue(path,out var metadata))result[path]=metadata.CreateSynchronizationSnapshot();missing=requested.Where(path=>!result.ContainsKey(path)&&!absent.Contains(path)).ToArray();}
            // Any database read is logged. Pure cache hits only increment the counter, because the
            // || short-circuits, and every 128th of them is logged.
            if(missing.Length!=0||Interlocked.Increment(ref _cacheHitLogCounter)%128==0)Diagnostic?.Invoke("MEDIA_REPOSITORY_READ",$"source={(missing.Length==0?"cache":"cache+database")} requested={requested.Length} cache={result.Count} database={missing.Length}");
            if(missing.Length==0)return result;
            if(missing.Length!=0){
                var databaseStarted=Stopwatch.GetTimestamp();
                var loaded=summary?_store.LoadSummariesForFiles(missing):_store.LoadForFiles(missing);
                double databaseMilliseconds=Stopwatch.GetElapsedTime(databaseStarted).TotalMilliseconds;
                // Only loads that take 100 ms or longer are reported as slow.
                if(databaseMilliseconds>=100)Diagnostic?.Invoke("SQL_SLOW_QUERY",$"operation=metadata.load requested={missing.Length} rows={loaded.Count} duration_ms={databaseMilliseconds:0.0}");
                foreach(var pair in loaded)result[pair.Key]=pair.Value;
            }
            var after=_store.GetMetadataFileStamp();
            if(before.Modified==after.Modified&&before.Length==after.Length||attempt!=0){
                // Each queried path that came back is cached. Each one that did not is added to
                // the absent set, so a later request for it returns nothing without a query. This
                // happens only if the revision is unchanged.
                if(before.Modified==after.Modified&&before.Length==after.Length&&missing.Length!=0)lock(_gate){var cache=summary?_summaries:_details;var absent=summary?_missingSummaries:_missingDetails;if(_revision==after)foreach(var path in missing){if(result.TryGetValue(path,out var metadata))cache[path]=metadata.CreateSynchronizationSnapshot();else absent.Add(path);}}
                return result;
            }
        }
        return new Dictionary<string,TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
    }
    (DateTime Modified,long Length) RefreshRevision(){var disk=_store.GetMetadataFileStamp();lock(_gate){if(!_revisionLoaded||_revision!=disk){_details.Clear();_summaries.Clear();_missingDetails.Clear();_missingSummaries.Clear();_all=null;_revision=disk;_revisionLoaded=true;}}return disk;}
    /// <summary>
    /// Clearing _revisionLoaded makes the next RefreshRevision record the disk stamp afresh.
    /// </summary>
    public void InvalidateReadCache(){InvalidateUserStateCache();lock(_gate){_details.Clear();_summaries.Clear();_missingDetails.Clear();_missingSummaries.Clear();_all=null;_revisionLoaded=false;}}
    /// <summary>
    /// Changed is raised directly here, not through PublishChange, so an exception from a handler
    /// reaches the caller and skips later handlers.
    /// </summary>
    public void NotifyArtworkCacheRelocated(){InvalidateReadCache();Changed?.Invoke(this,new("artwork_cache_relocated",string.Empty,string.Empty));}
    /// <summary>
    /// The stamp is taken before the lock and stored as _observedRevision. This way
    /// PollExternalChanges treats the write that caused this call as already seen. previousPath,
    /// the old location after a move, is evicted as well.
    /// </summary>
    void Invalidate(IEnumerable<string>paths,string kind,string? previousPath=null){var changed=paths.Where(path=>!string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var stamp=_store.GetMetadataFileStamp();lock(_gate){foreach(var path in changed){_details.Remove(path);_summaries.Remove(path);_missingDetails.Remove(path);_missingSummaries.Remove(path);}
            if(!string.IsNullOrWhiteSpace(previousPath)){_details.Remove(previousPath);_summaries.Remove(previousPath);_missingDetails.Remove(previousPath);_missingSummaries.Remove(previousPath);}_all=null;_revisionLoaded=false;_observedRevision=stamp;_observedRevisionLoaded=true;}
        // Without listeners the per-path media id lookups below are skipped.
        if(Diagnostic==null&&Changed==null)return;
        // More than 25 paths become one change carrying the whole array and no media id. This
        // avoids one database lookup and event per path.
        if(changed.Length>25){Diagnostic?.Invoke("MEDIA_REPOSITORY_INVALIDATE",$"kind={kind} count={changed.Length}");PublishChange(new(kind,"",string.Empty,previousPath,changed,null));return;}
        foreach(var path in changed){var mediaId=FindMediaId(path)??string.Empty;Diagnostic?.Invoke("MEDIA_REPOSITORY_INVALIDATE",$"kind={kind} media_id={mediaId} path={path}");PublishChange(new(kind,mediaId,path,previousPath));}
    }
    public IReadOnlyDictionary<string,TmdbMediaMetadata>LoadSummariesForTmdbIds(IEnumerable<int>movieIds,IEnumerable<int>seriesIds)=>_store.LoadSummariesForTmdbIds(movieIds,seriesIds);
    public IReadOnlyDictionary<int,IReadOnlyList<TmdbMediaMetadata>>LoadSummariesForCastMembers(IEnumerable<int>personIds)=>_store.LoadSummariesForCastMembers(personIds);
    public IReadOnlyList<TmdbSeriesSeasonMetadata>LoadSeriesSeasons(int seriesId,string language)=>_store.LoadSeriesSeasons(seriesId,language);
    public IReadOnlyDictionary<string,List<TmdbSeriesSeasonMetadata>>LoadSeriesArtworkSnapshot()=>_store.LoadSeriesArtworkSnapshot();
    public IReadOnlyList<TmdbMediaMetadata>LoadSeriesMembers(int seriesId)=>_store.LoadSeriesMembers(seriesId);
    /// <summary>
    /// Only SeriesChanged is raised. The per-path metadata caches are left as they are.
    /// </summary>
    public void SaveSeriesSeasons(int seriesId,string language,IEnumerable<TmdbSeriesSeasonMetadata>seasons)
    {_store.SaveSeriesSeasons(seriesId,language,seasons);SeriesChanged?.Invoke(seriesId);}
    public (TmdbPersonMetadata Metadata, DateTime CachedAtUtc)? LoadPerson(int personId,string language)=>_people.Load(personId,language);
    public HashSet<int>LoadFreshPersonIds(IReadOnlyCollection<int>personIds,string language,int minimumDataVersion,IReadOnlySet<int>? portraitRequiredIds=null,int requiredDetailFlags=3)=>_people.LoadFreshPersonIds(personIds,language,minimumDataVersion,portraitRequiredIds,requiredDetailFlags);
    public string? LoadPersonProfileImagePath(int personId)=>_people.LoadProfileImagePath(personId);
    internal TmdbPersonStore.PortraitResolution ResolvePersonPortrait(int personId,string language,string? fallback=null,Func<string,bool>? isValid=null)=>_people.ResolvePortrait(personId,language,fallback,isValid);
    /// <summary>
    /// Saving a person also drops actor statistics before PersonChanged fires.
    /// </summary>
    public void SavePerson(TmdbPersonMetadata person,string language){_people.Save(person,language);OnPersonStatisticsChanged();PersonChanged?.Invoke(person.TmdbId);}
    void OnPersonStatisticsChanged() => InvalidateActorStatisticsCache("person_saved");
    /// <summary>
    /// PersonChanged fires only when the store reports the path as saved.
    /// </summary>
    public bool SavePersonProfileImagePath(int personId,string language,string profileLocalPath){var saved=_people.SaveProfileImagePath(personId,language,profileLocalPath);if(saved)PersonChanged?.Invoke(personId);return saved;}
    public bool Merge(IEnumerable<TmdbMediaMetadata> metadata, bool replaceLegacyAutoTitles = false, string? expectedMediaId = null)
    {
        // Materialised because the sequence is read twice, once by the store and once for the
        // paths to invalidate.
        var values = metadata.ToArray();
        // A rejected merge returns false and leaves caches and listeners untouched.
        if (!_store.Merge(values, replaceLegacyAutoTitles, expectedMediaId)) return false;
        Invalidate(values.Select(e => e.FilePath), "metadata");
        return true;
    }
    public bool RestoreFiles(IEnumerable<string> files, IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        var changed=files.ToArray();
        if(!_store.RestoreFiles(changed,snapshot))return false;
        Invalidate(changed,"restore");return true;
    }
    public bool MovePaths(
        IEnumerable<TmdbMetadataPathMove> moves,
        out int moved,
        IReadOnlyDictionary<string,string>? expectedIdentities=null,
        int? expectedMetadataCount=null,
        Action<TmdbMediaMetadata>? remapLocalAssets=null,
        Action? onCommitted=null,
        IReadOnlyList<RenameDisplacedMedia>? displaced=null,
        string? renameOperationId=null,
        IReadOnlyList<RenameDisplacedMedia>? restoreDisplaced=null,
        string? restoreOperationId=null)
    {
        var moveValues=moves.ToArray();
        if(!_store.MovePaths(moveValues,out moved,expectedIdentities,expectedMetadataCount,remapLocalAssets,onCommitted,displaced,renameOperationId,restoreDisplaced,restoreOperationId))return false;
        // Displaced files move to their archive path, and restored ones move back, so previous and
        // new paths swap between these two loops. Each entry is invalidated separately and raises
        // its own "path" change.
        foreach(var movedFile in displaced??[])Invalidate([movedFile.ArchivePath],"path",movedFile.OriginalPath);
        foreach(var movedFile in restoreDisplaced??[])Invalidate([movedFile.OriginalPath],"path",movedFile.ArchivePath);
        foreach(var move in moveValues)Invalidate([move.NewPath],"path",move.OldPath);
        // The user-state cache is cleared only when identities were checked.
        if(expectedIdentities!=null)InvalidateUserStateCache();
        return true;
    }
    internal void ReconcileEpisodeFiles(MediaLibraryData library,IReadOnlyCollection<string>files,CancellationToken token)
    {
        var changes=_store.ReconcileEpisodeFiles(library,files,token);
        foreach(var move in changes.Moves)Invalidate([move.NewPath],"path",move.OldPath);
        // Changed paths are passed together, so more than 25 produce a single bulk change.
        if(changes.ChangedPaths.Count>0)Invalidate(changes.ChangedPaths,"episode_identity");
        if(changes.Moves.Count>0)InvalidateUserStateCache();
    }
    internal void UpdateExactEpisodeDetails(int seriesId,int seasonNumber,IReadOnlyDictionary<int,TmdbSeriesEpisodeMetadata>details,IEnumerable<string>files,IReadOnlySet<int> resolvedStills)
    {
        var paths=files.ToArray();
        // Unlike UpdateEpisodeNames, which returns false, a rejected update throws IOException
        // here.
        if(!_store.UpdateExactEpisodeDetails(seriesId,seasonNumber,details,paths,resolvedStills))throw new IOException("Les données exactes des épisodes n’ont pas pu être enregistrées.");
        Invalidate(paths,"episode_details");
    }
    public int Remove(IEnumerable<string> files)
    {
        var removed = files.ToArray();
        var count = _store.Remove(removed);
        // Nothing is invalidated or published when the store removed no rows.
        if (count > 0) Invalidate(removed, "metadata_removed");
        return count;
    }
    public void Clear()
    {
        _store.Clear();
        // _observedRevision is not updated here. If _store.Clear changes the stamp, a later
        // PollExternalChanges also reports an external change after this "reset".
        lock(_gate){_details.Clear();_summaries.Clear();_missingDetails.Clear();_missingSummaries.Clear();_all=null;_revisionLoaded=false;} 
        PublishChange(new("reset","","",null));
    }
    void PublishChange(MediaRepositoryChange change)
    {
        // The delegate is read once, so handlers added or removed during the loop do not affect
        // this dispatch.
        var handlers=Changed;if(handlers==null)return;
        // Each handler runs separately, and its exceptions are discarded. One failing subscriber
        // cannot stop the others or the write that triggered the change.
        foreach(EventHandler<MediaRepositoryChange>handler in handlers.GetInvocationList())
        {try{handler(this,change);}catch(Exception){}}
    }

    public bool UpdateEpisodeNames(int seriesId, int seasonNumber, IReadOnlyDictionary<int, string> names, IEnumerable<string> files, IReadOnlyDictionary<int,string>? stillPaths=null, IReadOnlySet<int>? resolvedStillEpisodes=null)
    {
        var paths=files.ToArray();
        if(!_store.UpdateEpisodeNames(seriesId,seasonNumber,names,paths,stillPaths,resolvedStillEpisodes))return false;
        Invalidate(paths,"episode");return true;
    }
    /// <summary>
    /// Reads the whole table with no filter. Database errors propagate. If several rows share a
    /// group_key, the last one read wins.
    /// </summary>
    internal IReadOnlyDictionary<string,DuplicateDecision>LoadDuplicateDecisions(){using var c=QuabenorCatalogDatabase.OpenConnection();using var q=c.CreateCommand();q.CommandText="SELECT group_key,signature,decision FROM duplicate_decisions;";using var r=q.ExecuteReader();var result=new Dictionary<string,DuplicateDecision>(StringComparer.Ordinal);while(r.Read()){var decision=new DuplicateDecision(r.GetString(0),r.GetString(1),r.GetString(2));result[decision.GroupKey]=decision;}return result;}
}
