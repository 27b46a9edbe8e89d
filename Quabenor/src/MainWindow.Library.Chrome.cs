using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private bool _isLibraryPointerInsideNavigation;
    private readonly LibraryDriveKeepAwakeService _libraryDriveKeepAwake = new();

    /// <summary>
    /// A menu in the application's style. With a context, the configured actions of that context
    /// (order, visibility) are applied each time it opens. While it is open, detail refreshes are
    /// deferred; they run once the last menu has closed.
    /// </summary>
    private ContextMenu CreateQuabenorContextMenu(ContextMenuContext? context = null)
    {
        var menu = new ContextMenu();
        menu.SetResourceReference(StyleProperty, "QuabenorContextMenuStyle");
        if (context is { } value)
            ContextMenuConfigurationService.Register(menu, value);
        menu.Opened += (_, _) =>
        {
            _openContextMenuCount++;
            _contextMenus.Apply(menu, () =>
            {
                var separator = new Separator();
                separator.SetResourceReference(StyleProperty, "QuabenorContextMenuSeparatorStyle");
                return separator;
            });
        };
        menu.Closed += (_, _) =>
        {
            _openContextMenuCount = Math.Max(0, _openContextMenuCount - 1);
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (_isClosing || HasOpenMenuOrVersionPicker) return;
                FlushDeferredLibraryDetailCards();
                FlushDeferredLibraryDetailUpdates();
                FlushDeferredMovieVersionRefresh();
                UpdateActiveTopmostProtection();
            });
        };
        return menu;
    }

    /// <summary>
    /// Opens the menu against its target; an empty menu is not opened.
    /// </summary>
    private static void OpenContextMenu(ContextMenu menu, UIElement? target, PlacementMode placement)
    {
        if (menu.Items.Count == 0) return;
        menu.PlacementTarget = target;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The element itself when it is a ScrollViewer, otherwise the first one below it in the
    /// visual tree, breadth first so the outermost viewer wins.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? root) => FindVisualDescendant<ScrollViewer>(root);

    private static ButtonChrome? FindChrome(Button button) => FindVisualDescendant<ButtonChrome>(button);

    private static T? FindVisualDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) return null;
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (current is T found) return found;
            if (current is not Visual and not System.Windows.Media.Media3D.Visual3D) continue;
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                pending.Enqueue(VisualTreeHelper.GetChild(current, index));
        }
        return null;
    }

    private void MarkLibraryPointerInsideNavigation()
    {
        _isLibraryPointerInsideNavigation = true;
        UpdateLibraryPressedVisuals();
    }

    private void MarkLibraryPointerOutsideNavigation()
    {
        _isLibraryPointerInsideNavigation = false;
        UpdateLibraryPressedVisuals();
    }

    /// <summary>
    /// The library button held down by the pointer is dimmed; releasing the button, or leaving
    /// the navigation, restores every library.
    /// </summary>
    private void UpdateLibraryPressedVisuals()
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed)
            _isLibraryPointerInsideNavigation = false;
        foreach (var label in _libraryNavigationNameLabels.Values)
        {
            var pressed = _isLibraryPointerInsideNavigation && FindLibraryNavigationButton(label) is { IsPressed: true };
            label.Opacity = pressed ? 0.7 : 1;
        }
    }

    private void OnLibraryButtonMouseEnter() => UpdateLibraryOptionsButtons();

    private void OnLibraryButtonMouseLeave() => UpdateLibraryOptionsButtons();

    /// <summary>
    /// The ⋮ button of a library shows only while the pointer is over that library's entry.
    /// </summary>
    private void UpdateLibraryOptionsButtons()
    {
        foreach (var label in _libraryNavigationNameLabels.Values)
        {
            if (FindLibraryNavigationButton(label) is not { Content: Grid content } button) continue;
            foreach (var options in content.Children.OfType<Button>())
                options.Visibility = button.IsMouseOver || options.IsMouseOver ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The navigation button holding a library name: name → details panel → content grid → button.
    /// </summary>
    private static Button? FindLibraryNavigationButton(FrameworkElement label) =>
        (label.Parent as FrameworkElement)?.Parent is Grid { Parent: Button button } ? button : null;

    /// <summary>
    /// Raises the dialog over the video, which may be shown in a topmost window, without leaving
    /// the dialog topmost.
    /// </summary>
    private static void BringAuxiliaryDialogAboveVideo(Window dialog)
    {
        if (!dialog.IsVisible) return;
        dialog.Topmost = true;
        dialog.Topmost = false;
    }

    /// <summary>
    /// Starts an outside application (browser, file explorer) and lets it come in front: a
    /// full-screen window is left first when asked, otherwise it stops being topmost. A failure to
    /// start shows the message given.
    /// </summary>
    private void OpenExternalApplicationInForeground(Action start, string failureMessage, bool leaveFullscreen = false)
    {
        if (_isFullscreen && leaveFullscreen)
            ToggleFullscreen();
        else if (Topmost)
            Topmost = false;
        try
        {
            start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException or PlatformNotSupportedException)
        {
            UiPerformanceTrace.Event("EXTERNAL_APPLICATION_FAILED", ex.Message);
            ShowToast(LocalizationService.Get(failureMessage));
        }
    }

    /// <summary>
    /// While the Playlists navigation is hidden, a playlist is reachable only from a library that
    /// shows it. One without such a library is given one chosen by the user; false when there is
    /// no library or the choice is cancelled.
    /// </summary>
    private bool EnsurePlaylistAccessibleWhenMainNavigationIsHidden(CustomPlaylistData playlist)
    {
        if (!_hideLibraryPlaylistsNavigation) return true;
        if (playlist.ShowInLibrary && _mediaLibraries.Any(library =>
                string.Equals(library.Name, playlist.LibraryName, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (_mediaLibraries.Count == 0)
        {
            QuabenorMessageBox.Show(DialogOwnerWindow,
                LocalizationService.Get("Ajoutez d’abord une médiathèque afin que chaque playlist reste accessible."),
                LocalizationService.Get("Playlists masquées"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!TryChoosePlaylistDestinations([playlist], _mediaLibraries, out var destinations)) return false;
        playlist.LibraryName = destinations[playlist];
        playlist.ShowInLibrary = true;
        return true;
    }

    /// <summary>
    /// Asks the library each playlist goes to. True only when the user confirmed and every
    /// playlist received one.
    /// </summary>
    private bool TryChoosePlaylistDestinations(
        IReadOnlyList<CustomPlaylistData> playlists,
        IReadOnlyList<MediaLibraryData> libraries,
        out Dictionary<CustomPlaylistData, string> destinations)
    {
        destinations = new Dictionary<CustomPlaylistData, string>();
        if (playlists.Count == 0) return true;
        if (libraries.Count == 0) return false;
        var dialog = new PlaylistDestinationDialog(playlists, libraries);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true) return false;
        destinations = dialog.Destinations;
        return playlists.All(destinations.ContainsKey);
    }

    /// <summary>
    /// Keeps the spinning drives of the library folders awake when the setting asks for it; with
    /// the setting off or no folder, the reads stop.
    /// </summary>
    private void RefreshLibraryDriveKeepAwake()
    {
        var folders = _mediaLibraries
            .SelectMany(library => library.Folders ?? [])
            .ToArray();
        _libraryDriveKeepAwake.Configure(_keepLibraryHardDrivesActive && !_isClosing && folders.Length > 0, folders);
    }

    /// <summary>
    /// Rebuilds the home sections from the libraries as they are now and shows them; a result
    /// built only from complete snapshots is also saved for the next start.
    /// </summary>
    private void RefreshLibraryHomeSections(string source)
    {
        if (_isClosing || LibraryHomeSectionsPanel is null) return;
        var started = UiPerformanceTrace.Start();
        if (!TryBuildLibraryHomeSections(false, out var sections, out var authoritative)) return;
        RenderLibraryHomeSections(sections, false);
        if (authoritative && CreateLibraryHomeSnapshot(sections) is { } snapshot)
            QueueLibraryHomeSnapshotSave(snapshot);
        UiPerformanceTrace.End("home.sections.refresh", started,
            $"source={source} sections={sections.Count} authoritative={authoritative}");
    }
}
