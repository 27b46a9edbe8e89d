/*
 * Declares immutable records that describe storage use per category, a whole storage report with
 * total and free bytes, detected storage issues, and cleanup plans listing files and bytes.
 */
using System.IO;

using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed record StorageCategory(string Name, string Path, long Bytes, int Count, string Recovery, bool Protected);
internal sealed record StorageReport(IReadOnlyList<StorageCategory> Categories, long TotalBytes, long FreeBytes, string CacheRoot);
internal sealed record StorageIssue(string Kind, string Path, string Details);
internal sealed record StorageCleanupPlan(string Name, IReadOnlyList<string> Files, long Bytes, string Recovery);
