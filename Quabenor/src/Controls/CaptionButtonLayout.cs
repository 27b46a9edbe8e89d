/*
 * Provides an attached Size that caps a caption button's visual size, defaulting to unbounded
 * width and height.
 */
using System.Windows;

namespace FusePlayer.Controls
{
    public static class CaptionButtonLayout
    {
        /// <summary>
        /// The validate callback rejects any size with a negative or NaN width or height, such as
        /// Size.Empty, so setting one throws.
        /// </summary>
        public static readonly DependencyProperty MaximumVisualSizeProperty =
            DependencyProperty.RegisterAttached("MaximumVisualSize", typeof(Size),
                typeof(CaptionButtonLayout), new FrameworkPropertyMetadata(
                    new Size(double.PositiveInfinity, double.PositiveInfinity)),
                value => value is Size { Width: >= 0, Height: >= 0 });

        public static Size GetMaximumVisualSize(DependencyObject element) =>
            (Size)element.GetValue(MaximumVisualSizeProperty);

        public static void SetMaximumVisualSize(DependencyObject element, Size value) =>
            element.SetValue(MaximumVisualSizeProperty, value);
    }
}
