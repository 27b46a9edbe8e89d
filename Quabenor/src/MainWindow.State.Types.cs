using System.ComponentModel;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Playback;

namespace FusePlayer;

// Nested types of MainWindow that its state uses, and the properties over that state.
public partial class MainWindow
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Callback of SetWindowsHookEx for the low-level keyboard hook (WH_KEYBOARD_LL).</summary>
    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    /// <summary>Callback of SetWinEventHook.</summary>
    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId,
        uint eventThread, uint eventTime);

    /// <summary>What last kept the playback bars up.</summary>
    internal enum PlaybackBarInteractionType
    {
        Normal
    }

    /// <summary>
    /// One cached projection of a series' local files. It answers again while the file list and
    /// metadata are the same instances and neither organisation store has changed.
    /// </summary>
    private sealed record LocalSeriesProjection(
        string[] Files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata,
        MediaLibraryData? Library,
        string? Group,
        string? OrganizationKey,
        int SeriesId,
        long OrganizationRevision,
        long DetailsRevision,
        IReadOnlyList<LocalSeriesEntry> Entries);

    /// <summary>The stopped point, only while it belongs to the media still loaded.</summary>
    private (MpvMedia Media, long Position, long Duration)? CurrentStoppedPlaybackPoint =>
        _stoppedPlaybackPoint is { } point && ReferenceEquals(point.Media, _currentMedia) ? point : null;

    /// <summary>A media with a video track is loaded and playing or paused.</summary>
    private bool HasActiveVideoPlayback =>
        _currentMedia is not null && _mediaPlayer.VideoTrackCount > 0 &&
        _mediaPlayer.State is PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Buffering;

    /// <summary>Shuffling needs another entry than the current one to pick.</summary>
    private bool CanShuffleCurrentQueue => Playlist.Count > 1;

    /// <summary>Repeat applies to the current media.</summary>
    private bool RepeatCurrentMediaActive => _repeatPlayback && _currentIndex >= 0;

    /// <summary>The library the window shows, for the phone API.</summary>
    internal MediaLibraryData? MediaLibrary => _selectedMediaLibrary;

    /// <summary>Dialogs are owned by the visible auxiliary window that is active, else by this window.</summary>
    private Window DialogOwnerWindow =>
        _auxiliaryDialogs.LastOrDefault(dialog => dialog.IsVisible && dialog.IsActive) ?? this;
}
