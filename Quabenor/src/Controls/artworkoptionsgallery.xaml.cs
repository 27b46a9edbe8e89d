/*
 * A horizontal gallery of artwork choices that loads thumbnail previews only for cards in or just
 * past the visible range. A refresh queued on the dispatcher works out which cards are visible and
 * which are wanted (the visible run plus as many again), cancels work for cards that left that
 * window, and starts a cache check for each wanted card. Cards that miss the cache wait for one of
 * two download slots. Each card holds its current Request, and every async step drops its result
 * unless that request is still current. Nothing loads until Configure has supplied a service.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer.Controls;

public partial class ArtworkOptionsGallery : UserControl
{
    /// <summary>
    /// Per-card view model. The gallery writes the plain fields directly, so a caller that changes
    /// Failed must call Notify for the bound properties to update.
    /// </summary>
    private sealed class Choice : System.ComponentModel.INotifyPropertyChanged
    {
        public Choice(TmdbArtworkOption option, int index)
        {
            Option = option;
            Index = index;
        }
        public TmdbArtworkOption Option { get; }
        public int Index { get; }
        /// <summary>
        /// Backdrops get wide cards (250x150) and other artwork gets tall ones (174x250); each
        /// preview is a little smaller than its card.
        /// </summary>
        public double CardWidth => Option.IsBackdrop ? 250 : 174;
        public double CardHeight => Option.IsBackdrop ? 150 : 250;
        public double PreviewWidth => Option.IsBackdrop ? 238 : 160;
        public double PreviewHeight => Option.IsBackdrop ? 138 : 238;
        public ImageSource? Image { get; private set; }
        public string Placeholder => Image is not null ? "" :
            LocalizationService.Get(Failed ? "Image indisponible — réessayer" : "Chargement de l’image…");
        /// <summary>
        /// Cards are numbered from one, so the card at Index 0 reads as image 1.
        /// </summary>
        public string Label => LocalizationService.Format(Failed
            ? "Réessayer l’image TMDB {0}"
            : "Utiliser l’image TMDB {0}", Index + 1);
        /// <summary>
        /// A loaded card can be chosen and a failed card can be retried; a card still loading
        /// ignores activation.
        /// </summary>
        public bool CanActivate => Image is not null || Failed;
        public bool Failed;
        /// <summary>
        /// Release never clears this flag, so status counts include cards that loaded once even
        /// after their image was dropped.
        /// </summary>
        public bool Received;
        /// <summary>
        /// Set when the cache check misses; PumpDownloads picks up only cards that have this flag
        /// set.
        /// </summary>
        public bool WaitingDownload;
        /// <summary>
        /// The in-flight operation for this card. Completions compare against it by reference to
        /// detect that they are stale.
        /// </summary>
        public Request? Request;
        /// <summary>
        /// Pixel width of the current image. When a DPI change makes PixelWidth differ, the card is
        /// loaded again.
        /// </summary>
        public int DecodedWidth;
        public void SetImage(ImageSource? image)
        {
            Image = image;
            Notify();
        }
        public void Notify()
        {
            // All four properties derive from Image and Failed, so they are raised together.
            foreach (var name in new[] { "Image", "Placeholder", "Label", "CanActivate" })
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
    private sealed class Request
    {
        public Request(CancellationToken lifetime, bool download = false, bool prefetch = false)
        {
            // The linked source lets either the gallery lifetime or a per-card Cancel stop the
            // operation.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            IsDownload = download;
            // Marks a download started for a card outside the visible set, which may be cancelled
            // while visible cards still load.
            IsPrefetch = prefetch;
        }
        public CancellationTokenSource Cancellation { get; }
        public bool IsDownload { get; }
        public bool IsPrefetch { get; }
    }

    private ScrollViewer? _scroll, _outerScroll;
    private TmdbMetadataService? _service;
    private CancellationToken _lifetime;
    private int _tmdbId;
    private int? _season;
    private Choice[] _items = Array.Empty<Choice>();
    /// <summary>
    /// _wanted is the load window; _visible is the subset currently in the viewport, used for
    /// ordering and priority.
    /// </summary>
    private readonly HashSet<Choice> _wanted = new();
    private readonly HashSet<Choice> _visible = new();
    /// <summary>
    /// Number of running DownloadAsync calls; PumpDownloads keeps it at two or fewer.
    /// </summary>
    private int _downloads;
    private string _mediaType = "movie";
    /// <summary>
    /// Collapses many scroll, size and selection triggers into a single pending refresh.
    /// </summary>
    private bool _refreshQueued;
    private bool _paused;
    private readonly string _traceId = Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// _opened comes from Configure; _visibleStarted is stamped when the first viewport is
    /// computed, for timing events.
    /// </summary>
    private long _opened, _visibleStarted;
    private Choice[]? _firstViewport;
    private bool _firstImageReported, _firstViewportReported;
    private int _cacheHits, _networkLoads, _memoryHits;
    internal event Action<TmdbArtworkOption>? ChoiceRequested;
    internal event Action<string>? StatusChanged;

    public ArtworkOptionsGallery()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // On unload, all work stops and the outer handler is detached before the summary is
        // logged. The ratio guards against zero: 3 cache hits and 1 network load log 0.750.
        Unloaded += (_, _) =>
        {
            CancelAll();
            if (_outerScroll is not null)
                _outerScroll.ScrollChanged -= Outer_OnScrollChanged;
            int total = _cacheHits + _networkLoads;
            UiPerformanceTrace.Event("ARTWORK_GALLERY_SUMMARY", $"gallery={_traceId} cache_hits={_cacheHits} network_loads={_networkLoads} cache_ratio={(total == 0 ? 0 : (double)_cacheHits / total):F3} memory_hits={_memoryHits}");
        };
        SizeChanged += (_, _) => QueueRefresh();
        IsVisibleChanged += (_, _) => QueueRefresh();
    }
    internal void Configure(TmdbMetadataService service, int id, string type, int? season,
        CancellationToken lifetime, long opened)
    {
        _service = service;
        _tmdbId = id;
        _mediaType = type;
        _season = season;
        // Once this token is cancelled, refreshes are no longer queued and IsCurrent rejects every
        // completion.
        _lifetime = lifetime;
        _opened = opened;
    }
    internal void SetOptions(IEnumerable<TmdbArtworkOption> options)
    {
        // Outstanding work is cancelled before the items are replaced, so no old request can write
        // into the new set. The first-report tracking restarts as well.
        CancelAll();
        _items = options.Select((option, index) => new Choice(option, index)).ToArray();
        Choices.ItemsSource = _items;
        _firstViewport = null;
        _firstImageReported = _firstViewportReported = false;
        _visibleStarted = 0;
        UpdateStatus();
        QueueRefresh();
    }
    internal void RetryVisible()
    {
        // Clears failures on every wanted card, not only visible ones, so the next refresh starts
        // them again.
        foreach (var item in _wanted)
        {
            item.Failed = false;
            item.Notify();
        }
        QueueRefresh();
    }
    internal void PauseLoading(bool pause)
    {
        _paused = pause;
        if (pause)
            CancelAll();
        else
            QueueRefresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Applying the template first makes sure the inner ScrollViewer part exists before the
        // lookup.
        Choices.ApplyTemplate();
        _scroll = Choices.Template.FindName("PART_ScrollViewer", Choices) as ScrollViewer;
        _outerScroll = ParentScroll(this);
        if (_outerScroll is not null)
        {
            // Removing the handler before adding it keeps repeated Loaded events from attaching it
            // twice.
            _outerScroll.ScrollChanged -= Outer_OnScrollChanged;
            _outerScroll.ScrollChanged += Outer_OnScrollChanged;
        }
        QueueRefresh();
    }

    private static ScrollViewer? ParentScroll(DependencyObject source)
    {
        for (var parent = VisualTreeHelper.GetParent(source); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is ScrollViewer scroll)
                return scroll;
        return null;
    }

    private void Outer_OnScrollChanged(object sender, ScrollChangedEventArgs e) => QueueRefresh();
    private void Choices_OnScrollChanged(object sender, ScrollChangedEventArgs e) => QueueRefresh();
    private void Choices_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Scrolling the selection into view changes the visible range, so a refresh follows.
        if (Choices.SelectedItem is { } selected)
            Choices.ScrollIntoView(selected);
        QueueRefresh();
    }
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        QueueRefresh();
    }

    private void Choices_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space) ||
            Keyboard.FocusedElement is not ListBoxItem { DataContext: Choice item } || !item.CanActivate)
            return;
        Activate(item);
        e.Handled = true;
    }

    private void Choices_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_outerScroll is null)
            return;
        // Wheel input goes to the outer scroller so page scrolling continues over the horizontal
        // list. Delta 120, a wheel notch up, lowers the offset by 120.
        _outerScroll.ScrollToVerticalOffset(_outerScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void QueueRefresh()
    {
        if (_refreshQueued || _lifetime.IsCancellationRequested)
            return;
        _refreshQueued = true;
        // Loaded priority runs after layout, so viewport width and offsets reflect the latest
        // size.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _refreshQueued = false;
            RefreshViewport();
        });
    }

    private bool IsInOuterViewport()
    {
        if (!IsLoaded || !IsVisible || ActualWidth <= 0 || ActualHeight <= 0) return false;
        if (_outerScroll is null) return true;
        // The control's bounds are mapped into the outer scroller's coordinates and tested against
        // its viewport. Without an outer scroller, a loaded and visible control counts as in view.
        var bounds = TransformToAncestor(_outerScroll).TransformBounds(new Rect(RenderSize));
        return bounds.IntersectsWith(new Rect(0, 0, _outerScroll.ViewportWidth, _outerScroll.ViewportHeight));
    }

    /// <summary>
    /// Example: a 160 px poster preview at a 1.5 DPI scale decodes at ceil(240) = 240 pixels.
    /// </summary>
    private int PixelWidth(Choice item) => (int)Math.Ceiling(item.PreviewWidth * VisualTreeHelper.GetDpi(this).DpiScaleX);
    private BackgroundWorkPriority Priority(Choice item) => _visible.Contains(item)
        ? BackgroundWorkPriority.Visible : BackgroundWorkPriority.ProbableNavigation;

    private void RefreshViewport()
    {
        // A paused, hidden or unconfigured gallery releases all wanted cards instead of holding
        // images.
        if (_paused || _lifetime.IsCancellationRequested || _service is null ||
            _scroll is null || !IsInOuterViewport())
        {
            CancelAll();
            return;
        }
        // Every card is treated as having the first card's width, plus 7 px of spacing.
        double itemWidth = (_items.FirstOrDefault()?.CardWidth ?? 174) + 7;
        double viewport = _scroll.ViewportWidth;
        // Before layout the viewport is zero; returning here leaves current work untouched.
        if (viewport <= 0) return;
        // Example: offset 400, viewport 600, width 181. first = floor(2.21) = 2 and last =
        // ceil(5.52) - 1 = 5, so cards 2 to 5 are visible.
        int first = Math.Max(0, (int)Math.Floor(_scroll.HorizontalOffset / itemWidth));
        int last = Math.Min(_items.Length - 1, (int)Math.Ceiling((_scroll.HorizontalOffset + viewport) / itemWidth) - 1);
        _visible.Clear();
        foreach (var item in _items.Skip(first).Take(Math.Max(0, last - first + 1)))
            _visible.Add(item);
        // The window holds twice the visible count starting at first, so in the example cards 2 to
        // 9 are wanted.
        var desired = _items.Skip(first).Take(Math.Max(0, last - first + 1) * 2).ToHashSet();
        // Cards that left the window lose their request and their image.
        foreach (var item in _wanted.Except(desired).ToArray())
            Cancel(item, releaseImage: true);
        _wanted.Clear();
        foreach (var item in desired) _wanted.Add(item);
        // While any visible card is still loading, prefetch downloads for off-screen cards are
        // stopped to free slots. Their images are kept, and the loop below restarts them with a
        // cache check.
        if (_visible.Any(item => item.Image is null && !item.Failed))
            foreach (var item in _wanted.Where(item =>
                         !_visible.Contains(item) && item.Request is { IsDownload: true, IsPrefetch: true }).ToArray())
                Cancel(item, false);
        if (_firstViewport is null && _visible.Count > 0)
        {
            _firstViewport = _visible.ToArray();
            _visibleStarted = Stopwatch.GetTimestamp();
        }
        // Visible cards go first, then by index. A check starts for any idle card that lacks an
        // image or was decoded at another width.
        foreach (var item in _wanted.OrderBy(item => _visible.Contains(item) ? 0 : 1).ThenBy(item => item.Index))
            if (item.Request is null && !item.Failed &&
                !item.WaitingDownload && (item.Image is null || item.DecodedWidth != PixelWidth(item)))
                _ = CheckCacheAsync(item);
        PumpDownloads();
        ReportVisible();
    }

    /// <summary>
    /// A cache miss only flags the card for download. The finally block clears the request if it is
    /// still this one and lets a download start.
    /// </summary>
    private async Task CheckCacheAsync(Choice item)
    {
        var request = new Request(_lifetime);
        item.Request = request;
        var ct = request.Cancellation.Token;
        try
        {
            var cached = await _service!.TryLoadCachedArtworkChoiceAsync(
                item.Option, _tmdbId, _mediaType, _season, PixelWidth(item), Priority(item), ct);
            if (!IsCurrent(item, request)) return;
            if (cached is null) { item.WaitingDownload = true; return; }
            await DecodeAsync(item, request, cached);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (IsCurrent(item, request)) Fail(item, error);
        }
        finally
        {
            if (item.Request == request) item.Request = null;
            request.Cancellation.Dispose();
            PumpDownloads();
        }
    }

    private bool IsCurrent(Choice item, Request request) =>
        !_lifetime.IsCancellationRequested && !request.Cancellation.IsCancellationRequested &&
        item.Request == request && _wanted.Contains(item);

    /// <summary>
    /// Off-screen cards download only after every visible card has an image or has failed.
    /// DownloadAsync sets Request and raises the count before its first await, so this loop cannot
    /// pick the same card twice and it ends at two.
    /// </summary>
    private void PumpDownloads()
    {
        if (_paused || _lifetime.IsCancellationRequested || !IsLoaded) return;
        while (_downloads < 2)
        {
            var next = _wanted
                .Where(item => item.WaitingDownload && item.Request is null && !item.Failed)
                .Where(item => _visible.Contains(item) ||
                    _visible.All(visible => visible.Image is not null || visible.Failed))
                .OrderBy(item => _visible.Contains(item) ? 0 : 1).ThenBy(item => item.Index)
                .FirstOrDefault();
            if (next is null) break;
            _ = DownloadAsync(next);
        }
    }

    private async Task DownloadAsync(Choice item)
    {
        // Whether the card counts as prefetch is fixed at start, from its visibility at that
        // moment.
        var request = new Request(_lifetime, download: true, prefetch: !_visible.Contains(item));
        item.Request = request;
        item.WaitingDownload = false;
        _downloads++;
        var ct = request.Cancellation.Token;
        try
        {
            var file = await _service!.LoadArtworkChoiceFileAsync(
                item.Option, _tmdbId, _mediaType, _season, PixelWidth(item), false, Priority(item), ct);
            if (IsCurrent(item, request)) await DecodeAsync(item, request, file);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (IsCurrent(item, request)) Fail(item, error);
        }
        finally
        {
            // The slot is released whatever the outcome, and the next waiting card is started.
            _downloads--;
            if (item.Request == request) item.Request = null;
            request.Cancellation.Dispose();
            PumpDownloads();
        }
    }

    private async Task DecodeAsync(Choice item, Request request, ArtworkChoiceFile file)
    {
        int width = PixelWidth(item);
        var started = Stopwatch.GetTimestamp();
        // The shared in-memory cache is tried first; a decode runs only on a miss.
        bool memoryHit = ArtworkCacheService.Shared.TryGet(file.Path, width, out var image);
        image ??= await ArtworkCacheService.Shared.LoadThumbnailAsync(
            file.Path, width, Priority(item), request.Cancellation.Token);
        if (!IsCurrent(item, request)) return;
        // A null decode becomes an exception, so the caller's catch marks the card failed.
        if (image is null) throw new IOException("Undecodable gallery thumbnail.");
        // Cache and network counters cover only results that were actually applied.
        if (file.CacheHit)
            _cacheHits++;
        else
            _networkLoads++;
        if (memoryHit)
            _memoryHits++;
        item.DecodedWidth = width;
        item.Received = true;
        item.SetImage(image);
        UiPerformanceTrace.Event("ARTWORK_GALLERY_IMAGE",
            $"gallery={_traceId} index={item.Index} cache={file.CacheHit} memory={memoryHit} " +
            $"lookup_ms={file.LookupMs:F1} download_ms={file.DownloadMs:F1} " +
            $"decode_ms={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F1} width={width}");
        UpdateStatus();
        ReportVisible();
    }

    private void Fail(Choice item, Exception error)
    {
        // Flagging the card stops further automatic attempts until RetryVisible or Activate clears
        // the flag.
        item.Failed = true;
        item.Notify();
        UpdateStatus();
        ReportVisible();
        UiPerformanceTrace.Event("ARTWORK_GALLERY_IMAGE_FAILED", $"gallery={_traceId} index={item.Index} cause={error.GetType().Name}");
    }

    private void ReportVisible()
    {
        // Each event fires once per option set, and only while the gallery is in view.
        if (!IsInOuterViewport()) return;
        if (!_firstImageReported && _visible.Any(item => item.Image is not null))
        {
            _firstImageReported = true;
            ReportAfterRender("ARTWORK_GALLERY_FIRST_IMAGE");
        }
        // The first-viewport event waits until every card of the initial snapshot has loaded or
        // failed.
        if (!_firstViewportReported && _firstViewport is { Length: > 0 } initial &&
            initial.All(item => item.Received || item.Failed))
        {
            _firstViewportReported = true;
            ReportAfterRender("ARTWORK_GALLERY_FIRST_VIEWPORT");
        }
    }

    private void ReportAfterRender(string name)
    {
        // ContextIdle lets the new image render before the time is recorded.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_lifetime.IsCancellationRequested || !IsInOuterViewport()) return;
            UiPerformanceTrace.Event(name,
                $"gallery={_traceId} since_open_ms={Stopwatch.GetElapsedTime(_opened).TotalMilliseconds:F1} " +
                $"since_visible_ms={Stopwatch.GetElapsedTime(_visibleStarted).TotalMilliseconds:F1} " +
                $"received={_items.Count(item => item.Received)} failures={_items.Count(item => item.Failed)}");
        });
    }

    private void UpdateStatus()
    {
        // Counts run over all items, not only the wanted ones.
        StatusChanged?.Invoke(_items.Length == 0
            ? LocalizationService.Get("Aucune image TMDB disponible.")
            : LocalizationService.Format("{0} image(s) disponible(s) — {1} chargée(s), {2} indisponible(s).",
                _items.Length, _items.Count(item => item.Received), _items.Count(item => item.Failed)));
    }

    private void Choice_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: Choice item }) Activate(item);
    }
    private void Activate(Choice item)
    {
        // Activating a failed card clears the failure and queues a retry; activating a loaded card
        // raises ChoiceRequested.
        if (item.Failed)
        {
            item.Failed = false;
            item.Notify();
            QueueRefresh();
        }
        else if (item.Image is not null) ChoiceRequested?.Invoke(item.Option);
    }

    private static void Cancel(Choice item, bool releaseImage)
    {
        var request = item.Request;
        // The request is cleared before cancellation so a late finally block cannot clear a newer
        // request. The cancelled token also makes IsCurrent reject its result.
        item.Request = null;
        request?.Cancellation.Cancel();
        item.WaitingDownload = false;
        if (releaseImage) item.SetImage(null);
    }

    private void CancelAll()
    {
        // Only wanted cards can hold requests or images, so only they need releasing.
        foreach (var item in _wanted)
            Cancel(item, releaseImage: true);
        _wanted.Clear();
        _visible.Clear();
    }
}
