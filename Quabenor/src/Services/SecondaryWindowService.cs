using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Services;

/// <summary>
/// Every window of the application passes through here when it loads. A managed window is fitted
/// to the work area of its monitor (opening size ratios, a remembered size, a scrolling content
/// viewport); a window that is not exempt counts as an open secondary window until it closes, so
/// the player knows not to cover it. The main window, the video overlay and full-screen helper
/// windows mark themselves exempt.
/// </summary>
internal static class SecondaryWindowService
{
    private sealed class Options
    {
        public bool Exempt;
        public bool Managed = true;
        public bool Adaptive;
        public ScrollViewer? Viewport;
        public double WidthRatio, HeightRatio;
        public string? SizeKey;
        public bool Tracked;
    }

    private static readonly ConditionalWeakTable<Window, Options> Windows = new();
    private static readonly List<Window> Open = [];
    private static int _modalDepth;
    private static Dictionary<string, double[]>? _sizes;

    static SecondaryWindowService() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window_OnLoaded));

    internal static event EventHandler? OpenWindowsChanged;

    internal static bool HasOpenWindows => Open.Count > 0;

    internal static bool IsModalOpen => _modalDepth > 0;

    private static string SizesPath => Path.Combine(StorageRootService.ConfigRoot, "window-sizes.json");

    internal static void SetExempt(Window window, bool exempt)
    {
        Windows.GetOrCreateValue(window).Exempt = exempt;
        if (exempt && Open.Remove(window))
            OpenWindowsChanged?.Invoke(null, EventArgs.Empty);
    }

    internal static void SetManaged(Window window, bool managed) => Windows.GetOrCreateValue(window).Managed = managed;

    /// <summary>
    /// Adaptive content follows the window's size instead of sizing the window to itself.
    /// </summary>
    internal static void SetAdaptiveContent(Window window, bool adaptive) => Windows.GetOrCreateValue(window).Adaptive = adaptive;

    /// <summary>
    /// The scroll viewer that takes the overflow when the window is capped to the work area.
    /// </summary>
    internal static void SetContentViewport(Window window, ScrollViewer viewport)
    {
        Windows.GetOrCreateValue(window).Viewport = viewport;
        viewport.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    internal static void SetOpeningWidthRatio(Window window, double ratio) => Windows.GetOrCreateValue(window).WidthRatio = ratio;

    internal static void SetOpeningHeightRatio(Window window, double ratio) => Windows.GetOrCreateValue(window).HeightRatio = ratio;

    /// <summary>
    /// The window reopens at the size it had when last closed under this key.
    /// </summary>
    internal static void SetSizePreferenceKey(Window window, string key) => Windows.GetOrCreateValue(window).SizeKey = key;

    internal static T CreateChild<T>(Window owner) where T : Window, new() => new() { Owner = owner };

    internal static void Show(Window window, Window owner)
    {
        AttachOwner(window, owner);
        window.Show();
        EnsureInFront(window);
    }

    internal static bool? ShowDialog(Window window, Window? owner)
    {
        AttachOwner(window, owner);
        _modalDepth++;
        try { return window.ShowDialog(); }
        finally { _modalDepth--; }
    }

    /// <summary>
    /// A file or folder picker over its owner; while it is open it counts as a modal window.
    /// </summary>
    internal static bool? ShowDialog(Microsoft.Win32.CommonDialog dialog, Window owner)
    {
        _modalDepth++;
        try { return dialog.ShowDialog(owner); }
        finally { _modalDepth--; }
    }

    /// <summary>
    /// Restores a minimized window and brings it above its owner.
    /// </summary>
    internal static void EnsureInFront(Window window)
    {
        if (!window.IsVisible)
            return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // Toggling Topmost raises the window over a topmost owner (the full-screen player)
        // without leaving it topmost.
        window.Topmost = true;
        window.Topmost = false;
    }

    private static void AttachOwner(Window window, Window? owner)
    {
        // A window cannot own itself, and an owner that is not shown yet cannot be set.
        if (owner is null || ReferenceEquals(owner, window) || window.Owner is not null || !owner.IsLoaded)
            return;
        window.Owner = owner;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private static void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || !ReferenceEquals(e.OriginalSource, window))
            return;
        var options = Windows.GetOrCreateValue(window);
        if (options.Managed)
            Fit(window, options);
        if (options.Exempt || options.Tracked)
            return;
        options.Tracked = true;
        Open.Add(window);
        window.Closed += Window_OnClosed;
        OpenWindowsChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void Window_OnClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window)
            return;
        window.Closed -= Window_OnClosed;
        if (Windows.TryGetValue(window, out var options) && options.SizeKey is { } key && window.WindowState == WindowState.Normal)
            SaveSize(key, window.ActualWidth, window.ActualHeight);
        if (Open.Remove(window))
            OpenWindowsChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Sizes come from the remembered size, else the opening ratios of the work area; the window
    /// is then capped to the work area and moved back inside it.
    /// </summary>
    private static void Fit(Window window, Options options)
    {
        var area = MonitorDisplayService.WorkAreaFor(window);
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0)
            return;
        var resized = options.WidthRatio > 0 || options.HeightRatio > 0 || options.SizeKey is not null;
        if (options.Adaptive || resized)
            window.SizeToContent = SizeToContent.Manual;
        if (options.WidthRatio > 0)
            window.Width = area.Width * Math.Min(1, options.WidthRatio);
        if (options.HeightRatio > 0)
            window.Height = area.Height * Math.Min(1, options.HeightRatio);
        if (options.SizeKey is { } key && LoadSizes().TryGetValue(key, out var size) && size is [> 0, > 0])
        {
            window.Width = size[0];
            window.Height = size[1];
        }
        window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
        window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, area.Width);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, area.Height);
        if (window.WindowState != WindowState.Normal)
            return;
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        // A window given a new size after it opened is centred again, on its owner when it has
        // one.
        if (resized)
        {
            var around = window.Owner is { WindowState: WindowState.Normal } owner
                ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight) : area;
            window.Left = around.Left + (around.Width - width) / 2;
            window.Top = around.Top + (around.Height - height) / 2;
        }
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
    }

    private static Dictionary<string, double[]> LoadSizes()
    {
        if (_sizes is not null)
            return _sizes;
        try
        {
            _sizes = File.Exists(SizesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(SizesPath)) ?? []
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            _sizes = [];
        }
        return _sizes;
    }

    private static void SaveSize(string key, double width, double height)
    {
        if (width <= 0 || height <= 0)
            return;
        var sizes = LoadSizes();
        sizes[key] = [Math.Round(width), Math.Round(height)];
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SizesPath)!);
            File.WriteAllText(SizesPath, JsonSerializer.Serialize(sizes));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("WINDOW_SIZE_SAVE_FAILED", error.Message);
        }
    }
}
