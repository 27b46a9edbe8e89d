/*
 * Handles the main window's mouse, drag-and-drop and keyboard input and moves the window between
 * monitors. Input goes through a few gates: nothing is accepted until `_applicationStartupReady`
 * is set, and a preprocessing hook sends key presses from this window or its separate video
 * overlay window into `Window_OnPreviewKeyDown`. That handler checks, in order, fullscreen Win+M,
 * monitor-move combinations, Escape and volume keys, and then the user's configured shortcuts,
 * which `ExecuteShortcut` carries out. Once the native handle exists, `Window_OnSourceInitialized`
 * creates the overlay window, installs the window procedure and registers the move hotkeys and the
 * keyboard hook. `GetVideoMonitors` enumerates the monitors, and both the move logic and the
 * display list shown to the user read its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Walks up from the element under the pointer until it reaches a known control container
    /// (false) or the video overlay (true). A null source, or a chain that reaches neither, gives
    /// false, so only clicks on the bare picture count as free.
    /// </summary>
    private bool IsFreeVideoArea(DependencyObject source)
    {
        DependencyObject element = source;
        while (element is not null)
        {
            if (ReferenceEquals(element, ToolBarHost) ||
                ReferenceEquals(element, ControlsPanel) ||
                ReferenceEquals(element, VolumePopup) ||
                ReferenceEquals(element, VolumeIndicatorOverlay) ||
                ReferenceEquals(element, EmptyState) ||
                ReferenceEquals(element, PlaylistPanel))
            {
                return false;
            }

            if (ReferenceEquals(element, VideoOverlay))
            {
                return true;
            }

            element = GetEventParent(element);
        }

        return false;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only visuals, so other elements such as content elements
    /// in text fall back to their logical parent. This keeps the upward walk going through both
    /// kinds of node.
    /// </summary>
    private static DependencyObject? GetEventParent(DependencyObject element)
    {
        return element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
    }

    private void VideoView_OnMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Right-clicks on toolbars, panels, popups or the empty-state view keep their own
        // behavior; only the free picture area opens the playback menu.
        if (!IsFreeVideoArea(e.OriginalSource as DependencyObject))
            return;

        OpenVideoPlaybackMenu();
        e.Handled = true;
    }
    
    /// <summary>
    /// Builds a localized menu item, optionally with an icon, appends it to the menu and returns it
    /// so the caller can adjust it further.
    /// </summary>
    private System.Windows.Controls.MenuItem AddContextAction(
        System.Windows.Controls.ContextMenu menu,
        string label,
        Action action,
        string? iconActionId = null,
        bool iconActive = false)
    {
        System.Windows.Controls.MenuItem mi = new() { Header = LocalizationService.Get(label) };
        if (iconActionId is not null)
        {
            SetContextActionIcon(mi, iconActionId, iconActive);
        }

        mi.Click += (_, _) =>
        {
            // The menu's lifetime entry is flagged before the action runs, so code that reacts to
            // the menu closing can tell that an item was chosen and was not merely dismissed.
            if (_threeDotsMenuLifetimes.TryGetValue(menu, out MainWindow.ThreeDotsMenuLifetime? lifetime))
            {
                lifetime.ActionSelected = true;
            }

            action();
        };
        menu.Items.Add(mi);

        return mi;
    }

    
    private void Window_OnDragOver(object sender, DragEventArgs e)
    {
        // Until startup is ready, every drag shows the no-drop cursor. Window_OnDrop applies the
        // same gate.
        if (!_applicationStartupReady)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_OnDrop(object sender, DragEventArgs e)
    {
        // The event is marked handled before any early return, so rejected drops do not route any
        // further either.
        e.Handled = true;
        if (!_applicationStartupReady)
        {
            return;
        }

        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return;

        // Files are kept as dropped, and each folder contributes its top-level media files. An
        // empty result, for example a folder with no recognized extension, produces a toast and
        // opens nothing.
        string[] paths = ExpandDroppedPaths(dropped).ToArray();
        if (paths.Length == 0)
        {
            ShowToast("Aucun média reconnu");
            return;
        }

        OpenLocations(paths, PlaybackLaunchOrigin.PersonalFolder, null, null, false, false, false, null);
    }

    /// <summary>
    /// Produces paths lazily and in input order, so files and folders keep the order in which they
    /// were dropped.
    /// </summary>
    private static IEnumerable<string> ExpandDroppedPaths(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (File.Exists(path))
            {
                yield return path;
                continue;
            }

            if (!Directory.Exists(path))
            {
                continue;
            }

            IEnumerable<string> directoryFiles;
            try
            {
                // The listing is materialized with ToArray inside the try block because C# does
                // not allow yield return inside a try that has a catch. An unreadable folder
                // therefore fails here and is skipped without ending the whole sequence.
                directoryFiles = Directory
                    .EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly)
                    .Where(static file => MediaExtensions.Contains(Path.GetExtension(file)))
                    .OrderBy(static file => file, NaturalPathComparer.Instance)
                    .ToArray();
            }
            catch
            {
                continue;
            }

            foreach (string file in directoryFiles)
            {
                yield return file;
            }
        }
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_applicationStartupReady)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // real key is read from there.
            Key recoveryKey = e.Key == Key.System ? e.SystemKey : e.Key;
            if (recoveryKey == Key.F4 &&
                (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                e.Handled = true;
                ((App)Application.Current).RequestStartupClose();
                return;
            }

            // While startup is still running, every key is swallowed except Enter, Space and Tab.
            // Once startup has failed, all keys pass through.
            if (!ApplicationStartup.HasFailed &&
                recoveryKey is not (Key.Enter or Key.Space or Key.Tab))
            {
                e.Handled = true;
            }

            return;
        }

        Key effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;
        // Win+M in fullscreen schedules a minimize for after fullscreen exits. The key is not
        // marked handled, so the system still sees it.
        if (effectiveKey == Key.M &&
            _isFullscreen &&
            IsWindowsKeyPressed() &&
            !IsWindowsShiftPressed() &&
            !IsControlOrAltPressed())
        {
            ScheduleWindowsMinimizeAfterFullscreenExit();
            return;
        }

        // Keys typed into a TextBox get no handling here at all. This applies to Escape, volume
        // keys and configured shortcuts as well.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
        {
            return;
        }

        // The Windows key is masked out here. Shift+arrow counts as a monitor move only when the
        // Windows key is also held, and plain Ctrl+arrow counts on its own. A combination that
        // moves no window goes on to the shortcut lookup.
        ModifierKeys modifiers = Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift);
        if (modifiers == ModifierKeys.Control ||
            (modifiers == ModifierKeys.Shift && IsWindowsShiftPressed()))
        {
            // A move that fails, for example because only one monitor is attached, falls through
            // so the same keys can still match a shortcut.
            if (effectiveKey is Key.Left or Key.Right or Key.Up or Key.Down && MoveWindowToAdjacentMonitor(effectiveKey))
            {
                e.Handled = true;
                return;
            }
        }

        if (effectiveKey == Key.Escape && _isFullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        // Hardware volume keys step the volume by 5 or toggle mute unless the option to ignore
        // them is set. In that case they are returned unhandled, so the system still receives
        // them.
        if (effectiveKey is Key.VolumeDown or Key.VolumeUp or Key.VolumeMute)
        {
            if (_ignoreKeyboardVolumeButtons)
            {
                return;
            }

            if (effectiveKey == Key.VolumeUp)
            {
                ChangeVolume(5);
            }
            else if (effectiveKey == Key.VolumeDown)
            {
                ChangeVolume(-5);
            }
            else
            {
                MuteButton_OnClick(this, new RoutedEventArgs());
            }

            e.Handled = true;
            return;
        }

        // The first catalog definition whose stored encoding decodes to exactly this key and
        // modifier set wins. Modifiers must be equal, so a shortcut bound to Ctrl+X does not fire
        // on Ctrl+Shift+X. Definitions with no stored binding or an undecodable one are skipped.
        ShortcutDefinition? definition = FusePlayer.Models.ShortcutCatalog.Definitions.FirstOrDefault(definition =>
            _keyboardShortcuts.TryGetValue(definition.Id, out string? encoded) &&
            FusePlayer.Models.ShortcutCatalog.TryDecode(encoded, out Key configuredKey, out ModifierKeys configuredModifiers) &&
            configuredKey == effectiveKey &&
            configuredModifiers == modifiers);
        if (definition is null)
        {
            return;
        }

        // If the executed command bumps the playback-jump version, this key event is remembered in
        // `_playbackJumpKeyInput` for the code that tracks that jump.
        int playbackJumpInteractionVersion = _playbackJumpInteractionVersion;
        ExecuteShortcut(definition.Id);
        if (playbackJumpInteractionVersion != _playbackJumpInteractionVersion)
        {
            _playbackJumpKeyInput = e;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Maps a shortcut id to its action. An id not listed here does nothing. The primary and
    /// secondary variants of an id share one action.
    /// </summary>
    private void ExecuteShortcut(string commandId)
    {
        switch (commandId)
        {
            case "open-file":
                OpenFilesButton_OnClick(this, new RoutedEventArgs());
                break;
            case "open-multiple":
                OpenMultipleFilesButton_OnClick(this, new RoutedEventArgs());
                break;
            case "open-settings":
                SettingsMenuItem_OnClick(this, new RoutedEventArgs());
                break;
            case "play-pause":
            case "play-pause-secondary":
                TogglePlayback();
                break;
            case "seek-back":
            case "seek-back-secondary":
                // The configured seconds become milliseconds as a long. For example, a rewind of
                // 10 gives a relative seek of -10000. The fast variants go through the rewind and
                // forward button handlers instead.
                SeekRelative(-_rewindSeconds * 1000L);
                break;
            case "seek-back-fast":
                RewindButton_OnClick(this, new RoutedEventArgs());
                break;
            case "seek-forward":
            case "seek-forward-secondary":
                SeekRelative(_forwardSeconds * 1000L);
                break;
            case "seek-forward-fast":
                ForwardButton_OnClick(this, new RoutedEventArgs());
                break;
            case "volume-up":
                ChangeVolume(5);
                break;
            case "volume-down":
                ChangeVolume(-5);
                break;
            case "mute":
                MuteButton_OnClick(this, new RoutedEventArgs());
                break;
            case "fullscreen":
                ToggleFullscreen();
                break;
            case "playlist":
                PlaylistToggleButton_OnClick(this, new RoutedEventArgs());
                break;
            case "shuffle":
                ShuffleButton_OnClick(this, new RoutedEventArgs());
                break;
            case "repeat":
                RepeatButton_OnClick(this, new RoutedEventArgs());
                break;
            case "audio-track":
                CycleAudioTrack(1);
                break;
            case "subtitle-track":
                CycleSubtitleTrack(1);
                break;
            case "speed-menu":
                SpeedButton_OnClick(this, new RoutedEventArgs());
                break;
            case "track-sync":
                TrackSynchronizationMenuItem_OnClick(this, new RoutedEventArgs());
                break;
            case "video-pan":
                VideoPanButton_OnClick(this, new RoutedEventArgs());
                break;
            case "options-bar":
                OptionsBarPinButton_OnClick(this, new RoutedEventArgs());
                break;
            case "next":
                PlayNext();
                break;
            case "previous":
                PlayPrevious();
                break;
            case "snapshot":
                TakeSnapshot();
                break;
            case "speed-down":
                ChangeSpeed(-1);
                break;
            case "speed-up":
                ChangeSpeed(1);
                break;
        }
    }

    private void InputManager_OnPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        // A left mouse press while any playback context menu is open has its timestamp recorded
        // before normal routing, so later code can compare against that time.
        if (_applicationStartupReady &&
            !_isClosing &&
            e.StagingItem.Input is MouseButtonEventArgs mouseEvent &&
            mouseEvent.RoutedEvent == Mouse.PreviewMouseDownEvent &&
            mouseEvent.ChangedButton == MouseButton.Left &&
            _playbackOpenContextMenus.Any(static menu => menu.IsOpen))
        {
            _contextMenuLeftClickTimestamp = mouseEvent.Timestamp;
        }

        // Only unhandled preview key-down events get past this point, and only after startup and
        // while the window is not closing.
        if (!_applicationStartupReady ||
            _isClosing ||
            e.StagingItem.Input is not KeyEventArgs { RoutedEvent: var routedEvent } keyEvent ||
            routedEvent != Keyboard.PreviewKeyDownEvent ||
            keyEvent.Handled)
        {
            return;
        }

        DependencyObject? focusedElement = Keyboard.FocusedElement as DependencyObject;
        Window? focusedWindow = focusedElement is null ? null : Window.GetWindow(focusedElement);
        // Keyboard focus must be inside this window or the video overlay window. No focused
        // element gives a null window and stops here. Keys from other windows of the process, such
        // as dialogs, are not handled.
        if (!ReferenceEquals(focusedWindow, this) &&
            !ReferenceEquals(focusedWindow, _videoOverlayWindow))
        {
            return;
        }

        // The key handler is called directly during preprocessing, before the event is routed to
        // its target.
        Window_OnPreviewKeyDown(this, keyEvent);
    }

    private void Window_OnSourceInitialized(object? sender, EventArgs e)
    {
        _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Without a native handle nothing below can run, so the overlay window, hook, hotkeys and
        // keyboard hook all stay unset.
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        ApplyNativeWindowAppearance();
        // During startup presentation the window is cloaked, and the result is stored in
        // `_startupWindowsCloaked`.
        if (_startupWindowPresentationPending)
        {
            _startupWindowsCloaked = SetWindowCloaked(_windowHandle, true);
        }

        _videoBackgroundBrush = CreateSolidBrush(0x000000);
        // The overlay window is created after the handle exists. The overlay setup needs this
        // window to be its owner.
        InitializeVideoOverlayWindow();

        _windowSource = System.Windows.Interop.HwndSource.FromHwnd(_windowHandle);
        if (_windowSource is not null)
        {
            if (_windowSource.CompositionTarget is not null)
            {
                _windowSource.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Black;
            }

            // The hook routes this window's native messages through WindowProcedure.
            _windowSource.AddHook(WindowProcedure);
        }

        // Hotkeys and the low-level hook come last because both depend on `_windowHandle` having
        // been set above.
        RegisterWindowMoveHotkeys();
        InstallWindowMoveKeyboardHook();
    }

    private void RegisterWindowMoveHotkeys()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        // The four arrow keys get consecutive ids starting at WindowMoveHotkeyBaseId, in the order
        // left, up, right, down.
        int[] virtualKeys =
        {
            VkLeft,
            VkUp,
            VkRight,
            VkDown
        };

        for (int index = 0; index < virtualKeys.Length; index++)
        {
            int id = WindowMoveHotkeyBaseId + index;
            if (RegisterHotKey(_windowHandle, id, 12u, (uint)virtualKeys[index]))
            {
                // Only registrations that succeed are recorded, so UnregisterWindowMoveHotkeys
                // releases only ids this window actually holds.
                _registeredWindowMoveHotkeys.Add(id);
            }
        }
    }

    private void UnregisterWindowMoveHotkeys()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        foreach (int id in _registeredWindowMoveHotkeys)
        {
            UnregisterHotKey(_windowHandle, id);
        }

        // Clearing the list lets a later registration start from an empty set.
        _registeredWindowMoveHotkeys.Clear();
    }

    private void InstallWindowMoveKeyboardHook()
    {
        // A hook that is already installed is kept, so calling this again installs no second hook.
        if (_windowMoveKeyboardHook != IntPtr.Zero)
        {
            return;
        }

        // The delegate is kept in a field because native code holds only a function pointer to it.
        // Without the field the delegate could be collected while the hook is still installed.
        _windowMoveKeyboardHookCallback = WindowMoveKeyboardHook;
        IntPtr module = GetModuleHandle(null);
        // The hook is installed with thread id 0 and the module handle of the current process.
        _windowMoveKeyboardHook = SetWindowsHookEx(13, _windowMoveKeyboardHookCallback, module, 0);
    }

    private void UninstallWindowMoveKeyboardHook()
    {
        if (_windowMoveKeyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_windowMoveKeyboardHook);
            _windowMoveKeyboardHook = IntPtr.Zero;
        }

        // The callback field is released only after the hook has been removed. Until then native
        // code may still call it.
        _windowMoveKeyboardHookCallback = null;
    }

    private bool IsQuabenorForegroundWindow()
    {
        IntPtr foreground = GetForegroundWindow();
        // The main window and the overlay window count directly. Any other foreground window also
        // counts when it belongs to this process, such as an owned dialog.
        if (foreground == _windowHandle || foreground == _videoOverlayHandle)
        {
            return true;
        }

        if (foreground == IntPtr.Zero)
        {
            return false;
        }

        _ = GetWindowThreadProcessId(foreground, out uint processId);
        return processId == (uint)Environment.ProcessId;
    }

    private void InitializeVideoOverlayWindow()
    {
        // Only one overlay window is ever created, and none is created while the window is
        // closing.
        if (_videoOverlayWindow is not null || _isClosing)
        {
            return;
        }

        // A WPF element can have only one logical parent. VideoOverlay is taken out of its parking
        // panel before it becomes the overlay window's Content.
        OverlayParking.Children.Remove(VideoOverlay);
        OverlayParking.Visibility = Visibility.Collapsed;

        // The overlay starts at the main window's position and at the viewport size, with a floor
        // of 1 for a viewport that has not been measured yet.
        _videoOverlayWindow = new PlayerOverlayWindow
        {
            Title = string.Empty,
            Owner = this,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            // Files dropped on the picture reach the overlay's drop handlers.
            AllowDrop = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left,
            Top = Top,
            Width = Math.Max(1, VideoViewport.ActualWidth),
            Height = Math.Max(1, VideoViewport.ActualHeight),
            Content = VideoOverlay
        };
        // Tooltip settings are applied again now that the overlay window exists.
        ApplyToolTipVisibility(!_disableToolTips, !_disablePlayerToolTips);

        _videoOverlayWindow.SourceInitialized += VideoOverlayWindow_OnSourceInitialized;
        _videoOverlayWindow.DpiChanged += VideoOverlayWindow_OnDpiChanged;
        _videoOverlayWindow.Closing += VideoOverlayWindow_OnClosing;
        if (IsLoaded)
        {
            // If this window is already loaded, showing the overlay waits for Loaded priority.
            // This way it happens after the pending layout.
            Dispatcher.BeginInvoke(() => ShowVideoOverlayWindow(), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void ApplyNativeWindowAppearance()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        int cornerPreference = 1;
        // The return values of both DWM calls are discarded, so a system that rejects either
        // attribute keeps its default appearance.
        _ = DwmSetWindowAttribute(_windowHandle, DwmWindowCornerPreference, ref cornerPreference, sizeof(int));

        int borderColor = 0x00000000;
        _ = DwmSetWindowAttribute(_windowHandle, DwmBorderColor, ref borderColor, sizeof(int));
    }

    private static IReadOnlyList<VideoMonitorInfo> GetVideoMonitors()
    {
        List<VideoMonitorInfo> monitors = [];
        // Runs once per monitor and returns true so that enumeration continues.
        MonitorEnumCallback callback = (monitor, hdcMonitor, ref rect, _) =>
        {
            MonitorInfoEx monitorInfo = new() { Size = (uint)Marshal.SizeOf<MonitorInfoEx>() };
            bool isPrimary = GetMonitorInfo(monitor, ref monitorInfo) && (monitorInfo.Flags & MonitorInfoPrimary) != 0;
            string? gdiName = string.IsNullOrWhiteSpace(monitorInfo.Device) ? null : monitorInfo.Device.Trim();
            // The monitor id is its GDI device name when there is one. Otherwise it is the handle
            // in hex, for example 0x1A2B.
            string id = !string.IsNullOrWhiteSpace(gdiName) ? gdiName : $"0x{monitor.ToInt64():X}";
            monitors.Add(new VideoMonitorInfo(id, rect, monitorInfo.WorkArea, isPrimary));
            return true;
        };

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        // Sorting by id keeps the order stable across calls. The sort is ordinal, so a name ending
        // in 10 comes before one ending in 2.
        return monitors.OrderBy(static monitor => monitor.Id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns false only when no move happens: no handle or window rectangle, fewer than two
    /// monitors, or a window center that lies on no monitor.
    /// </summary>
    private bool MoveWindowToAdjacentMonitor(Key direction)
    {
        if (_windowHandle == IntPtr.Zero || !GetWindowRect(_windowHandle, out NativeRect windowRect))
        {
            return false;
        }

        var monitors = GetVideoMonitors();
        if (monitors.Count < 2)
        {
            return false;
        }

        double windowCenterX = (windowRect.Left + windowRect.Right) / 2d;
        double windowCenterY = (windowRect.Top + windowRect.Bottom) / 2d;
        // The current monitor is the one containing the window center. The ranges are half-open,
        // so a center exactly on a shared edge belongs to the right or lower monitor.
        VideoMonitorInfo? current = monitors.FirstOrDefault(monitor =>
            windowCenterX >= monitor.Monitor.Left &&
            windowCenterX < monitor.Monitor.Right &&
            windowCenterY >= monitor.Monitor.Top &&
            windowCenterY < monitor.Monitor.Bottom);
        if (current is null)
        {
            return false;
        }

        double currentCenterX = (current.Monitor.Left + current.Monitor.Right) / 2d;
        double currentCenterY = (current.Monitor.Top + current.Monitor.Bottom) / 2d;
        IEnumerable<VideoMonitorInfo> candidates = monitors.Where(monitor => !ReferenceEquals(monitor, current));
        // Candidates must have their center past the current monitor's center in the pressed
        // direction.
        candidates = direction switch
        {
            Key.Left => candidates.Where(monitor => (monitor.Monitor.Left + monitor.Monitor.Right) / 2d < currentCenterX),
            Key.Right => candidates.Where(monitor => (monitor.Monitor.Left + monitor.Monitor.Right) / 2d > currentCenterX),
            Key.Up => candidates.Where(monitor => (monitor.Monitor.Top + monitor.Monitor.Bottom) / 2d < currentCenterY),
            Key.Down => candidates.Where(monitor => (monitor.Monitor.Top + monitor.Monitor.Bottom) / 2d > currentCenterY),
            _ => Array.Empty<VideoMonitorInfo>()
        };

        // Each candidate is scored by distance along the pressed axis plus a quarter of its
        // cross-axis offset. Example: from center (960,540) pressing Right, a monitor at
        // (2880,540) scores 1920, and one at (2400,1620) scores 1440+270=1710, so the second one
        // wins.
        VideoMonitorInfo? target = candidates
            .OrderBy(monitor =>
            {
                double monitorCenterX = (monitor.Monitor.Left + monitor.Monitor.Right) / 2d;
                double monitorCenterY = (monitor.Monitor.Top + monitor.Monitor.Bottom) / 2d;
                double primaryDistance = direction is Key.Left or Key.Right
                    ? Math.Abs(monitorCenterX - currentCenterX)
                    : Math.Abs(monitorCenterY - currentCenterY);
                double secondaryDistance = direction is Key.Left or Key.Right
                    ? Math.Abs(monitorCenterY - currentCenterY)
                    : Math.Abs(monitorCenterX - currentCenterX);
                return primaryDistance + (secondaryDistance * 0.25);
            })
            .FirstOrDefault();
        // When nothing lies in the pressed direction, the nearest other monitor by summed center
        // offsets is used. So with two monitors, any arrow reaches the other one.
        target ??= monitors
            .Where(monitor => !ReferenceEquals(monitor, current))
            .OrderBy(monitor =>
            {
                double monitorCenterX = (monitor.Monitor.Left + monitor.Monitor.Right) / 2d;
                double monitorCenterY = (monitor.Monitor.Top + monitor.Monitor.Bottom) / 2d;
                return Math.Abs(monitorCenterX - currentCenterX) + Math.Abs(monitorCenterY - currentCenterY);
            })
            .FirstOrDefault();
        if (target is null)
        {
            return false;
        }

        if (_isFullscreen)
        {
            // Fullscreen covers the target's whole monitor rectangle, not its work area. It is
            // topmost only after startup and while no secondary window is open.
            NativeRect targetRect = target.Monitor;
            bool topmostWindowPresent = _applicationStartupReady && !SecondaryWindowService.HasOpenWindows;
            _ = SetWindowPos(
                _windowHandle,
                topmostWindowPresent ? HwndTopmost : HwndNotTopmost,
                targetRect.Left,
                targetRect.Top,
                Math.Max(1, targetRect.Right - targetRect.Left),
                Math.Max(1, targetRect.Bottom - targetRect.Top),
                560u);
            // The layout is updated before alignment, so the overlay is placed using the new size.
            AppShell.UpdateLayout();
            _videoOverlayWindow?.UpdateLayout();
            AlignVideoOverlayWindow();
            BringFullscreenWindowsAboveTaskbar();
            ScheduleVideoLayoutRefresh();
            QueueAdaptiveAudioDeviceUpdate();
            return true;
        }

        bool wasMaximized = WindowState == WindowState.Maximized;
        // A maximized window is restored first, so the rectangle read next is its normal size and
        // not the size of the old monitor.
        if (wasMaximized)
        {
            WindowState = WindowState.Normal;
        }

        if (!GetWindowRect(_windowHandle, out windowRect))
        {
            return false;
        }

        // The size is capped to the target work area, and the window is then centered there.
        // Example: a 1600×900 window into a 1280×1000 work area at (1920,0) becomes 1280×900 at
        // x=1920, y=50.
        int windowWidth = Math.Min(Math.Max(1, windowRect.Right - windowRect.Left), Math.Max(1, target.WorkArea.Right - target.WorkArea.Left));
        int windowHeight = Math.Min(Math.Max(1, windowRect.Bottom - windowRect.Top), Math.Max(1, target.WorkArea.Bottom - target.WorkArea.Top));
        int x = target.WorkArea.Left + ((target.WorkArea.Right - target.WorkArea.Left - windowWidth) / 2);
        int y = target.WorkArea.Top + ((target.WorkArea.Bottom - target.WorkArea.Top - windowHeight) / 2);

        _ = SetWindowPos(
            _windowHandle,
            IntPtr.Zero,
            x,
            y,
            windowWidth,
            windowHeight,
            564u);
        if (wasMaximized)
        {
            // Maximizing again waits for Render priority, after the move has taken effect. It is
            // skipped if the window started closing or went fullscreen in the meantime.
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (!_isClosing && !_isFullscreen)
                {
                    WindowState = WindowState.Maximized;
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        AlignVideoOverlayWindow();
        ScheduleVideoLayoutRefresh();
        QueueAdaptiveAudioDeviceUpdate();
        return true;
    }

    private static VideoDisplayDescription[] GetAvailableVideoDisplays()
    {
        // The first entry is always "auto". After it comes one entry per monitor, in
        // GetVideoMonitors order and numbered from 1.
        List<VideoDisplayDescription> displays =
        [
            new VideoDisplayDescription("auto", LocalizationService.Get("Automatique (écran actuel)"), string.Empty, string.Empty, string.Empty)
        ];
        IReadOnlyList<VideoMonitorInfo> monitors = GetVideoMonitors();
        Dictionary<string, string> friendlyNames = GetMonitorFriendlyNamesByGdiName();
        for (int index = 0; index < monitors.Count; index++)
        {
            VideoMonitorInfo monitor = monitors[index];
            int width = Math.Max(1, monitor.Monitor.Right - monitor.Monitor.Left);
            int height = Math.Max(1, monitor.Monitor.Bottom - monitor.Monitor.Top);
            string suffix = monitor.IsPrimary ? " • " + LocalizationService.Get("principal") : string.Empty;
            string resolution = $"{width} × {height}{suffix}";
            // A missing name gives null here, and the blank checks below handle that case. A
            // monitor whose id fell back to the hex handle finds no name.
            string plugAndPlayName = friendlyNames.GetValueOrDefault(monitor.Id);
            string title = $"{LocalizationService.Get("Écran")} {index + 1}";
            string plugAndPlaySuffix = string.IsNullOrWhiteSpace(plugAndPlayName)
                ? string.Empty
                : " • " + plugAndPlayName;
            // The full label joins the title, resolution, primary mark and friendly name, for
            // example "Écran 2 — 2560 × 1440 • principal • Name". The parts are also passed
            // separately.
            displays.Add(new VideoDisplayDescription(
                monitor.Id,
                title + " — " + resolution + plugAndPlaySuffix,
                title,
                plugAndPlayName ?? string.Empty,
                resolution));
        }

        return displays.ToArray();
    }

    private static Dictionary<string, string> GetMonitorFriendlyNamesByGdiName()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Adapters are enumerated by index until the enumeration call fails. There is no other
        // limit on the loop.
        for (uint adapterIndex = 0; ; adapterIndex++)
        {
            var adapter = new DisplayDeviceInfo { Size = (uint)Marshal.SizeOf<DisplayDeviceInfo>() };
            if (!EnumDisplayAdapters(IntPtr.Zero, adapterIndex, ref adapter, 0))
            {
                break;
            }

            string? adapterName = adapter.DeviceName?.Trim();
            if (string.IsNullOrWhiteSpace(adapterName))
            {
                continue;
            }

            // For each adapter the first attached monitor that yields a non-blank name wins. The
            // EDID name is tried before the device string, and the inner loop then stops. So each
            // adapter name maps to at most one name.
            for (uint monitorIndex = 0; ; monitorIndex++)
            {
                var monitor = new DisplayDeviceInfo { Size = (uint)Marshal.SizeOf<DisplayDeviceInfo>() };
                if (!EnumDisplayMonitorDevices(adapterName, monitorIndex, ref monitor, 1))
                {
                    break;
                }

                string? friendlyName = TryReadMonitorNameFromEdid(monitor.DeviceId);
                if (string.IsNullOrWhiteSpace(friendlyName))
                {
                    friendlyName = monitor.DeviceString?.Trim();
                }
                if (!string.IsNullOrWhiteSpace(friendlyName))
                {
                    // The key is the adapter's device name, which GetAvailableVideoDisplays looks
                    // up by monitor id.
                    names[adapterName] = friendlyName;
                    break;
                }
            }
        }

        return names;
    }
}
