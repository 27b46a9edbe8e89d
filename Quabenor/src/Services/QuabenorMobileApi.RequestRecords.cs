/*
 * Declares the data types that the mobile API partial class passes around: records and small
 * classes for pairing, close, queue, launch and video-progress commands, plus private holders for
 * queue receipts, resume plans and video tickets. The records are immutable and compare by value.
 * ResumePlan and MobileVideoProgressTicket are plain classes, and each keeps a few public fields
 * writable after construction.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    internal sealed record ManualPairingRequest(string? Authorization, string DeviceName);
    internal sealed class QrPairingRequest
    {
        public string? Code { get; init; }
        public string? Authorization { get; init; }
        public string DeviceName { get; init; }
    }
    private sealed record MobileOfflineProgress(string FileVersion, long Revision, long PositionMilliseconds, long DurationMilliseconds, bool Completed);
    internal sealed record MobileCloseRequest(string? Instance);
    internal sealed class MobileQueueCommand
    {
        public string? Revision { get; init; }
        public string? ItemId { get; init; }
        public string? RequestId { get; init; }
    }
    private sealed record QueueReceipt(string Session, string ItemId, string Revision, DateTime Expires);
    internal sealed class MobileLaunchCommand
    {
        public string? Token { get; init; }
        public string? Mode { get; init; }
    }
    /// <summary>
    /// Token is a fresh GUID formatted as 32 hex digits without hyphens. Expires is set once at
    /// construction to ten minutes after the current UTC time. Only Accepted and Mode can change
    /// afterwards.
    /// </summary>
    private sealed class ResumePlan(string session, string library, string media, bool exact, MainWindow.MobileResumePreview preview)
    {
        internal readonly string Token = Guid.NewGuid().ToString("N");
        internal readonly DateTime Expires = DateTime.UtcNow.AddMinutes(10);
        internal readonly string Session = session;
        internal readonly string Library = library;
        internal readonly string Media = media;
        internal readonly bool Exact = exact;
        internal readonly MainWindow.MobileResumePreview Preview = preview;
        internal bool Accepted;
        internal string Mode;
    }
    private sealed record MobileVideoTicket(string Session, string Library, string Path, long Length, DateTime LastWriteUtc, DateTime CreatedUtc)
    {
        public MobileVideoConversion? Conversion { get; init; }
        /// <summary>
        /// Computed on every read rather than stored, so it always sits six hours after CreatedUtc,
        /// and a with-expression that changes CreatedUtc also moves the expiry.
        /// </summary>
        public DateTime ExpiresUtc => CreatedUtc.AddHours(6);
    }
    private sealed record MobileVideoPresentation(string Title, long PositionMilliseconds, int RewindSeconds, int ForwardSeconds, string? PreviousEpisodeId, string? NextEpisodeId, long ProgressRevision);
    /// <summary>
    /// Session, Library, Original and Created are fixed at construction, while the public fields
    /// Sequence and Revision stay writable.
    /// </summary>
    private sealed class MobileVideoProgressTicket(string session, string library, (string Path, long Length, DateTime LastWriteUtc) original, DateTime created, long revision)
    {
        public string Session { get; } = session;
        public string Library { get; } = library;
        /// <summary>
        /// Groups the path, length and last-write time in one tuple so they are stored and read
        /// together.
        /// </summary>
        public (string Path, long Length, DateTime LastWriteUtc) Original { get; } = original;
        public DateTime Created { get; } = created;
        public long Sequence;
        public long Revision = revision;
    }
    internal sealed record MobileVideoProgressRequest(long PositionMilliseconds, long DurationMilliseconds, bool Completed, long Sequence);
}
