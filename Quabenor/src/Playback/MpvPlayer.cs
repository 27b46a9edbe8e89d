using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FusePlayer.Playback;

/// <summary>
/// The playback engine: one libmpv instance driven through its client API. Commands and property
/// writes go straight to mpv (the client API is thread-safe); state that the UI polls (time,
/// length, pause, tracks, file identity) is kept from mpv's events, which a background thread
/// waits for. Events of this class are raised on that thread.
/// </summary>
public sealed class MpvPlayer : IDisposable
{
    private const ulong TimePosId = 1, DurationId = 2, PauseId = 3, PausedForCacheId = 4, CacheTimeId = 5,
        TrackListId = 6, AudioDeviceListId = 7;

    internal static readonly IDisposable NoScope = new Scope(null);

    private readonly object _gate = new();
    private readonly IntPtr _handle;
    private readonly Thread _eventThread;
    private volatile bool _closing, _disposed;

    // Guarded by _gate.
    private FilePhase _phase = FilePhase.Stopped;
    private int _pendingStarts;
    private bool _paused, _pausedForCache, _seekPending;
    private long _time = -1, _length = -1, _bufferedTime = -1;
    private string? _loadedLocation, _requestedLocation;
    private MpvMedia? _currentMedia;
    private TrackInfo[] _tracks = [];
    private long _seekSequence;
    private SeekRestart? _latestSeekRestart;
    private int _audioSuspensions;
    private bool _muteBeforeSuspension;
    private bool _audioDeviceListSeen;

    private long _audioPlaybackGeneration, _audioChoiceRevision;
    private string _preferredAudioDevice = "auto", _intendedAudioTrack = "auto";
    private bool _audioExclusive;
    private nint _window;

    public MpvPlayer() : this([])
    {
    }

    /// <summary>
    /// extraOptions are set before mpv starts, after the defaults (for example vo=null and ao=null
    /// where no display or sound device exists).
    /// </summary>
    internal MpvPlayer(IEnumerable<KeyValuePair<string, string>> extraOptions)
    {
        _handle = MpvNative.mpv_create();
        if (_handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("mpv_create failed.");
        }

        try
        {
            // idle keeps mpv alive between files; the app draws its own controls and keys.
            SetOption("idle", "yes");
            SetOption("keep-open", "no");
            SetOption("osc", "no");
            SetOption("input-default-bindings", "no");
            SetOption("input-vo-keyboard", "no");
            foreach (var (name, value) in extraOptions)
            {
                SetOption(name, value);
            }

            Check(MpvNative.mpv_initialize(_handle), "mpv_initialize");
            Check(MpvNative.mpv_observe_property(_handle, TimePosId, "time-pos", MpvNative.FormatDouble), "observe time-pos");
            Check(MpvNative.mpv_observe_property(_handle, DurationId, "duration", MpvNative.FormatDouble), "observe duration");
            Check(MpvNative.mpv_observe_property(_handle, PauseId, "pause", MpvNative.FormatFlag), "observe pause");
            Check(MpvNative.mpv_observe_property(_handle, PausedForCacheId, "paused-for-cache", MpvNative.FormatFlag), "observe paused-for-cache");
            Check(MpvNative.mpv_observe_property(_handle, CacheTimeId, "demuxer-cache-time", MpvNative.FormatDouble), "observe demuxer-cache-time");
            Check(MpvNative.mpv_observe_property(_handle, TrackListId, "track-list", MpvNative.FormatNone), "observe track-list");
            Check(MpvNative.mpv_observe_property(_handle, AudioDeviceListId, "audio-device-list", MpvNative.FormatNone), "observe audio-device-list");
        }
        catch
        {
            MpvNative.mpv_terminate_destroy(_handle);
            throw;
        }

        IsInitialized = true;
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "mpv events" };
        _eventThread.Start();
    }

    /// <summary>Raised when mpv's list of audio devices changes.</summary>
    public event EventHandler? AudioDevicesChanged;

    private long _playbackDiagnosticGeneration;

    /// <summary>Raised when a file cannot be opened or stops on an error.</summary>
    public event EventHandler<MpvException>? EncounteredError;

    /// <summary>Raised once a file has started playing (its first PLAYBACK_RESTART after the load).</summary>
    public event EventHandler? PlaybackRestarted;

    /// <summary>Raised when a file plays to its end; the argument is its length in milliseconds.</summary>
    public event EventHandler<long>? EndReached;

    public bool IsInitialized { get; private set; }

    public PlaybackState State
    {
        get
        {
            lock (_gate)
            {
                return _phase switch
                {
                    FilePhase.Opening => PlaybackState.Opening,
                    FilePhase.Ended => PlaybackState.Ended,
                    FilePhase.Stopped => PlaybackState.Stopped,
                    _ when _seekPending => PlaybackState.SeekingProvisional,
                    _ when _pausedForCache => PlaybackState.Buffering,
                    _ when _paused => PlaybackState.Paused,
                    _ => PlaybackState.Playing
                };
            }
        }
    }

    public bool IsPaused { get { lock (_gate) return _paused; } }

    public bool IsPlaying { get { lock (_gate) return _phase == FilePhase.Loaded && !_paused; } }

    /// <summary>Position in milliseconds, -1 before a file gives one.</summary>
    public long Time { get { lock (_gate) return _time; } }

    /// <summary>Duration in milliseconds, -1 while unknown.</summary>
    public long Length { get { lock (_gate) return _length; } }

    /// <summary>How far the demuxer has read ahead, in milliseconds of media time; -1 if unknown.</summary>
    public long BufferedTime { get { lock (_gate) return _bufferedTime; } }

    /// <summary>The location mpv has open (the string it was given), or null between files.</summary>
    public string? LoadedLocation { get { lock (_gate) return _loadedLocation; } }

    public long NativeSeekSequence { get { lock (_gate) return _seekSequence; } }

    public SeekRestart? LatestSeekRestart { get { lock (_gate) return _latestSeekRestart; } }

    /// <summary>Counts file loads, so a result measured for an earlier file can be told apart.</summary>
    public long AudioPlaybackGeneration => Interlocked.Read(ref _audioPlaybackGeneration);

    /// <summary>Counts changes of the audio choice (device, exclusivity, passthrough, track).</summary>
    public long AudioChoiceRevision => Interlocked.Read(ref _audioChoiceRevision);

    public bool AudioExclusive => _audioExclusive;

    public int VideoTrackCount => CountTracks("video");

    public int AudioTrackCount => CountTracks("audio");

    /// <summary>True while a file is open that has audio and audio is not turned off.</summary>
    public bool AudioExpectedForCurrentMedia
    {
        get
        {
            lock (_gate)
            {
                if (_phase != FilePhase.Loaded || !_tracks.Any(track => track.Type == "audio"))
                {
                    return false;
                }
            }

            return AudioTrack >= 0;
        }
    }

    /// <summary>True when mpv has an audio output open and sends it samples.</summary>
    public bool HasActiveAudioOutput
        => !string.IsNullOrWhiteSpace(GetString("current-ao")) && !string.IsNullOrWhiteSpace(GetString("audio-out-params"));

    public int AudioTrack => ParseTrackId(GetString("aid"));

    public int Spu => ParseTrackId(GetString("sid"));

    public TrackDescription[] AudioTrackDescription => Describe("audio");

    public TrackDescription[] SpuDescription => Describe("sub");

    public int Volume
    {
        get => MpvNative.mpv_get_property_double(Handle, "volume", MpvNative.FormatDouble, out var volume) >= 0
            ? (int)Math.Round(volume)
            : 0;
        set => SetDouble("volume", value);
    }

    /// <summary>Current chapter index, -1 before the first chapter or without a file.</summary>
    public int Chapter
        => MpvNative.mpv_get_property_int64(Handle, "chapter", MpvNative.FormatInt64, out var chapter) >= 0 ? (int)chapter : -1;

    /// <summary>Throws MpvException while no file is open.</summary>
    public int ChapterCount
    {
        get
        {
            Check(MpvNative.mpv_get_property_int64(Handle, "chapters", MpvNative.FormatInt64, out var count), "chapters");
            return (int)count;
        }
    }

    private IntPtr Handle => _disposed ? throw new ObjectDisposedException(nameof(MpvPlayer)) : _handle;

    /// <summary>
    /// True for a local file, given as a path or a file: URI; path is then the file system path.
    /// </summary>
    public static bool TryGetLocalFilePath(string location, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            path = uri.LocalPath;
            return true;
        }

        if (location.Contains("://", StringComparison.Ordinal) || !Path.IsPathFullyQualified(location))
        {
            return false;
        }

        path = Path.GetFullPath(location);
        return true;
    }

    /// <summary>
    /// Replaces whatever plays with media. The file opens asynchronously: State is Opening until
    /// mpv has loaded it and started playback (its first PLAYBACK_RESTART); a file that cannot be opened raises EncounteredError.
    /// </summary>
    public void Play(MpvMedia media, bool startPaused = false) => Play(media, startPaused, 0);

    /// <summary>As Play, starting at startMilliseconds (0 or less: from the beginning).</summary>
    public void Play(MpvMedia media, bool startPaused, long startMilliseconds)
    {
        Check(MpvNative.mpv_set_property_string(Handle, "pause", startPaused ? "yes" : "no"), "pause");
        // "start" applies to every later file, so it is set (or cleared) for each one.
        Check(MpvNative.mpv_set_property_string(Handle, "start", startMilliseconds > 0
            ? (startMilliseconds / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)
            : "none"), "start");
        media.Player = this;
        lock (_gate)
        {
            _currentMedia = media;
            _requestedLocation = media.Location;
            _playbackDiagnosticGeneration++;
            _phase = FilePhase.Opening;
            _pendingStarts++;
            _paused = startPaused;
            _seekPending = false;
            _time = _length = _bufferedTime = -1;
        }

        var result = Command("loadfile", media.Location, "replace");
        if (result < 0)
        {
            lock (_gate)
            {
                _pendingStarts--;
                _phase = FilePhase.Stopped;
            }

            throw new MpvException(result, "loadfile " + media.Location);
        }
    }

    /// <summary>Stops playback and empties mpv's playlist.</summary>
    public void Stop() => Command("stop");

    /// <summary>Counts the files played, so a trace line can be tied to the file it belongs to.</summary>
    public long PlaybackDiagnosticGeneration { get { lock (_gate) return _playbackDiagnosticGeneration; } }

    /// <summary>
    /// Writes one trace line about the window's handling of a file: the generation it was taken
    /// for and whether that file is still the one playing.
    /// </summary>
    public void TracePlaybackUi(long generation, string stage, string? location, string detail)
        => FusePlayer.Services.UiPerformanceTrace.Event("PLAYER_UI",
            $"generation={generation} current={generation == PlaybackDiagnosticGeneration} stage={stage} file={Path.GetFileName(location)} {detail}");

    /// <summary>Writes the current video frame (without subtitles or OSD) to an image file.</summary>
    public bool SaveVideoFrame(string path) => Command("screenshot-to-file", path, "video") >= 0;

    /// <summary>Drops the entries queued after the current file.</summary>
    public void ClearQueuedMedia() => Command("playlist-clear");

    public void SetPause(bool paused)
    {
        Check(MpvNative.mpv_set_property_string(Handle, "pause", paused ? "yes" : "no"), "pause");
        lock (_gate)
        {
            _paused = paused;
        }
    }

    /// <summary>
    /// Sends an absolute seek. Time shows the target until mpv restarts playback there; false when
    /// mpv rejects the command (for example with no file open).
    /// </summary>
    public bool TrySeekTo(TimeSpan position)
    {
        var seconds = position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        if (Command("seek", seconds, "absolute") < 0)
        {
            return false;
        }

        lock (_gate)
        {
            _seekPending = true;
            _time = (long)position.TotalMilliseconds;
        }

        return true;
    }

    /// <summary>"auto" or a name from mpv's audio-device-list (e.g. "wasapi/{...}").</summary>
    public bool SetAudioDevice(string device)
    {
        _preferredAudioDevice = string.IsNullOrWhiteSpace(device) ? "auto" : device;
        if (MpvNative.mpv_set_property_string(Handle, "audio-device", _preferredAudioDevice) < 0)
        {
            return false;
        }

        Interlocked.Increment(ref _audioChoiceRevision);
        return true;
    }

    public void SetAudioExclusive(bool exclusive)
    {
        Check(MpvNative.mpv_set_property_string(Handle, "audio-exclusive", exclusive ? "yes" : "no"), "audio-exclusive");
        _audioExclusive = exclusive;
        Interlocked.Increment(ref _audioChoiceRevision);
    }

    /// <summary>Passthrough sends compressed AC-3/E-AC-3/DTS/TrueHD to the receiver.</summary>
    public void SetAudioPassthrough(bool passthrough)
    {
        Check(MpvNative.mpv_set_property_string(Handle, "audio-spdif", passthrough ? "ac3,eac3,dts,dts-hd,truehd" : ""), "audio-spdif");
        Interlocked.Increment(ref _audioChoiceRevision);
    }

    /// <summary>Selects an audio track by id; -1 turns audio off.</summary>
    public bool SetAudioTrack(int id)
    {
        var value = id < 0 ? "no" : id.ToString(CultureInfo.InvariantCulture);
        if (MpvNative.mpv_set_property_string(Handle, "aid", value) < 0)
        {
            return false;
        }

        _intendedAudioTrack = value;
        Interlocked.Increment(ref _audioChoiceRevision);
        return true;
    }

    /// <summary>Selects a subtitle track by id; -1 turns subtitles off.</summary>
    public bool SetSpu(int id)
        => MpvNative.mpv_set_property_string(Handle, "sid", id < 0 ? "no" : id.ToString(CultureInfo.InvariantCulture)) >= 0;

    /// <summary>
    /// The selected audio (false) or subtitle (true) track: its id (-1 for none) and, for a track
    /// loaded from its own file, that file.
    /// </summary>
    public (int Track, string? Source) SelectedTrackSource(bool subtitle)
    {
        var id = subtitle ? Spu : AudioTrack;
        var type = subtitle ? "sub" : "audio";
        return (id, ReadTracks().FirstOrDefault(track => track.Type == type && track.Id == id)?.ExternalFile);
    }

    public bool AddSubtitle(string path, bool select)
        => Command("sub-add", path, select ? "select" : "auto") >= 0;

    /// <summary>The id of the subtitle track loaded from path, or -1.</summary>
    public int GetExternalSubtitleId(string path)
        => ReadTracks().FirstOrDefault(track => track.Type == "sub"
            && string.Equals(track.ExternalFile, path, StringComparison.OrdinalIgnoreCase))?.Id ?? -1;

    public void RemoveExternalSubtitle(int id)
    {
        if (id >= 0)
        {
            Command("sub-remove", id.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Aspect as mpv's video-aspect-override: "no" keeps the file's own, else "w:h".</summary>
    public bool SetVideoAspect(string aspect) => SetString("video-aspect-override", aspect);

    public int VideoTrack => ParseTrackId(GetString("vid"));

    public TrackDescription[] VideoTrackDescription => Describe("video");

    /// <summary>Selects a video track by id; -1 turns video off.</summary>
    public bool SetVideoTrack(int id) => SetString("vid", id < 0 ? "no" : id.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Delays in milliseconds. mpv delays audio and subtitles relative to the video, so a video
    /// delay moves both the other way.
    /// </summary>
    public bool SetTrackSynchronization(long video, long audio, long subtitle)
        => SetDouble("audio-delay", (audio - video) / 1000.0) & SetDouble("sub-delay", (subtitle - video) / 1000.0);

    /// <summary>Pan in fractions of the scaled video, as mpv's video-pan-x/y.</summary>
    public bool SetVideoPan(double x, double y) => SetDouble("video-pan-x", x) & SetDouble("video-pan-y", y);

    /// <summary>Zoom as mpv's video-zoom: a base-2 logarithm (1 is twice the size).</summary>
    public bool SetVideoZoom(double zoom) => SetDouble("video-zoom", zoom);

    /// <summary>Playback speed, 1 being normal speed.</summary>
    public bool SetSpeed(double speed) => SetDouble("speed", speed);

    /// <summary>Writes the current video frame, without subtitles or OSD, to an image file.</summary>
    public bool TakeScreenshot(string path) => Command("screenshot-to-file", path, "video") >= 0;

    /// <summary>
    /// Picks the video output from the app setting: auto, d3d11, d3d9 (through ANGLE), opengl or
    /// software (no hardware decoding).
    /// </summary>
    public void ConfigureVideoOutput(string backend)
    {
        var (api, context, hwdec) = backend switch
        {
            "d3d11" => ("d3d11", "auto", "d3d11va"),
            "d3d9" => ("opengl", "angle", "dxva2-copy"),
            "opengl" => ("opengl", "auto", "auto-safe"),
            "software" => ("auto", "auto", "no"),
            _ => ("auto", "auto", "auto-safe")
        };
        SetString("gpu-api", api);
        SetString("gpu-context", context);
        if (context == "angle")
        {
            SetString("angle-renderer", "d3d9");
        }

        SetString("hwdec", hwdec);
    }

    /// <summary>
    /// Draws the video into the given native window (mpv's "wid").
    /// </summary>
    public void AttachWindow(nint hwnd)
    {
        if (hwnd == _window)
        {
            return;
        }

        var window = (long)hwnd;
        Check(MpvNative.mpv_set_property_int64(Handle, "wid", MpvNative.FormatInt64, ref window), "wid");
        _window = hwnd;
        // mpv reads "wid" when it creates the video output: a video that plays is turned off and
        // on again so that its output is created in the new window.
        if (GetString("vid") is { } video && ParseTrackId(video) >= 0 && SetString("vid", "no"))
        {
            SetString("vid", video);
        }
    }

    /// <summary>An mpv property as text; empty when mpv has no value for it now.</summary>
    public Task<string> GetStringPropertyAsync(string name)
        => Task.Run(() =>
        {
            var error = MpvNative.mpv_get_property_pointer(Handle, name, MpvNative.FormatString, out var value);
            if (error == MpvNative.ErrorPropertyUnavailable)
            {
                return string.Empty;
            }

            Check(error, name);
            return TakeString(value);
        });

    /// <summary>
    /// Reopens the audio output on the chosen device, or on the default one while the chosen
    /// device is not in mpv's device list. An output already open, with a format, on that device
    /// is left alone.
    /// </summary>
    public Task ReinitializeAudioOutputAsync()
        => Task.Run(() =>
        {
            var preferred = _preferredAudioDevice;
            var device = preferred == "auto" || ReadAudioDeviceNames().Contains(preferred, StringComparer.OrdinalIgnoreCase)
                ? preferred
                : "auto";
            if (GetString("current-ao") is { Length: > 0 } output && output != "null"
                && !string.IsNullOrWhiteSpace(GetString("audio-out-params"))
                && string.Equals(GetString("audio-device"), device, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Check(MpvNative.mpv_set_property_string(Handle, "audio-device", device), "audio-device");
            var result = Command("ao-reload");
            if (result < 0)
            {
                throw new MpvException(result, "ao-reload");
            }
        });

    public AudioOutputHealth ReadAudioOutputHealth()
        => AudioOutputHealth.Evaluate(AudioExpectedForCurrentMedia, AudioTrackCount, _preferredAudioDevice,
            GetString("current-ao"), GetString("audio-out-params"), GetString("audio-device"), null,
            AudioTrack, _intendedAudioTrack, AudioChoiceRevision);

    /// <summary>Every chapter with its start, length and title. Throws MpvException without a file.</summary>
    public ChapterDescription[] FullChapterDescriptions()
    {
        var count = ChapterCount;
        var starts = new double[count];
        var names = new string?[count];
        for (var index = 0; index < count; index++)
        {
            Check(MpvNative.mpv_get_property_double(Handle, $"chapter-list/{index}/time", MpvNative.FormatDouble, out starts[index]),
                "chapter-list time");
            names[index] = GetString($"chapter-list/{index}/title");
        }

        var length = Length;
        var chapters = new ChapterDescription[count];
        for (var index = 0; index < count; index++)
        {
            // A chapter mpv places just before the file's start (audio priming) starts at 0.
            var start = Math.Max(0, (long)Math.Round(starts[index] * 1000));
            var end = index + 1 < count ? (long)Math.Round(starts[index + 1] * 1000) : length;
            chapters[index] = new ChapterDescription(start, Math.Max(0, end - start), names[index]);
        }

        return chapters;
    }

    internal IDisposable SuspendAudio(MpvMedia media)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(media, _currentMedia))
            {
                return NoScope;
            }

            if (_audioSuspensions++ == 0)
            {
                _muteBeforeSuspension = GetString("mute") == "yes";
                SetString("mute", "yes");
            }
        }

        return new Scope(() =>
        {
            lock (_gate)
            {
                if (--_audioSuspensions == 0 && !_closing)
                {
                    SetString("mute", _muteBeforeSuspension ? "yes" : "no");
                }
            }
        });
    }

    public void Dispose()
    {
        if (_closing)
        {
            return;
        }

        // The event thread stops first; the handle stays valid until it has.
        _closing = true;
        MpvNative.mpv_wakeup(_handle);
        _eventThread.Join();
        _disposed = true;
        IsInitialized = false;
        MpvNative.mpv_terminate_destroy(_handle);
    }

    private void EventLoop()
    {
        while (!_closing)
        {
            var pointer = MpvNative.mpv_wait_event(_handle, -1);
            var mpvEvent = Marshal.PtrToStructure<MpvNative.Event>(pointer);
            switch (mpvEvent.EventId)
            {
                case MpvNative.EventShutdown:
                    return;
                case MpvNative.EventStartFile:
                    lock (_gate)
                    {
                        if (_pendingStarts > 0)
                        {
                            _pendingStarts--;
                        }

                        _phase = FilePhase.Opening;
                        _seekPending = false;
                        _time = _length = _bufferedTime = -1;
                    }
                    break;
                case MpvNative.EventFileLoaded:
                    OnFileLoaded();
                    break;
                case MpvNative.EventEndFile:
                    OnEndFile(Marshal.PtrToStructure<MpvNative.EndFile>(mpvEvent.Data));
                    break;
                case MpvNative.EventPlaybackRestart:
                    OnPlaybackRestart();
                    break;
                case MpvNative.EventPropertyChange:
                    OnPropertyChange(mpvEvent.ReplyUserdata, Marshal.PtrToStructure<MpvNative.EventProperty>(mpvEvent.Data));
                    break;
            }
        }
    }

    private void OnFileLoaded()
    {
        var location = GetString("path");
        var tracks = ReadTracks();
        lock (_gate)
        {
            _loadedLocation = location;
            _tracks = tracks;
        }

        Interlocked.Increment(ref _audioPlaybackGeneration);
    }

    private void OnEndFile(MpvNative.EndFile endFile)
    {
        string? failed;
        long ended = -1;
        lock (_gate)
        {
            failed = endFile.Reason == MpvNative.EndFileError ? _loadedLocation ?? _requestedLocation : null;
            _loadedLocation = null;
            _tracks = [];
            _seekPending = false;
            if (_pendingStarts > 0)
            {
                // The end of the file that a new load replaces: the new one is opening.
                return;
            }

            if (endFile.Reason == MpvNative.EndFileEof)
            {
                _phase = FilePhase.Ended;
                if (_length > 0)
                {
                    _time = _length;
                }

                ended = _length;
            }
            else
            {
                _phase = FilePhase.Stopped;
                _time = _length = _bufferedTime = -1;
            }
        }

        if (failed is not null)
        {
            EncounteredError?.Invoke(this, new MpvException(endFile.Error, "open " + failed));
        }
        else if (endFile.Reason == MpvNative.EndFileEof)
        {
            EndReached?.Invoke(this, ended);
        }
    }

    private void OnPlaybackRestart()
    {
        long? position = MpvNative.mpv_get_property_double(_handle, "time-pos", MpvNative.FormatDouble, out var seconds) >= 0
            ? (long)Math.Round(seconds * 1000)
            : null;
        bool started = false;
        lock (_gate)
        {
            // The first restart after a load is where playback really begins.
            if (_phase == FilePhase.Opening && _pendingStarts == 0 && _loadedLocation is not null)
            {
                _phase = FilePhase.Loaded;
                started = true;
            }

            _seekPending = false;
            if (position is { } milliseconds)
            {
                _time = milliseconds;
            }

            _latestSeekRestart = new SeekRestart(++_seekSequence, _loadedLocation, position);
        }

        if (started)
        {
            PlaybackRestarted?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnPropertyChange(ulong id, MpvNative.EventProperty property)
    {
        if (id == TrackListId)
        {
            var tracks = ReadTracks();
            lock (_gate)
            {
                _tracks = tracks;
            }

            return;
        }

        if (id == AudioDeviceListId)
        {
            // mpv reports every observed property once at the start; only later changes count.
            if (_audioDeviceListSeen)
            {
                AudioDevicesChanged?.Invoke(this, EventArgs.Empty);
            }

            _audioDeviceListSeen = true;
            return;
        }

        // A value that becomes unavailable is kept: after the end the last time and length stay
        // on screen, and a new file resets them when it starts.
        if (property.Format == MpvNative.FormatNone || property.Data == IntPtr.Zero)
        {
            return;
        }

        lock (_gate)
        {
            switch (id)
            {
                case TimePosId when !_seekPending:
                    _time = ToMilliseconds(property.Data);
                    break;
                case DurationId:
                    _length = ToMilliseconds(property.Data);
                    break;
                case CacheTimeId:
                    _bufferedTime = ToMilliseconds(property.Data);
                    break;
                case PauseId:
                    _paused = Marshal.ReadInt32(property.Data) != 0;
                    break;
                case PausedForCacheId:
                    _pausedForCache = Marshal.ReadInt32(property.Data) != 0;
                    break;
            }
        }
    }

    private static long ToMilliseconds(IntPtr seconds)
        => (long)Math.Round(BitConverter.Int64BitsToDouble(Marshal.ReadInt64(seconds)) * 1000);

    private TrackInfo[] ReadTracks()
    {
        if (MpvNative.mpv_get_property_int64(Handle, "track-list/count", MpvNative.FormatInt64, out var count) < 0)
        {
            return [];
        }

        var tracks = new List<TrackInfo>();
        for (var index = 0; index < count; index++)
        {
            var prefix = $"track-list/{index}/";
            if (MpvNative.mpv_get_property_int64(Handle, prefix + "id", MpvNative.FormatInt64, out var id) < 0)
            {
                continue;
            }

            var title = GetString(prefix + "title");
            var language = GetString(prefix + "lang");
            var name = (title, language) switch
            {
                ({ Length: > 0 }, { Length: > 0 }) => $"{title} [{language}]",
                ({ Length: > 0 }, _) => title,
                (_, { Length: > 0 }) => language,
                _ => string.Empty
            };
            tracks.Add(new TrackInfo(GetString(prefix + "type") ?? string.Empty, (int)id, name, GetString(prefix + "external-filename")));
        }

        return tracks.ToArray();
    }

    private int CountTracks(string type)
    {
        lock (_gate)
        {
            return _tracks.Count(track => track.Type == type);
        }
    }

    private TrackDescription[] Describe(string type)
    {
        lock (_gate)
        {
            return _tracks.Where(track => track.Type == type)
                .Select(track => new TrackDescription(track.Id, track.Name))
                .Prepend(new TrackDescription(-1, "Désactiver"))
                .ToArray();
        }
    }

    /// <summary>The outputs mpv can play to, "auto" first as mpv lists it.</summary>
    public AudioDeviceDescription[] AudioDeviceDescriptions()
    {
        var list = GetString("audio-device-list");
        if (string.IsNullOrEmpty(list))
        {
            return [];
        }

        using var document = JsonDocument.Parse(list);
        return document.RootElement.EnumerateArray()
            .Select(device => new AudioDeviceDescription(
                device.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                device.TryGetProperty("description", out var description) ? description.GetString() ?? string.Empty : string.Empty))
            .Where(device => device.Name.Length > 0)
            .ToArray();
    }

    private IEnumerable<string> ReadAudioDeviceNames()
    {
        var list = GetString("audio-device-list");
        if (string.IsNullOrEmpty(list))
        {
            return [];
        }

        using var document = JsonDocument.Parse(list);
        return document.RootElement.EnumerateArray()
            .Select(device => device.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty)
            .ToArray();
    }

    private static int ParseTrackId(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : -1;

    private int Command(params string[] args)
    {
        var pointers = new IntPtr[args.Length + 1];
        try
        {
            for (var index = 0; index < args.Length; index++)
            {
                pointers[index] = Marshal.StringToCoTaskMemUTF8(args[index]);
            }

            return MpvNative.mpv_command(Handle, pointers);
        }
        finally
        {
            foreach (var pointer in pointers)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }
    }

    private string? GetString(string name)
        => MpvNative.mpv_get_property_pointer(Handle, name, MpvNative.FormatString, out var value) >= 0 ? TakeString(value) : null;

    private static string TakeString(IntPtr value)
    {
        try
        {
            return Marshal.PtrToStringUTF8(value) ?? string.Empty;
        }
        finally
        {
            MpvNative.mpv_free(value);
        }
    }

    private bool SetString(string name, string value) => MpvNative.mpv_set_property_string(Handle, name, value) >= 0;

    private bool SetDouble(string name, double value)
        => MpvNative.mpv_set_property_double(Handle, name, MpvNative.FormatDouble, ref value) >= 0;

    private void SetOption(string name, string value)
        => Check(MpvNative.mpv_set_option_string(_handle, name, value), "option " + name);

    private static void Check(int result, string operation)
    {
        if (result < 0)
        {
            throw new MpvException(result, operation);
        }
    }

    private enum FilePhase
    {
        Stopped,
        Opening,
        Loaded,
        Ended
    }

    private sealed record TrackInfo(string Type, int Id, string Name, string? ExternalFile);

    private sealed class Scope(Action? release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
