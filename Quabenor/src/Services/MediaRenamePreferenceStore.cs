/*
 * Stores rename-manager preferences and named template presentations together in one JSON document
 * under the config root. Read loads the document and rejects the whole file on any oversize,
 * version, count or entry-validation failure. Load and LoadTemplatePresentations turn those
 * failures into a trace event and an empty result. Save and SaveTemplatePresentation validate
 * their input and then hand a mutation to Write. Write re-reads the file, applies the mutation and
 * swaps in a new file, so a corrupt existing file makes every save fail instead of overwriting it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

internal static class MediaRenamePreferenceStore
{
    /// <summary>
    /// Held by every load and by Write, so two concurrent read-modify-write cycles in this process
    /// cannot lose each other's update.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Root JSON shape; each Contexts key must equal its entry's Context, which Read checks.
    /// </summary>
    private sealed record Document
    {
        public int Version { get; init; } = 1;
        public Dictionary<string, MediaRenamePreferences> Contexts { get; init; } = [];
        public Dictionary<string, MediaRenameTemplatePresentation> TemplatePresentations { get; init; } = [];
    }
    private static string PathName => Path.Combine(StorageRootService.ConfigRoot, "rename-manager.json");
    /// <summary>
    /// Rejects null collections and strings, except PresetId, because the property patterns do not
    /// match null. Order and DeleteMode must be 0 to 2, digit counts 1 to 12, and keyed maps may
    /// only use keys the rename service accepts.
    /// </summary>
    private static bool Valid(MediaRenamePreferences state)
    {
        return state.Context is "files" or "series" or "folders"
               && state.Text is { Count: <= 64 } && state.Text.All(pair => pair.Value is not null && pair.Value.Length <= 16384)
               && state.Toggles is { Count: <= 64 } && state.TokenOverrides is { Count: <= 16 }
               && state.TokenOverrides.All(pair => MediaRenameService.CanCustomizeTokenText(pair.Key) && pair.Value is not null && pair.Value.Length <= 220)
               && state.NumberDigits is { Count: <= 3 } && state.NumberDigits.All(pair => MediaRenameService.CanFormatNumber(pair.Key) && pair.Value is >= 1 and <= 12)
               && state.NumberDigitText is { Count: <= 3 } && state.NumberDigitText.All(pair => MediaRenameService.CanFormatNumber(pair.Key) && pair.Value is not null && pair.Value.Length <= 64)
               && state.NumberPrefixes is { Count: <= 3 } && state.NumberPrefixes.All(pair => MediaRenameService.CanFormatNumber(pair.Key) && pair.Value is not null && pair.Value.Length <= 64)
               && state.Order is >= 0 and <= 2 && state.DeleteMode is >= 0 and <= 2
               && Enum.IsDefined(state.Preset)
               && state.Family is "movie" or "series" or "anime" or "music" or "photo"
               && state.LastCommonDestination is { Length: <= 32768 }
               && state.FilePattern is { Length: <= 16384 }
               && state.FolderPattern is { Length: <= 16384 }
               && state.PresetId is null or { Length: <= 128 };
    }
    private static Document Read()
    {
        if (!File.Exists(PathName)) return new Document();
        // Checked before reading so an oversized file is never loaded; 256 KiB is the same cap
        // Write enforces on output.
        if (new FileInfo(PathName).Length > 256 * 1024) throw new JsonException("Rename preference file exceeds limits.");
        var value = JsonSerializer.Deserialize<Document>(File.ReadAllText(PathName));
        // One bad entry invalidates the whole document rather than being skipped, and at most
        // three contexts fit the three allowed Context values.
        if (value is null
            || value.Version != 1
            || value.Contexts is not { Count: <= 3 }
            || value.TemplatePresentations is not { Count: <= 128 }
            || value.TemplatePresentations.Any(pair => pair.Key.Length > 128 || pair.Value is null || !ValidPresentation(pair.Value))
            || value.Contexts.Any(pair => pair.Value is null || pair.Key != pair.Value.Context || !Valid(pair.Value)))
            throw new JsonException("Unsupported rename preferences.");
        return value;
    }
    internal static (MediaRenamePreferences? State, bool Failed) Load(string context)
    {
        // A missing file or absent context gives (null, false), while an unreadable or invalid
        // file gives (null, true), so callers can tell "nothing saved" from "could not load".
        lock (Gate) try { return (Read().Contexts.GetValueOrDefault(context), false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only the exception type name is traced, not its message.
                UiPerformanceTrace.Event("RENAME_SETTINGS_LOAD_FAILED", "error=" + error.GetType().Name);
                return (null, true);
            }
    }
    /// <summary>
    /// The stored Pattern must equal what CaptureNumberPresentation derives from EditorPattern,
    /// Digits and Prefixes, so the two forms cannot drift apart on disk. A null from
    /// ValidateTemplate means the editor pattern is acceptable.
    /// </summary>
    private static bool ValidPresentation(MediaRenameTemplatePresentation value)
    {
        return value.Pattern is { Length: > 0 and <= 16384 }
               && value.EditorPattern is { Length: > 0 and <= 16384 }
               && value.Digits is { Count: <= 3 }
               && value.Digits.All(pair => MediaRenameService.CanFormatNumber(pair.Key) && pair.Value is >= 1 and <= 12)
               && value.Prefixes is { Count: <= 3 }
               && value.Prefixes.All(pair => MediaRenameService.ValidNumberPrefix(pair.Key, pair.Value))
               && MediaRenameService.ValidateTemplate(value.EditorPattern) is null
               && MediaRenameService.CaptureNumberPresentation(value.EditorPattern, value.Digits, value.Prefixes) == value.Pattern;
    }
    internal static IReadOnlyDictionary<string, MediaRenameTemplatePresentation> LoadTemplatePresentations()
    {
        // Reads the file on every call; nothing is cached between calls.
        lock (Gate) try { return Read().TemplatePresentations; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                UiPerformanceTrace.Event("RENAME_TEMPLATE_PRESENTATION_LOAD_FAILED", "error=" + error.GetType().Name);
                return new Dictionary<string, MediaRenameTemplatePresentation>();
            }
    }
    internal static bool SaveTemplatePresentation(string id, MediaRenameTemplatePresentation presentation)
    {
        if (id.Length is < 1 or > 128 || !ValidPresentation(presentation)) return false;
        return Write(document =>
        {
            // Only a new id at the 128-entry cap triggers eviction of whichever key enumerates
            // first, keeping the count within Read's limit; overwriting an existing id never
            // evicts.
            if (!document.TemplatePresentations.ContainsKey(id) && document.TemplatePresentations.Count >= 128)
                document.TemplatePresentations.Remove(document.TemplatePresentations.Keys.First());
            document.TemplatePresentations[id] = presentation;
        });
    }
    internal static bool Save(MediaRenamePreferences state)
    {
        // Short-circuits, so invalid state never reaches disk; the entry is keyed by
        // state.Context.
        return Valid(state) && Write(document => document.Contexts[state.Context] = state);
    }
    private static bool Write(Action<Document> update)
    {
        lock (Gate)
        {
            string? temporary = null;
            try
            {
                var document = Read();
                update(document);
                var text = JsonSerializer.Serialize(document);
                // WriteAllText writes UTF-8 without a byte order mark, so this byte count matches
                // the file length Read will check later.
                if (Encoding.UTF8.GetByteCount(text) > 256 * 1024) throw new JsonException("Rename preference document exceeds limits.");
                var path = PathName;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Uses a unique name in the target directory so the later replace or move stays
                // within one directory.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, text);
                // Replace keeps the prior file as ".previous". Move is used on the first save
                // because Replace needs an existing destination.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".previous");
                else File.Move(temporary, path);
                // Cleared once the temp file has been renamed, so finally does not try to delete
                // it.
                temporary = null;
                UiPerformanceTrace.Event("RENAME_SETTINGS_SAVED", "storage=rename-manager");
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                UiPerformanceTrace.Event("RENAME_SETTINGS_SAVE_FAILED", "error=" + error.GetType().Name);
                return false;
            }
            finally
            {
                // A cleanup failure is only traced and does not change the returned result.
                if (temporary is not null) try { File.Delete(temporary); }
                    catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
                    {
                        UiPerformanceTrace.Event("RENAME_SETTINGS_TEMP_CLEANUP_FAILED", "error=" + cleanupError.GetType().Name);
                    }
            }
        }
    }
}
