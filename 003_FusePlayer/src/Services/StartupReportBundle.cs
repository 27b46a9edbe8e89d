using System;
using System.Collections.Generic;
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

internal sealed record StartupReportLocation(
    string Id,
    string JsonPath,
    string TextPath,
    string Text,
    string WriteError);

internal sealed record StartupHealthObservation(
    string Id,
    string Phase,
    string Summary,
    string Path,
    bool Active,
    DateTime CreatedUtc);
