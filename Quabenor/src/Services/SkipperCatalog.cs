/*
 * Keeps per-file intro marks, per-season reference intros and per-file match results in one JSON
 * file under the config root, with the loaded state cached in memory. Every method takes the same
 * lock, reads the cached state, edits fresh case-insensitive copies of its dictionaries and saves
 * a new State record. Read drops any mark or match whose stamp differs from the caller's. Changing
 * a mark drops references built from it, and only matches against a season's current reference are
 * kept.
 */
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed class SkipperCatalog
{
    private readonly object _gate = new();
    private State? _state;
    private static string FilePath => Path.Combine(StorageRootService.ConfigRoot, "skipper.json");

    internal SkipperData Read(SkipperFile file, SkipperFileStamp stamp)
    {
        lock (_gate)
        {
            var catalog = Load();
            var intro = catalog.Marks.GetValueOrDefault(file.Key) is { Stamp: var savedStamp } mark && savedStamp == stamp ? mark : null;
            var current = CurrentReference(catalog, file.Season);
            var match = catalog.Matches.GetValueOrDefault(file.Key);
            // A match counts only if it has the same stamp and is either ignored or points at the
            // season's current reference.
            return new(intro, current, match is { Stamp: var matchStamp } && matchStamp == stamp && (match.Ignored || current?.Id == match.ReferenceId) ? match : null);
        }
    }

    internal void SetMark(SkipperFile file, SkipperFileStamp stamp, SkipperRange? range)
    {
        lock (_gate)
        {
            var state = Load();
            var marks = Copy(state.Marks);
            var references = Copy(state.References);
            if (range == null) marks.Remove(file.Key);
            else marks[file.Key] = new(stamp, range);
            foreach (var (season, reference) in state.References)
                if (string.Equals(reference.MediaKey, file.Key, StringComparison.OrdinalIgnoreCase) && (reference.Range != range || reference.Stamp != stamp)) references.Remove(season);
            Save(state with { Marks = marks, References = references });
        }
    }

    internal bool SetReference(SkipperFile file, SkipperFileStamp stamp, SkipperRange range, uint[] audio)
    {
        // This needs a season and at least 192 audio values; otherwise it returns false and leaves
        // the catalog alone.
        if (file.Season is not { } season || audio.Length < 192) return false;
        lock (_gate)
        {
            var state = Load();
            // Record equality requires the saved mark for this file to have exactly this stamp and
            // range.
            if (state.Marks.GetValueOrDefault(file.Key) != new SkipperManual(stamp, range)) return false;
            var references = Copy(state.References);
            references[season] = new(Guid.NewGuid(), file.Key, stamp, range, audio, false, 0, false);
            Save(state with { References = references });
            return true;
        }
    }

    internal SkipperReference? TryLearnReference(SkipperFile file, SkipperFileStamp stamp, SkipperAudio.LearnedIntro intro)
    {
        if (file.Season is not { } season || !SkipperAudio.CanUseLearnedReference(intro)) return null;
        lock (_gate)
        {
            var state = Load();
            // A learned reference never replaces a usable reference for the season, and is never
            // taken from a file that has a mark.
            if (CurrentReference(state, season) != null || state.Marks.ContainsKey(file.Key)) return null;
            // Revision 2 is the value CurrentReference accepts for learned references.
            var reference = new SkipperReference(Guid.NewGuid(), file.Key, stamp, intro.Range, intro.Fingerprint, true, 2, intro.Chromaprint);
            var references = Copy(state.References);
            references[season] = reference;
            Save(state with { References = references });
            return reference;
        }
    }

    internal void SaveMatch(SkipperFile file, SkipperMatch match)
    {
        if (file.Season is not { } season) return;
        lock (_gate)
        {
            var state = Load();
            if (CurrentReference(state, season)?.Id != match.ReferenceId) return;
            // A non-ignored match with the same stamp does not overwrite an ignored one.
            if (!match.Ignored && state.Matches.GetValueOrDefault(file.Key) is { Ignored: true, Stamp: var ignored } && ignored == match.Stamp) return;
            var matches = Copy(state.Matches);
            matches.Remove(file.Key);
            // This evicts one key at 2048 entries, so the map holds at most 2048. First follows
            // the dictionary's enumeration order.
            if (matches.Count >= 2048) matches.Remove(matches.Keys.First());
            matches[file.Key] = match;
            Save(state with { Matches = matches });
        }
    }

    private static SkipperReference? CurrentReference(State state, string? season) =>
        season is not null && state.References.GetValueOrDefault(season) is { } reference && (!reference.Learned || reference.DetectorRevision == 2) ? reference : null;

    private State Load()
    {
        if (_state != null) return _state;
        // A missing file gives an empty state that is cached but not written until the first Save.
        if (!File.Exists(FilePath)) return _state = new State(Copy<SkipperManual>(null), Copy<SkipperReference>(null), Copy<SkipperMatch>(null));
        if (new FileInfo(FilePath).Length > 64 * 1024 * 1024) throw new InvalidDataException("Invalid Skipper catalog size.");
        var state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(FilePath)) ?? throw new InvalidDataException("Invalid Skipper catalog.");
        if (state.Marks == null || state.References == null || state.Matches == null || state.References.Values.Any(item => item?.Audio == null || item.Audio.Length > 4687)) throw new InvalidDataException("Invalid Skipper entries.");
        // The copies give the deserialized dictionaries case-insensitive key comparison.
        return _state = new(Copy(state.Marks), Copy(state.References), Copy(state.Matches));
    }

    private static Dictionary<string, T> Copy<T>(Dictionary<string, T>? items) =>
        new(items ?? [], StringComparer.OrdinalIgnoreCase);

    private void Save(State state)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON is written to a unique temporary file and then moved over the target. The cache
        // is updated only after the move succeeds.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(state));
            File.Move(temporary, path, true);
            _state = state;
        }
        finally { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    private sealed record State(
        Dictionary<string, SkipperManual> Marks,
        Dictionary<string, SkipperReference> References,
        Dictionary<string, SkipperMatch> Matches);
}
