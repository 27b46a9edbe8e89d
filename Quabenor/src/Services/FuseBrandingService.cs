/*
 * Gives every window loaded on the application dispatcher an icon bound to one shared
 * IconPresentation, which is rasterized from the logo artwork in the current theme accent color. A
 * theme change calls Refresh, which drops the cached icon and notifies bindings, so each window
 * re-reads Icon and a new one is built lazily.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FusePlayer.Services;

internal static class FuseBrandingService
{
    private static bool _initialized;
    private static readonly IconPresentation Presentation = new();

    internal static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        ThemeService.Changed += Presentation.Refresh;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window window) Apply(window); }));
    }

    internal static void Apply(Window window)
    {
        if (window.Dispatcher != Application.Current.Dispatcher) return;
        // A window already bound to the shared presentation needs no new binding, so repeat Loaded
        // events return here.
        if (window.GetBindingExpression(Window.IconProperty)?.ParentBinding.Source == Presentation) return;
        window.SetBinding(Window.IconProperty, new System.Windows.Data.Binding(nameof(IconPresentation.Icon)) { Source = Presentation });
    }

    private static ImageSource CreateIcon()
    {
        try
        {
            // The brush is a frozen copy of the accent color, so the artwork keeps that color even
            // if the theme brush changes later.
            var brush = new SolidColorBrush(ThemeService.Brush("IconAccentBrush").Color);
            brush.Freeze();
            return FuseLogoArtwork.Rasterize(FuseLogoArtwork.Create(brush), 256);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or NotSupportedException or FormatException)
        {
            UiPerformanceTrace.Event("BRANDING_ICON_FALLBACK", ex.ToString());
            // On failure the embedded .ico is loaded instead and read fully when it loads.
            return BitmapFrame.Create(new Uri("pack://application:,,,/Quabenor;component/Assets/Fuse.ico"),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }

    private sealed class IconPresentation : INotifyPropertyChanged
    {
        private ImageSource? _icon;
        public ImageSource Icon => _icon ??= CreateIcon();

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Refresh()
        {
            // If Icon was never read, nothing is cached or bound yet, so there is nothing to
            // rebuild.
            if (_icon == null) return;
            _icon = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
        }
    }
}
