/*
 * Moves TMDB associations and a fixed list of player settings between installations through a JSON
 * package file. Export walks each synchronized library's indexed files, keeps rows whose file
 * still matches a fresh fingerprint, and stores each one as a path relative to the deepest library
 * root that contains it. Read checks a package's size, version and every entry before use. Inspect
 * takes one caller-chosen folder per source, resolves entries to local indexed files and sorts
 * them into candidates, conflicts, missing and unmapped counts. Apply must follow Inspect: it
 * rechecks each file, inserts the rows, marks the files as synchronized and saves the merged
 * settings, rolling the rows back if saving fails.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using FusePlayer.Models;
namespace FusePlayer.Services;
internal static class QuabenorPortableTransfer
{
/// <summary>
/// Export refuses any destination whose extension differs from this one, compared
/// case-insensitively.
/// </summary>
internal const string Extension=".fuzetransfer";
/// <summary>The transfer states shown once a run ends.</summary>
internal const string Completed="Transfert terminé",Cancelled="Transfert annulé";
/// <summary>
/// Read rejects any package whose FormatVersion differs from this value.
/// </summary>
const int Version=1;
/// <summary>
/// MaxRoots caps the number of non-empty folder sources and MaxEntries caps the total number of
/// associations; both are enforced on export and on read.
/// </summary>
const int MaxRoots=256,MaxEntries=100000;
/// <summary>
/// 128 shifted left by 20 gives 134,217,728 bytes (128 MiB), the upper bound for a package file,
/// whether written or read.
/// </summary>
const long MaxBytes=128L<<20;
/// <summary>
/// Only these user-edit flags survive a transfer; Export and BuildMetadata both mask EditedFields
/// with this value, so every other flag is dropped.
/// </summary>
const TmdbMediaEditedFields PortableEdits=TmdbMediaEditedFields.DisplayTitle|TmdbMediaEditedFields.SortTitle
    |TmdbMediaEditedFields.Overview|TmdbMediaEditedFields.ReleaseYear|TmdbMediaEditedFields.ContentRating
    |TmdbMediaEditedFields.SeriesOverview;
/// <summary>
/// Every path comparison, set and grouping here uses ordinal case-insensitive matching, so C:\Films
/// and c:\films count as the same folder.
/// </summary>
static readonly StringComparer Paths=StringComparer.OrdinalIgnoreCase;
/// <summary>
/// Shared by session and package serialization; a package nested deeper than 32 levels fails to
/// read.
/// </summary>
static readonly JsonSerializerOptions JsonOptions=new()
{
    MaxDepth=32
};
/// <summary>
/// Names of the session's JSON properties that travel with a package: CaptureSettings copies only
/// these, MergeSettings overwrites only these, and Read requires at least one of them to be
/// present.
/// </summary>
static readonly string[]PortableSettings={
 "Theme","StatisticsView","TextDisclosure","ContextMenus","CardQuickActions","InterfaceLanguage","DisplayFilterOptions",
 "LibrarySortOptions","PlaylistSortOptions","LibraryDisplayFilter","LibrarySortCriterion","LibrarySortDescending",
 "PlaylistMediaSortCriterion","PlaylistMediaSortDescending","PlaylistOverviewSortCriterion","PlaylistOverviewSortDescending",
 "KeyboardShortcuts","RewindSeconds","ForwardSeconds","PrioritizeChapters","PlayNextMediaAutomatically",
 "EnhancedPlaybackEnabled","EnhancedFolderAdvanceEnabled","EnhancedFolderShowNameEnabled",
 "ShowEnhancedUpcomingInPlaylist","ShowEnhancedNextFolderInPlaylist","ResumePlayback","ResumePromptStartSkipPercent",
 "ResumePromptEndSkipPercent","WatchedThresholdMode","WatchedThresholdValue","WatchedThresholdSettingsVersion",
 "StartedThresholdMode","StartedThresholdValue","MarkEpisodeWatchedOnNextEpisode","NextEpisodeWatchedThresholdMode",
 "NextEpisodeWatchedThresholdValue","AutoPlayOnOpen","ConfirmClose","PreventSleepDuringPlayback",
 "StartVideoFullscreen","ResetVolumeOnStartup","StartupVolume","TopBarAutoHideDelayMilliseconds",
 "BottomBarAutoHideDelayMilliseconds","AutoHideCursor","CursorAutoHideDelayMilliseconds","HideInterfaceOnVideoStart",
 "ShowControlsOnJump","UseNormalControlsDelayForSeek","SeekControlsAutoHideDelayMilliseconds",
 "DisableToolTips","DisablePlayerToolTips","AdaptiveInterfaceScale","HideLibrarySidebarScrollbar","HideLibraryHomeNavigation",
 "HideLibraryPlaylistsNavigation","RememberMediaSettings","RecentMediaFolderDepth","PlaylistFolderDepth",
 "PlaylistScrollSpeed","AutoCompactMissingBottomBarItems","VolumeControlStyle",
 "VolumePopupHideDelayMilliseconds","VolumeIndicatorHideDelayMilliseconds",
 "ShowSynchronizationButton","ShowShuffleButton","ShowRepeatButton","ShowSpeedButton",
 "ShowPlaylistButton","ShowVideoPanButton","ShowScreenshotButton",
 "ShowAdditionalMediaInformation","ShowMediaCast","ShowOtherMedia","ShowOtherMediaSameGenre",
 "ShowRelatedMedia","ShowMediaTrailer","PreferredCertificationCountry","PreferSdhSubtitles",
 "AutoLoadExternalSubtitles","SubtitleEncoding","DefaultAudioDelayMilliseconds","AudioNormalization","ShowOsd",
 "BottomBarLayoutPresets","ActiveBottomBarLayoutPreset",
 "ShowChapterNameInSeekPreview","TogglePlaybackOnSingleClick","ToggleFullscreenOnDoubleClick",
 "MouseWheelTimelineEnabled","MouseWheelVolumeEnabled","CenterWheelVolumeEnabled",
 "CenterWheelTimelineEnabled","MouseWheelAudioTracksEnabled","MouseWheelSubtitleTracksEnabled",
 "AutoSelectPreferredAudio","PreferredAudioProfile","PreferredAudioTitlePriorities","DisableAudioByDefault",
 "AutoSelectPreferredSubtitle","PreferredSubtitleProfile","PreferredSubtitleTitlePriorities",
 "AlwaysPrioritizeForcedSubtitles","PreferredForcedSubtitleProfile","DisableSubtitlesByDefault",
 "SubtitleFont","SubtitleFontSize","SubtitleTextColor","SubtitleBorderColor","SubtitleBorderSize",
 "SubtitleShadow","SubtitleForcePosition","SubtitlePosition","SubtitleMarginX","SubtitleMarginY",
 "SubtitleScaleWithWindow",
 "StartupTitleOverlayEnabled","PreferOriginalTitleForStartup","StartupTitlePosition","StartupTitleFont",
 "StartupTitleFontSize","StartupTitleTextColor","StartupTitleBorderColor","StartupTitleBorderSize",
 "StartupTitleShadow","StartupTitleMarginX","StartupTitleMarginY","StartupTitleScaleWithWindow",
 "StartupTitleDurationMilliseconds","StartupTitleDelayMilliseconds"
};
/// <summary>
/// One library root; Apply relies on record equality over all four fields to check that a planned
/// folder still exists.
/// </summary>
internal sealed record Folder(string LibraryKey,string LibraryName,string LibraryType,string Path)
{
public string Display=>LibraryName+" — "+Path;
}
/// <summary>
/// Per library, skipping temporary reorder test libraries, collects the declared folders plus the
/// parent directory of each loose file. It keeps only fully qualified paths, normalizes them and
/// trims the trailing separator, then removes duplicates within that library only, so two libraries
/// can still yield the same path.
/// </summary>
internal static Folder[]Folders(PlayerSession session)
=>[..session.Libraries.Where(library=>!library.IsTemporaryReorderTestLibrary).SelectMany(library=>
    (library.Folders??[]).Concat((library.Files??[]).Select(Path.GetDirectoryName)).Where(folder=>folder!=null&&Path.IsPathFullyQualified(folder))
    .Select(folder=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder!))).Distinct(Paths)
    .Select(folder=>new Folder(LibraryIndexStore.GetLibraryKey(library),library.Name,library.Type,folder)))];
/// <summary>
/// First throws if no library in the session has the folder's key.
/// </summary>
static MediaLibraryData Library(PlayerSession session,Folder folder)=>session.Libraries.First(library=>Paths.Equals(LibraryIndexStore.GetLibraryKey(library),folder.LibraryKey));
/// <summary>
/// Combines the fast index load with the Files and SynchronizedFiles lists, keeping normalized
/// fully qualified paths so lookups match the paths built with Path.GetFullPath elsewhere.
/// </summary>
static HashSet<string>IndexedFiles(MediaLibraryData library,LibraryIndexStore index)
{
    index.TryLoadFast(library,out var indexed);
    return indexed.Concat(library.Files??[]).Concat(library.SynchronizedFiles??[])
        .Where(Path.IsPathFullyQualified).Select(Path.GetFullPath)
        .ToHashSet(Paths);
}
static bool IsDescendant(string root,string path)
{
    // The separator is appended so that a root of C:\Films does not claim C:\Films2\a.mkv; the
    // prefix becomes C:\Films\ and only true children match.
    var prefix=Path.EndsInDirectorySeparator(root)?root:root+Path.DirectorySeparatorChar;
    return path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Accepts 1 to 1024 characters that are not rooted, where each segment, split on either slash, is
/// non-empty, is not . or .., does not end in a space or dot, and has no invalid file-name
/// characters.
/// </summary>
static bool IsValidRelative(string? value)
    =>value is { Length:>0 and <=1024 }&&!Path.IsPathRooted(value)&&value.Split('\\','/')
       .All(segment=>segment.Length>0&&segment is not("."or"..")&&!segment.EndsWith(' ')&&!segment.EndsWith('.')
                     &&segment.IndexOfAny(Path.GetInvalidFileNameChars())<0);
/// <summary>
/// A movie needs a positive id and no series, season or episode. A tv row needs a positive series
/// id or id and no season or episode. An episode needs a positive series id and a non-negative
/// season and episode, so a null in either fails because lifted comparisons with null are false.
/// Any other type is rejected.
/// </summary>
static bool IsAssociation(string?type,int id,int?seriesId,int?season,int?episode)
    =>type switch
      {
          "movie"=>id>0&&seriesId is null or 0&&season is null&&episode is null,
          "tv"=>(seriesId>0||id>0)&&season is null&&episode is null,
          "episode"=>seriesId>0&&season>=0&&episode is>=0,
          _=>false
      };
/// <summary>
/// True when the two library types share the movies kind or the series kind; every other content
/// kind in the masks is ignored.
/// </summary>
internal static bool Supports(Folder folder,Source source)
    =>(LibraryMediaTypePolicy.ContentKinds(folder.LibraryType)&LibraryMediaTypePolicy.ContentKinds(source.LibraryType)
       &(LibraryContentKinds.Movies|LibraryContentKinds.Series))!=0;
static bool Supports(Folder folder,Association association)
{
    // Only movie maps to Movies; tv and episode entries both need a library that accepts series.
    var kind=association.Type=="movie"?LibraryContentKinds.Movies:LibraryContentKinds.Series;
    return (LibraryMediaTypePolicy.ContentKinds(folder.LibraryType)&kind)!=0;
}
static JsonObject CaptureSettings(PlayerSession session)
{
    // Going through the session's full JSON form lets settings be copied by property name.
    var source=JsonSerializer.SerializeToNode(session,JsonOptions)!.AsObject();
    var portable=new JsonObject();
    foreach(var key in PortableSettings)
        if(source[key]is{}node)portable[key]=node.DeepClone();
    return portable;
}
internal static PlayerSession MergeSettings(PlayerSession current,Package package)
{
    // Starting from the current session keeps its libraries, and any setting absent from the
    // package, as they are.
    var merged=JsonSerializer.SerializeToNode(current,JsonOptions)!.AsObject();
    foreach(var key in PortableSettings)
        if(package.Settings[key]is{}node)merged[key]=node.DeepClone();
    // A null result becomes InvalidDataException, and a value of the wrong JSON shape makes
    // Deserialize throw, which is why Inspect can use this call as a check.
    return JsonSerializer.Deserialize<PlayerSession>(merged,JsonOptions)??throw new InvalidDataException();
}
internal sealed record Association(string RelativePath,long Size,string SampleHash,int FingerprintVersion,
 string Type,int TmdbId,int?SeriesId,int?Season,int?Episode,int EpisodeAssociationVersion,bool Manual,
 string? Title,string? SortTitle,string? OriginalTitle,string? Year,string? EpisodeTitle,string? Overview,
 string? SeriesOverview,string? Certification,string? Genres,int?RuntimeMinutes,int?CollectionId,string? CollectionName,
 bool CollectionLoaded,string? ReleaseDate,TmdbMediaEditedFields EditedFields);
/// <summary>
/// FolderLabel is the last segment of the folder path, or the library name when that segment is
/// empty, as with a drive root.
/// </summary>
internal sealed record Source(string LibraryName,string FolderLabel,string LibraryType,List<Association> Entries);
internal sealed record Package(int FormatVersion,DateTime CreatedUtc,JsonObject Settings,List<Source>Sources);
internal sealed record ExportResult(int Exported,int Skipped);
internal static ExportResult Export(string destination,PlayerSession session,CancellationToken token)
{
    // Grouping by library key processes each library once, with all of its roots.
    var folders=Folders(session).GroupBy(folder=>folder.LibraryKey,Paths);
    var index=new LibraryIndexStore();var sources=new List<Source>();
    int total=0,skipped=0;
    foreach(var group in folders)
    {
        token.ThrowIfCancellationRequested();
        // Longest path first makes the FirstOrDefault below pick the deepest containing root, e.g.
        // D:\Media\Series rather than D:\Media for D:\Media\Series\a.mkv.
        var scope=group.OrderByDescending(folder=>folder.Path.Length).ToArray();
        var library=Library(session,scope[0]);
        var sync=library.SynchronizedFiles is{Count:>0}?new HashSet<string>(library.SynchronizedFiles,Paths):null;
        // A library is exported only if it has a synchronized list or is flagged synchronized;
        // with the flag and no list, every indexed file qualifies.
        if(sync==null&&library.IsSynchronized!=true)continue;
        var entriesByFolder=scope.ToDictionary(folder=>folder,folder=>new Source(folder.LibraryName,
            Path.GetFileName(folder.Path) is{Length:>0}name?name:folder.LibraryName,folder.LibraryType,[]));
        var files=IndexedFiles(library,index);
        // With a list, only files that are both listed and indexed are exported.
        if(sync!=null)files.IntersectWith(sync);
        foreach(var batch in files.Chunk(200))
        {
            token.ThrowIfCancellationRequested();
            var rows=TmdbMetadataStore.ReadPortableAssociationRows(batch);
            foreach(var entry in rows.Values)
            {
                // Rows whose identity does not fit their media type are dropped without being
                // counted as skipped.
                if(!IsAssociation(entry.MediaType,entry.TmdbId,entry.SeriesTmdbId,entry.SeasonNumber,entry.EpisodeNumber))continue;
                var folder=scope.FirstOrDefault(item=>IsDescendant(item.Path,entry.FilePath));
                if(folder==null){skipped++;continue;}
                var relative=Path.GetRelativePath(folder.Path,entry.FilePath);
                // The fingerprint is taken only for a valid relative path, so an invalid path
                // falls into the skipped branch below.
                var fingerprint=IsValidRelative(relative)?MediaFileFingerprint.Capture(entry.FilePath,true,token):null;
                // Skips a file whose fingerprint is missing, has zero size or lacks a 64-character
                // hash, or whose stored write time differs from the file's; a MinValue time means
                // none was stored, so no comparison is made.
                if(fingerprint==null||fingerprint.Size<=0||fingerprint.SampleHash is null or not{Length:64}||
                   entry.FileLastWriteTimeUtc!=DateTime.MinValue&&entry.FileLastWriteTimeUtc.Ticks!=fingerprint.WriteTicks){skipped++;continue;}
                // The limit is checked before adding, so the 100,001st accepted entry aborts the
                // whole export.
                if(++total>MaxEntries)throw new InvalidDataException("Trop d’associations pour un seul transfert.");
                entriesByFolder[folder].Entries.Add(new Association(relative,fingerprint.Size,fingerprint.SampleHash,
                    fingerprint.Version,entry.MediaType,entry.TmdbId,entry.SeriesTmdbId,entry.SeasonNumber,entry.EpisodeNumber,
                    entry.EpisodeAssociationVersion,entry.IsManualAssociation,entry.DisplayTitle,entry.SortTitle,
                    entry.OriginalTitle,entry.ReleaseYear,entry.SecondaryText,entry.Overview,entry.SeriesOverview,
                    entry.ContentRating,entry.Genres,entry.RuntimeMinutes,entry.CollectionId,entry.CollectionName,
                    entry.MovieCollectionLoaded,entry.MovieReleaseDate,entry.UserEditedFields&PortableEdits));
            }
        }
        // Folders with no entries are not written, and MaxRoots counts sources across all
        // libraries processed so far.
        sources.AddRange(entriesByFolder.Values.Where(source=>source.Entries.Count>0));
        if(sources.Count>MaxRoots)throw new InvalidDataException("Trop de dossiers pour un seul transfert.");
    }
    var package=new Package(Version,DateTime.UtcNow,CaptureSettings(session),sources);
    if(!string.Equals(Path.GetExtension(destination),Extension,StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Extension de transfert invalide.");
    // A unique pending name beside the destination, opened with CreateNew, never overwrites an
    // existing file; the finally block deletes it whenever the move did not happen.
    string temp=destination+"."+Guid.NewGuid().ToString("N")+".pending";
    try
    {
        using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        {
            JsonSerializer.Serialize(file,package,JsonOptions);
            // The size is checked after serializing, so an oversized package leaves only the
            // pending file, which is then deleted.
            if(file.Length>MaxBytes)throw new InvalidDataException("Le fichier de transfert est trop grand.");
            // Flush(true) pushes the data to disk before the move replaces the destination.
            file.Flush(true);
        }
        // Cancelling here discards the finished pending file and leaves any earlier destination
        // untouched.
        token.ThrowIfCancellationRequested();
        File.Move(temp,destination,true);
    }
    finally{if(File.Exists(temp))File.Delete(temp);}
    // Skipped counts files outside every root, or with a bad or changed fingerprint.
    return new ExportResult(total,skipped);
}
internal static Package Read(string path)
{
    using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    // An empty file or one over 128 MiB is refused before parsing.
    if(stream.Length<=0||stream.Length>MaxBytes)throw new InvalidDataException("Taille du transfert invalide.");
    var package=JsonSerializer.Deserialize<Package>(stream,JsonOptions);
    // Every failed check throws the same error: wrong version, missing settings or sources, no
    // portable setting present, too many sources or entries, a library name or label that is empty
    // or over 512 characters, or an entry with an invalid relative path, a non-positive size, a
    // fingerprint version other than 1, a hash that is not 64 hex digits, or an identity that does
    // not fit its type.
    if(package is null||package.FormatVersion!=Version||package.Settings is null||package.Sources is null
       || !PortableSettings.Any(key=>package.Settings[key]!=null)
       || package.Sources.Count>MaxRoots||package.Sources.Any(source=>source is null||source.LibraryName is null or{Length:0}or{Length:>512}
            || source.FolderLabel is null or{Length:0}or{Length:>512}|| source.Entries is null)
       || package.Sources.Sum(source=>(long)source.Entries.Count)>MaxEntries||package.Sources.SelectMany(source=>source.Entries)
            .Any(entry=>entry is null||!IsValidRelative(entry.RelativePath)||entry.Size<=0||entry.FingerprintVersion!=1
                        || entry.SampleHash is null or not{Length:64}
                        ||!entry.SampleHash.All(Uri.IsHexDigit)
                        ||!IsAssociation(entry.Type,entry.TmdbId,entry.SeriesId,entry.Season,entry.Episode)))
        throw new InvalidDataException("Le fichier de transfert n’est pas valide ou utilise un format incompatible.");
    return package;
}
/// <summary>
/// AlreadyExists is true when the destination already had a row with the same identity for this
/// file.
/// </summary>
internal sealed record Candidate(Folder Folder,TmdbMediaMetadata Metadata,MediaFileFingerprint Fingerprint,bool AlreadyExists);
/// <summary>
/// Existing counts entries whose file already had a matching row, and NotMapped counts entries of
/// sources left without a folder.
/// </summary>
internal sealed record Plan(Package Package,List<Candidate>Candidates,int MissingOrChanged,int Existing,int Conflicts,int NotMapped);
/// <summary>
/// map holds one destination folder per package source, in the same order; null leaves that source
/// unmapped.
/// </summary>
internal static Plan Inspect(Package package,PlayerSession current,IReadOnlyList<Folder?>map,CancellationToken token)
{
    if(map.Count!=package.Sources.Count)throw new InvalidDataException();
    // The result is discarded; the call only makes Inspect fail early if the settings cannot be
    // merged.
    MergeSettings(current,package);
    // Indexed sets are cached per library key because several sources may map to roots of the same
    // library.
    var index=new LibraryIndexStore();var cache=new Dictionary<string,HashSet<string>>(Paths);
    var candidates=new List<(Folder Folder,string Path,Association Entry)>();
    int missingOrChanged=0,conflicts=0,unmapped=0;
    for(int i=0;i<map.Count;i++)
    {
        token.ThrowIfCancellationRequested();
        var source=package.Sources[i];var folder=map[i];
        if(folder==null){unmapped+=source.Entries.Count;continue;}
        if(!cache.TryGetValue(folder.LibraryKey,out var indexed))
            cache[folder.LibraryKey]=indexed=IndexedFiles(Library(current,folder),index);
        foreach(var entry in source.Entries)
        {
            var absolute=Path.GetFullPath(Path.Combine(folder.Path,entry.RelativePath));
            // The resolved path must stay under the chosen folder, be indexed in its library and
            // fit the library's content kinds; otherwise it counts as missing or changed.
            if(!IsDescendant(folder.Path,absolute)||!indexed.Contains(absolute)||!Supports(folder,entry)){missingOrChanged++;continue;}
            candidates.Add((folder,absolute,entry));
        }
    }
    int connections=0;var plannedCandidates=new List<Candidate>();
    // Grouping by resolved path gathers the sources that land on the same file; groups go 200 at a
    // time to the row lookup.
    foreach(var batch in candidates.GroupBy(item=>item.Path,Paths).Chunk(200))
    {
        token.ThrowIfCancellationRequested();
        var rows=TmdbMetadataStore.ReadPortableAssociationRows(batch.Select(group=>group.Key).ToArray());
        foreach(var group in batch)
        {
            var first=group.First();
            // Every entry for one file must agree on identity and sample hash; if not, each entry
            // counts as a conflict, e.g. two sources giving episode 3 and episode 4 for one file
            // add 2.
            if(group.Any(other=>Identity(other.Entry)!=Identity(first.Entry)||
                !Paths.Equals(first.Entry.SampleHash,other.Entry.SampleHash)))
            {conflicts+=group.Count();continue;}
            var incoming=first.Entry;
            // A local row with a different identity is a conflict; a matching row is later counted
            // as existing.
            if(rows.TryGetValue(first.Path,out var existingMetadata)&&!SameIdentity(existingMetadata,incoming))
            {conflicts+=group.Count();continue;}
            var fingerprint=MediaFileFingerprint.Capture(first.Path,true,token);
            // Only a local file with the same fingerprint version, size and sample hash as the
            // exported one goes forward.
            if(fingerprint is null||fingerprint.Version!=incoming.FingerprintVersion||fingerprint.Size!=incoming.Size||
               !Paths.Equals(fingerprint.SampleHash,incoming.SampleHash)){missingOrChanged+=group.Count();continue;}
            var metadata=BuildMetadata(incoming,first.Path,fingerprint);
            // Binding to the destination library happens here, before Apply, on the metadata
            // object that the candidates carry.
            TmdbMetadataService.BindPortableAssociationToDestination(Library(current,first.Folder),metadata);
            if(rows.ContainsKey(first.Path))connections+=group.Count();
            // One candidate is kept per distinct library among this file's entries, and all of
            // them share the same metadata and fingerprint.
            foreach(var item in group.DistinctBy(item=>item.Folder.LibraryKey,Paths))
                plannedCandidates.Add(new Candidate(item.Folder,metadata,fingerprint,rows.ContainsKey(first.Path)));
        }
    }
    // connections fills the Existing slot of the plan.
    return new Plan(package,plannedCandidates,missingOrChanged,connections,conflicts,unmapped);
}
static (string,int,int?,int?,int?)Identity(Association value)=>(value.Type,value.TmdbId,value.SeriesId,value.Season,value.Episode);
static bool SameIdentity(TmdbMediaMetadata value,Association incoming)
    =>(value.MediaType,value.TmdbId,value.SeriesTmdbId,value.SeasonNumber,value.EpisodeNumber)==Identity(incoming);
/// <summary>
/// Nulls become empty strings, a non-positive runtime becomes null, collection and release-date
/// fields are kept only for movies, the association version is clamped to 0 or 1, and the edit
/// flags are masked again.
/// </summary>
static TmdbMediaMetadata BuildMetadata(Association value,string path,MediaFileFingerprint fingerprint)=>new()
{
    FilePath=path,FileLastWriteTimeUtc=new DateTime(fingerprint.WriteTicks,DateTimeKind.Utc),MatchedUtc=DateTime.UtcNow,
    MediaType=value.Type,TmdbId=value.TmdbId,SeriesTmdbId=value.SeriesId,SeasonNumber=value.Season,EpisodeNumber=value.Episode,
    EpisodeAssociationVersion=Math.Clamp(value.EpisodeAssociationVersion,0,1),IsManualAssociation=value.Manual,
    DisplayTitle=value.Title??"",SortTitle=value.SortTitle??"",OriginalTitle=value.OriginalTitle??"",ReleaseYear=value.Year??"",
    SecondaryText=value.EpisodeTitle??"",Overview=value.Overview??"",SeriesOverview=value.SeriesOverview??"",
    ContentRating=value.Certification??"",Genres=value.Genres??"",RuntimeMinutes=value.RuntimeMinutes is>0?value.RuntimeMinutes:null,
    CollectionId=value.Type=="movie"&&value.CollectionId is>0?value.CollectionId:null,CollectionName=value.Type=="movie"?value.CollectionName??"":"",
    MovieCollectionLoaded=value.Type=="movie"&&value.CollectionLoaded,
    MovieReleaseDate=value.Type=="movie"?value.ReleaseDate??"":"",
    UserEditedFields=value.EditedFields&PortableEdits
};
internal sealed record ImportResult(int Imported,int Retained,bool SettingsSaved);
internal static ImportResult Apply(Plan plan,SessionStore sessions,CancellationToken token)
{
    // The session is reloaded from the store, so changes made since Inspect are kept and only the
    // portable settings are replaced.
    var stored=sessions.Load();var merged=MergeSettings(stored,plan.Package);
    var existingFolders=Folders(stored).ToHashSet();
    // Candidates whose folder is gone from the stored session, compared on all four Folder fields,
    // are dropped before any write.
    var grouped=plan.Candidates.Where(item=>existingFolders.Contains(item.Folder)).ToArray().GroupBy(item=>item.Metadata.FilePath,Paths).ToArray();
    var accepted=new List<Candidate>();
    foreach(var group in grouped)
    {
        token.ThrowIfCancellationRequested();
        var first=group.First();
        var current=MediaFileFingerprint.Capture(group.Key,true,token);
        // All candidates for a file are accepted or rejected together, depending on whether the
        // file still matches the snapshot taken during Inspect.
        if(current!=null&&first.Fingerprint.MatchesSnapshot(current))accepted.AddRange(group);
    }
    // Inserted drives the import count and the rollback, while Available decides which files are
    // added to synchronized lists.
    var write=TmdbMetadataStore.InsertPortableAssociations(accepted.Select(item=>item.Metadata),token);
    var imported=write.Inserted;
    foreach(var item in accepted.Where(item=>write.Available.Contains(item.Metadata.FilePath)))
    {
        var library=Library(merged,item.Folder);
        var files=library.SynchronizedFiles??=[];
        // A library flagged synchronized with an empty list already exports every indexed file, so
        // adding one path would narrow it; such libraries are left unchanged.
        if(library.IsSynchronized==true&&files.Count==0)continue;
        // The check keeps the list free of case-insensitive duplicates.
        if(!files.Contains(item.Metadata.FilePath,Paths))files.Add(item.Metadata.FilePath);
    }
    if(!sessions.Save(merged))
    {
        // A failed save rolls back only the rows this call inserted; a count that differs from the
        // insert count means some rows changed in between, which raises a different message.
        var removed=TmdbMetadataStore.RollBackPortableAssociations(accepted.Where(item=>imported.Contains(item.Metadata.FilePath)).Select(item=>item.Metadata));
        if(removed!=imported.Count)throw new IOException("Les paramètres n’ont pas été enregistrés. Certaines associations ont changé entre-temps; la sauvegarde de sécurité est conservée.");
        throw new IOException("Les paramètres n’ont pas été enregistrés. L’importation a été annulée.");
    }
    // Retained is the number of distinct planned files minus those available after the write, and
    // SettingsSaved is true on every return, since a failed save throws.
    return new ImportResult(imported.Count,plan.Candidates.Select(item=>item.Metadata.FilePath).Distinct(Paths).Count()-write.Available.Count,true);
}
}
