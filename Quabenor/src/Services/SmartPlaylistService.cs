/*
 * Evaluates rule-based playlists against an in-memory catalog of media entries built from
 * libraries, repository metadata, watch progress, user state and normal playlist memberships.
 * GetItems returns the last published items at once and, when they are outdated, starts BuildAsync
 * in the background; GetItemsAsync waits on that build. Under _gate, BuildAsync rebuilds the
 * catalog when the generation or the metadata file stamp has changed, then matches every entry
 * against the rules. InvalidateCatalog bumps the generation so every cache goes stale, while
 * InvalidateMedia patches one path in place and refreshes only the affected playlists. Updated
 * tells listeners that results may have changed.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class SmartPlaylistService
{
    private readonly MediaRepository _repository;
    /// <summary>
    /// _results holds per-playlist members and is touched only under _gate; _display is the
    /// lock-free snapshot GetItems reads; _pending allows one build per playlist id; _failed stops
    /// retries until the generation or rules instance changes. _catalogGeneration starts at -1 so
    /// the first build always resets state.
    /// </summary>
    private readonly BackgroundTaskScheduler _scheduler; private readonly object _gate = new(); private readonly Dictionary<string, Result> _results = new(StringComparer.OrdinalIgnoreCase); private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DisplayResult> _display = new(StringComparer.OrdinalIgnoreCase); private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Tasks.TaskCompletionSource<bool>> _pending = new(StringComparer.OrdinalIgnoreCase); private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Generation, SmartPlaylistRuleGroup Rules)> _failed = new(StringComparer.OrdinalIgnoreCase); private Dictionary<string, Candidate>? _catalog; private DateTime _catalogStamp; private long _catalogLength; private int _generation = 0, _catalogGeneration = -1;
    public SmartPlaylistService(MediaRepository repository, BackgroundTaskScheduler scheduler) { _repository=repository; _scheduler=scheduler; }
    /// <summary>
    /// Type and WatchState are List fields but only allow Is and IsNot. An unknown field gets an
    /// empty array, so Validate rejects any operator for it. For example, "Year" has Number kind
    /// and gets seven operators, including Between.
    /// </summary>
    internal static string[] Operators(string field) => field is "Type" or "WatchState" ? new[]{"Is","IsNot"} : Fields.FirstOrDefault(item=>item.Key==field)?.Kind switch { "Number"=>new[]{"Is","IsNot","Greater","GreaterOrEqual","Less","LessOrEqual","Between"}, "Date"=>new[]{"Before","After","Between","LastDays","OlderDays"}, "Boolean"=>new[]{"Is","IsNot"}, "List"=>new[]{"Is","IsNot","Contains","NotContains","ContainsAny","ContainsAll"}, "Text"=>new[]{"Is","IsNot","Contains","NotContains","StartsWith"}, _=>Array.Empty<string>() };
    /// <summary>
    /// A group passes when its version is 1, its depth is at most 6, Join is And or Or, and it
    /// holds 1 to 64 rules and child groups combined. An unknown field gets its own message. Actor
    /// is a Number field, but it must also parse as a positive int, so "12.5" passes Number and
    /// then fails. Absolute dates parse invariantly and are assumed UTC. Relative day counts must
    /// be non-negative.
    /// </summary>
    internal static bool Validate(SmartPlaylistRuleGroup group, out string error, int depth=0) { if(group==null || group.Version!=1 || depth>6 || group.Join is not("And" or "Or") || group.Rules==null || group.Groups==null || group.Rules.Count+group.Groups.Count==0 || group.Rules.Count+group.Groups.Count>64) return Fail("Groupe de règles vide, trop profond ou incompatible.", out error); foreach(var rule in group.Rules){ if(rule!=null && !Fields.Any(field=>field.Key==rule.Field)) return Fail(LocalizationService.Get("Cette playlist utilise un critère qui n’est plus disponible. Modifiez ou retirez cette condition."),out error); if(rule==null || !Operators(rule.Field).Contains(rule.Operator) || string.IsNullOrWhiteSpace(rule.Value) || (rule.Operator=="Between" && string.IsNullOrWhiteSpace(rule.SecondValue))) return Fail(LocalizationService.Format("Règle invalide : {0}.",FieldLabel(rule?.Field)),out error); var kind=Fields.First(field=>field.Key==rule.Field).Kind; if((kind=="Number" && (!Number(rule.Value,out _) || (rule.Operator=="Between" && !Number(rule.SecondValue,out _)))) || (kind=="Boolean" && !bool.TryParse(rule.Value,out _)) || (rule.Field=="Actor" && (!int.TryParse(rule.Value,out var actorId) || actorId<=0)) || (kind=="Date" && rule.Operator is "Before" or "After" or "Between" && (!DateTime.TryParse(rule.Value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out _) || (rule.Operator=="Between" && !DateTime.TryParse(rule.SecondValue,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out _)))) || (kind=="Date" && rule.Operator is "LastDays" or "OlderDays" && (!Number(rule.Value,out var days) || days<0))) return Fail(LocalizationService.Format("Valeur invalide pour {0}.",FieldLabel(rule.Field)),out error); }
        // Child groups are checked one level deeper, and the first failing child's error is passed
        // up unchanged. error is cleared only when the whole tree passes.
        foreach (var child in group.Groups) if (!Validate(child, out error, depth + 1)) return false; error=string.Empty; return true; }
    /// <summary>
    /// Returns false so callers can fail with a single return statement.
    /// </summary>
    private static bool Fail(string message,out string error){error=message;return false;}
    /// <summary>
    /// The group the rules editor opens with and a new smart playlist starts from: unwatched media.
    /// </summary>
    internal static SmartPlaylistRuleGroup NewGroup() => new() { Rules = [new SmartPlaylistRule { Field = "WatchState", Operator = "Is", Value = "Non vu" }] };
    /// <summary>
    /// Falls back to the raw key when the field is unknown, and to "?" when the key is null; the
    /// result goes through localization either way.
    /// </summary>
    private static string FieldLabel(string? key)=>LocalizationService.Get(Fields.FirstOrDefault(field=>field.Key==key)?.Label ?? key ?? "?");
    /// <summary>
    /// Trace receives an event code and a detail string. Updated fires after each background build
    /// ends and after incremental changes that flip membership. IsStarted treats media as started
    /// when it is watched or has a position above zero.
    /// </summary>
    internal Action<string,string>? Trace {get;set;} internal event Action? Updated; internal Func<MediaWatchProgressData,bool> IsStarted {get;set;}=progress=>progress.IsWatched || progress.PositionMilliseconds>0;
    internal bool IsPending(string id) => _pending.ContainsKey(id);
    /// <summary>
    /// Both helpers return false for any playlist that is not a smart playlist.
    /// </summary>
    internal static bool HasHiddenRule(CustomPlaylistData playlist)=>playlist.Kind=="SmartPlaylist" && DependsOn(playlist.SmartRules,"Hidden");
    internal static bool HasRelativeDateRules(CustomPlaylistData playlist)=>playlist.Kind=="SmartPlaylist" && UsesRelativeDate(playlist.SmartRules);
    /// <summary>
    /// Cached items are reused only while the generation matches, the rules are the same instance
    /// and no relative-date rule is older than five minutes. A replaced rules object counts as
    /// changed, but an in-place edit does not. After a failed build at the same generation and
    /// rules, the old items come back with no retry. TryAdd lets only one caller start a build,
    /// working on copies of progress, libraries and playlists, and every caller gets the previous
    /// items or an empty list right away.
    /// </summary>
    internal IReadOnlyList<CustomPlaylistMediaData> GetItems(CustomPlaylistData playlist, IReadOnlyCollection<MediaLibraryData> libraries, IReadOnlyCollection<CustomPlaylistData> playlists)
    { if(playlist.Kind!="SmartPlaylist") return playlist.MediaItems; if(!Validate(playlist.SmartRules,out var error)) { Trace?.Invoke("SMART_PLAYLIST_RULE_INVALID","id="+playlist.Id+" reason="+error); return Array.Empty<CustomPlaylistMediaData>(); } var generation=Volatile.Read(ref _generation); _display.TryGetValue(playlist.Id,out var cached); var relativeStale=cached!=null && DateTime.UtcNow-cached.BuiltUtc>TimeSpan.FromMinutes(5) && UsesRelativeDate(playlist.SmartRules); if(cached!=null && cached.Generation==generation && ReferenceEquals(cached.Rules,playlist.SmartRules) && !relativeStale) return cached.Items; if(_failed.TryGetValue(playlist.Id,out var failure) && failure.Generation==generation && ReferenceEquals(failure.Rules,playlist.SmartRules)) return cached?.Items ?? Array.Empty<CustomPlaylistMediaData>(); var completion=new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously); if(_pending.TryAdd(playlist.Id,completion)){ var progress=_repository.LiveProgress.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.OrdinalIgnoreCase); _=BuildAsync(playlist,libraries.ToArray(),playlists.ToArray(),progress,generation,completion,relativeStale); } return cached?.Items ?? Array.Empty<CustomPlaylistMediaData>(); }
    /// <summary>
    /// Up to four rounds: read the items, return them if no build is pending, otherwise await that
    /// build and read again. A fifth read returns whatever is cached.
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside
    /// BuildAsync's finally block.
    /// </summary>
    internal async System.Threading.Tasks.Task<IReadOnlyList<CustomPlaylistMediaData>> GetItemsAsync(CustomPlaylistData playlist, IReadOnlyCollection<MediaLibraryData> libraries, IReadOnlyCollection<CustomPlaylistData> playlists)
    { for(var attempt=0; attempt<4; attempt++) { var items=GetItems(playlist,libraries,playlists); if(!_pending.TryGetValue(playlist.Id,out var completion)) return items; await completion.Task.ConfigureAwait(true); } return GetItems(playlist,libraries,playlists); }
    private async System.Threading.Tasks.Task BuildAsync(CustomPlaylistData playlist, MediaLibraryData[] libraries, CustomPlaylistData[] playlists, IReadOnlyDictionary<string,MediaWatchProgressData> progress, int generation, System.Threading.Tasks.TaskCompletionSource<bool> completion, bool forceRuleRefresh)
    {
        // The scope identifies the playlist by id and name to the scheduler for the whole build.
        using var elementScope=BackgroundTaskScheduler.EnterElementScope(BackgroundTaskElementResolver.Playlist(playlist.Id,playlist.Name));
        try
        {
            // Runs as visible-priority SQL work keyed by playlist and generation. Cancellation
            // through the token throws, and the catch records the failure.
            await _scheduler.Schedule("smart-playlist.rebuild",BackgroundWorkPriority.Visible,BackgroundResource.Sql,token=>
            {
            // The catalog and results are shared with InvalidateMedia and other builds, so all of
            // their reads and writes happen under this lock.
            lock(_gate)
            {
                // A generation change discards the catalog and every cached result before
                // EnsureCatalog reloads. forceRuleRefresh drops only this playlist's result, so
                // relative dates are tested against the current clock again.
                token.ThrowIfCancellationRequested(); if(_catalogGeneration!=generation){_catalog=null;_results.Clear();_catalogGeneration=generation;} EnsureCatalog(libraries,playlists,progress); if(forceRuleRefresh) _results.Remove(playlist.Id);
                // A full pass runs when there is no result or the rules instance changed.
                // Synthetic season and series entries are considered only for hierarchy rules, and
                // hidden entries only when the rules mention Hidden. A candidate that throws is
                // simply left out. AddedUtc falls back to the playlist's creation time.
                if(!_results.TryGetValue(playlist.Id,out var result) || !ReferenceEquals(result.Rules,playlist.SmartRules)){ var members=new Dictionary<string,CustomPlaylistMediaData>(StringComparer.OrdinalIgnoreCase); foreach(var candidate in _catalog.Values){ token.ThrowIfCancellationRequested(); if(candidate.Synthetic && !IncludesHierarchy(playlist.SmartRules)) continue; if(IsEffectivelyHidden(candidate) && !DependsOn(playlist.SmartRules,"Hidden")) continue; if(TryMatches(playlist.SmartRules,candidate)) members[candidate.Path]=new(){Path=candidate.Path,AddedUtc=candidate.AddedUtc ?? playlist.CreatedUtc}; } result=new(){Rules=playlist.SmartRules,Members=members};_results[playlist.Id]=result;Trace?.Invoke("SMART_PLAYLIST_FULL_REBUILD",$"id={playlist.Id} count={members.Count}");Trace?.Invoke("SMART_PLAYLIST_EVALUATED",$"id={playlist.Id} count={members.Count}"); }
                // If InvalidateCatalog ran during the build, nothing is published. The finally
                // block still clears _pending, so the next GetItems call starts a fresh build.
                if(generation==Volatile.Read(ref _generation)) _display[playlist.Id]=new(generation,playlist.SmartRules,result.Members.Values.ToArray(),DateTime.UtcNow);
            }
            },$"smart-playlist:{playlist.Id}:{generation}");
        }
        catch(Exception ex){ _failed[playlist.Id]=(generation,playlist.SmartRules); Trace?.Invoke("SMART_PLAYLIST_EVALUATION_FAILED",$"id={playlist.Id} error={ex}"); }
        finally { _pending.TryRemove(playlist.Id,out _); completion.TrySetResult(true); Updated?.Invoke(); }
    }
    /// <summary>
    /// Nothing is rebuilt here. Each playlist rebuilds lazily the next time GetItems sees that its
    /// cached generation no longer matches.
    /// </summary>
    internal void InvalidateCatalog() => Interlocked.Increment(ref _generation);
    internal void InvalidateAvailability(IReadOnlyCollection<CustomPlaylistData> playlists)
    {
        // Only smart playlists that test local data fields make an availability change worth a
        // full rebuild.
        if(playlists.Any(item=>item.Kind=="SmartPlaylist" && (DependsOn(item.SmartRules,"LocalComplete") || DependsOn(item.SmartRules,"LocalIncomplete") || DependsOn(item.SmartRules,"LocalError"))))
            InvalidateCatalog();
    }
    /// <summary>
    /// Patches one catalog entry and re-evaluates that path in already-built playlists, instead of
    /// rebuilding everything.
    /// </summary>
    internal void InvalidateMedia(string path, string changedField, IReadOnlyCollection<MediaLibraryData> libraries, IReadOnlyCollection<CustomPlaylistData> playlists)
    {
        // Does not wait while a build holds the lock. Bumping the generation makes every playlist
        // rebuild later, which also covers this change.
        if(!Monitor.TryEnter(_gate)) { InvalidateCatalog(); return; }
        // changed records whether any membership flipped. Updated is raised only after the lock is
        // released.
        bool changed=false; try
        {
        // With no catalog, or one from an older generation, there is nothing to patch: the next
        // build reloads everything.
        if(_catalog==null || _catalogGeneration!=Volatile.Read(ref _generation)) return;
        // Watch, watchlist and hidden changes keep the old metadata instead of reloading it. A
        // path with no old entry, no metadata and no progress is removed.
        var candidate=CreateCandidate(path,_catalog,playlists,changedField is "WatchState" or "Watchlist" or "Hidden"); if(candidate==null) _catalog.Remove(path); else _catalog[path]=candidate;
        // After a metadata change the stamp is stored again, so EnsureCatalog does not reload the
        // whole catalog for the edit just patched. Hidden affects every playlist through the
        // hidden filter, and All affects every playlist too.
        if(changedField is not ("WatchState" or "Watchlist" or "Hidden")) (_catalogStamp,_catalogLength)=_repository.GetMetadataFileStamp(); foreach(var playlist in playlists.Where(item=>item.Kind=="SmartPlaylist" && _results.ContainsKey(item.Id) && (changedField=="All" || changedField=="Hidden" || DependsOn(item.SmartRules,changedField)))){ changed|=RefreshMember(playlist,candidate,path,changedField);PublishDisplay(playlist); }
        // Hiding a folder hides everything below it through IsEffectivelyHidden's ancestor walk,
        // so each entry under the folder is re-evaluated. The trailing separator keeps "/a/b" from
        // matching "/a/bc".
        if(changedField=="Hidden" && Directory.Exists(path)){ var prefix=path.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar; foreach(var descendant in _catalog.Values.Where(item=>item.Path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)).ToArray()) foreach(var playlist in playlists.Where(item=>item.Kind=="SmartPlaylist" && _results.ContainsKey(item.Id))){ changed|=RefreshMember(playlist,descendant,descendant.Path,"Hidden");PublishDisplay(playlist); } }
        // A watch change on one episode can flip "series started" for every sibling episode,
        // including the changed path, whose rebuilt candidate kept its earlier flag.
        if(changedField=="WatchState" && candidate?.Metadata?.SeriesTmdbId is {} seriesId && seriesId>0){ var started=_catalog.Values.Any(item=>item.Metadata?.SeriesTmdbId==seriesId && item.Progress!=null && IsStarted(item.Progress)); foreach(var item in _catalog.Values.Where(item=>item.Metadata?.SeriesTmdbId==seriesId && item.SeriesStarted!=started).ToArray()){ var updated=item with{SeriesStarted=started}; _catalog[item.Path]=updated; foreach(var playlist in playlists.Where(playlist=>playlist.Kind=="SmartPlaylist" && _results.ContainsKey(playlist.Id) && DependsOn(playlist.SmartRules,"WatchState"))){ changed|=RefreshMember(playlist,updated,item.Path,"SeriesStarted");PublishDisplay(playlist); } } }
        }
        finally { Monitor.Exit(_gate); } if(changed) Updated?.Invoke();
    }
    /// <summary>
    /// Stamps the current generation, unlike BuildAsync, which stamps the generation its build
    /// started from.
    /// </summary>
    private void PublishDisplay(CustomPlaylistData playlist){ var result=_results[playlist.Id]; _display[playlist.Id]=new(Volatile.Read(ref _generation),result.Rules,result.Members.Values.ToArray(),DateTime.UtcNow); }
    /// <summary>
    /// Removes the path, then adds it back if it still passes the same filters the full build uses.
    /// Returns true only when membership flipped. A member that still matches (removed and added
    /// both true) returns false, though its AddedUtc is rewritten.
    /// </summary>
    private bool RefreshMember(CustomPlaylistData playlist, Candidate? candidate, string targetPath, string field)
    {
        var members=_results[playlist.Id].Members; var removed=members.Remove(targetPath);
        // The rules are validated on every call, so invalid rules drop the path instead of
        // matching.
        bool added=candidate!=null && Validate(playlist.SmartRules,out _) && (!candidate.Synthetic || IncludesHierarchy(playlist.SmartRules)) && (!IsEffectivelyHidden(candidate) || DependsOn(playlist.SmartRules,"Hidden")) && TryMatches(playlist.SmartRules,candidate);
        if(added) members[targetPath]=new(){Path=targetPath,AddedUtc=candidate!.AddedUtc ?? playlist.CreatedUtc}; if(removed!=added) Trace?.Invoke(added?"SMART_PLAYLIST_MEDIA_ADDED":"SMART_PLAYLIST_MEDIA_REMOVED","id="+playlist.Id+" path="+targetPath);
        Trace?.Invoke("SMART_PLAYLIST_INCREMENTAL_REFRESH",$"id={playlist.Id} field={field} path={targetPath}"); return removed!=added;
    }
    /// <summary>
    /// Searches the group tree. A WatchState query also matches the fields derived from watch
    /// progress. A null group returns false.
    /// </summary>
    private static bool DependsOn(SmartPlaylistRuleGroup group,string field)=>group!=null && (group.Rules.Any(rule=>rule.Field==field || (field=="WatchState" && rule.Field is "Progress" or "LastWatched" or "NeverStarted" or "SeriesStarted" or "UnwatchedStartedEpisode")) || group.Groups.Any(child=>DependsOn(child,field)));
    /// <summary>
    /// True when any rule at any depth asks for Type Série or Saison or tests SeriesStatus. Only
    /// then are synthetic folder entries eligible.
    /// </summary>
    private static bool IncludesHierarchy(SmartPlaylistRuleGroup group)=>group.Rules.Any(rule=>rule.Field=="Type" && rule.Value is "Série" or "Saison" || rule.Field=="SeriesStatus") ? true : group.Groups.Any(IncludesHierarchy);
    private static bool UsesRelativeDate(SmartPlaylistRuleGroup group)=>group!=null && (group.Rules.Any(rule=>rule.Operator is "LastDays" or "OlderDays") || group.Groups.Any(UsesRelativeDate));
    /// <summary>
    /// Reuses the catalog while the metadata file's timestamp and length both match the recorded
    /// stamp.
    /// </summary>
    private void EnsureCatalog(IReadOnlyCollection<MediaLibraryData> libraries,IReadOnlyCollection<CustomPlaylistData> playlists,IReadOnlyDictionary<string,MediaWatchProgressData> progressSnapshot) { var stamp=_repository.GetMetadataFileStamp(); if(_catalog!=null && _catalogStamp==stamp.Timestamp && _catalogLength==stamp.Length) return;
        var metadata=_repository.Load();
        // Files come from the fast library cache, else a full library load, else the library's own
        // list, and the library's list is always merged in. A file can belong to several
        // libraries. Duplicate library names take the type of the first one.
        var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var local=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase); var libraryTypes=libraries.GroupBy(item=>item.Name,StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.First().Type,StringComparer.OrdinalIgnoreCase); foreach(var library in libraries){ if(!_repository.TryLoadLibraryFast(library,out var fastFiles) && !_repository.TryLoadLibrary(library,out fastFiles)) fastFiles=library.Files.ToArray(); foreach(var file in fastFiles.Concat(library.Files)) if(!string.IsNullOrWhiteSpace(file)){files.Add(file);if(!local.TryGetValue(file,out var names))local[file]=names=new(StringComparer.OrdinalIgnoreCase);names.Add(library.Name);} }
        // RecentlyAdded keeps the earliest time per path. A valid baseline entry then overwrites
        // it, whatever its value.
        var addedTimes=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase); foreach(var library in libraries){ foreach(var item in library.RecentlyAdded ?? [])if(!string.IsNullOrWhiteSpace(item.Path)){if(!addedTimes.TryGetValue(item.Path,out var old)||item.AddedUtc<old)addedTimes[item.Path]=item.AddedUtc;} if(_repository.TryLoadRecentBaseline(library,out var baseline))foreach(var item in baseline)if(item.AddedUtcTicks>0&&item.AddedUtcTicks<=DateTime.MaxValue.Ticks&&!string.IsNullOrWhiteSpace(item.FilePath))addedTimes[item.FilePath]=new DateTime(item.AddedUtcTicks,DateTimeKind.Utc);}
        // Maps each path to the ids of non-smart playlists that list it, either in MediaPaths or
        // in MediaItems.
        var normalPlaylists=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase); foreach(var playlist in playlists.Where(item=>item.Kind!="SmartPlaylist")) foreach(var path in playlist.MediaPaths.Concat(playlist.MediaItems.Select(item=>item.Path))){ if(!normalPlaylists.TryGetValue(path,out var names))normalPlaylists[path]=names=new(StringComparer.OrdinalIgnoreCase);names.Add(playlist.Id);}
        // A series counts as started when any of its files has started progress in the snapshot.
        var startedSeries=metadata.Values.Where(item=>item.SeriesTmdbId>0 && progressSnapshot.TryGetValue(item.FilePath,out var progress) && IsStarted(progress)).Select(item=>item.SeriesTmdbId!.Value).ToHashSet();
        _catalog=new(StringComparer.OrdinalIgnoreCase);
        foreach(var path in files){
            metadata.TryGetValue(path,out var meta);
            // A file that belongs to a movie work is evaluated with a copy of the canonical
            // version's metadata, keeping its own path. This happens only when that metadata
            // exists.
            var movieWork=_repository.GetMovieWork(path)?.Canonical;
            if(movieWork!=null && metadata.TryGetValue(movieWork.Path,out var canonicalDisplayMetadata))
            {
                meta=canonicalDisplayMetadata.CreateSynchronizationSnapshot();
                meta.FilePath=path;
            }
            progressSnapshot.TryGetValue(path,out var progress);
            local.TryGetValue(path,out var names);normalPlaylists.TryGetValue(path,out var memberships);addedTimes.TryGetValue(path,out var listAdded);
            // A default added time becomes null, so matching later falls back to the playlist's
            // creation time.
            _catalog[path]=new(path,meta,progress,names ?? new(StringComparer.OrdinalIgnoreCase),listAdded==default?null:listAdded,memberships ?? new(StringComparer.OrdinalIgnoreCase),meta?.SeriesTmdbId>0 && startedSeries.Contains(meta.SeriesTmdbId!.Value),_repository.GetUserState(path),TypeFallback: InferLocalType(path,names,libraryTypes));
        }
        // Episodes with a series id get synthetic parent folder entries. The ToArray snapshot lets
        // the loop add to the catalog while it runs.
        foreach(var candidate in _catalog.Values.ToArray()) if(candidate.Metadata?.EpisodeNumber>=0 && candidate.Metadata.SeriesTmdbId>0 && Path.GetDirectoryName(candidate.Path) is {} folder)
        {
            // Folder names such as "Saison 2", "season 02" or "S3" mark a season folder.
            var pinned=System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(folder),@"^(?:saison|season|s)\s*\d+$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The first episode seen in a season folder defines that folder's entry: a copy of its
            // metadata with no episode number, the folder name as title and no progress.
            if(pinned && !_catalog.ContainsKey(folder))
            {
                var media=candidate.Metadata.CreateSynchronizationSnapshot();
                media.FilePath=folder;
                media.EpisodeNumber=null;
                media.DisplayTitle=Path.GetFileName(folder);
                _catalog[folder]=candidate with{Path=folder,Metadata=media,Progress=null,UserState=_repository.GetUserState(folder),Synthetic=true};
            }

            // The series folder is the season folder's parent, or the episode's own folder when no
            // season folder exists.
            if(pinned)folder=Path.GetDirectoryName(folder)!;
            // Library roots, compared after trimming trailing separators, never become series
            // entries, and neither do folders that already have one.
            if(string.IsNullOrWhiteSpace(folder) || libraries.Any(library=>library.Folders.Any(root=>string.Equals(root.TrimEnd(Path.DirectorySeparatorChar),folder,StringComparison.OrdinalIgnoreCase))) || _catalog.ContainsKey(folder)) continue;
            // The series entry is typed "tv", takes the series id as its TMDB id and has its
            // season and episode numbers cleared.
            var seriesMedia=candidate.Metadata.CreateSynchronizationSnapshot(); seriesMedia.FilePath=folder;seriesMedia.MediaType="tv";seriesMedia.TmdbId=candidate.Metadata.SeriesTmdbId!.Value;seriesMedia.EpisodeNumber=null;seriesMedia.SeasonNumber=null;seriesMedia.DisplayTitle=Path.GetFileName(folder);
            _catalog[folder]=candidate with{Path=folder,Metadata=seriesMedia,Progress=null,UserState=_repository.GetUserState(folder),Synthetic=true};
        }
        // Results are cleared because they point at entries of the replaced catalog.
        _catalogStamp=stamp.Timestamp;_catalogLength=stamp.Length;_results.Clear();
    }
    /// <summary>
    /// Library names, added time, the Synthetic flag and the type fallback carry over from the old
    /// entry, while playlist memberships are recomputed. SeriesStarted stays true once set, until
    /// InvalidateMedia recomputes it for the whole series.
    /// </summary>
    private Candidate? CreateCandidate(string path,IReadOnlyDictionary<string,Candidate> previous,IReadOnlyCollection<CustomPlaylistData> playlists,bool progressOnly)
    { var old=previous.GetValueOrDefault(path); var metadata=progressOnly ? old?.Metadata : _repository.LoadForFiles(new[]{path}).GetValueOrDefault(path); var movieWork=progressOnly ? null : _repository.GetMovieWork(path)?.Canonical; if(movieWork!=null && !string.Equals(movieWork.Path,path,StringComparison.OrdinalIgnoreCase) && _repository.LoadForFiles(new[]{movieWork.Path}).TryGetValue(movieWork.Path,out var canonicalMetadata)){metadata=canonicalMetadata.CreateSynchronizationSnapshot();metadata.FilePath=path;} _repository.LiveProgress.TryGetValue(path,out var progress); if(old==null && metadata==null && progress==null)return null; var normalPlaylists=old?.Libraries ?? new(StringComparer.OrdinalIgnoreCase); var memberships=playlists.Where(item=>item.Kind!="SmartPlaylist" && (item.MediaPaths.Contains(path,StringComparer.OrdinalIgnoreCase) || item.MediaItems.Any(member=>string.Equals(member.Path,path,StringComparison.OrdinalIgnoreCase)))).Select(item=>item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase); var started=metadata?.SeriesTmdbId>0 && (progress!=null && IsStarted(progress) || (old?.SeriesStarted ?? false)); return new(path,metadata,progress,normalPlaylists,old?.AddedUtc,memberships,started,_repository.GetUserState(path),old?.Synthetic==true,old?.TypeFallback ?? "Autre"); }
    /// <summary>
    /// Checks the entry's own state, then each ancestor folder up to the root. For example,
    /// "/m/Show/S1/e.mkv" checks "/m/Show/S1", "/m/Show", "/m" and "/".
    /// </summary>
    private bool IsEffectivelyHidden(Candidate candidate) { if(candidate.UserState.Hidden) return true; for(var folder=Path.GetDirectoryName(candidate.Path);!string.IsNullOrWhiteSpace(folder);folder=Path.GetDirectoryName(folder)) if(_repository.GetUserState(folder).Hidden) return true; return false; }
    /// <summary>
    /// Or needs any rule or child group to match, And needs all of them. Any and All stop early on
    /// the lazy sequence, so later rules are skipped once the result is decided.
    /// </summary>
    private bool Matches(SmartPlaylistRuleGroup group,Candidate candidate)=>group.Join=="Or"?group.Rules.Select(rule=>Evaluate(rule,candidate)).Concat(group.Groups.Select(child=>Matches(child,candidate))).Any(value=>value):group.Rules.Select(rule=>Evaluate(rule,candidate)).Concat(group.Groups.Select(child=>Matches(child,candidate))).All(value=>value);
    /// <summary>
    /// An exception makes the candidate a non-member, and only the exception's type name is traced.
    /// </summary>
    private bool TryMatches(SmartPlaylistRuleGroup group,Candidate candidate){ try{return Matches(group,candidate);}catch(Exception ex){Trace?.Invoke("SMART_PLAYLIST_EVALUATION_FAILED","path="+candidate.Path+" error="+ex.GetType().Name);return false;} }
    /// <summary>
    /// Rule values split on commas or pipes, trimmed and compared case-insensitively. With genres
    /// {Action, Drame} and "action|Comédie", ContainsAny is true and ContainsAll is false. A value
    /// such as "," yields an empty set, which makes ContainsAll true.
    /// </summary>
    private static bool CompareList(IEnumerable<string> source,SmartPlaylistRule rule){var values=source.ToHashSet(StringComparer.OrdinalIgnoreCase);var set=rule.Value.Split([',','|'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);return rule.Operator switch{"Is"or"Contains"or"ContainsAny"=>values.Any(set.Contains),"IsNot"or"NotContains"=>!values.Any(set.Contains),"ContainsAll"=>set.All(values.Contains),_=>false};}
    /// <summary>
    /// Tries the invariant culture first, then the current culture, so "2,5" can still parse where
    /// the current culture uses a comma decimal separator.
    /// </summary>
    private static bool Number(string value,out double number)=> double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out number) || double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out number);
    /// <summary>
    /// The first library name, in set order, with a known type decides. A series library gives
    /// "Épisode" when the file name holds a pattern like "S01E02" and "Série" otherwise; a movie
    /// library gives "Film".
    /// </summary>
    private static string InferLocalType(string path,HashSet<string>? names,IReadOnlyDictionary<string,string> types)
    {
        if(names==null)return "Autre";
        foreach(var name in names)
        {
            if(!types.TryGetValue(name,out var type))continue;
            var kind=type?.Trim().ToLowerInvariant();
            if(kind is "tv" or "television" or "series" or "anime" or "other-series")return System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(path),@"\bS\d{1,3}E\d{1,4}\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase)?"Épisode":"Série";
            if(kind is "movie" or "film" or "films" or "animated-movie" or "documentary")return "Film";
        }
        return "Autre";
    }
    private static string LocalAvailabilityValue(string field, Candidate candidate, TmdbMediaMetadata? metadata)
    {
        // Returns "True" or "False" as text. Any field other than LocalComplete and LocalError
        // yields the negation of IsComplete.
        var availability=LocalAvailabilityService.Shared.EvaluateMedia(metadata,candidate.Path,null,null);
        var value=field switch{"LocalComplete"=>availability.IsComplete,"LocalError"=>availability.State==LocalAvailabilityState.Error,_=>!availability.IsComplete};
        return value.ToString();
    }
    /// <summary>
    /// Kind selects the operator list in Operators and the value checks in Validate.
    /// </summary>
    internal sealed record Field(string Key, string Label, string Kind);
    /// <summary>
    /// Immutable record, so every change goes through `with` or a new instance. Synthetic marks
    /// generated season and series folder entries.
    /// </summary>
    private sealed record Candidate(string Path, TmdbMediaMetadata? Metadata, MediaWatchProgressData? Progress, HashSet<string> Libraries, DateTime? AddedUtc, HashSet<string> NormalPlaylists, bool SeriesStarted, MediaUserState UserState, bool Synthetic=false, string TypeFallback="Autre");
    /// <summary>
    /// Members are keyed by path, case-insensitively. Rules is compared by reference to detect
    /// changed rules.
    /// </summary>
    private sealed class Result { public required SmartPlaylistRuleGroup Rules; public required Dictionary<string,CustomPlaylistMediaData> Members; }
    /// <summary>
    /// Published as a whole array, so GetItems can read it without the lock.
    /// </summary>
    private sealed record DisplayResult(int Generation,SmartPlaylistRuleGroup Rules,CustomPlaylistMediaData[] Items,DateTime BuiltUtc);
    /// <summary>
    /// Key is what rules store, Label goes through localization, and Kind drives the operators and
    /// value checks.
    /// </summary>
    internal static readonly Field[] Fields=[
        new("Type","Type","List"),new("Library","Médiathèque","List"),new("NormalPlaylist","Playlist normale","List"),
        new("WatchState","État de lecture","List"),new("NeverStarted","Jamais commencé","Boolean"),new("Progress","Progression (%)","Number"),new("LastWatched","Dernier visionnement","Date"),
        new("TmdbAssociation","Association TMDB","Boolean"),new("TmdbRating","Note TMDB","Number"),new("SeriesStatus","Statut de série","Text"),new("Genre","Genre","List"),new("Runtime","Durée (minutes)","Number"),new("Year","Année","Number"),new("Added","Date d’ajout","Date"),new("Actor","Acteur (ID TMDB)","Number"),new("Title","Titre","Text"),new("Certification","Classification","Text"),new("Poster","Affiche présente","Boolean"),new("Backdrop","Fond présent","Boolean"),new("LocalComplete","Données locales complètes","Boolean"),new("LocalIncomplete","Données locales incomplètes","Boolean"),new("LocalError","Erreur de données locales","Boolean"),new("Watchlist","À regarder","Boolean"),new("Hidden","Masqué","Boolean"),
        new("Season","Numéro de saison","Number"),new("Episode","Numéro d’épisode","Number"),new("SeriesStarted","Série commencée","Boolean"),new("UnwatchedStartedEpisode","Épisode non vu d’une série commencée","Boolean")];
}
