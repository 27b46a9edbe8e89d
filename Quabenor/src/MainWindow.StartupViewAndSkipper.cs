using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// True only while the startup screen is still a child of StartupRoot. It turns false once
    /// FinishStartupAsync or ShowStartupRecovery removes it.
    /// </summary>
    internal bool HasStartupPresentation =>
        _startupScreen is not null && ReferenceEquals(_startupScreen.Parent, StartupRoot);

    internal void PrepareStartupAnimation(StartupVisualPalette palette)
    {
        // Only one startup screen per window. A second call throws instead of stacking another
        // layer.
        if (_startupScreen is not null)
            throw new InvalidOperationException("Introduction déjà préparée.");
        _startupScreen = new StartupScreen(palette) { DataContext = ApplicationStartup };
        // Spans both rows so it covers the chrome row and the shell row. StartupBarrierLayer keeps
        // it above AppShell, which is inserted later at child index 0.
        Grid.SetRowSpan(_startupScreen, 2);
        Panel.SetZIndex(_startupScreen, StartupBarrierLayer);
        StartupRoot.Children.Add(_startupScreen);
        ApplicationStartup.Diagnostic("STARTUP_PRESENTATION_CREATED",
            "owner=MainWindow layer=StartupScreen instances=1");
    }

    internal async Task ShowStartupAsync()
    {
        ApplicationStartup.Cancellation.ThrowIfCancellationRequested();
        MainWindowReady = true;
        ApplicationStartup.Diagnostic("STARTUP_FIRST_SHOW",
            $"hwnd={_windowHandle} state={WindowState} close_connected=true");
        Show();
        // The logo is allowed only after the first content frame and the home geometry are ready.
        // Cancelling startup throws here and leaves the logo unshown.
        await _firstContentFrame.Task.WaitAsync(ApplicationStartup.Cancellation);
        await WaitForStartupHomeGeometryAsync(false, false, ApplicationStartup.Cancellation);
        // Assumes PrepareStartupAnimation ran first.
        _startupScreen!.AllowInitialLogoPresentation();
        _startupScreen.Focus();
    }

    internal void InitializeStartupView(
        SafeModeService safeMode,
        PlayerSession session,
        NavigationService navigation)
    {
        // Must run on the window's dispatcher thread, because it builds the visual tree.
        VerifyAccess();
        ApplicationStartup.Cancellation.ThrowIfCancellationRequested();
        _safeMode = safeMode;
        _navigationService = navigation;
        _sessionStore = new SessionStore();
        _libraryHomeSnapshotStore = new LibraryHomeSnapshotStore();
        _themeSettings = (session.Theme ?? new ThemeSettings()).ValidatedCopy();
        _statisticsViewSettings = (session.StatisticsView ?? new StatisticsViewSettings()).ValidatedCopy();
        _textDisclosureSettings = session.TextDisclosure ?? new TextDisclosureSettings();
        _mediaRepository = MediaRepository.Shared;
        _backgroundTaskScheduler = BackgroundTaskScheduler.Shared;
        _playlistService = new PlaylistService(_mediaRepository);
        _smartPlaylistService = new SmartPlaylistService(_mediaRepository, _backgroundTaskScheduler);
        _watchStateService = new WatchStateService(_mediaRepository);
        _mediaIdentityService = MediaIdentityService.Shared;
        _tmdbMetadataService = new TmdbMetadataService(null, null, _mediaRepository);
        DataContext = this;
        var stopwatch = Stopwatch.StartNew();
        // While this flag is set, the XAML's content must land in _deferredWindowContent. The
        // check below throws if it did not end up there as AppShell with Content still
        // ChromeClientArea.
        _loadingApplicationView = true;
        try
        {
            InitializeComponent();
        }
        finally
        {
            _loadingApplicationView = false;
            // Runs even if InitializeComponent throws, so the window keeps its chrome content.
            SetCurrentValue(ContentProperty, ChromeClientArea);
        }
        if (!ReferenceEquals(_deferredWindowContent, AppShell) || !ReferenceEquals(Content, ChromeClientArea))
            throw new InvalidOperationException("Le contenu différé n’a pas été attaché au shell unique.");
        _deferredWindowContent = null;
        Grid.SetRow(AppShell, 1);
        KeyboardNavigation.SetTabNavigation(AppShell, KeyboardNavigationMode.None);
        KeyboardNavigation.SetControlTabNavigation(AppShell, KeyboardNavigationMode.None);
        KeyboardNavigation.SetDirectionalNavigation(AppShell, KeyboardNavigationMode.None);
        // Until _applicationStartupReady is set, any focus the shell tries to take is refused and
        // returned to the startup screen. This stops keyboard input reaching the application
        // underneath.
        AppShell.PreviewGotKeyboardFocus += (_, args) =>
        {
            if (_applicationStartupReady)
                return;
            args.Handled = true;
            _startupScreen?.Focus();
        };
        // Index 0 places the shell beneath the startup screen in child order.
        StartupRoot.Children.Insert(0, AppShell);
        ApplicationStartup.Diagnostic("STARTUP_APPLICATION_XAML_READY",
            $"duration_ms={stopwatch.ElapsedMilliseconds} hwnd={_windowHandle} root_preserved=true chrome_preserved=true");
    }

    internal void UpdateStartupPalette(StartupVisualPalette palette)
    {
        _startupScreen?.UpdatePalette(palette);
        Icon = palette.Icon;
    }

    internal async Task FinishStartupAsync(Func<Task> prepareReveal)
    {
        var screen = _startupScreen
            ?? throw new InvalidOperationException("Introduction intégrée indisponible.");
        await screen.FinishAsync(prepareReveal);
        // A cancellation after the fade throws here, before input is committed or the screen is
        // removed.
        ApplicationStartup.Cancellation.ThrowIfCancellationRequested();
        CommitStartupHomeInput();
        StartupRoot.Children.Remove(screen);
        _startupScreen = null;
        // The focused element was the startup screen that was just removed.
        Keyboard.ClearFocus();
        ApplicationStartup.Diagnostic("STARTUP_SPLASH_REMOVED",
            $"hwnd={_windowHandle} same_window=true input_enabled=true");
    }

    /// <summary>
    /// Repeated calls replace the previous recovery view. The shell and the startup screen are
    /// detached, and the recovery view takes row 1 below the chrome.
    /// </summary>
    internal void ShowStartupRecovery(UIElement content)
    {
        if (_startupRecoveryContent is not null)
            StartupRoot.Children.Remove(_startupRecoveryContent);
        if (AppShell is not null)
        {
            StartupRoot.Children.Remove(AppShell);
            AppShell = null!;
        }
        if (_startupScreen is not null)
            StartupRoot.Children.Remove(_startupScreen);
        _startupScreen = null;
        Grid.SetRow(content, 1);
        StartupRoot.Children.Add(content);
        _startupRecoveryContent = content;
        ApplicationStartup.Diagnostic("STARTUP_RECOVERY_IN_SHELL", $"hwnd={_windowHandle} same_window=true");
    }

    private sealed record SkipperBinding(MpvMedia Media, SkipperFile File, long Length);

    private static SkipperFile CreateSkipperFile(
        string path,
        PlaybackMediaContext? context,
        string? series)
    {
        // The library media id is used when present, otherwise the path. The prefixes keep the two
        // kinds of key apart.
        var identity = !string.IsNullOrWhiteSpace(context?.MediaId)
            ? "media:" + context.MediaId
            : "path:" + path;
        // The season key exists only for episodes with a series key and a season of 0 or more; for
        // example, series "x" and season 2 give "x\nseason:2". Invariant formatting keeps the
        // number culture-independent. A null season disables learning and next-episode prefetch.
        return new SkipperFile(identity, path,
            series is not null && context is { IsEpisode: true, SeasonNumber: >= 0 }
                ? series + FormattableString.Invariant($"\nseason:{context.SeasonNumber}")
                : null);
    }

    private SkipperBinding? CurrentSkipperBinding()
    {
        var media = _currentMedia;
        // A binding needs the player to hold the current media, a length of at least 500 ms, and
        // at least one video track.
        if (_isClosing || _safeMode.IsSafeMode || media is null
            || GetPlayingFileLocation() is not { } path
            || !MediaLocationsMatch(media.Location, _mediaPlayer.LoadedLocation)
            || _mediaPlayer.Length < 500 || _mediaPlayer.VideoTrackCount <= 0)
            return null;
        // The playback context is trusted only when it describes the playing file. Otherwise no
        // series is passed, so the file gets no season.
        var context = _currentPlaybackContext is { } playback && MediaLocationsMatch(playback.FilePath, path)
            ? playback
            : null;
        return new(media, CreateSkipperFile(path, context,
            context is not null ? _playbackChapterSkipSeries : null),
            _mediaPlayer.Length);
    }

    /// <summary>
    /// Compared by reference, so a reloaded media object makes older bindings stale.
    /// </summary>
    private bool IsCurrentSkipperBinding(SkipperBinding binding) =>
        !_isClosing && ReferenceEquals(binding.Media, _currentMedia)
            && MediaLocationsMatch(binding.Media.Location, _mediaPlayer.LoadedLocation);

    private void ResetSkipperPlayback()
    {
        // Bumping the revision makes any running LoadSkipperAsync discard its results after its
        // next await.
        _skipperRevision++;
        CancelSkipperScan();
        _skipperBinding = null;
        _skipperData = null;
        _skipperDraftStart = null;
        _skipperBusy = false;
        _skipperChapterCount = -1;
        // A zero deadline lets the next EnsureSkipperPlayback try a binding at once.
        _skipperNextLoadCheck = 0;
    }

    private void CancelSkipperScan()
    {
        if (_skipperScanCancellation is not { } cancellation)
            return;
        // The field is cleared before Cancel so it never refers to a disposed source.
        _skipperScanCancellation = null;
        cancellation.Cancel();
        cancellation.Dispose();
    }

    private void EnsureSkipperPlayback(bool force = false)
    {
        if (_skipperBinding is not null || _currentMedia is null)
            return;
        var now = Environment.TickCount64;
        if (!force && now < _skipperNextLoadCheck)
            return;
        // Binding attempts are throttled to one per 350 ms unless forced.
        _skipperNextLoadCheck = now + 350;
        if (CurrentSkipperBinding() is { } binding)
            _ = LoadSkipperAsync(binding);
    }

    private async Task LoadSkipperAsync(SkipperBinding binding)
    {
        // Set before the first await, so a concurrent EnsureSkipperPlayback sees a binding and
        // starts no second load.
        _skipperBinding = binding;
        var revision = ++_skipperRevision;
        CancelSkipperScan();
        _skipperScanCancellation = new CancellationTokenSource();
        var cancellation = _skipperScanCancellation.Token;
        try
        {
            var data = await _backgroundTaskScheduler.Schedule("player.skipper.load",
                BackgroundWorkPriority.PlaybackCritical, BackgroundResource.Disk,
                _ =>
                {
                    // A null stamp yields null data, and no learning or matching follows.
                    var stamp = binding.File.ReadStamp();
                    return stamp is null ? null : _skipperCatalog.Read(binding.File, stamp);
                }, token: cancellation);
            // Every await is followed by this check. A newer load or a media change drops the
            // result.
            if (revision != _skipperRevision || !IsCurrentSkipperBinding(binding))
                return;
            ApplySkipperData(data);
            if (_chapterSkip.DetectByAudio is true && data is not null)
            {
                // Learning runs only when the file has neither a learned reference nor a manual
                // range.
                if (data.Reference is null && data.Manual is null)
                {
                    var learned = await LearnSkipperSeasonAsync(binding, SkipperSearchMinutes, cancellation);
                    if (revision != _skipperRevision || !IsCurrentSkipperBinding(binding))
                        return;
                    if (learned is not null)
                    {
                        data = learned;
                        ApplySkipperData(data);
                    }
                }
                // A manual range always wins, so no audio match is computed next to one.
                if (data.Reference is { } reference && data.Manual is null
                    && !HasUsableSkipperMatch(data.Match, SkipperSearchMinutes))
                {
                    var match = await ScheduleSkipperMatch(binding.File, reference, binding.Length,
                        SkipperSearchMinutes, BackgroundWorkPriority.PlaybackCritical, cancellation);
                    if (revision != _skipperRevision || !IsCurrentSkipperBinding(binding))
                        return;
                    ApplySkipperData(data with { Match = match });
                }
                if (data.Reference is { } playReference)
                    PrefetchNextSkipperEpisode(binding, playReference, SkipperSearchMinutes, cancellation);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (IsSkipperIoError(exception))
        {
            TraceSkipperFailure("load", exception);
        }
    }

    private void ApplySkipperData(SkipperData? data)
    {
        _skipperData = data;
        InvalidateChapterSkipPlan();
    }
    /// <summary>
    /// An ignored match is final. A match from the same search window is reused. A match from
    /// another window is still reused if it starts inside this one; for example, 5 minutes gives
    /// 300,000 ms, so a match starting at 90,000 ms qualifies. A null range from another window is
    /// recomputed.
    /// </summary>
    private static bool HasUsableSkipperMatch(SkipperMatch? match, int minutes) =>
        match is not null && (match.Ignored || match.SearchMinutes == minutes
            || match.Range is { } range && range.Start <= minutes * 60_000L);

    private Task<SkipperMatch?> ScheduleSkipperMatch(
        SkipperFile file,
        SkipperReference reference,
        long length,
        int minutes,
        BackgroundWorkPriority priority,
        CancellationToken cancellation) =>
        _backgroundTaskScheduler.ScheduleAsync("player.skipper.match", priority,
            BackgroundResource.Cpu, async token =>
            {
                var stamp = file.ReadStamp();
                if (stamp is null)
                    return null;
                // The catalog is re-read inside the job because another job may have written a
                // match, a manual range or a new reference since scheduling.
                var current = _skipperCatalog.Read(file, stamp);
                if (current.Reference?.Id != reference.Id || current.Manual is not null)
                    return null;
                if (HasUsableSkipperMatch(current.Match, minutes))
                    return current.Match;
                var openingLimit = minutes * 60_000L;
                // Decodes the opening window plus the reference length plus 4 s, capped at the
                // media length. For example, 5 minutes and a reference of 60,000–150,000 give
                // 300,000 + 90,000 + 4,000 = 394,000 ms.
                var decodeLength = Math.Min(length,
                    openingLimit + reference.Range.End - reference.Range.Start + 4_000);
                SkipperRange? range;
                if (reference.Chromaprint)
                {
                    var source = await SkipperAudio.TryReadChromaprintAsync(
                        file.Path, decodeLength, token).ConfigureAwait(false);
                    if (source is null)
                        return null;
                    range = SkipperAudio.MatchChromaprint(reference, source, length, token, openingLimit);
                }
                else
                {
                    var source = await SkipperAudio.DecodeAsync(file.Path, 0, decodeLength, token)
                        .ConfigureAwait(false);
                    range = SkipperAudio.Match(reference, source, length, token, openingLimit);
                }
                // If the file changed while decoding, the result is not saved.
                if (file.ReadStamp() != stamp)
                    return null;
                var match = new SkipperMatch(reference.Id, stamp, range, minutes);
                _skipperCatalog.SaveMatch(file, match);
                UiPerformanceTrace.Event("SKIPPER_AUDIO_MATCH",
                    $"method={(reference.Chromaprint ? "chromaprint" : "spectral")} found={range is not null} start_ms={range?.Start} end_ms={range?.End}");
                // Returns what the catalog holds after saving, not the match built above.
                return _skipperCatalog.Read(file, stamp).Match;
            }, file.Key + "\n" + reference.Id + "\n" + minutes, cancellation);

    private void PrefetchNextSkipperEpisode(
        SkipperBinding binding,
        SkipperReference reference,
        int minutes,
        CancellationToken cancellation)
    {
        // Prefetch is skipped when the next episode cannot be predicted: stop-after-current,
        // repeat, or shuffle.
        if (_currentIndex < 0 || binding.File.Season is null || StopAfterCurrentEpisode
            || RepeatCurrentMediaActive || _shufflePlayback && CanShuffleCurrentQueue)
            return;
        var next = HasSeriesAutomaticPlaybackPolicy
            ? NextAllowedSeriesQueueIndex()
            : _currentIndex + 1;
        if (next < 0 || next >= Playlist.Count)
            return;
        var item = Playlist[next];
        if (item.IsNetwork || !CanAutomaticallyAdvanceTo(item.Location)
            || !MpvPlayer.TryGetLocalFilePath(item.Location, out var path))
            return;
        var context = item.PlaybackContext;
        if (context is not { IsEpisode: true })
            return;
        var next2 = CreateSkipperFile(path, context, ResolvePlaybackChapterSkipSeries(context));
        // The next item must share the season key and be a different file.
        if (!string.Equals(next2.Season, binding.File.Season, StringComparison.OrdinalIgnoreCase)
            || MediaLocationsMatch(next2.Path, binding.File.Path))
            return;
        // An unknown duration becomes long.MaxValue, so the decode length is bounded by the window
        // and the reference only.
        var futureLength = item.DurationMilliseconds > 0 ? item.DurationMilliseconds : long.MaxValue;
        _ = PrefetchSkipperFileAsync();
        async Task PrefetchSkipperFileAsync()
        {
            try
            {
                var stamp = next2.ReadStamp();
                if (stamp is null)
                    return;
                var current = _skipperCatalog.Read(next2, stamp);
                if (current.Manual is not null || current.Match?.Range is { } existingRange
                    && existingRange.Start <= minutes * 60_000L)
                    return;
                var openingLimit = minutes * 60_000L;
                var decodeLength = Math.Min(futureLength,
                    openingLimit + reference.Range.End - reference.Range.Start + 4_000);
                SkipperRange? range;
                if (reference.Chromaprint)
                {
                    var source = await SkipperAudio.TryReadChromaprintAsync(
                        next2.Path, decodeLength, cancellation).ConfigureAwait(false);
                    if (source is null)
                        return;
                    range = SkipperAudio.MatchChromaprint(reference, source, futureLength,
                        cancellation, openingLimit);
                }
                else
                {
                    var source = await SkipperAudio.DecodeAsync(next2.Path, 0, decodeLength, cancellation)
                        .ConfigureAwait(false);
                    range = SkipperAudio.Match(reference, source, futureLength, cancellation, openingLimit);
                }
                // The match is saved only if the file is unchanged since its stamp was read.
                if (next2.ReadStamp() == stamp)
                    _skipperCatalog.SaveMatch(next2, new SkipperMatch(
                        reference.Id, stamp, range, minutes));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) when (IsSkipperIoError(exception))
            {
                TraceSkipperFailure("next-episode", exception);
            }
        }
    }

    private async Task<SkipperData?> LearnSkipperSeasonAsync(
        SkipperBinding binding,
        int minutes,
        CancellationToken cancellation)
    {
        // Learning needs a season key, positive season and episode numbers, and at least 2 minutes
        // of media.
        if (binding.File.Season is not { } season || _currentPlaybackContext is not
            { SeasonNumber: > 0, EpisodeNumber: > 0 } current
            || binding.Length < 120_000)
            return null;
        var paths = new Dictionary<int, string>();
        // Scans up to 25 playlist items, starting at most 10 items before
        // the current one.
        foreach (var item in Playlist.Skip(Math.Max(0, _currentIndex - 10)).Take(25))
        {
            if (item.IsNetwork || item.PlaybackContext is not { IsEpisode: true, EpisodeNumber: > 0 } context
                || context.EpisodeNumber == current.EpisodeNumber
                || context.SeasonNumber != current.SeasonNumber
                || MediaLocationsMatch(item.Location, binding.File.Path)
                || !MpvPlayer.TryGetLocalFilePath(item.Location, out var path)
                || !string.Equals(CreateSkipperFile(path, context, ResolvePlaybackChapterSkipSeries(context)).Season,
                    season, StringComparison.OrdinalIgnoreCase))
                continue;
            // TryAdd keeps the first path seen for each episode number. Playlist items therefore
            // take precedence over library entries.
            paths.TryAdd(context.EpisodeNumber.Value, path);
        }
        // Library entries are consulted only when the playlist gave fewer than two neighbours.
        if (paths.Count < 2 && FindOwningMediaLibrary(binding.File.Path, null) is { } data)
        {
            var seriesId = current.SeriesId.GetValueOrDefault();
            foreach (var entry in GetLocalSeriesEntries(seriesId, binding.File.Path, data))
            {
                var episode = entry.Metadata.EpisodeNumber ?? entry.EpisodeNumber;
                var entrySeason = entry.Metadata.SeasonNumber ?? entry.SeasonNumber;
                if (entrySeason != current.SeasonNumber || episode <= 0 || episode == current.EpisodeNumber
                    || MediaLocationsMatch(entry.Path, binding.File.Path)
                    || !string.Equals(ChapterSkipSeriesKey(entry.Path, entry.Metadata, data),
                        _playbackChapterSkipSeries, StringComparison.OrdinalIgnoreCase))
                    continue;
                paths.TryAdd(episode, entry.Path);
            }
        }
        // Picks the two episodes nearest by number. For episode 5 with candidates 3, 4, 6 and 9,
        // it picks 4 and 6. Ties keep insertion order because OrderBy is stable. The long cast
        // keeps the subtraction from overflowing.
        var selected = paths
            .OrderBy(pair => Math.Abs((long)pair.Key - current.EpisodeNumber!.Value))
            .Select(pair => pair.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray();
        if (selected.Length < 2)
            return null;
        // The window plus all three paths in sorted order, so the same trio counts once in any
        // order.
        var sampleKey = minutes + "\n" + string.Join("\n", selected.Append(binding.File.Path)
            .Order(StringComparer.OrdinalIgnoreCase));
        if (_skipperTriedSamples.Contains(sampleKey))
            return null;
        var learned = await _backgroundTaskScheduler.ScheduleAsync("player.skipper.learn",
            BackgroundWorkPriority.PlaybackCritical, BackgroundResource.Cpu,
            async token =>
            {
                var first = new SkipperFile("", selected[0]);
                var second = new SkipperFile("", selected[1]);
                var mark = binding.File.ReadStamp();
                var firstMark = first.ReadStamp();
                var secondMark = second.ReadStamp();
                // All three stamps must exist and differ. Equal stamps are treated as the same
                // file.
                if (mark is null || firstMark is null || secondMark is null
                    || mark == firstMark || mark == secondMark || firstMark == secondMark)
                    return null;
                var existing = _skipperCatalog.Read(binding.File, mark);
                if (existing.Reference is not null || existing.Manual is not null)
                    return existing;
                var window = minutes * 60_000L;
                // The neighbours are decoded for the window plus 180 s plus 4 s; for example, 5
                // minutes gives 484,000 ms. The current episode is capped at its own length.
                var decodeLength = window + 180_000 + 4_000;
                var currentLength = Math.Min(binding.Length, decodeLength);
                var music = await SkipperAudio.TryReadChromaprintAsync(binding.File.Path, currentLength, token)
                    .ConfigureAwait(false);
                uint[]? firstMusic = null;
                uint[]? secondMusic = null;
                // Each fingerprint is read only if the previous one succeeded. If any is missing,
                // all three are decoded for spectral discovery instead.
                if (music is not null)
                    firstMusic = await SkipperAudio.TryReadChromaprintAsync(first.Path, decodeLength, token)
                        .ConfigureAwait(false);
                if (firstMusic is not null)
                    secondMusic = await SkipperAudio.TryReadChromaprintAsync(second.Path, decodeLength, token)
                        .ConfigureAwait(false);
                SkipperAudio.LearnedIntro? discovery;
                if (music is not null && firstMusic is not null && secondMusic is not null)
                {
                    discovery = SkipperAudio.DiscoverChromaprint(music, firstMusic, secondMusic,
                        window, binding.Length, token);
                    UiPerformanceTrace.Event("SKIPPER_AUDIO_LEARN",
                        $"method=chromaprint found={discovery is not null} start_ms={discovery?.Range.Start} end_ms={discovery?.Range.End}");
                }
                else
                {
                    var audio = await SkipperAudio.DecodeAsync(binding.File.Path, 0,
                        currentLength, token).ConfigureAwait(false);
                    var firstAudio = await SkipperAudio.DecodeAsync(first.Path, 0, decodeLength, token)
                        .ConfigureAwait(false);
                    var secondAudio = await SkipperAudio.DecodeAsync(second.Path, 0, decodeLength, token)
                        .ConfigureAwait(false);
                    discovery = SkipperAudio.Discover(audio, firstAudio, secondAudio, window, binding.Length, token);
                    UiPerformanceTrace.Event("SKIPPER_AUDIO_LEARN",
                        $"method=spectral found={discovery is not null} start_ms={discovery?.Range.Start} end_ms={discovery?.Range.End}");
                }
                // The discovery is dropped if any of the three files changed while it was being
                // computed.
                if (discovery is null || binding.File.ReadStamp() != mark
                    || first.ReadStamp() != firstMark || second.ReadStamp() != secondMark)
                    return null;
                token.ThrowIfCancellationRequested();
                var learnedReference = _skipperCatalog.TryLearnReference(binding.File, mark, discovery);
                if (learnedReference is not null)
                    _skipperCatalog.SaveMatch(binding.File, new SkipperMatch(
                        learnedReference.Id, mark, discovery.Range, minutes));
                return _skipperCatalog.Read(binding.File, mark);
            }, token: cancellation);
        // The set is cleared once it holds 128 keys. A key is recorded only after the job
        // completes, so a cancelled attempt throws before this line and can be retried.
        if (_skipperTriedSamples.Count >= 128)
            _skipperTriedSamples.Clear();
        _skipperTriedSamples.Add(sampleKey);
        return learned;
    }

    private SkipperRange? GetSkipperIntro(long length)
    {
        // While a manual start is being drafted, no intro range is offered.
        if (_skipperDraftStart is not null || _skipperBinding is not { } binding
            || !ReferenceEquals(binding.Media, _currentMedia))
            return null;
        // A manual range applies even with audio detection off. An audio match applies only with
        // detection on and a start no later than MaximumCreditsSkipMs, and either kind must be
        // valid for the length.
        var range = _skipperData?.Manual?.Range
            ?? (_chapterSkip.DetectByAudio is true ? _skipperData?.Match?.Range is { } match
                && match.Start <= MaximumCreditsSkipMs ? match : null : null);
        return range?.IsValid(length) is true ? range : null;
    }

    private bool TryGetSkipperPosition(SkipperBinding binding, out long position)
    {
        // The position is written even when the method returns false. It is usable only in [0,
        // length) and when no seek is pending or in flight.
        position = _mediaPlayer.Time;
        return IsCurrentSkipperBinding(binding) && position >= 0
            && position < _mediaPlayer.Length && !_isSeeking && _pendingSeekTarget is null
            && _inFlightSeek is null;
    }
}
