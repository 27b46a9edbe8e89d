using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

#nullable disable
namespace FusePlayer.Services;

/// <summary>
/// Nullable checks are off in this file, so any string, array or dictionary member here may be null
/// without a warning.
/// </summary>
internal sealed record StartupExceptionDetail(
    string Type,
    string Message,
    int HResult,
    string StackTrace);

/// <summary>
/// Record equality compares the arrays and Context by reference, so two reports with identical
/// contents in separate arrays are not equal.
/// </summary>
internal sealed record StartupReport(
    string Id,
    string AttemptId,
    DateTime CreatedUtc,
    string Version,
    string Windows,
    string Runtime,
    int ProcessId,
    int FailureThreadId,
    double ElapsedMilliseconds,
    string Phase,
    string Service,
    string Classification,
    string Summary,
    string Exception,
    StartupExceptionDetail[] Exceptions,
    StartupStepSnapshot[] Steps,
    Dictionary<string, string> Context,
    string[] Events,
    string[] ConfigurationChanges,
    string Recovery);

/// <summary>
/// Where a saved report went: TextPath is the readable report (Path), JsonPath the full record
/// (ArchivePath). WriteError is null when the files were written.
/// </summary>
internal sealed record StartupReportLocation(
    string Id,
    string JsonPath,
    string TextPath,
    string Text,
    string WriteError,
    DateTime CreatedUtc)
{
    public string Path => TextPath;
    public string ArchivePath => JsonPath;
}

/// <summary>
/// A startup recovery seen by the Health Center. Owner names who may dismiss it; IgnoredUtc is set
/// when it was dismissed. A recovery in a phase over user data sorts first.
/// </summary>
internal sealed record StartupHealthObservation(
    string Id,
    string Phase,
    string Summary,
    string Owner,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    bool Active,
    DateTime? IgnoredUtc,
    string Path,
    string ArchivePath)
{
    public DateTime CreatedUtc => FirstSeenUtc;
    public bool IsCritical => StartupPhaseCatalog.All.Any(phase => phase.Id == Phase && phase.DataKind == StartupDataKind.UserAuthoritative);
}
