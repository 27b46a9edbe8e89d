using System.Windows;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer;

// Constants and fixed values of MainWindow: layout sizes, filter keys, media extensions, timings,
// and the Win32 values its native calls pass.
public partial class MainWindow
{
    // Window and bottom bar sizes. The window opens at the reference width and never gets narrower
    // than the minimum the bottom bar handles.
    private const double BottomBarResponsiveReferenceWidth = 1200;
    private const double BottomBarResponsiveMinimumWidth = 640;
    private const double BottomBarTitleMinimumWidth = 120;
    private const double BottomBarTitleResizeCurve = 0.5;
    private const double MiniPlayerSeekThumbSize = 12;
    private const double MiniPlayerSeekTrackHorizontalInset = 6;
    private const double VideoAspectRatio = 16d / 9d;
    /// <summary>Zoom steps of the pan mode, in percent, in increasing order.</summary>
    private static readonly int[] VideoPanZoomSteps = [100, 125, 150, 175, 200, 250, 300, 400];
    /// <summary>The startup screen sits above the shell and below the title bar (Z-index 20).</summary>
    private const int StartupBarrierLayer = 10;

    // Library card layout.
    private const int LibraryGridColumnsMaximum = 10;
    private const double FixedLibraryListSizePercent = 100;
    private const double LibraryPosterHorizontalGap = 16;
    private const double LibraryPosterTitleHeight = 36;
    private const double LibraryPosterYearHeight = 18;
    private const double LibraryProgressOverlayHeight = 28;
    private const int LibraryPersonCreditsProgressiveBatchSize = 24;
    private const int LibraryStartupPosterPreloadLimit = 48;
    private const int LibraryStartupImagePreloadCapacity = 96;

    // Filter keys (the ids of LibraryDisplayFilterCatalog and of the playlist media kinds).
    private const string AllLibraryGenresLabel = "Tous les genres";
    private const string GlobalSearchFilterAll = "all";
    private const string IncompleteCollectionFilter = LibraryDisplayFilterCatalog.IncompleteCollection;
    private static readonly string[] LibraryStatusFilterKeys = LibraryDisplayFilterCatalog.AllKeys();
    private static readonly string[] LibrarySeriesStatusFilterKeys =
        ["Statut : En cours", "Statut : Terminée", "Statut : Annulée"];
    private static readonly string[] CustomPlaylistMediaTypeFilterKeys =
        ["Films", "Séries", "Saisons", "Épisodes", "Autres"];
    private const string CustomPlaylistDeletionWarning =
        "La playlist sera supprimée. Les médias qu’elle contient restent dans la bibliothèque.";
    private const string WatchedThresholdPercentageMode = "percentage";
    private const string WatchedThresholdTimeMode = "time";
    private static string EpisodeDisplayFormat = "{0}. {1}";

    // Media files: every supported extension, and the video ones that enhanced playback handles.
    private static readonly HashSet<string> MediaExtensions = new(
        FileAssociationService.SupportedFileTypes.Select(type => type.Extension), StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> EnhancedVideoExtensions = new(
        FileAssociationService.SupportedFileTypes.Where(type => !type.IsAudio).Select(type => type.Extension),
        StringComparer.OrdinalIgnoreCase);

    // Timings (milliseconds unless named otherwise).
    private const int SeekTargetToleranceMs = 250;
    private const long ChapterSkipReturnWindowMs = 5000;
    private const long MaximumChapterSkipMs = 180_000;
    private const long MaximumCreditsSkipMs = 600_000;
    private const int SkipperSearchMinutes = 10;
    /// <summary>Share of the media length after which the next media is prepared.</summary>
    private const double EnhancedPreloadStartProgress = 0.9;
    private static readonly TimeSpan UpdateStartupDelay = TimeSpan.FromSeconds(30);

    // Brushes of the bottom bar layout editor and of selected rows.
    private static readonly Brush BottomBarLayoutNormalBorderBrush = Frozen(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
    private static readonly Brush BottomBarLayoutNormalFillBrush = Frozen(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
    private static readonly Brush BottomBarLayoutSelectedBorderBrush = Frozen(Color.FromRgb(0x4C, 0xA3, 0xFF));
    private static readonly Brush BottomBarLayoutSelectedFillBrush = Frozen(Color.FromArgb(0x33, 0x4C, 0xA3, 0xFF));
    private static readonly Brush SelectionActiveBackground = Frozen(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
    private static readonly Brush SelectionInactiveBackground = Brushes.Transparent;
    private static readonly Brush SelectionActiveForeground = Brushes.White;
    private static readonly Brush SelectionInactiveForeground = Frozen(Color.FromRgb(0xC8, 0xC8, 0xC8));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // Attached values the library keeps on its artwork hosts.
    private static readonly DependencyProperty ArtworkRequestVersionProperty =
        DependencyProperty.RegisterAttached("ArtworkRequestVersion", typeof(object), typeof(MainWindow));
    private static readonly DependencyProperty RenderedSeasonPosterKeyProperty =
        DependencyProperty.RegisterAttached("RenderedSeasonPosterKey", typeof(object), typeof(MainWindow));

    // Win32 values.
    private const int WindowMoveHotkeyBaseId = 0x5100;
    /// <summary>dwExtraInfo of the keyboard events the window replays itself, so its hook lets them through.</summary>
    private const nint DesktopShortcutReplayMarker = 0x51554142;
    private const int DwmWindowCornerPreference = 33;
    private const int DwmBorderColor = 34;
    private const uint EventObjectShow = 0x8002;
    private const uint WinEventOutOfContext = 0x0000;
    private const uint WinEventSkipOwnProcess = 0x0002;
    private const int HitTransparent = -1;
    private static readonly IntPtr HwndTopmost = new(-1);
    private static readonly IntPtr HwndNotTopmost = new(-2);
    private const uint KeyEventKeyUp = 0x0002;
    private const uint LlInjectedFlag = 0x10;
    private const int LlKeyDown = 0x0100;
    private const int LlKeyUp = 0x0101;
    private const int LlSysKeyDown = 0x0104;
    private const int LlSysKeyUp = 0x0105;
    private const uint MonitorDefaultToNearest = 2;
    private const uint MonitorInfoPrimary = 1;
    private const int SwRestore = 9;
    private const int SwHide = 0;
    private const int SwMinimize = 6;
    private const int SwShowMaximized = 3;
    private const int ScSize = 0xF000;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpNoOwnerZOrder = 0x0200;
    private const int VkLeft = 0x25;
    private const int VkUp = 0x26;
    private const int VkRight = 0x27;
    private const int VkDown = 0x28;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkD = 0x44;
    private const int VkM = 0x4D;
    private const int VkLeftWindows = 0x5B;
    private const int VkRightWindows = 0x5C;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmNcHitTest = 0x0084;
    private const int WmNcLeftButtonDown = 0x00A1;
    private const int WmSysCommand = 0x0112;
    private const int WmsizingLeft = 1;
    private const int WmsizingRight = 2;
    private const int WmsizingTop = 3;
    private const int WmsizingTopleft = 4;
    private const int WmsizingTopright = 5;
    private const int WmsizingBottom = 6;
    private const int WmsizingBottomleft = 7;
    private const int WmsizingBottomright = 8;
}
