/*
 * Builds the main window's borderless shell and wires its events. Sizing and chrome are set first.
 * A grid is then built with an auto-sized title row and a content row, wrapped in a client-area
 * control and set as the window's content. Caption buttons, keyboard, drag-and-drop, size,
 * location, state, DPI and closing events are routed to handlers of this partial class. Window
 * lifecycle events capture the native handle and complete two startup signals.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using FusePlayer.Controls;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using SelectionMode = System.Windows.Controls.SelectionMode;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Bitmap = System.Drawing.Bitmap;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace FusePlayer;

public partial class MainWindow
{
    internal MainWindow(Services.StartupVisualPalette palette)
    {
        ApplicationStartup.Diagnostic("MAIN_WINDOW_CTOR_BEGIN", "single_window=true minimal_shell=true");
        Title = "Quabenor";
        Width = BottomBarResponsiveReferenceWidth;
        Height = 748;
        MinWidth = BottomBarResponsiveMinimumWidth;
        MinHeight = 360;
        // Manual placement means WPF does not center the window; its position comes from Left and
        // Top, which this constructor leaves unset.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        ShowActivated = true;
        Icon = palette.Icon;
        FontFamily = new FontFamily("Segoe UI");
        // The chained assignment sets all three to true; AllowDrop is what lets the DragOver and
        // Drop handlers wired below receive drops at all.
        SnapsToDevicePixels = UseLayoutRounding = AllowDrop = true;
        // Resource references, unlike fixed brushes, pick up the named brushes whenever those
        // resources are defined or replaced later.
        SetResourceReference(BackgroundProperty, "BackgroundPrimaryShade006");
        SetResourceReference(ForegroundProperty, "TextPrimaryShade014");
        // Zero caption height and resize border remove the system drag and resize areas, so moving
        // the window relies on the title bar's mouse-down handler.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0), NonClientFrameEdges = NonClientFrameEdges.None, UseAeroCaptionButtons = false
        });
        TitleBar = new WindowTopBar();
        TitleRow = new RowDefinition { Height = GridLength.Auto };
        // The root is painted with a fixed brush from the palette rather than a resource
        // reference, so its color does not follow resource changes.
        var startupRoot = new Grid { Background = new SolidColorBrush(palette.Background) };
        StartupRoot = startupRoot;
        // Row 0 sizes to the title bar and row 1 takes the remaining height; the title bar sets no
        // row, so it lands in row 0.
        StartupRoot.RowDefinitions.Add(TitleRow);
        StartupRoot.RowDefinitions.Add(new RowDefinition());
        StartupRoot.Children.Add(TitleBar);
        // A z-index of 20 keeps the title bar drawn above any lower-indexed children of the same
        // grid that overlap its row.
        Panel.SetZIndex(TitleBar, 20);
        ChromeClientArea = new WindowClientArea { Child = StartupRoot };
        Content = ChromeClientArea;
        Services.SecondaryWindowService.SetExempt(this, true);
        TitleBar.Loaded += TitleBar_OnLoaded;
        TitleBar.SizeChanged += TitleBar_OnSizeChanged;
        TitleBar.MouseLeftButtonDown += TitleBar_OnMouseLeftButtonDown;
        WindowMinimizeCaption.Click += MinimizeButton_OnClick;
        MaximizeButton.Click += MaximizeButton_OnClick;
        WindowCloseCaption.Click += CloseButton_OnClick;
        PreviewKeyDown += Window_OnPreviewKeyDown;
        DragOver += Window_OnDragOver; Drop += Window_OnDrop; SizeChanged += Window_OnSizeChanged; LocationChanged += Window_OnLocationChanged; StateChanged += Window_OnStateChanged; DpiChanged += Window_OnDpiChanged; Closing += Window_OnClosing;
        // The native window handle exists only from SourceInitialized onward, so it is captured
        // here before the native appearance calls that use it.
        SourceInitialized += (_, _) =>
        {
            _windowHandle = new WindowInteropHelper(this).Handle;
            ApplyNativeWindowAppearance();
            ApplicationStartup.Diagnostic("STARTUP_FIRST_WINDOW_CREATED", $"hwnd={_windowHandle} instances=1 close_connected=true");
        };
        // TrySetResult is used because Loaded can fire more than once; a second SetResult would
        // throw on the already completed source.
        Loaded += (_, _) => _startupShellLoaded.TrySetResult();
        ContentRendered += (_, _) =>
        {
            // ContentRendered marks the first rendered frame; TrySetResult leaves the signal
            // completed once and ignores any repeat.
            _firstContentFrame.TrySetResult();
            ApplicationStartup.Diagnostic("STARTUP_SPLASH_CONTENT_RENDERED", $"hwnd={_windowHandle} same_window=true opaque=true legacy_loader=false");
        };
        ApplicationStartup.Diagnostic("MAIN_WINDOW_CTOR_END", "single_window=true application_xaml_deferred=true");
    }
}
