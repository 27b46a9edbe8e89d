/*
 * Holds the outcome of one health scan: the rule version, the scan time, whether it was deep, the
 * media count and the issues found, plus a separate record for progress by stage. The per-severity
 * counts are recomputed from Issues on every read.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed record QuabenorHealthScanResult(
    int RuleVersion,
    DateTime ScannedUtc,
    bool Deep,
    int MediaCount,
    IReadOnlyList<QuabenorHealthIssue> Issues,
    int PresentationVersion = 0)
{
    public int CriticalCount => Issues.Count(item => item.Severity == QuabenorHealthSeverity.Critical);
    public int WarningCount => Issues.Count(item => item.Severity == QuabenorHealthSeverity.Warning);
    public int InformationCount => Issues.Count(item => item.Severity == QuabenorHealthSeverity.Information);
    /// <summary>
    /// An issue counts as automatically repairable only when its RepairKind has non-whitespace
    /// text.
    /// </summary>
    public int AutomaticRepairCount => Issues.Count(item => !string.IsNullOrWhiteSpace(item.RepairKind));
}

internal sealed record QuabenorHealthScanProgress(string Stage, int Completed, int Total);
