using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

/// <summary>
/// What identifies a media file on disk across renames and moves: its size and times, the
/// physical id of the file on its volume (volume serial and file index on Windows, device and
/// inode elsewhere; empty when unknown) and, when asked, a SHA-256 of samples of its content.
/// Stored per media id in media_file_fingerprints.
/// </summary>
public sealed record MediaFileFingerprint(long Size, long CreatedTicks, long WriteTicks, string PhysicalId, string SampleHash, int Version)
{
    /// <summary>
    /// Version of the sampling below; hashes of another version are not compared.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Three samples of 64 KiB: the start, the middle and the end of the file.
    /// </summary>
    private const int SampleLength = 64 * 1024;

    /// <summary>
    /// Reads the file's identity; null when it is missing or cannot be read. The sample hash is
    /// read only with includeSampleHash, as it reads the content.
    /// </summary>
    public static MediaFileFingerprint? Capture(string path, bool includeSampleHash = false, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            var physicalId = ReadPhysicalId(info.FullName);
            var sample = includeSampleHash ? HashSamples(info.FullName, info.Length, cancellation) : "";
            return new(info.Length, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks, physicalId, sample, CurrentVersion);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The same content for certain: same size and the same sample hash of the same version.
    /// </summary>
    public bool CertainMatch(MediaFileFingerprint other) =>
        Size == other.Size && SampleHash.Length > 0 && Version == other.Version
        && string.Equals(SampleHash, other.SampleHash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same content found at another path, with evidence that it is the same file moved or
    /// copied, not a second copy made later: the same physical id, or the same write time (which a
    /// move or a copy keeps).
    /// </summary>
    public bool ReliableRelocationMatch(MediaFileFingerprint other) =>
        CertainMatch(other) && (WriteTicks == other.WriteTicks || PhysicalId.Length > 0 && PhysicalId == other.PhysicalId);

    /// <summary>
    /// The file is unchanged since this fingerprint was taken, judged without reading it: same
    /// size and write time, and the same physical id when both know one.
    /// </summary>
    public bool MatchesSnapshot(MediaFileFingerprint? current) =>
        current is not null && Size == current.Size && WriteTicks == current.WriteTicks
        && (PhysicalId.Length == 0 || current.PhysicalId.Length == 0 || PhysicalId == current.PhysicalId);

    /// <summary>
    /// Every stored fingerprint by media id; empty when the database cannot be read.
    /// </summary>
    public static Dictionary<string, MediaFileFingerprint> Load()
    {
        var fingerprints = new Dictionary<string, MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT media_id,size,created_ticks,write_ticks,physical_id,sample_hash,version FROM media_file_fingerprints;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                fingerprints[reader.GetString(0)] = new(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3),
                    reader.GetString(4), reader.GetString(5), reader.GetInt32(6));
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            fingerprints.Clear();
        }
        return fingerprints;
    }

    /// <summary>
    /// Stores or replaces the fingerprint of a media id inside the caller's transaction.
    /// </summary>
    public static void Store(SqliteConnection connection, SqliteTransaction transaction, string mediaId, MediaFileFingerprint fingerprint)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO media_file_fingerprints(media_id,size,created_ticks,write_ticks,physical_id,sample_hash,version)
VALUES($id,$size,$created,$write,$physical,$sample,$version)
ON CONFLICT(media_id) DO UPDATE SET size=excluded.size,created_ticks=excluded.created_ticks,
    write_ticks=excluded.write_ticks,physical_id=excluded.physical_id,sample_hash=excluded.sample_hash,
    version=excluded.version;
""";
        command.Parameters.AddWithValue("$id", mediaId);
        command.Parameters.AddWithValue("$size", fingerprint.Size);
        command.Parameters.AddWithValue("$created", fingerprint.CreatedTicks);
        command.Parameters.AddWithValue("$write", fingerprint.WriteTicks);
        command.Parameters.AddWithValue("$physical", fingerprint.PhysicalId ?? "");
        command.Parameters.AddWithValue("$sample", fingerprint.SampleHash ?? "");
        command.Parameters.AddWithValue("$version", fingerprint.Version);
        command.ExecuteNonQuery();
    }

    private static string HashSamples(string path, long length, CancellationToken cancellation)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, SampleLength);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(length));
        var buffer = new byte[SampleLength];
        // A file of three samples or less is hashed whole.
        long[] offsets = length <= 3L * SampleLength ? [0] : [0, length / 2 - SampleLength / 2, length - SampleLength];
        foreach (var offset in offsets)
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            stream.Position = offset;
            var remaining = length <= 3L * SampleLength ? length : SampleLength;
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static string ReadPhysicalId(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return GetFileInformationByHandle(handle, out var information)
                    ? $"{information.VolumeSerialNumber:X8}-{information.FileIndexHigh:X8}{information.FileIndexLow:X8}"
                    : "";
            }
            if (OperatingSystem.IsLinux())
            {
                // struct stat begins with st_dev then st_ino, 8 bytes each, on 64-bit glibc.
                var buffer = new byte[256];
                return Environment.Is64BitProcess && Stat(path, buffer) == 0
                    ? $"{BitConverter.ToUInt64(buffer, 0):X}-{BitConverter.ToUInt64(buffer, 8):X}"
                    : "";
            }
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
        }
        return "";
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("libc", EntryPoint = "stat", SetLastError = true)]
    private static extern int Stat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] buffer);
}
