/*
 * Keeps the player window, its separate video overlay window and the audio output in step with the
 * display they sit on, and normalizes the stored settings for video, window, file association and
 * screenshots. The current display is found from the native window handle, and the adaptive audio
 * methods map that display id to an audio device. Display changes go through a transition:
 * BeginDisplayGeometryTransition hides chrome and queues one pass at Render priority.
 * CompleteDisplayGeometryTransition then re-lays out the view, realigns the native surfaces and
 * waits one rendered frame before finishing. A generation counter drops any pass that a newer
 * change has replaced.
 */
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MouseButton = System.Windows.Input.MouseButton;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using WindowState = System.Windows.WindowState;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Reads the monitor's marketing name from the EDID stored in the registry, or returns null
    /// when the id, the registry key or the name is missing. The interface id is split on '#', and
    /// its second and third parts name the DISPLAY enumeration subkeys, so "a#B#C#d" opens
    /// DISPLAY\B\C\Device Parameters.
    /// </summary>
    private static string? TryReadMonitorNameFromEdid(string deviceInterfaceId)
    {
        if (string.IsNullOrWhiteSpace(deviceInterfaceId))
        {
            return null;
        }

        var identifiers = deviceInterfaceId.Split('#', StringSplitOptions.None);
        if (identifiers.Length < 3 || string.IsNullOrWhiteSpace(identifiers[1]) || string.IsNullOrWhiteSpace(identifiers[2]))
        {
            return null;
        }

        try
        {
            using var parameters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{identifiers[1]}\{identifiers[2]}\Device Parameters");
            var edid = parameters?.GetValue("EDID") as byte[];
            // Fewer than 72 bytes cannot hold even the first 18-byte descriptor at offset 54.
            if (edid == null || edid.Length < 72)
            {
                return null;
            }

            // Walks the EDID detailed descriptor blocks, 18 bytes each, starting at 54 and
            // stopping before 126, which covers the four blocks at 54, 72, 90 and 108.
            for (var offset = 54; offset + 18 <= edid.Length && offset < 126; offset += 18)
            {
                // A block with three zero bytes and tag 0xFC is the EDID display-name descriptor;
                // its 13 text bytes start at offset 5 and are padded with newline or spaces, which
                // the Trim removes.
                if (edid[offset] == 0 && edid[offset + 1] == 0 && edid[offset + 2] == 0 && edid[offset + 3] == 0xFC)
                {
                    var name = Encoding.ASCII.GetString(edid, offset + 5, 13).Trim('\0', '\n', '\r', ' ');
                    return string.IsNullOrWhiteSpace(name) ? null : name;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the GDI device name of the monitor that holds most of the main window, or null
    /// before the handle exists or when the lookup fails.
    /// </summary>
    private string? GetCurrentVideoDisplayId()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return null;
        }

        var currentMonitor = MonitorFromWindow(_windowHandle, MonitorDefaultToNearest);
        if (currentMonitor == IntPtr.Zero)
        {
            return null;
        }

        var info = new MonitorInfoEx
        {
            Size = (uint)Marshal.SizeOf<MonitorInfoEx>(),
            Device = string.Empty
        };

        if (!GetMonitorInfoEx(currentMonitor, ref info))
        {
            return null;
        }

        var device = info.Device?.Trim();
        // A blank device name falls back to the monitor handle in hex, so handle 0x1A2B gives
        // "monitor:1A2B". That id is only stable while the handle is.
        return string.IsNullOrWhiteSpace(device) ? $"monitor:{currentMonitor.ToInt64():X}" : device;
    }

    /// <summary>
    /// Coalesces many display events into one adaptive audio pass: the queued flag blocks further
    /// queuing until the Background callback runs and clears it.
    /// </summary>
    private void QueueAdaptiveAudioDeviceUpdate()
    {
        if (!_adaptiveAudioModeEnabled || _adaptiveAudioUpdateQueued || _isClosing)
        {
            return;
        }

        _adaptiveAudioUpdateQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _adaptiveAudioUpdateQueued = false;
            if (!_isClosing)
            {
                ApplyAdaptiveAudioDeviceForCurrentDisplay();
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Switches audio output to the device mapped to the current display and returns false only
    /// when the display cannot be found or the player rejects the device. With adaptive mode off it
    /// forgets the last display and reports success.
    /// </summary>
    private bool ApplyAdaptiveAudioDeviceForCurrentDisplay(bool force = false, bool showToast = false)
    {
        if (!_adaptiveAudioModeEnabled)
        {
            _lastAdaptiveAudioDisplayId = null;
            return true;
        }

        var displayId = GetCurrentVideoDisplayId();
        if (string.IsNullOrWhiteSpace(displayId))
        {
            return false;
        }

        // LastOrDefault means that when duplicate mappings exist for a display, the last one wins.
        // A display with no mapping or a blank device maps to "auto".
        var mapping = _adaptiveAudioDisplayMappings.LastOrDefault(candidate =>
            string.Equals(candidate.DisplayId, displayId, StringComparison.OrdinalIgnoreCase));
        var deviceName = string.IsNullOrWhiteSpace(mapping?.AudioDevice) ? "auto" : mapping!.AudioDevice.Trim();
        // Skips the switch when both the display and the selected device are unchanged, unless
        // force is set.
        if (!force && string.Equals(_lastAdaptiveAudioDisplayId, displayId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_selectedAudioDevice, deviceName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!_mediaPlayer.SetAudioDevice(deviceName))
        {
            return false;
        }

        // Selection and display are recorded only after SetAudioDevice succeeds, so a failed
        // switch is retried on the next pass.
        _selectedAudioDevice = deviceName;
        _lastAdaptiveAudioDisplayId = displayId;
        QueueAudioRecoveryCheck(true);
        if (showToast)
        {
            // The toast shows the device's description when it is listed, otherwise the raw device
            // name.
            var label = GetAvailableAudioDevices().FirstOrDefault(device =>
                string.Equals(device.Name, deviceName, StringComparison.OrdinalIgnoreCase))?.Description ?? deviceName;
            ShowToast(LocalizationService.Format("Audio adaptatif • {0}", label));
        }

        return true;
    }

    /// <summary>
    /// Remembers the chosen device for the current display by updating the last matching mapping or
    /// appending a new one, and refreshes the stored display name. Marking the display as last
    /// applied keeps the next adaptive pass from treating it as a change.
    /// </summary>
    private void UpdateAdaptiveAudioMappingForCurrentDisplay(string deviceName)
    {
        if (!_adaptiveAudioModeEnabled)
        {
            return;
        }

        var displayId = GetCurrentVideoDisplayId();
        if (string.IsNullOrWhiteSpace(displayId))
        {
            return;
        }

        var displayName = GetAvailableVideoDisplays().FirstOrDefault(display =>
            string.Equals(display.Id, displayId, StringComparison.OrdinalIgnoreCase))?.Description ?? displayId;
        var mapping = _adaptiveAudioDisplayMappings.LastOrDefault(candidate =>
            string.Equals(candidate.DisplayId, displayId, StringComparison.OrdinalIgnoreCase));
        if (mapping is null)
        {
            mapping = new AdaptiveAudioDisplayMappingData { DisplayId = displayId };
            _adaptiveAudioDisplayMappings.Add(mapping);
        }

        mapping.DisplayName = displayName;
        mapping.AudioDevice = string.IsNullOrWhiteSpace(deviceName) ? "auto" : deviceName;
        _lastAdaptiveAudioDisplayId = displayId;
    }

    /// <summary>
    /// Any value other than the four known renderers, including null, becomes "auto"; the match
    /// ignores case and surrounding spaces.
    /// </summary>
    private static string NormalizeVideoOutputSetting(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "d3d11" => "d3d11",
            "d3d9" => "d3d9",
            "opengl" => "opengl",
            "software" => "software",
            _ => "auto"
        };
    }

    /// <summary>
    /// Accepts "W:H" with each side in 1..10000, so " 4 : 3 " becomes "4:3". Anything else, such as
    /// "0:5" or "4:3:2", falls back to "16:9".
    /// </summary>
    private static string NormalizeCustomAspectRatio(string? value)
    {
        var parts = value?.Trim().Split(':', StringSplitOptions.TrimEntries) ?? [];
        if (parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)
            && width is >= 1 and <= 10000
            && height is >= 1 and <= 10000)
        {
            return $"{width}:{height}";
        }

        return "16:9";
    }

    /// <summary>
    /// Non-finite input becomes 0. Otherwise the value is clamped to -2 through log2(10), about
    /// 3.32, so 5 becomes about 3.32.
    /// </summary>
    private static double NormalizeVideoZoom(double value)
    {
        var maximum = Math.Log(10d, 2d);
        if (!double.IsFinite(value))
        {
            return 0;
        }

        return Math.Clamp(value, -2d, maximum);
    }

    /// <summary>
    /// Blank or "no" means no forced ratio. A preset match returns the preset's own spelling, and a
    /// valid custom "W:H" in 1..10000 is rebuilt without spaces. Anything else becomes "no".
    /// </summary>
    private static string NormalizeVideoAspectRatio(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase))
        {
            return "no";
        }

        var preset = VideoAspectOptions.FirstOrDefault(option =>
            string.Equals(option.Value, normalized, StringComparison.OrdinalIgnoreCase));
        // A non-blank Value means an option matched.
        if (!string.IsNullOrWhiteSpace(preset.Value))
        {
            return preset.Value;
        }

        var parts = normalized.Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)
            && width is >= 1 and <= 10000
            && height is >= 1 and <= 10000)
        {
            return $"{width}:{height}";
        }

        return "no";
    }

    private static string NormalizeInterfaceLanguage(string? value)
    {
        return InterfaceLanguages.Normalize(value);
    }

    /// <summary>
    /// Unknown or missing values fall back on the older boolean setting: true gives "always", false
    /// gives "never".
    /// </summary>
    private static string NormalizeTopmostBehavior(string? value, bool legacyAlwaysOnTop)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "always" => "always",
            "playback" => "playback",
            "selective" => "selective",
            "never" => "never",
            _ => legacyAlwaysOnTop ? "always" : "never"
        };
    }

    /// <summary>
    /// "selective" keeps the window topmost just like "always", and "playback" does so only while
    /// the player reports playing.
    /// </summary>
    private bool ShouldKeepWindowTopmostNow()
    {
        return _topmostBehavior switch
        {
            "always" or "selective" => true,
            "playback" => _mediaPlayer.IsPlaying,
            _ => false
        };
    }

    /// <summary>
    /// An empty or fully rejected list means every supported extension, so associations never end
    /// up with no types.
    /// </summary>
    private static string[] NormalizeFileAssociationExtensions(IEnumerable<string>? extensions)
    {
        var normalized = FileAssociationService.NormalizeExtensions(extensions);
        return normalized.Length == 0
            ? FileAssociationService.SupportedFileTypes.Select(type => type.Extension).ToArray()
            : normalized;
    }

    /// <summary>
    /// Registers or removes the file associations through FileAssociationService and returns
    /// whether that worked. Failures show a toast only when showToast is set.
    /// </summary>
    private bool ApplyFileAssociations(bool showToast = false, IEnumerable<string>? previousCustomFileAssociationExtensions = null)
    {
        var executablePath = Environment.ProcessPath;
        // When the running process is not Quabenor.exe, a Quabenor.exe next to the app is preferred. If
        // that file is absent, the process path stays and is registered as long as it exists.
        if (string.IsNullOrWhiteSpace(executablePath)
            || !string.Equals(Path.GetFileName(executablePath), "Quabenor.exe", StringComparison.OrdinalIgnoreCase))
        {
            var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Quabenor.exe");
            if (File.Exists(fallbackPath))
            {
                executablePath = fallbackPath;
            }
        }

        // Even the fallback path must exist on disk, otherwise nothing is registered.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            if (showToast)
            {
                ShowToast("Le chemin de Quabenor est introuvable pour l’association des fichiers");
            }

            return false;
        }

        if (!FileAssociationService.TryApply(
            _fileAssociationsEnabled,
            _fileAssociationExtensions,
            executablePath,
            _customFileAssociationTypes,
            previousCustomFileAssociationExtensions,
            out var error))
        {
            if (showToast)
            {
                ShowToast(LocalizationService.Format("Association des fichiers impossible : {0}", error));
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps the on and off synonyms onto "yes" and "no"; anything else, null included, is "auto".
    /// </summary>
    private static string NormalizeHdrMode(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "yes" or "on" or "enabled" => "yes",
            "no" or "off" or "disabled" => "no",
            _ => "auto"
        };
    }

    /// <summary>
    /// Expands environment variables and makes the path absolute. A blank or malformed path falls
    /// back to the user's Pictures folder.
    /// </summary>
    private static string NormalizeScreenshotBaseDirectory(string? value)
    {
        var defaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultDirectory;
        }

        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return defaultDirectory;
        }
    }

    /// <summary>
    /// Rejects names that would leave the folder or hold characters that are invalid in a file
    /// name, so "..", "a/b" or blank all become "Quabenor".
    /// </summary>
    private static string NormalizeScreenshotFolderName(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized is "." or ".."
            || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return "Quabenor";
        }

        return normalized;
    }

    /// <summary>
    /// Only "jpg" in any case selects JPEG; every other value is PNG.
    /// </summary>
    private static string NormalizeScreenshotFormat(string? value)
    {
        return string.Equals(value?.Trim(), "jpg", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
    }

    private static string NormalizeScreenshotAffixMode(string? value)
    {
        return string.Equals(value?.Trim(), "suffix", StringComparison.OrdinalIgnoreCase) ? "suffix" : "prefix";
    }

    /// <summary>
    /// Runs once per media, after a video track exists and the surface is ready, and applies the
    /// startup fullscreen and display preferences. The preserve flag is consumed even when it
    /// causes an early return, so it affects only the current media.
    /// </summary>
    private void ApplyVideoStartupPresentation()
    {
        if (_videoStartupPresentationAppliedForCurrentMedia
            || _currentMedia == null
            || _mediaPlayer.VideoTrackCount <= 0
            || !_videoSurfaceReady)
        {
            return;
        }

        _videoStartupPresentationAppliedForCurrentMedia = true;
        var preserveWindowPresentation = _preserveWindowPresentationForCurrentMedia;
        _preserveWindowPresentationForCurrentMedia = false;
        if (preserveWindowPresentation)
        {
            return;
        }

        ApplyVideoStartInterfacePreference();

        // Windowed start, or a window that is already fullscreen, only moves to the preferred
        // display.
        if (!_startVideoFullscreen || _isFullscreen)
        {
            MoveWindowToPreferredVideoDisplay();
            return;
        }

        // The fullscreen switch is deferred to Render priority. It is dropped if the media
        // changed, a transition began or the window closed in the meantime.
        var capturedMedia = _currentMedia;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isClosing && !_isFullscreen && !_fullscreenTransitionInProgress && ReferenceEquals(_currentMedia, capturedMedia))
            {
                ToggleFullscreen(true);
            }
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// During the startup stabilizing phase the controls are left alone, so they are hidden only
    /// once startup has settled.
    /// </summary>
    private void ApplyVideoStartInterfacePreference()
    {
        if (!_playbackControlsStartupStabilizing)
        {
            HidePlaybackControls();
        }
    }

    /// <summary>
    /// Returns null for "auto" or before the window handle exists. A preferred display that is no
    /// longer connected is reset to "auto" as a side effect.
    /// </summary>
    private VideoMonitorInfo? GetPreferredVideoMonitor()
    {
        if (_windowHandle == IntPtr.Zero || string.Equals(_preferredVideoDisplay, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var monitor = GetVideoMonitors().FirstOrDefault(candidate =>
            string.Equals(candidate.Id, _preferredVideoDisplay, StringComparison.OrdinalIgnoreCase));
        if (monitor == null)
        {
            _preferredVideoDisplay = "auto";
        }

        return monitor;
    }

    /// <summary>
    /// Places the window on the preferred monitor: fullscreen windows take that monitor's full
    /// bounds, and windowed ones are centred in its work area, keeping their size where it fits.
    /// </summary>
    private void MoveWindowToPreferredVideoDisplay()
    {
        var monitor = GetPreferredVideoMonitor();
        if (monitor == null)
        {
            return;
        }

        if (_isFullscreen)
        {
            var present = monitor.Monitor;
            // Already covering the target monitor means nothing to move.
            if (GetWindowRect(_windowHandle, out var current) && current.Equals(present))
            {
                return;
            }

            if (!ApplyFullscreenNativeBounds(present, IntPtr.Zero, updateVisibility: false, presentImmediately: true))
            {
                return;
            }

            ScheduleVideoLayoutRefresh();
            QueueAdaptiveAudioDeviceUpdate();
            return;
        }

        // A maximized window is restored to normal so it can be moved, then maximized again. This
        // is skipped when startup fullscreen is wanted.
        var restoreMaximized = WindowState == WindowState.Maximized && !_startVideoFullscreen;
        if (restoreMaximized && TryGetFullscreenBounds(out var currentMaximized)
            && currentMaximized.Equals(monitor.Monitor))
        {
            return;
        }

        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        if (!GetWindowRect(_windowHandle, out var rect))
        {
            return;
        }

        // Size is clamped to the work area and then centred. A 2000×800 window in a 1920×1040 work
        // area at 0,0 becomes 1920×800 at x 0, y 120.
        var target = monitor.WorkArea;
        var availableWidth = Math.Max(1, target.Right - target.Left);
        var availableHeight = Math.Max(1, target.Bottom - target.Top);
        var width = Math.Min(Math.Max(1, rect.Right - rect.Left), availableWidth);
        var height = Math.Min(Math.Max(1, rect.Bottom - rect.Top), availableHeight);
        var x = target.Left + ((availableWidth - width) / 2);
        var y = target.Top + ((availableHeight - height) / 2);

        SetWindowPos(_windowHandle, IntPtr.Zero, x, y, width, height,
            SwpNoZOrder | SwpNoOwnerZOrder | SwpNoActivate);

        if (restoreMaximized)
        {
            // Re-maximizing after the move makes the maximized state apply to the new monitor.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_isClosing && !_isFullscreen)
                {
                    WindowState = WindowState.Maximized;
                }
            }), DispatcherPriority.Render);
        }

        QueueAdaptiveAudioDeviceUpdate();
    }

    /// <summary>
    /// Takes the overlay's native handle once it exists, hides it from view while the startup
    /// presentation is pending, and installs its window procedure hook.
    /// </summary>
    private void VideoOverlayWindow_OnSourceInitialized(object? sender, EventArgs e)
    {
        if (_videoOverlayWindow == null)
        {
            return;
        }

        _videoOverlayHandle = new WindowInteropHelper(_videoOverlayWindow).Handle;
        if (_videoOverlayHandle == IntPtr.Zero)
        {
            return;
        }

        if (_startupWindowPresentationPending)
        {
            SetWindowCloaked(_videoOverlayHandle, true);
            _startupWindowsCloaked = true;
        }

        _videoOverlaySource = HwndSource.FromHwnd(_videoOverlayHandle);
        _videoOverlaySource?.CompositionTarget?.RenderMode = RenderMode.Default;
        _videoOverlaySource?.AddHook(VideoOverlayWindowProcedure);
    }

    /// <summary>
    /// Reacts only to scale changes that FloatingSurfaceDpiService attributes to the owner. It
    /// re-lays out the overlay, starts a geometry transition and re-checks the audio device for the
    /// display.
    /// </summary>
    private void VideoOverlayWindow_OnDpiChanged(object? sender, DpiChangedEventArgs e)
    {
        if (sender is not System.Windows.Window window || !FloatingSurfaceDpiService.IsOwnerScaleChange(window, e))
        {
            return;
        }

        QueuePlayerDpiLayoutDiagnostics("overlay", e);
        VideoOverlay.InvalidateMeasure();
        VideoOverlay.InvalidateArrange();
        VideoOverlay.InvalidateVisual();
        QueueResponsiveInterfaceScaleUpdate();
        BeginDisplayGeometryTransition("overlay-dpi");
        ScheduleVideoLayoutRefresh();
        QueueAdaptiveAudioDeviceUpdate();
    }

    /// <summary>
    /// Shows and aligns the overlay unless startup is unfinished, the window is closing or
    /// minimized, or the library home is shown. The presentation state is updated before the
    /// library check so the overlay is hidden in that case.
    /// </summary>
    private void ShowVideoOverlayWindow()
    {
        if (!_applicationStartupReady || _videoOverlayWindow == null || _isClosing || WindowState == WindowState.Minimized || (_windowHandle != IntPtr.Zero && IsIconic(_windowHandle)))
        {
            return;
        }

        _videoOverlayWindow.Owner = this;
        UpdateVideoOverlayPresentationState();

        if (_isLibraryHomeVisible)
        {
            return;
        }

        if (!_videoOverlayWindow.IsVisible)
        {
            _videoOverlayWindow.Show();
        }

        if (_videoOverlayHandle == IntPtr.Zero)
        {
            _videoOverlayHandle = new WindowInteropHelper(_videoOverlayWindow).Handle;
        }

        AlignVideoOverlayWindow();
        RecoverPlayerOverlayIfNeeded();
        // A second layout and alignment pass at Render priority catches sizes that were only
        // settled after the window was first shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_videoOverlayWindow == null || !_videoOverlayWindow.IsVisible || _isClosing)
            {
                return;
            }

            VideoOverlay.InvalidateMeasure();
            VideoOverlay.InvalidateArrange();
            VideoOverlay.InvalidateVisual();
            _videoOverlayWindow.UpdateLayout();
            AlignVideoOverlayWindow();
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Keeps the overlay element visible but stops it taking input while startup is unfinished, a
    /// modal is open or the library home is shown. For the library home it also hides the native
    /// overlay window.
    /// </summary>
    private void UpdateVideoOverlayPresentationState()
    {
        var hideInteractiveOverlay = !_applicationStartupReady
            || _modalDialogDepth > 0
            || SecondaryWindowService.IsModalOpen
            || _isLibraryHomeVisible;

        if (_isLibraryHomeVisible && _videoOverlayHandle != IntPtr.Zero && IsWindowVisible(_videoOverlayHandle))
        {
            ShowWindow(_videoOverlayHandle, SwHide);
            // Clearing this flag keeps a later display transition from treating the overlay as one
            // it hid itself.
            _videoOverlayHiddenForDisplayChange = false;
        }

        VideoOverlay.Visibility = Visibility.Visible;
        VideoOverlay.IsHitTestVisible = !hideInteractiveOverlay;
    }

    /// <summary>
    /// Puts the fullscreen window and a visible overlay above the taskbar. Any open dialog, menu,
    /// secondary window, screen capture in front or minimized state leaves the z-order alone.
    /// </summary>
    private void BringFullscreenWindowsAboveTaskbar()
    {
        if (!_applicationStartupReady
            || !_isFullscreen
            || _isClosing
            || _windowHandle == IntPtr.Zero
            || _fullscreenNativeBounds.HasValue
            || SecondaryWindowService.HasOpenWindows
            || WindowState == WindowState.Minimized
            || (_windowHandle != IntPtr.Zero && IsIconic(_windowHandle))
            || HasOpenMenuOrVersionPicker
            || _windowsCommandTopmostSuspended
            || _modalDialogDepth > 0
            || _settingsDialogOpening
            || _auxiliaryDialogs.Any(dialog => dialog.IsVisible)
            || IsWindowsScreenCaptureForeground())
        {
            return;
        }

        if (TryGetFullscreenBounds(out var bounds))
        {
            // When the window is maximized or its rectangle differs from the fullscreen bounds,
            // the bounds are reapplied together with the topmost order; otherwise only the z-order
            // changes.
            if (IsZoomed(_windowHandle) || !GetWindowRect(_windowHandle, out var currentBounds) || !currentBounds.Equals(bounds))
            {
                ApplyFullscreenNativeBounds(bounds, insertAfter: HwndTopmost, updateVisibility: false, presentImmediately: false);
            }
            else
            {
                SetWindowPos(_windowHandle, HwndTopmost, 0, 0, 0, 0,
                    SwpNoMove | SwpNoSize | SwpNoOwnerZOrder | SwpNoActivate);
            }
        }
        else
        {
            SetWindowPos(_windowHandle, HwndTopmost, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoOwnerZOrder | SwpNoActivate);
        }

        if (_videoOverlayHandle != IntPtr.Zero && IsWindowVisible(_videoOverlayHandle))
        {
            SetWindowPos(_videoOverlayHandle, HwndTopmost, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoOwnerZOrder | SwpNoActivate);
        }
    }

    /// <summary>
    /// Filters repeated display-mode messages: it returns false only when monitor, bounds, work
    /// area and both message parameters equal the last recorded notification. If the monitor cannot
    /// be read, the memory is cleared and the message counts as new.
    /// </summary>
    private bool IsNewDisplayModeNotification(IntPtr window, IntPtr wParam, IntPtr lParam)
    {
        var monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            _lastDisplayModeNotification = null;
            return true;
        }

        var notification = new DisplayModeNotification(monitor, info.Monitor, info.WorkArea, (int)lParam.ToInt64(), (int)wParam.ToInt64());
        if (_lastDisplayModeNotification == notification)
        {
            return false;
        }

        _lastDisplayModeNotification = notification;
        return true;
    }

    /// <summary>
    /// Starts one coalesced geometry pass. It does nothing during a live resize, before load, while
    /// closing or while a pass is already queued. Each call that gets through raises the
    /// generation, so only the latest pass completes.
    /// </summary>
    private void BeginDisplayGeometryTransition(string reason)
    {
        if (_isClosing || !IsLoaded)
        {
            return;
        }

        if (_isLiveWindowResize)
        {
            return;
        }

        if (_displayGeometryPassQueued)
        {
            return;
        }

        SeedTopBarPointerPosition();
        SeedPlaybackPointerPosition();
        var generation = ++_displayTransitionGeneration;
        _displayGeometryPassQueued = true;
        // Chrome is not suspended on the library home, while startup or the video surface is still
        // settling, or when the overlay is hidden for startup.
        var suppressChrome = _playbackControlsStartupStabilizing
            || (_currentMedia != null && !_videoSurfaceReady);
        var suspendChrome = !_isLibraryHomeVisible && !suppressChrome && !_videoOverlayHiddenForStartup;
        UiPerformanceTrace.Event(
            "PLAYER_DISPLAY_GEOMETRY_BEGIN",
            $"generation={generation} source={reason} library_home={_isLibraryHomeVisible} " +
            $"fullscreen={_isFullscreen} suspend_chrome={suspendChrome} " +
            $"top={ToolBarHost.Visibility} bottom={ControlsPanel.Visibility}");

        if (suspendChrome)
        {
            HideTopBarForDisplayChange();
        }

        // The native overlay is hidden only when it is visible and not already hidden for a
        // display change, so the flag marks overlays this transition owns.
        if (suspendChrome
            && !_videoOverlayHiddenForDisplayChange
            && _videoOverlayHandle != IntPtr.Zero
            && IsWindowVisible(_videoOverlayHandle))
        {
            _videoOverlayHiddenForDisplayChange = true;
            ShowWindow(_videoOverlayHandle, SwHide);
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            _displayGeometryPassQueued = false;
            CompleteDisplayGeometryTransition(generation);
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Saves the toolbar's visibility, input, opacity, offset and hide-timer state, then hides it.
    /// The guard keeps a second call from overwriting the saved state with the hidden one.
    /// </summary>
    private void HideTopBarForDisplayChange()
    {
        if (_topBarHiddenForDisplayChange)
        {
            return;
        }

        _topBarHiddenForDisplayChange = true;
        _topBarVisibilityBeforeDisplayChange = ToolBarHost.Visibility;
        _topBarHitTestBeforeDisplayChange = ToolBarHost.IsHitTestVisible;
        _topBarOpacityBeforeDisplayChange = ToolBarHost.Opacity;
        _topBarTranslateBeforeDisplayChange = ToolBarTranslate.Y;
        _toolBarHideTimerBeforeDisplayChange = _toolBarHideTimer.IsEnabled;
        // Clearing the running animations lets the local values below take effect instead of being
        // overridden by an animation.
        _toolBarAnimationVersion++;
        ToolBarHost.BeginAnimation(OpacityProperty, null);
        ToolBarTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        _toolBarHideTimer.Stop();
        ToolBarHost.IsHitTestVisible = false;
        // Hidden rather than Collapsed keeps the toolbar's layout space, so hiding it does not
        // itself change the geometry being measured.
        ToolBarHost.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Restores exactly the saved toolbar state and restarts the hide timer only if it was running
    /// before.
    /// </summary>
    private void RestoreTopBarAfterDisplayChange()
    {
        if (!_topBarHiddenForDisplayChange)
        {
            return;
        }

        ToolBarHost.BeginAnimation(OpacityProperty, null);
        ToolBarTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        ToolBarHost.Opacity = _topBarOpacityBeforeDisplayChange;
        ToolBarTranslate.Y = _topBarTranslateBeforeDisplayChange;
        ToolBarHost.Visibility = _topBarVisibilityBeforeDisplayChange;
        ToolBarHost.IsHitTestVisible = _topBarHitTestBeforeDisplayChange;
        _topBarHiddenForDisplayChange = false;

        if (_toolBarHideTimerBeforeDisplayChange)
        {
            RestartToolBarHideTimer("display-restored", keepPlaybackControlsVisible: false);
        }
    }

    /// <summary>
    /// Performs the queued pass for one generation: insets and scale first, then layout, then the
    /// native video surface and overlay are fitted to the new layout. The native steps need the
    /// measured sizes, so the order matters.
    /// </summary>
    private void CompleteDisplayGeometryTransition(int generation)
    {
        if (_isClosing || generation != _displayTransitionGeneration)
        {
            return;
        }

        UpdateMaximizedWorkAreaInsets();
        UpdateResponsiveInterfaceScale();
        AppShell.InvalidateMeasure();
        AppShell.InvalidateArrange();
        VideoView.InvalidateMeasure();
        VideoView.InvalidateArrange();
        AppShell.UpdateLayout();

        ResizeNativeVideoSurfaceToView();
        AttachVideoOutput();
        RequestVideoSurfaceRedraw();
        _videoOverlayWindow?.UpdateLayout();
        AlignVideoOverlayWindow();
        BringFullscreenWindowsAboveTaskbar();

        // The calls above can start a newer transition, so the generation is checked again before
        // marking this one prepared.
        if (generation != _displayTransitionGeneration)
        {
            return;
        }

        _displayGeometryPreparedGeneration = generation;
        // Sets a presentation deadline 250 ms from now.
        _displayGeometryPresentationDeadline = Environment.TickCount64 + 250L;
        EventHandler? finishAfterRender = null;
        // One-shot handler: it unsubscribes on the first rendered frame and finishes the
        // transition only if it is still current and not already marked ready.
        finishAfterRender = (_, _) =>
        {
            CompositionTarget.Rendering -= finishAfterRender;
            if (_isClosing || generation != _displayTransitionGeneration || IsDisplayGeometryReady)
            {
                return;
            }

            _displayGeometryReadyGeneration = generation;
            UiPerformanceTrace.Event("PLAYER_DISPLAY_GEOMETRY_READY", $"generation={generation} library_home={_isLibraryHomeVisible}");
            FinishDisplayGeometryTransition(generation);
        };
        CompositionTarget.Rendering += finishAfterRender;
    }
}
