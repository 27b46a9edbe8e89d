/*
 * Declares the data that describes backups: the reason a backup was made, the user's schedule and
 * retention preferences, and a manifest listing each stored file with its length and SHA-256 text,
 * along with artwork entries and media rows.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public enum QuabenorBackupKind
{
    Manual,
    Scheduled,
    PreRestore,
    Imported,
    /// <summary>
    /// These aliases share the values of Scheduled and PreRestore, so each pair compares equal.
    /// </summary>
    Automatic = Scheduled,
    PreOperation = PreRestore,
}

public sealed class QuabenorBackupPreferences
{
    public string Frequency { get; set; } = "weekly";
    public int RetentionCount { get; set; } = 10;
    public string DirectoryPath { get; set; } = string.Empty;
}

public sealed class QuabenorBackupManifest
{
    public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens; deserialized manifests
    /// replace it with the stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string FuseVersion { get; set; } = string.Empty;
    public int DatabaseSchemaVersion { get; set; }
    public QuabenorBackupKind Kind { get; set; }
    public string Reason { get; set; } = string.Empty;
    public List<QuabenorBackupFile> Files { get; set; } = new();
    public List<QuabenorBackupArtwork> Artwork { get; set; } = new();
    public long ContentSizeBytes { get; set; }
    public bool Validated { get; set; }
}

public sealed class QuabenorBackupFile
{
    public string Name { get; set; } = string.Empty;
    public long Length { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed record QuabenorBackupMedia(string MediaId, string Title, string FilePath)
{
    /// <summary>
    /// Only the file-name part of the path is shown, so "Song" with "C:\m\a.mp3" gives "Song ·
    /// a.mp3".
    /// </summary>
    public string Display => Title + " · " + Path.GetFileName(FilePath);
}

public sealed class QuabenorBackupArtwork
{
    public string OriginalPath { get; set; } = string.Empty;
    public string EntryName { get; set; } = string.Empty;
}
