/*
 * A WPF startup splash control that shows a logo, an accent sweep and failure actions, all driven
 * by the StartupCoordinator held in DataContext. Loaded subscribes to coordinator, system-setting
 * and owner DPI changes, and Unloaded removes those handlers and releases any pending waits. The
 * logo becomes visible only after a two-step dispatcher check confirms layout and host geometry;
 * that check completes _brandingReady, which FinishAsync awaits before it plays the exit
 * animations. UpdatePresentation is re-run on every state, palette or setting change, and it
 * restarts the looping motion only when the motion decision flips.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer.Controls;

public partial class StartupScreen : UserControl
{
    private AccentPresentation? _accent;
    /// <summary>
    /// Completion source of the AnimateAsync call in progress; close, failure and unload paths
    /// complete it so an awaiting FinishAsync is released even if the animation never finishes.
    /// </summary>
    private TaskCompletionSource? _transition;
    /// <summary>
    /// Completes once the logo is shown at a stable size; RunContinuationsAsynchronously keeps
    /// awaiting code from running inline inside the dispatcher callback that completes it.
    /// </summary>
    private TaskCompletionSource _brandingReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _loaded;
    private bool _finishing;
    /// <summary>
    /// Null means no motion decision has been applied yet; Unloaded resets it so loops start again
    /// after a reload.
    /// </summary>
    private bool? _motion;
    private bool _layoutReady;
    private bool _hostGeometryReady;
    /// <summary>
    /// Incremented by every queued layout check and by Unloaded; callbacks compare it with their
    /// captured value, so only the newest request can reveal the logo.
    /// </summary>
    private int _layoutGeneration;
    private Window? _owner;
    private StartupVisualPalette _palette;

    internal StartupScreen(StartupVisualPalette palette)
    {
        _palette = palette;
        // The chrome dictionary is merged and palette entries are set before InitializeComponent,
        // so the XAML can resolve them; local entries take precedence over the merged defaults.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Quabenor;component/Themes/StartupChrome.xaml", UriKind.Relative)
        });
        ApplyPaletteResources();
        InitializeComponent();
        LocalizationService.ApplyToElement(this);
        Loaded += (_, _) =>
        {
            _loaded = true;
            if (DataContext is StartupCoordinator coordinator) coordinator.PropertyChanged += OnStateChanged;
            SystemParameters.StaticPropertyChanged += OnSystemSettingsChanged;
            _owner = Window.GetWindow(this);
            if (_owner is not null) _owner.DpiChanged += OnOwnerDpiChanged;
            QueueStablePresentation();
            UpdatePresentation();
        };
        Unloaded += (_, _) =>
        {
            _loaded = false;
            if (DataContext is StartupCoordinator coordinator) coordinator.PropertyChanged -= OnStateChanged;
            SystemParameters.StaticPropertyChanged -= OnSystemSettingsChanged;
            if (_owner is not null) _owner.DpiChanged -= OnOwnerDpiChanged;
            _owner = null;
            // Bumping the generation makes any queued layout callbacks return, and cancelling
            // _brandingReady makes a waiting FinishAsync throw instead of hanging.
            _layoutGeneration++;
            StopMotion();
            _motion = null;
            _transition?.TrySetResult();
            _brandingReady.TrySetCanceled();
        };
        SizeChanged += (_, _) => QueueStablePresentation();
    }

    /// <summary>
    /// Frozen brushes replace the resource entries, so elements that reference these keys
    /// dynamically pick up the new palette.
    /// </summary>
    private void ApplyPaletteResources()
    {
        Resources["VideoSurface"] = CreateFrozenBrush(_palette.Background);
        Resources["TextOnImage"] = CreateFrozenBrush(_palette.Foreground);
        Resources["IconAccentBrush"] = CreateFrozenBrush(_palette.Accent);
        Resources["MenuItemHoverBackground"] = CreateFrozenBrush(_palette.Hover);
        Resources["StartupHoverForeground"] = CreateFrozenBrush(_palette.HoverForeground);
        Resources["ButtonDangerBackground"] = CreateFrozenBrush(_palette.Danger);
        Resources["StartupDangerForeground"] = CreateFrozenBrush(_palette.DangerForeground);
        Resources["FuseWindowTitleBarMinHeight"] = _palette.CaptionHeight;
        Resources["CornerShape003"] = _palette.Corner;
    }

    internal void UpdatePalette(StartupVisualPalette palette)
    {
        // VerifyAccess throws when called off the UI thread.
        Dispatcher.VerifyAccess();
        _palette = palette;
        ApplyPaletteResources();
        UpdatePresentation();
    }

    private void OnOwnerDpiChanged(object? sender, DpiChangedEventArgs e) => QueueStablePresentation();

    internal void AllowInitialLogoPresentation()
    {
        Dispatcher.VerifyAccess();
        // Lets the render-priority check go ahead; until the host calls this, the logo stays
        // hidden.
        _hostGeometryReady = true;
        QueueStablePresentation();
    }

    /// <summary>
    /// Releases the official logo only after first layout and the host geometry proof have both
    /// completed. The continuation runs after the current layout pass so Width/Height are final.
    /// </summary>
    private void QueueStablePresentation()
    {
        if (!_loaded || Dispatcher.HasShutdownStarted) return;
        // Hidden rather than Collapsed keeps the logo in layout, so its ActualWidth is measured
        // for the check below.
        if (!_layoutReady) BrandLogo.Visibility = Visibility.Hidden;
        // A completed or cancelled source is replaced so the next FinishAsync waits for the new
        // layout; a pending one is kept so existing waiters are still released.
        if (_brandingReady.Task.IsCompleted) _brandingReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var generation = ++_layoutGeneration;
        // The Loaded-priority hop runs after the layout pass, and the nested Render hop reads
        // final sizes; a stale generation drops out at either hop.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_loaded || generation != _layoutGeneration || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                // When any condition fails, the callback returns silently; a later VisualsReady
                // change, AllowInitialLogoPresentation call, resize or DPI change queues the check
                // again.
                if (!_loaded || generation != _layoutGeneration || !_hostGeometryReady || DataContext is not StartupCoordinator { VisualsReady: true, IsClosing: false } ||
                    ActualWidth <= 0 || ActualHeight <= 0 || BrandLogo.ActualWidth <= 0) return;
                _layoutReady = true;
                BrandLogo.Visibility = Visibility.Visible;
                UpdatePresentation();
                _brandingReady.TrySetResult();
                // Logs the control size, the logo centre relative to this control and the DPI
                // scale, for geometry diagnostics.
                var dpi = VisualTreeHelper.GetDpi(this);
                var center = BrandLogo.TranslatePoint(new Point(BrandLogo.ActualWidth / 2, BrandLogo.ActualHeight / 2), this);
                ((StartupCoordinator)DataContext).Diagnostic(
                    "STARTUP_BRAND_GEOMETRY_READY",
                    $"width={ActualWidth:F2} height={ActualHeight:F2} center={center} dpi_x={dpi.DpiScaleX:F2} dpi_y={dpi.DpiScaleY:F2}");
            });
        });
    }

    /// <summary>
    /// Motion requires client-area animation to be on, high contrast to be off and the palette not
    /// to ask for reduced motion.
    /// </summary>
    private bool MotionAllowed => SystemParameters.ClientAreaAnimation &&
                                  !SystemParameters.HighContrast && !_palette.ReducedMotion;

    private void OnSystemSettingsChanged(object? sender, PropertyChangedEventArgs e) =>
        _ = Dispatcher.InvokeAsync(UpdatePresentation);

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Coordinator changes raised off the UI thread are re-posted at Send priority and
            // handled there.
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(DispatcherPriority.Send, () => OnStateChanged(sender, e));
            return;
        }
        // IsClosing is handled on its own, so no further presentation work follows it.
        if (e.PropertyName == nameof(StartupCoordinator.IsClosing)) { AcknowledgeClose(); return; }
        if (e.PropertyName == nameof(StartupCoordinator.VisualsReady)) QueueStablePresentation();
        if (e.PropertyName is nameof(StartupCoordinator.HasFailed) or nameof(StartupCoordinator.IsSlow))
            UpdatePresentation();
    }

    internal void AcknowledgeClose()
    {
        Dispatcher.VerifyAccess();
        // Disables Close so it cannot be pressed again, and releases both pending waits so
        // finishing code stops.
        CloseButton.IsEnabled = false;
        StartupMessage.Text = LocalizationService.Get("Fermeture de Quabenor…");
        StartupMessage.Visibility = Visibility.Visible;
        StopMotion();
        _transition?.TrySetResult();
        _brandingReady.TrySetCanceled();
    }

    private void StopMotion()
    {
        // Passing null to BeginAnimation removes the animation, so each property falls back to its
        // base value.
        EnergySweep.BeginAnimation(TranslateTransform.XProperty, null);
        OfficialLogo.BeginAnimation(FuseLogo.ArrowOpacityProperty, null);
        BrandLogo.BeginAnimation(OpacityProperty, null);
        LogoAccent.BeginAnimation(OpacityProperty, null);
        LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        BrandContent.BeginAnimation(OpacityProperty, null);
    }

    private void UpdatePresentation()
    {
        if (!_loaded) return;
        var state = DataContext as StartupCoordinator;
        var failed = state?.HasFailed == true;
        var degraded = failed || state?.IsSlow == true;

        // Example: IsSlow true and HasFailed false gives a 96-pixel logo, a 16-pixel top row and
        // visible failure actions and message, while motion keeps running because failed is false.
        BrandLogo.Width = BrandLogo.Height = degraded ? 96 : 216;
        BrandContent.RowDefinitions[0].Height = degraded ? new GridLength(16) : new GridLength(1, GridUnitType.Star);
        FailureActions.Visibility = degraded ? Visibility.Visible : Visibility.Collapsed;
        StartupMessage.Visibility = failed || state?.IsSlow == true ? Visibility.Visible : Visibility.Hidden;
        // The sizing above runs at any time, but colours and motion wait until the layout is
        // ready, visuals are ready and the screen is not closing.
        if (!_layoutReady || state?.VisualsReady != true || state.IsClosing) return;

        OpaqueSurface.SetResourceReference(Panel.BackgroundProperty, "VideoSurface");
        StartupMessage.SetResourceReference(ForegroundProperty, "TextOnImage");
        var accent = _palette.Accent;
        // The accent brush is created once and then reused, so later palette changes only recolour
        // it.
        _accent ??= new AccentPresentation(accent);
        // When the startup has failed, animate is false and the colour changes at once.
        _accent.Apply(accent, MotionAllowed && !failed);
        OfficialLogo.ArrowBrush = _accent.Brush;
        LogoAccent.Background = EnergyColor.Background = _accent.Brush;
        if (failed)
        {
            StopMotion();
            BrandLogo.Opacity = OfficialLogo.ArrowOpacity = BrandContent.Opacity = 1;
            _transition?.TrySetResult();
            CloseButton.Focus();
            return;
        }

        var motion = MotionAllowed;
        BrandLogo.SetCurrentValue(OpacityProperty, 1d);
        // Repeated calls with an unchanged motion decision return here, so running loops are not
        // restarted.
        if (_motion == motion) return;
        _motion = motion;
        StopMotion();
        BrandLogo.Opacity = 1;
        if (motion && !_finishing)
        {
            // The fade-in plays only in the first 280 ms; if 100 ms have elapsed, it still runs
            // the full 280 ms from 0.
            if ((state?.Elapsed.TotalMilliseconds ?? 0) < 280)
                BrandLogo.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
            StartLoop(EnergySweep, TranslateTransform.XProperty, new DoubleAnimation(-1.1, 1.15, TimeSpan.FromSeconds(2.6))
            {
                RepeatBehavior = RepeatBehavior.Forever
            }, 2.6);
            // This auto-reversing 2.6 s animation takes 5.2 s for a full cycle, which is the
            // period passed for phase alignment.
            StartLoop(OfficialLogo, FuseLogo.ArrowOpacityProperty, new DoubleAnimation(0.42, 0.53, TimeSpan.FromSeconds(2.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            }, 5.2);
        }
        else
        {
            // Static fallback: the arrow is fixed at 0.80, the sweep is parked at 2, past the
            // animated end of 1.15, and any transition wait is released.
            OfficialLogo.ArrowOpacity = 0.80;
            EnergySweep.X = 2;
            _transition?.TrySetResult();
        }
    }

    /// <summary>
    /// Applies the loop clock, then seeks it to the phase given by the startup clock so loops stay
    /// aligned with the elapsed startup time no matter when they begin.
    /// </summary>
    private void StartLoop(DependencyObject target, DependencyProperty property,
        DoubleAnimation animation, double cycleSeconds)
    {
        var clock = animation.CreateClock();
        if (target is Animatable animatable) animatable.ApplyAnimationClock(property, clock);
        else if (target is UIElement element) element.ApplyAnimationClock(property, clock);
        var elapsed = DataContext is StartupCoordinator state ? state.Elapsed.TotalSeconds : 0;
        // Example: with 7 s elapsed and a 2.6 s cycle, 7 % 2.6 = 1.8, so the clock seeks 1.8 s
        // into its cycle; a null Controller skips the seek.
        clock.Controller?.SeekAlignedToLastTick(TimeSpan.FromSeconds(elapsed % cycleSeconds),
            TimeSeekOrigin.BeginTime);
    }

    private async Task AnimateAsync(DependencyObject target, DependencyProperty property,
        double from, double to, int milliseconds)
    {
        // Returns at once when unloaded, failed or closing, so no transition is left for the
        // awaiting caller.
        if (!_loaded || DataContext is StartupCoordinator { HasFailed: true } or StartupCoordinator { IsClosing: true }) return;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exposed through _transition so close, failure or unload can complete the wait before
        // Completed fires.
        _transition = done;
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        animation.Completed += (_, _) => done.TrySetResult();
        if (target is Animatable animatable) animatable.BeginAnimation(property, animation);
        else if (target is UIElement element) element.BeginAnimation(property, animation);
        await done.Task;
        // Cleared only after the await, so a wait released early also clears it.
        _transition = null;
    }

    internal async Task FinishAsync(Func<Task>? prepareReveal = null)
    {
        if (_finishing || DataContext is not StartupCoordinator state || state.IsClosing) return;
        // Waits for the stable logo; cancellation or an unload-cancelled source makes this throw.
        await _brandingReady.Task.WaitAsync(state.Cancellation);
        if (!MotionAllowed || state.IsClosing)
        {
            // Without motion, only the caller's reveal step runs.
            if (prepareReveal is not null) await prepareReveal();
            return;
        }
        // Never cleared here, so a second call returns at once, and UpdatePresentation no longer
        // starts loops.
        _finishing = true;
        var position = EnergySweep.X;
        OfficialLogo.BeginAnimation(FuseLogo.ArrowOpacityProperty, new DoubleAnimation(
            OfficialLogo.ArrowOpacity, 1, TimeSpan.FromMilliseconds(180)));
        LogoAccent.BeginAnimation(OpacityProperty, new DoubleAnimation(
            LogoAccent.Opacity, 0.38, TimeSpan.FromMilliseconds(180)));
        // The sweep runs from wherever the loop left it to its end position 1.15 in 180 ms, while
        // the arrow brightens and the accent dims.
        await AnimateAsync(EnergySweep, TranslateTransform.XProperty, position, 1.15, 180);
        if (!_loaded || state.HasFailed || state.IsClosing) return;
        if (prepareReveal is not null) await prepareReveal();
        // Throws if startup was cancelled while prepareReveal ran, skipping the final shrink and
        // fade.
        state.Cancellation.ThrowIfCancellationRequested();
        if (!MotionAllowed) return;
        LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.985, TimeSpan.FromMilliseconds(140)));
        LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.985, TimeSpan.FromMilliseconds(140)));
        // Shrinks the logo to 0.985 and fades the content to 0 over 140 ms.
        await AnimateAsync(BrandContent, OpacityProperty, 1, 0, 140);
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        // Handled keeps the click from bubbling further before the owning window closes.
        e.Handled = true;
        Window.GetWindow(this)?.Close();
    }

    private void Retry_OnClick(object sender, RoutedEventArgs e) =>
        ((App)System.Windows.Application.Current).RestartStartup(false);

    private void SafeMode_OnClick(object sender, RoutedEventArgs e) =>
        ((App)System.Windows.Application.Current).RestartStartup(true);

    private async void OpenDiagnostic_OnClick(object sender, RoutedEventArgs e)
    {
        // The helper returns a localization key or null; only a key updates the message.
        if (DataContext is StartupCoordinator state &&
            await StartupRecoveryActions.OpenDiagnosticAsync(state) is { } key)
            StartupMessage.Text = LocalizationService.Get(key);
    }

    private async void CopyDiagnostic_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is StartupCoordinator state &&
            await StartupRecoveryActions.CopyDiagnosticAsync(state) is { } key)
            StartupMessage.Text = LocalizationService.Get(key);
    }

    /// <summary>
    /// Returns a frozen brush, which can be shared and cannot be changed afterwards.
    /// </summary>
    internal static System.Windows.Media.SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
    { var brush = new System.Windows.Media.SolidColorBrush(color); brush.Freeze(); return brush; }
    /// <summary>Owns exactly one brush so animation never mutates the process resource.</summary>
    private sealed class AccentPresentation
    {
        /// <summary>
        /// Last colour requested, used to skip repeated animated requests for the same colour.
        /// </summary>
        private System.Windows.Media.Color _target;
        public AccentPresentation(System.Windows.Media.Color color) { Brush = new System.Windows.Media.SolidColorBrush(color); _target = color; }
        public System.Windows.Media.SolidColorBrush Brush { get; }
        public void Apply(System.Windows.Media.Color next, bool animate)
        {
            // Same target with animation on is a no-op; without animation the colour is always
            // reapplied, stopping any running animation.
            if (_target == next && animate) return;
            var previous = Brush.Color; _target = next;
            Brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
            Brush.Color = next;
            // The animation starts from the colour being shown, even if mid-animation, and
            // FillBehavior.Stop leaves the base value next in place when it ends.
            if (animate && previous != next)
                Brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(previous, next, TimeSpan.FromMilliseconds(240))
                    { FillBehavior = FillBehavior.Stop, EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
        }
    }
}
