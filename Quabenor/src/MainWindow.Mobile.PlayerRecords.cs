/*
 * Declares immutable record types nested in MainWindow that bundle playback, player-state, detail
 * and media-launch values, with no behaviour beyond what C# records provide.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using QRCoder;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// All fields are positional, and the array members compare by reference in record equality, so
    /// two snapshots with equal-content but separately built arrays are not equal.
    /// </summary>
    internal sealed record MobilePlaybackSnapshot(
        string PlaybackId,
        string Path,
        string Previous,
        string Next,
        MobileLibrary[] Libraries,
        bool IsEpisode,
        string OriginLibraryId,
        string[] PreviousTargets,
        string[] NextTargets,
        string Accent);

    /// <summary>
    /// Only Available is positional; every other property is init-only and set through an object
    /// initializer, so any left unset keeps its default of null, false or zero.
    /// </summary>
    internal sealed record MobilePlayerState(bool Available)
    {
        public MobilePlaybackLocation Location { get; init; }
        public string PowerInstance { get; init; }
        public object Relay { get; init; }
        public string PlaybackId { get; init; }
        public string Title { get; init; }
        public string Episode { get; init; }
        public string Accent { get; init; }
        public bool Paused { get; init; }
        public bool Stopped { get; init; }
        public bool Muted { get; init; }
        public bool Fullscreen { get; init; }
        public bool CanPrevious { get; init; }
        public bool CanNext { get; init; }
        public long PositionMilliseconds { get; init; }
        public long DurationMilliseconds { get; init; }
        public int Volume { get; init; }
        public int RewindSeconds { get; init; }
        public int ForwardSeconds { get; init; }
        public int AudioId { get; init; }
        public int SubtitleId { get; init; }
        /// <summary>
        /// Both track lists start as empty arrays, so readers see no tracks rather than null unless
        /// null is assigned explicitly.
        /// </summary>
        public TrackDescription[] AudioTracks { get; init; } = Array.Empty<TrackDescription>();
        public TrackDescription[] SubtitleTracks { get; init; } = Array.Empty<TrackDescription>();
    }

    internal sealed record MobileDetailPresentation(string Title, string Rating, string Type);
    /// <summary>
    /// Pairs a library with a path to open within it.
    /// </summary>
    internal sealed record MobileMediaLaunch(MediaLibraryData Library, string Path);


}
