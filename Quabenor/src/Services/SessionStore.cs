using System.Numerics;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Reads and writes session.json in the data root. A write goes to a temporary file that then
/// replaces session.json, so a reader never sees half a file. session.json.bak holds an earlier
/// session: the one in place when a save asked for a backup, or the one a validated start ran with.
/// A read falls back to it when session.json is missing, locked or not valid JSON, as the library
/// host does.
/// </summary>
public sealed class SessionStore
{
    // One lock for every instance: they all share the same file.
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path;

    public SessionStore()
        : this(StorageRootService.Root)
    {
    }

    internal SessionStore(string directory)
    {
        _path = Path.Combine(directory, "session.json");
    }

    internal string SessionPath => _path;

    internal string BackupPath => _path + ".bak";

    /// <summary>
    /// The saved session, else its backup, else a new session with the defaults.
    /// </summary>
    public PlayerSession Load()
    {
        lock (Gate)
            return TryRead(_path) ?? TryRead(BackupPath) ?? new PlayerSession();
    }

    /// <summary>
    /// Writes the whole session. With createBackup, the session.json being replaced becomes
    /// session.json.bak. Returns false when the file could not be written; the previous file is then
    /// left as it was.
    /// </summary>
    public bool Save(PlayerSession session, bool createBackup = false)
    {
        lock (Gate)
            return Write(session, createBackup);
    }

    /// <summary>
    /// The current session.json has carried a start to the end: it becomes the backup a later read
    /// falls back to. A session.json that cannot be read is not copied.
    /// </summary>
    public void MarkCurrentValidated()
    {
        lock (Gate)
        {
            if (TryRead(_path) is null)
                return;
            var pending = BackupPath + ".tmp";
            try
            {
                File.Copy(_path, pending, true);
                File.Move(pending, BackupPath, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                TryDelete(pending);
            }
        }
    }

    /// <summary>
    /// Stores the interface settings into the saved session and leaves the rest of it as it is.
    /// </summary>
    public bool SaveInterfacePresentation(
        ThemeSettings theme,
        ContextMenuSettings contextMenus,
        CardQuickActionSettings cardQuickActions,
        TextDisclosureSettings textDisclosure,
        BigInteger navigationHistoryRetentionDays)
        => Update(session =>
        {
            session.Theme = theme;
            session.ContextMenus = contextMenus;
            session.CardQuickActions = cardQuickActions;
            session.TextDisclosure = textDisclosure;
            session.NavigationHistoryRetentionDays = navigationHistoryRetentionDays;
        });

    public bool SaveNavigationHistoryRetention(BigInteger navigationHistoryRetentionDays)
        => Update(session => session.NavigationHistoryRetentionDays = navigationHistoryRetentionDays);

    public bool SaveMediaInformationPresentation(bool showAdditionalMediaInformation)
        => Update(session => session.ShowAdditionalMediaInformation = showAdditionalMediaInformation);

    /// <summary>
    /// Changes part of the saved session. Nothing is written when a session file exists but neither
    /// it nor its backup can be read, so an unreadable session is never replaced by defaults.
    /// </summary>
    private bool Update(Action<PlayerSession> change)
    {
        lock (Gate)
        {
            var session = TryRead(_path) ?? TryRead(BackupPath);
            if (session is null)
            {
                if (File.Exists(_path) || File.Exists(BackupPath))
                    return false;
                session = new PlayerSession();
            }
            change(session);
            return Write(session, createBackup: false);
        }
    }

    private bool Write(PlayerSession session, bool createBackup)
    {
        var pending = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, session, WriteOptions);
                stream.Flush(true);
            }
            if (File.Exists(_path))
                File.Replace(pending, _path, createBackup ? BackupPath : null);
            else
                File.Move(pending, _path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or JsonException)
        {
            TryDelete(pending);
            return false;
        }
    }

    private static PlayerSession? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<PlayerSession>(stream, ReadOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
