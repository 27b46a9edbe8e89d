/*
 * Keeps the in-memory playlist list that the repository owns, and moves the catalogue records of a
 * file pushed aside by a rename into a history area and back again. PlaylistService edits the
 * repository's list in place, so every change is visible to anything else holding that list. For
 * renames, Plan records the expected catalogue state first. Archive then checks the journal,
 * verifies each item and moves its rows inside the caller's transaction. Load and Restore find the
 * unrestored items for an operation and move them back. MoveReferences rewrites playlist JSON,
 * progress, baseline and optional library-file rows, and RefreshIndexes rebuilds the cached file
 * lists for the keys it returns.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;
namespace FusePlayer.Services;

/// <summary>Thin facade over the repository-owned live playlist collection.</summary>
internal sealed class PlaylistService
{
    private readonly MediaRepository _repository;
    public PlaylistService(MediaRepository repository) => _repository = repository;
    /// <summary>
    /// Returns the repository's own list object as a read-only view, not a snapshot, so later Add,
    /// Remove or ReplaceAll calls show through it.
    /// </summary>
    public IReadOnlyList<CustomPlaylistData> Playlists => _repository.LivePlaylists;
    public void ReplaceAll(IEnumerable<CustomPlaylistData> playlists)
    {
        // The input is materialised before Clear, so a sequence derived lazily from the live list
        // itself (such as Playlists.Where(...)) is fully read before the list is emptied.
        var accepted = playlists.ToArray();
        _repository.LivePlaylists.Clear();
        _repository.LivePlaylists.AddRange(accepted);
    }
    public void Add(CustomPlaylistData playlist) => _repository.LivePlaylists.Add(playlist);
    /// <summary>
    /// Out-of-range indexes are clamped instead of throwing: with 4 playlists, index -3 inserts at
    /// 0 and index 99 appends at 4.
    /// </summary>
    public void Insert(int index, CustomPlaylistData playlist) => _repository.LivePlaylists.Insert(Math.Clamp(index,0,_repository.LivePlaylists.Count),playlist);
    public bool Remove(CustomPlaylistData playlist) => _repository.LivePlaylists.Remove(playlist);
    /// <summary>
    /// Returns how many playlists were removed; an empty id set removes none and returns 0.
    /// </summary>
    public int RemoveByIds(IReadOnlySet<string> ids) => _repository.LivePlaylists.RemoveAll(playlist=>ids.Contains(playlist.Id));
    /// <summary>
    /// All three conditions must hold, and the name match ignores case, so a playlist naming
    /// "Films" is reachable from a library called "FILMS".
    /// </summary>
    public bool IsAccessibleFromLibrary(CustomPlaylistData playlist, IReadOnlyCollection<MediaLibraryData> libraries) =>
        playlist.ShowInLibrary && !string.IsNullOrWhiteSpace(playlist.LibraryName) &&
        libraries.Any(library => string.Equals(library.Name, playlist.LibraryName, StringComparison.OrdinalIgnoreCase));
    public CustomPlaylistData[] GetUnassociated(IReadOnlyCollection<MediaLibraryData> libraries)
    {
        // Blank library names are left out of the set, so a playlist can only match a library that
        // has a real name, the same rule IsAccessibleFromLibrary applies.
        var names = libraries.Where(library => !string.IsNullOrWhiteSpace(library.Name))
            .Select(library => library.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Selects exactly the playlists for which IsAccessibleFromLibrary would return false
        // against the same libraries.
        return _repository.LivePlaylists.Where(playlist => !playlist.ShowInLibrary || string.IsNullOrWhiteSpace(playlist.LibraryName) || !names.Contains(playlist.LibraryName)).ToArray();
    }
    public void Assign(CustomPlaylistData playlist,string libraryName,DateTime modifiedUtc)
    {
        // Sets the name without checking that such a library exists, so an unknown name still
        // marks the playlist as shown.
        playlist.LibraryName=libraryName;playlist.ShowInLibrary=true;playlist.ModifiedUtc=modifiedUtc;
    }
    public void AssignBatch(IReadOnlyDictionary<CustomPlaylistData,string> assignments)
    {
        // One timestamp is taken for the whole batch, so every playlist assigned together gets an
        // identical ModifiedUtc.
        var modifiedUtc=DateTime.UtcNow;
        foreach(var (playlist,libraryName) in assignments)Assign(playlist,libraryName,modifiedUtc);
    }
}

/// <summary>
/// MediaId and HadMetadata hold the catalogue state expected at the original path; Matches compares
/// them before any rows move.
/// </summary>
public sealed record RenameDisplacedMedia(string ArchiveId,string OriginalPath,string ArchivePath,string? MediaId,bool HadMetadata);

/// <summary>Controlled history fallback for media displaced by a rename.
/// The media row and all identity-gated references move, leaving no stale metadata for the original file.</summary>
public static class RenameCatalogueArchive
{
    private static string Root=>Path.Combine(StorageRootService.Root,"catalogue-history");
    /// <summary>
    /// The archive path is Root, then the new 32-hex-digit id, then the original file name;
    /// GetFullPath resolves a relative path against the current directory first.
    /// </summary>
    public static RenameDisplacedMedia Plan(string path,string? id,bool metadata)
    {
        var archiveId=Guid.NewGuid().ToString("N");
        return new(archiveId,Path.GetFullPath(path),Path.Combine(Root,archiveId,Path.GetFileName(path)),id,metadata);
    }
    /// <summary>
    /// Recomputes the archive path from the id and the original file name, so a stored row pointing
    /// anywhere else is rejected (compared without regard to case).
    /// </summary>
    public static bool Valid(RenameDisplacedMedia item)=>
        Guid.TryParseExact(item.ArchiveId,"N",out _) && Path.IsPathFullyQualified(item.OriginalPath) &&
        string.Equals(item.ArchivePath,Path.Combine(Root,item.ArchiveId,Path.GetFileName(item.OriginalPath)),StringComparison.OrdinalIgnoreCase);
    public static (string? ID,bool Metadata) Read(SqliteConnection c,SqliteTransaction tx,string path)
    {
        using var _=c.CreateCommand();_.Transaction=tx;
        // The SELECT has no FROM clause, so it always yields exactly one row: NULL when no entity
        // uses the path, and 0 or 1 from EXISTS.
        _.CommandText="SELECT (SELECT media_id FROM media_entities WHERE file_path=$path), EXISTS(SELECT 1 FROM media_metadata WHERE file_path=$path)";
        _.Parameters.AddWithValue("$path",path);using var r=_.ExecuteReader();r.Read();return(r.IsDBNull(0)?null:r.GetString(0),r.GetInt64(1)!=0);
    }
    public static bool Matches(SqliteConnection c,SqliteTransaction tx,RenameDisplacedMedia item,bool archived=false)
    {
        if(!Valid(item))return false;
        // The media id is compared ordinally and null equals null; an item that fails Valid
        // returns false before any query runs.
        var actual=Read(c,tx,archived?item.ArchivePath:item.OriginalPath);return string.Equals(actual.ID,item.MediaId,StringComparison.Ordinal)&&actual.Metadata==item.HadMetadata;
    }
    public static IReadOnlyList<RenameDisplacedMedia> Load(string operationId)
    {
        // Opens its own connection with no transaction and returns only rows not yet restored; the
        // rows are not validated here.
        using var c=QuabenorCatalogDatabase.OpenConnection();using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT archive_id,original_path,archive_path,media_id,had_metadata FROM rename_displaced_media WHERE operation_id=$op AND restored_ticks=0";
        cmd.Parameters.AddWithValue("$op",operationId);using var r=cmd.ExecuteReader();var result=new List<RenameDisplacedMedia>();
        while(r.Read())result.Add(new(r.GetString(0),r.GetString(1),r.GetString(2),r.IsDBNull(3)?null:r.GetString(3),r.GetInt64(4)!=0));
        return result;
    }
    public static void Archive(SqliteConnection c,SqliteTransaction tx,IReadOnlyList<RenameDisplacedMedia> items,string operationId)
    {
        // An empty list returns before the journal check, so no journal row is needed when nothing
        // was displaced.
        if(items.Count==0)return;
        // Requires an in-progress FileRename journal row for this operation; the exception leaves
        // rolling back the transaction to the caller.
        using(var _=c.CreateCommand()){_.Transaction=tx;_.CommandText="SELECT 1 FROM operation_journal WHERE operation_id=$op AND operation_type='FileRename' AND state='InProgress'";_.Parameters.AddWithValue("$op",operationId);if(_.ExecuteScalar()==null)throw new IOException("Journal de renommage absent pour conserver l’ancienne fiche.");}
        foreach(var item in items)
        {
            // A change since planning aborts the whole batch, and rows already moved for earlier
            // items stay in the transaction until the caller rolls back.
            if(!Matches(c,tx,item))throw new IOException("L’ancienne fiche a changé depuis la préparation du renommage.");
            MoveRows(c,tx,item.OriginalPath,item.ArchivePath,item.MediaId);
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            cmd.CommandText="""
                INSERT INTO rename_displaced_media(archive_id,operation_id,original_path,archive_path,media_id,had_metadata,created_ticks,restored_ticks)
                VALUES($id,$op,$old,$archive,$media,$metadata,$now,0);
                """;
            cmd.Parameters.AddWithValue("$id",item.ArchiveId);cmd.Parameters.AddWithValue("$op",operationId);
            cmd.Parameters.AddWithValue("$old",item.OriginalPath);cmd.Parameters.AddWithValue("$archive",item.ArchivePath);
            // A missing media id is stored as SQL NULL.
            cmd.Parameters.AddWithValue("$media",(object?)item.MediaId??DBNull.Value);cmd.Parameters.AddWithValue("$metadata",item.HadMetadata?1:0);
            cmd.Parameters.AddWithValue("$now",DateTime.UtcNow.Ticks);
            cmd.ExecuteNonQuery();
        }
    }
    public static void Restore(SqliteConnection c,SqliteTransaction tx,IReadOnlyList<RenameDisplacedMedia> items,string operationId)
    {
        foreach(var item in items)
        {
            // Restore checks the state at the archive path (archived is true), the reverse of
            // Archive.
            if(!Matches(c,tx,item,true))throw new IOException("La fiche conservée a changé d’emplacement ; annulation à vérifier.");
            // The archive row must still belong to this operation and be unrestored, which stops a
            // second restore of the same item.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT 1 FROM rename_displaced_media WHERE archive_id=$id AND operation_id=$op AND restored_ticks=0";cmd.Parameters.AddWithValue("$id",item.ArchiveId);cmd.Parameters.AddWithValue("$op",operationId);if(cmd.ExecuteScalar()==null)throw new IOException("L’ancienne fiche n’est plus disponible pour cette annulation.");}
            MoveRows(c,tx,item.ArchivePath,item.OriginalPath,item.MediaId);
            using var update=c.CreateCommand();update.Transaction=tx;update.CommandText="UPDATE rename_displaced_media SET restored_ticks=$now WHERE archive_id=$id AND operation_id=$op AND restored_ticks=0";
            update.Parameters.AddWithValue("$now",DateTime.UtcNow.Ticks);update.Parameters.AddWithValue("$id",item.ArchiveId);update.Parameters.AddWithValue("$op",operationId);
            // Exactly one row must be stamped; any other count throws.
            if(update.ExecuteNonQuery()!=1)throw new IOException("La restauration de l’ancienne fiche a changé.");
        }
    }
    private static void MoveRows(SqliteConnection c,SqliteTransaction tx,string oldPath,string newPath,string? id)
    {
        // The destination must be unused in the catalogue and on disk: no entity, no metadata, and
        // no file or directory at that path.
        var occupied=Read(c,tx,newPath);
        if(occupied.ID!=null||occupied.Metadata||File.Exists(newPath)||Directory.Exists(newPath))throw new IOException("L’emplacement de conservation de la fiche est occupé.");
        // Column names are read at runtime from the table_info result (name is its second column),
        // so the copy carries every column of media_metadata.
        var columns=new List<string>();using(var pragma=c.CreateCommand()){pragma.Transaction=tx;pragma.CommandText="PRAGMA table_info(media_metadata)";using var r=pragma.ExecuteReader();while(r.Read())columns.Add(r.GetString(1));}
        using var copy=c.CreateCommand();copy.Transaction=tx;
        // file_path becomes the new path; JSON payload columns have $.FilePath rewritten only when
        // they hold valid JSON, otherwise they are copied unchanged; other columns are copied as
        // they are.
        string Expression(string column)=>column switch{
            "file_path"=>"$new",
            "payload" or "summary_payload"=>$"CASE WHEN json_valid({Q(column)}) THEN json_set({Q(column)},'$.FilePath',$new) ELSE {Q(column)} END",
            _=>Q(column)
        };
        // With no metadata row at the old path, the SELECT returns nothing and no row is inserted.
        copy.CommandText=$"INSERT INTO media_metadata({string.Join(',',columns.Select(Q))}) SELECT {string.Join(',',columns.Select(Expression))} FROM media_metadata WHERE file_path=$old";
        copy.Parameters.AddWithValue("$old",oldPath);copy.Parameters.AddWithValue("$new",newPath);copy.ExecuteNonQuery();
        using var move=c.CreateCommand();move.Transaction=tx;
        // The entity moves only when both id and path match; a null id makes media_id=$id never
        // true in SQL, so no entity row moves.
        move.CommandText="""
            UPDATE media_entities SET file_path=$new WHERE media_id=$id AND file_path=$old;
            UPDATE media_cast SET file_path=$new WHERE file_path=$old;
            DELETE FROM media_metadata WHERE file_path=$old;
            """;
        move.Parameters.AddWithValue("$old",oldPath);move.Parameters.AddWithValue("$new",newPath);move.Parameters.AddWithValue("$id",(object?)id??DBNull.Value);
        move.ExecuteNonQuery();
        MoveReferences(c,tx,oldPath,newPath,id,false);
    }
    /// <summary>
    /// Returns the library keys touched when includeLibraryFiles is true, for RefreshIndexes;
    /// otherwise the list is empty.
    /// </summary>
    public static IReadOnlyList<string> MoveReferences(SqliteConnection c,SqliteTransaction tx,string oldPath,string newPath,string? id,bool includeLibraryFiles)
    {
        var keys=new List<string>();
        // Keys are collected before the update and include libraries already listing the new path,
        // because their duplicate rows are deleted below.
        if(includeLibraryFiles)using(var lookup=c.CreateCommand()){lookup.Transaction=tx;lookup.CommandText="SELECT DISTINCT library_key FROM library_files WHERE file_path=$old OR file_path=$new";lookup.Parameters.AddWithValue("$old",oldPath);lookup.Parameters.AddWithValue("$new",newPath);using var keysReader=lookup.ExecuteReader();while(keysReader.Read())keys.Add(keysReader.GetString(0));}
        var playlists=new List<(string ID,string Payload)>();
        // A null id never matches media_id, so only location then selects playlists.
        using(var find=c.CreateCommand()){find.Transaction=tx;find.CommandText="SELECT playlist_id,payload FROM custom_playlists WHERE playlist_id IN (SELECT playlist_id FROM playlist_media WHERE location=$old OR media_id=$id)";find.Parameters.AddWithValue("$old",oldPath);find.Parameters.AddWithValue("$id",(object?)id??DBNull.Value);using var r=find.ExecuteReader();while(r.Read())playlists.Add((r.GetString(0),r.GetString(1)));}
        foreach(var (playlistID,payload) in playlists)
        {
            // Remap edits the parsed tree in place; a playlist whose JSON holds no matching path
            // is left untouched, even when it was found by media id.
            var node=JsonNode.Parse(payload);if(!Remap(node!,oldPath,newPath))continue;
            using var update=c.CreateCommand();update.Transaction=tx;update.CommandText="UPDATE custom_playlists SET payload=$payload WHERE playlist_id=$id";
            update.Parameters.AddWithValue("$payload",node!.ToJsonString());update.Parameters.AddWithValue("$id",playlistID);update.ExecuteNonQuery();
        }
        using var state=c.CreateCommand();state.Transaction=tx;
        // The baseline DELETE runs before the UPDATE, so a library listing both paths ends up with
        // one row for the new path instead of two.
        state.CommandText="""
            UPDATE media_progress SET location=$new WHERE location=$old OR media_id=$id;
            UPDATE playlist_media SET location=$new WHERE location=$old OR media_id=$id;
            DELETE FROM library_recent_baseline WHERE file_path=$new AND library_key IN (SELECT library_key FROM library_recent_baseline WHERE file_path=$old);
            UPDATE library_recent_baseline SET file_path=$new WHERE file_path=$old;
            """;
        if(includeLibraryFiles)state.CommandText+="""
            DELETE FROM library_files WHERE file_path=$new AND library_key IN (SELECT library_key FROM library_files WHERE file_path=$old);
            UPDATE library_files SET file_path=$new WHERE file_path=$old;
            """;
        state.Parameters.AddWithValue("$old",oldPath);state.Parameters.AddWithValue("$new",newPath);state.Parameters.AddWithValue("$id",(object?)id??DBNull.Value);
        state.ExecuteNonQuery();
        return keys;
    }
    public static void RefreshIndexes(SqliteConnection c,SqliteTransaction tx,IEnumerable<string> keys)
    {
        // Keys are deduplicated ignoring case; a key with no library_indexes row updates nothing,
        // and one with no files gets "[]" from json_group_array.
        foreach(var key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            cmd.CommandText="""
                UPDATE library_indexes SET files_json=(SELECT json_group_array(file_path) FROM
                    (SELECT file_path FROM library_files WHERE library_key=$key ORDER BY ordinal)),updated_ticks=$now WHERE library_key=$key;
                """;
            cmd.Parameters.AddWithValue("$key",key);cmd.Parameters.AddWithValue("$now",DateTime.UtcNow.Ticks);cmd.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Walks the tree recursively. MediaPaths elements and the scalar values of Path, Location or
    /// FilePath that equal the old path, ignoring case, are replaced. Returns true if any
    /// replacement happened, e.g. {"Items":[{"Path":old}]} becomes {"Items":[{"Path":new}]}.
    /// </summary>
    private static bool Remap(JsonNode node,string oldPath,string newPath)
    {
        var changed=false;
        if(node is JsonObject obj)
        {
            // The pairs are copied with ToArray because assigning obj[key] while enumerating the
            // object itself would change the collection during the loop.
            foreach(var pair in obj.ToArray())
            {
                if(pair.Key=="MediaPaths" && pair.Value is JsonArray paths)
                    for(var i=0;i<paths.Count;i++)if(paths[i] is JsonValue v&&v.TryGetValue<string>(out var text)&&string.Equals(text,oldPath,StringComparison.OrdinalIgnoreCase)){paths[i]=newPath;changed=true;}
                if(pair.Key is"Path" or"Location" or"FilePath"&&pair.Value is JsonValue scalar&&scalar.TryGetValue<string>(out var value)&&string.Equals(value,oldPath,StringComparison.OrdinalIgnoreCase)){obj[pair.Key]=newPath;changed=true;}
                else changed|=Remap(pair.Value!,oldPath,newPath);
            }
        }
        else if(node is JsonArray array)foreach(var child in array)changed|=Remap(child!,oldPath,newPath);
        return changed;
    }
    /// <summary>
    /// Quotes an identifier for SQL by doubling embedded quotes: my"col becomes "my""col".
    /// </summary>
    internal static string Q(string column)=>"\""+column.Replace("\"","\"\"")+"\"";
}
