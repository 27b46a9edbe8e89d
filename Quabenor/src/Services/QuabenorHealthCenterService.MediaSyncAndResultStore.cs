/*
 * Keeps the health scan results current after targeted repairs: it reconciles actor local data,
 * syncs one media item's TMDB metadata, rebuilds that item's source and image diagnostics, and
 * merges the new findings into the stored last scan. Every read-modify-write of the stored scan,
 * the resolved-issue map and the dirty flags happens under _resultGate. Disk writes go through
 * WriteAtomically. Work is routed through _scheduler, with each step tagged by priority and by the
 * resource it uses (SQL, disk or image).
 */
using FusePlayer.Models;
using System.IO;
using System.Collections.Concurrent;
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
/// <summary>
/// Works in phases: it picks the actors from the last scan, repairs each one in turn, takes one
/// fresh snapshot, and revalidates each actor against it. The last scan is rewritten only if its
/// ScannedUtc still matches the scan read at the start, so a newer scan is never overwritten by
/// stale findings.
/// </summary>
internal async Task<ActorReconciliationReport> ReconcileActorLocalDataAsync(IReadOnlyList<MediaLibraryData> libraries, CancellationToken ct=default)
{
    // Reconciliation resolves every affected actor in strict sequence.
    var scan = LoadLastScan();
    // Issues whose PersonId is null or not positive are ignored, and duplicates keep the first
    // issue for each person; issues for persons 5, 5 and 9 give two actors.
    var actors = (scan?.Issues ?? []).Where(x => x.PersonId is > 0).DistinctBy(x => x.PersonId).ToArray();
    int portraits=0,thumbs=0,unavailable=0;
    var causes=new Dictionary<string,int>();
    // With no actors, an all-zero report comes back without starting an operation or writing any
    // file.
    if (actors.Length == 0) return new(0, 0, 0, 0, 0, 0, causes);
    var operation=_scheduler.BeginOperation("actor-local-reconciliation-267","local-data.reconciliation","Réconciliation des données locales des acteurs",BackgroundWorkPriority.Maintenance);
    using var scope=operation.EnterScope();
    try
    {
        await _scheduler.Schedule("local-data.backup",BackgroundWorkPriority.Maintenance,BackgroundResource.Sql,_=>{},null,ct).ConfigureAwait(false);
        // Cancellation is checked and the playback budget awaited before each person, so
        // reconciliation waits on playback between actors.
        foreach(var actor in actors){ct.ThrowIfCancellationRequested();await _scheduler.WaitForPlaybackBudgetAsync(ct).ConfigureAwait(false);
            // The person task is waited on synchronously inside the scheduled callback. The counts
            // are added under _resultGate, and per-cause counts add up across persons: a cause
            // counted 2 for one actor and 1 for another ends at 3.
            await _scheduler.Schedule("local-data.reconcile-person",BackgroundWorkPriority.Maintenance,BackgroundResource.Image,t=>{var (k,p,c,r)=ReconcilePersonAsync(actor,t).GetAwaiter().GetResult();lock(_resultGate){portraits+=p;thumbs+=c;unavailable+=r;foreach(var (cause,count) in k)causes[cause]=causes.GetValueOrDefault(cause)+count;}},null,ct).ConfigureAwait(false);}
        // The snapshot is taken only after every person is repaired, so revalidation sees the
        // repaired state.
        var fresh=await _scheduler.Schedule("local-data.reconcile-snapshot",BackgroundWorkPriority.Maintenance,BackgroundResource.Sql,_=>_repository.CaptureHealthSnapshot(true,_),null,ct).ConfigureAwait(false);var context=new DiagnosticContext(fresh,libraries);
        var refreshed=new List<QuabenorHealthIssue>();foreach(var actor in actors){await _scheduler.WaitForPlaybackBudgetAsync(ct).ConfigureAwait(false);
            // A null result means the actor no longer has an issue, so only actors still flagged
            // are collected.
            var issue=await _scheduler.Schedule("local-data.revalidate-person",BackgroundWorkPriority.Maintenance,BackgroundResource.Disk,_=>context.ActorIssueFor(actor.PersonId!.Value),null,ct).ConfigureAwait(false);if(issue!=null)refreshed.Add(issue);}
        // Preserve findings discovered concurrently for other actors/categories while replacing this scan's actor findings.
        lock(_resultGate){var update=LoadLastScanLocked();if(update!=null&&update.ScannedUtc==scan!.ScannedUtc){var ids=actors.Select(x=>x.PersonId).ToHashSet();var current=update with{Issues=update.Issues.Where(issue=>!(issue.Rule=="actor-local-state"&&ids.Contains(issue.PersonId))).Concat(refreshed).DistinctBy(x=>x.Id).ToArray()};WriteAtomically(LastScanPath,JsonSerializer.Serialize(current));_latestScan=current;}}
        // The fifth value counts actors still flagged and the sixth those no longer flagged,
        // clamped at zero: 4 actors with 1 still flagged give 1 and 3.
        var report=new ActorReconciliationReport(actors.Length,portraits,thumbs,unavailable,refreshed.Count,Math.Max(0,actors.Length-refreshed.Count),causes);
        WriteAtomically(Path.Combine(StateDirectory,"actor-reconciliation-267.json"),JsonSerializer.Serialize(report));
        BackgroundSchedulerTrace.Event("ACTOR_LOCAL_RECONCILIATION",JsonSerializer.Serialize(report));
        operation.Complete();
        return report;
    }
    catch(OperationCanceledException){operation.Cancelled();throw;}
    catch(Exception ex){operation.Fail(ex.Message);throw;}
}

/// <summary>
/// Fails with IOException rather than saving anything when the media left every current library,
/// has no valid TMDB association, or changed identity before the merge.
/// </summary>
private async Task SynchronizeMediaDataAsync(SyncTarget target,IReadOnlyList<MediaLibraryData> libraries,CancellationToken token)
{
    var context=HealthLibraryScope.Build(await _scheduler.Schedule("health.media-context",BackgroundWorkPriority.UserSynchronization,BackgroundResource.Sql,cancellationToken=>_repository.CaptureHealthSnapshot(true,cancellationToken,mediaId:target.MediaId),null,token,true),libraries,token).Data;
    // SingleOrDefault also throws if two entities share this MediaId.
    var entity=context.Entities.SingleOrDefault(candidate=>candidate.MediaId==target.MediaId)??throw new IOException("Le média n’appartient plus à une médiathèque actuelle.");
    var stored=context.Metadata.SingleOrDefault(row=>row.Path.Equals(entity.Path,StringComparison.OrdinalIgnoreCase));
    var metadata=stored==null?null:JsonSerializer.Deserialize<TmdbMediaMetadata>(stored.Payload);
    if(metadata is null||metadata.TmdbId<=0)throw new IOException("Une association TMDB valide doit être choisie avant la synchronisation.");
    // Uses the Language of the first library that contains the path and has a non-blank language,
    // and falls back to target.Language. If the path's libraries are "Films" (no language) and
    // then "Séries" (fr), it picks "fr".
    var language=new DiagnosticContext(context,libraries).LibrariesFor(entity.Path).Select(name=>libraries.FirstOrDefault(library=>library.Name==name)?.Language).FirstOrDefault(language=>!string.IsNullOrWhiteSpace(language))??target.Language;
    await _tmdb.EnrichMediaAsync(metadata,language,token,saveSourceData:false).ConfigureAwait(false);
    // Merge returning false is turned into an exception, so an enrichment built from an old
    // association is thrown away instead of applied.
    await _scheduler.Schedule("health.media-save",BackgroundWorkPriority.UserSynchronization,BackgroundResource.Sql,cancellationToken=>{cancellationToken.ThrowIfCancellationRequested();if(!_repository.Merge([metadata],false,target.MediaId))throw new IOException("L’identité ou l’association du média a changé pendant la synchronisation. Aucune ancienne réponse n’a été appliquée.");return true;},null,token,true);
}

/// <summary>
/// Emits one "media-source-state" issue per metadata row whose TMDB source declares data that has
/// no local copy. A row is skipped if its path has no owning entity (paths are matched
/// case-insensitively and the first owner wins), if TmdbId is not positive, if its payload is not
/// valid JSON, or if it carries no SourceData.
/// </summary>
private static IReadOnlyList<QuabenorHealthIssue> BuildMediaSourceDiagnostics(HealthRepositorySnapshot data,CancellationToken token,AnalysisJournal? journal=null)
{
    var issues=new List<QuabenorHealthIssue>();var owners=data.Entities.ToLookup(entity=>entity.Path,StringComparer.OrdinalIgnoreCase);
    foreach(var row in data.Metadata)
    {
        // With a journal, a cached unit keyed "source:"+mediaId skips the row. The unit's input
        // includes the row and the poster and backdrop AssetStamp values.
        token.ThrowIfCancellationRequested();var mediaId=owners[row.Path].FirstOrDefault()?.MediaId;if(mediaId==null||row.TmdbId<=0)continue;using var unit=journal?.Unit("source:"+mediaId,new{id=mediaId,row,Poster=AssetStamp(row.PosterPath,"poster"),Backdrop=AssetStamp(row.BackdropPath,"backdrop")},issues,data.Metadata.Count*2);if(unit?.IsCached==true)continue;
        TmdbMediaMetadata? metadata;try{metadata=JsonSerializer.Deserialize<TmdbMediaMetadata>(row.Payload);}catch(JsonException){continue;}
        if(metadata?.SourceData==null)continue;
        var missing=new List<string>();
        foreach(var (field,evidence) in metadata.SourceData)
        {
            // Fields that TMDB marks NotAvailable or Unavailable are never reported as missing.
            if(evidence==null||evidence.Availability is SourceDataAvailability.NotAvailable or SourceDataAvailability.Unavailable)continue;
            // A poster or backdrop counts as stored only if its local path is non-blank and the
            // file exists, and a synopsis only if Overview is non-blank; any other field name
            // counts as stored.
            var locallyStored=field switch{"Poster"=>!string.IsNullOrWhiteSpace(metadata.PosterLocalPath)&&File.Exists(metadata.PosterLocalPath),"Backdrop"=>!string.IsNullOrWhiteSpace(metadata.BackdropLocalPath)&&File.Exists(metadata.BackdropLocalPath),"Synopsis"=>!string.IsNullOrWhiteSpace(metadata.Overview),_=>true};
            // Only the three named fields can be missing here, so the default label is reached
            // only for "Synopsis".
            if(!locallyStored)missing.Add(field switch{"Poster"=>"Affiche","Backdrop"=>"Fond",_=>"Synopsis",});
        }
        if(missing.Count==0)continue;
        issues.Add(IntegrityIssue("media-source-state",QuabenorHealthCategory.Images,"Données disponibles à synchroniser — "+string.Join(" + ",missing),"TMDB fournit ces données, mais leur copie locale est manquante ou n’a pas pu être enregistrée.",mediaId,row.Path,mediaId,"")with{ReferenceMediaId=mediaId,MissingData=missing});
    }
    return issues;
}

/// <summary>
/// Keeps an existing issue if it belongs to another media item or a person, or if it is neither a
/// source-state issue nor, in a deep scan, an actor-integrity issue. It then adds all new issues in
/// a deep scan, or only source-state ones otherwise. When Ids collide, the first occurrence wins,
/// so a kept old issue beats a new one with the same Id.
/// </summary>
private static QuabenorHealthScanResult ApplyMediaSyncCorrection(QuabenorHealthScanResult result,string mediaId,IReadOnlyList<QuabenorHealthIssue> issues)=>result with{Issues=result.Issues.Where(issue=>
    issue.ReferenceMediaId!=mediaId
    || issue.PersonId is > 0
    || issue.Rule!="media-source-state"
        && (!result.Deep||!IsActorIntegrityRule(issue.Rule)))
        .Concat(issues.Where(issue=>result.Deep||issue.Rule=="media-source-state"))
        .DistinctBy(issue=>issue.Id).ToArray()};

/// <summary>
/// The snapshot is read on the SQL resource and the diagnostics are built on the disk resource. The
/// results are then time-stamped, merged into the stored scan, and announced through
/// NotifyHealthCorrection after the merge step is scheduled.
/// </summary>
private async Task<QuabenorHealthIssue[]> RefreshMediaDiagnosticAsync(string mediaId,IReadOnlyList<MediaLibraryData> libraries,CancellationToken token,BackgroundWorkPriority priority=BackgroundWorkPriority.UserSynchronization)
{
    var context=await _scheduler.Schedule("health.media-context",priority,BackgroundResource.Sql,cancellationToken=>_repository.CaptureHealthSnapshot(true,cancellationToken,mediaId:mediaId),null,token,true);
    var data=context;
    var issues=await _scheduler.Schedule("health.media-diagnostic",priority,BackgroundResource.Disk,cancellationToken=>{var filtered=HealthLibraryScope.Build(data,libraries,cancellationToken).Data;
        var built=BuildMediaSourceDiagnostics(filtered,cancellationToken).ToList();
        foreach(var row in filtered.Metadata)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TmdbMediaMetadata? metadata;try{metadata=JsonSerializer.Deserialize<TmdbMediaMetadata>(row.Payload);}catch(JsonException){continue;}
            if(metadata is null) continue;
            // Checks poster, backdrop and episode-still files through InspectHealthImage, except
            // fields whose source data is marked unavailable.
            foreach (var (path,label,field) in new[]{(metadata.PosterLocalPath,"affiche","Poster"),(metadata.BackdropLocalPath,"fond","Backdrop"),(metadata.EpisodeStillLocalPath,"image d’épisode","EpisodeStill")})
            {
                // TMDB may deliberately return no image or declare source data unavailable; that state
                // requires no disk lookup.
                if(SourceData.IsUnavailable(metadata.SourceData,field))continue;
                var issue=InspectHealthImage(path,label,row.Path);if(issue!=null)built.Add(issue);
            }
        }
        var diagnosticContext=new DiagnosticContext(filtered,libraries);
        return built.Select(diagnosticContext.Enrich).DistinctBy(issue=>issue.Id).ToArray();},null,token,true);
    // Targeted checks are individually fresh for their bounded scope. Normalize legacy consumers
    // to the completeness stage vocabulary and give each check its own unit identity.
    issues=issues.Select(issue=>issue with{VerifiedUtc=DateTime.UtcNow,CheckStage=LegacyIssueStage(issue.Rule),CheckUnit=issue.Rule=="media-source-state"?"source:"+mediaId:"image:"+issue.EntityId}).ToArray();
    await _scheduler.Schedule("health.media-result",priority,BackgroundResource.Disk,cancellationToken=>{cancellationToken.ThrowIfCancellationRequested();
        // The correction is recorded with a rising generation number even when no stored scan
        // exists; in that case nothing else is stored.
        lock(_resultGate){_mediaSyncCorrections[mediaId]=(Interlocked.Increment(ref _mediaSyncGeneration),issues);var current=LoadLastScanLocked();if(current==null)return;var result=ApplyMediaSyncCorrection(current,mediaId,issues);
            // An issue counts as resolved if it referenced this media and its Id is gone after the
            // correction.
            foreach(var resolved in current.Issues.Where(issue=>issue.ReferenceMediaId==mediaId&&!result.Issues.Any(item=>item.Id==issue.Id)))UiPerformanceTrace.Event("HEALTH_ISSUE_RESOLVED","media="+mediaId+" issue="+resolved.Id);
            // Writes to disk only if at least 2 seconds have passed since the last results write.
            // Otherwise the dirty flag stays set for a later PersistHealthResultsLocked or
            // FlushHealthResults.
            StoreResultLocked(result,DateTime.UtcNow-_lastResultWrittenUtc>=TimeSpan.FromSeconds(2));}},null,token,true);NotifyHealthCorrection();
    return issues;
}

    /// <summary>
    /// Hex SHA-256 of the JSON form, so objects that serialize the same way hash the same.
    /// </summary>
    private static string SourceHash(object source)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(source)));
    /// <summary>
    /// Tries the file and then its ".bak" copy, and returns the first one that deserializes to a
    /// non-null value. Read, access and JSON errors are traced and fall through to the next
    /// candidate. A JSON "null" also falls through, and null comes back when neither file works.
    /// </summary>
    private static T? ReadState<T>(string path) where T:class
    {
        foreach(var probe in new[]{path,path+".bak"})
        {
            if(!File.Exists(probe))continue;
            try
            {
                if(JsonSerializer.Deserialize<T>(File.ReadAllText(probe))is T value)return value;
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                UiPerformanceTrace.Event("HEALTH_STATE_READ_FAILED",$"file={Path.GetFileName(probe)} error={ex}");
            }
        }
        return null;
    }
    /// <summary>
    /// Loaded once and cached in _resolved; a missing file gives an empty map, which later
    /// additions then fill.
    /// </summary>
    private Dictionary<string,DateTime> ResolvedIssues()=>_resolved??=ReadState<Dictionary<string,DateTime>>(Path.Combine(StateDirectory,"resolved.json"))??[];
    /// <summary>
    /// An issue resolved earlier comes back only if its check time (VerifiedUtc, or the scan's
    /// ScannedUtc when unset) is later than the resolution time, and any given sourceCapturedUtc is
    /// later too. Resolved at 10:00: verified 9:59 is dropped, verified 10:01 is kept.
    /// </summary>
    private QuabenorHealthScanResult FilterResolved(QuabenorHealthScanResult scan,DateTime? sourceCapturedUtc=null)=>scan with{Issues=scan.Issues.Where(i=>!ResolvedIssues().TryGetValue(i.Id,out var resolved)||(i.VerifiedUtc==default?scan.ScannedUtc:i.VerifiedUtc)>resolved&&(!sourceCapturedUtc.HasValue||sourceCapturedUtc.Value>resolved)).ToArray()};
    /// <summary>
    /// The caller must hold _resultGate.
    /// </summary>
    private QuabenorHealthScanResult StoreResultLocked(QuabenorHealthScanResult result,bool persist=true)
    {
        result=WithSeriesCountCorrections(result);
        result=result with{Issues=result.Issues.Where(issue=>issue.Rule!=CompletenessRule).ToArray()};
        // Resolved issues are filtered out before cleared issues are computed, so an issue hidden
        // this way also counts as cleared if it was present in the previous result.
        result=FilterResolved(result);var ids=result.Issues.Select(i=>i.Id).ToHashSet(StringComparer.Ordinal);
        // Each issue in the previous result but not in this one gets the current time as its
        // resolution time.
        var cleared=(_latestScan?.Issues??[]).Where(i=>!ids.Contains(i.Id)).ToArray();if(cleared.Length>0){var resolved=ResolvedIssues();foreach(var i in cleared)resolved[i.Id]=DateTime.UtcNow;_resolvedDirty=true;}
        _latestScan=result;_resultsDirty=true;if(persist)PersistHealthResultsLocked();return result;
    }
    /// <summary>
    /// The resolved map is written before the results, and each dirty flag is cleared only after
    /// its write returns, so a throwing write leaves it set for a retry.
    /// </summary>
    private void PersistHealthResultsLocked()
    {
        if(_resolvedDirty){WriteAtomically(Path.Combine(StateDirectory,"resolved.json"),JsonSerializer.Serialize(ResolvedIssues()));_resolvedDirty=false;}
        if(_resultsDirty&&_latestScan is {} result){WriteAtomically(LastScanPath,JsonSerializer.Serialize(result));_resultsDirty=false;_lastResultWrittenUtc=DateTime.UtcNow;}
    }
    private void FlushHealthResults()
    {
        // Flush failures are traced, not thrown.
        try{lock(_resultGate)PersistHealthResultsLocked();}
        catch(Exception ex)
        {UiPerformanceTrace.Event("HEALTH_STATE_FLUSH_FAILED",ex.ToString());}
    }

    /// <summary>
    /// Removes the issues by Id. StoreResultLocked then time-stamps as resolved any of them that
    /// were in _latestScan. With no stored scan, nothing changes and nothing is announced.
    /// </summary>
    internal void RecordResolvedIssues(IReadOnlyList<QuabenorHealthIssue> issues)
    {
        QuabenorHealthScanResult? updated;
        var ids=issues.Select(issue=>issue.Id).ToHashSet(StringComparer.Ordinal);
        lock(_resultGate)
        {
            var scan=LoadLastScanLocked();if(scan==null)return;
            updated=StoreResultLocked(scan with{Issues=scan.Issues.Where(issue=>!ids.Contains(issue.Id)).ToArray()});
        }
        // Announced after the lock is released.
        NotifyResults(updated);
    }
}
