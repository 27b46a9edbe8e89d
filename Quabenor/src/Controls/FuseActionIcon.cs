/*
 * Draws a small action glyph for a card button and redraws it whenever Icon changes. The change
 * callback calls Build, which drops the current child and picks one source in order: a nested
 * Rename icon with an accent plus badge, hand-drawn sync arrows, a filled geometry from
 * FuseActionGeometries, a selection, menu, playlist, watchlist or play shape, and finally a Segoe
 * Fluent Icons character from CardActionIconCatalog. Paint, Line and CreatePlusBadge tie strokes
 * and fills to this element's Foreground, so a color change repaints without a rebuild. The three
 * public Create methods bind instead to the nearest Button's ButtonAppearance.Foreground, and
 * Build rebinds what it takes from them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using FusePlayer.Services;

namespace FusePlayer.Controls;

public sealed class FuseActionIcon : Viewbox
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(CardActionIcon),
            typeof(FuseActionIcon),
            new PropertyMetadata(CardActionIcon.None, IconChanged));

    /// <summary>
    /// Shares TextElement's inheriting Foreground, so an icon inside a button picks up the
    /// surrounding foreground unless set here; white is the fallback.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(
            typeof(FuseActionIcon),
            new FrameworkPropertyMetadata(
                Brushes.White,
                FrameworkPropertyMetadataOptions.Inherits));

    public FuseActionIcon()
    {
        // The Viewbox scales the 20- or 24-unit canvas that Build produces uniformly into the
        // control's size. Hit testing is off so clicks reach the hosting button.
        Stretch = Stretch.Uniform;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        IsHitTestVisible = false;
    }

    static FuseActionIcon()
    {
        // A 20 by 20 default matches the 20-unit drawing grid one to one when no size is given.
        WidthProperty.OverrideMetadata(
            typeof(FuseActionIcon),
            new FrameworkPropertyMetadata(20d));
        HeightProperty.OverrideMetadata(
            typeof(FuseActionIcon),
            new FrameworkPropertyMetadata(20d));
    }

    public CardActionIcon Icon
    {
        get => (CardActionIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private static void IconChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs args)
    {
        ((FuseActionIcon)target).Build();
    }

    /// <summary>
    /// Binds Fill, or Stroke when stroke is true, to this icon's Foreground; a new binding replaces
    /// any binding already on that property.
    /// </summary>
    private void Paint(Shape shape, bool stroke = false)
    {
        shape.SetBinding(
            stroke ? Shape.StrokeProperty : Shape.FillProperty,
            new Binding("Foreground") { Source = this });
    }

    private Path Line(string geometry, double thickness = 1.8)
    {
        Path path = new()
        {
            Data = Geometry.Parse(geometry),
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        Paint(path, true);
        return path;
    }

    /// <summary>
    /// A plus six units across, centred at (15,15) in the lower right of the 20-unit grid. With
    /// useAccent the stroke follows the IconAccentBrush resource instead of Foreground.
    /// </summary>
    private Path CreatePlusBadge(bool useAccent = false)
    {
        Path badge = Line("M15,12 V18 M12,15 H18");
        if (useAccent)
        {
            badge.SetResourceReference(
                Shape.StrokeProperty,
                "IconAccentBrush");
        }
        return badge;
    }

    private void Build()
    {
        // Clearing first means None ends with an empty box rather than the previous glyph.
        Child = null;
        if (Icon == CardActionIcon.None)
            return;

        if (Icon == CardActionIcon.AdvancedRename)
        {
            // The nested Rename icon takes the top-left 14 by 14, leaving the lower right for the
            // accent plus layered above it in the same cell.
            Grid advanced = new() { Width = 20, Height = 20 };
            FuseActionIcon editor = new()
            {
                Icon = CardActionIcon.Rename,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Binding here keeps the nested icon in step even when this icon's Foreground is set
            // locally rather than inherited.
            editor.SetBinding(
                ForegroundProperty,
                new Binding("Foreground") { Source = this });
            advanced.Children.Add(editor);

            Canvas badge = new() { Width = 20, Height = 20 };
            badge.Children.Add(CreatePlusBadge(true));
            advanced.Children.Add(badge);

            Child = advanced;
            return;
        }

        if (Icon is CardActionIcon.Synchronize or CardActionIcon.Desynchronize)
        {
            // A 24-unit grid that the Viewbox shrinks into the same box as the 20-unit glyphs: two
            // radius-8 arcs, each ending in a filled arrowhead, upper right and lower left.
            Canvas sync = new() { Width = 24, Height = 24 };

            sync.Children.Add(Line(
                "M 4,10 A 8,8 0 0 1 16,4",
                2.1));
            Path headA = new()
            {
                Data = Geometry.Parse("M 16,1 L 20,4 L 16,7 Z")
            };
            Paint(headA);
            sync.Children.Add(headA);

            sync.Children.Add(Line(
                "M 20,14 A 8,8 0 0 1 8,20",
                2.1));
            Path headB = new()
            {
                Data = Geometry.Parse("M 8,23 L 4,20 L 8,17 Z")
            };
            Paint(headB);
            sync.Children.Add(headB);

            // Desynchronize adds a corner-to-corner slash over the same arrows.
            if (Icon == CardActionIcon.Desynchronize)
            {
                sync.Children.Add(Line(
                    "M 3,3 L 21,21",
                    2.1));
            }

            Child = sync;
            return;
        }

        // Checked before the per-icon branches below, so any icon for which Resolve returns a
        // geometry is drawn as that filled path instead.
        if (FuseActionGeometries.Resolve(Icon) is Geometry definitive)
        {
            Canvas authored = new() { Width = 20, Height = 20 };
            Path glyph = new() { Data = definitive };
            Paint(glyph);
            authored.Children.Add(glyph);
            Child = authored;
            return;
        }

        Grid grid = new() { Width = 20, Height = 20 };
        Child = grid;

        if (Icon is CardActionIcon.Selected
            or CardActionIcon.Unselected)
        {
            // Size 28 gives a 14-unit check with stroke 1.96, or a 13.44-unit ring with stroke
            // 1.82.
            Shape star = CreateSelectionGlyph(
                Icon == CardActionIcon.Selected,
                28d);
            // Swaps the factory's Button-based stroke binding for this icon's Foreground.
            BindingOperations.ClearBinding(star, Shape.StrokeProperty);
            Paint(star, true);
            grid.Children.Add(star);
        }
        else if (Icon == CardActionIcon.Menu)
        {
            // At size 28 each dot is 2.8 units; Paint replaces each dot's Button-based fill
            // binding.
            StackPanel dots = CreateMenuGlyph(28d);
            foreach (Ellipse dot in dots.Children.OfType<Ellipse>())
            {
                Paint(dot);
            }
            grid.Children.Add(dots);
        }
        else if (Icon == CardActionIcon.AddToPlaylist)
        {
            Canvas playlist = new() { Width = 20, Height = 20 };
            playlist.Children.Add(Line(
                "M2,4 H9 M2,9 H9 M2,14 H9",
                1.8));
            playlist.Children.Add(Line(
                "M18,9 H10 M10,9 L13,6 M10,9 L13,12",
                1.8));
            grid.Children.Add(playlist);
        }
        else if (Icon is CardActionIcon.Watchlist
            or CardActionIcon.WatchlistActive)
        {
            // Three bars, then a check mark when active or a plain Foreground plus otherwise.
            Canvas footer = new() { Width = 20, Height = 20 };
            footer.Children.Add(Line(
                "M2,4 H12 M2,9 H12 M2,14 H12",
                1.8));

            if (Icon == CardActionIcon.WatchlistActive)
            {
                footer.Children.Add(Line(
                    "M12,15 L14,17 L19,12",
                    1.8));
            }
            else
            {
                footer.Children.Add(CreatePlusBadge());
            }

            grid.Children.Add(footer);
        }
        else if (Icon == CardActionIcon.Play)
        {
            // At size 28 the triangle is 14 by 16, shifted 2 units right, with its fill rebound to
            // Foreground.
            Path play = CreatePlayGlyph(28d);
            Paint(play);
            grid.Children.Add(play);
        }
        else
        {
            // Fallback for every remaining icon: the catalog character at font size 17, centred,
            // its text color bound to this icon.
            string glyph = CardActionIconCatalog.Glyph(Icon)!;
            TextBlock icon = new()
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.SetBinding(
                TextBlock.ForegroundProperty,
                new Binding("Foreground") { Source = this });
            grid.Children.Add(icon);
        }
    }

    /// <summary>
    /// Returns a check mark when selected, else an unfilled ring, centred and sized from size.
    /// Stroke never falls below 1.5: at size 20 the check's 1.4 is raised to 1.5. The stroke
    /// binding looks for the first Button ancestor, so it has no source outside a Button.
    /// </summary>
    public static Shape CreateSelectionGlyph(bool selected, double size)
    {
        Shape marker;
        double markerSize;

        if (selected)
        {
            Path path = new()
            {
                Data = Geometry.Parse("M 1,8 L 5.5,12.5 L 14,3"),
                Stretch = Stretch.Uniform,
                StrokeThickness = Math.Max(1.5, size * 0.070),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            marker = path;
            markerSize = size * 0.50;
        }
        else
        {
            Ellipse ellipse = new()
            {
                StrokeThickness = Math.Max(1.5, size * 0.065)
            };
            marker = ellipse;
            markerSize = size * 0.48;
        }

        marker.Width = markerSize;
        marker.Height = markerSize;
        marker.HorizontalAlignment = HorizontalAlignment.Center;
        marker.VerticalAlignment = VerticalAlignment.Center;

        marker.SetBinding(
            Shape.StrokeProperty,
            new Binding
            {
                Path = new PropertyPath(
                    ButtonAppearance.ForegroundProperty),
                RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor,
                    typeof(Button),
                    1)
            });
        return marker;
    }

    /// <summary>
    /// A right-pointing triangle stretched to 18 by 20 when size is at least 40, else 14 by 16; the
    /// render transform nudges it 3 or 2 units right without changing layout.
    /// </summary>
    public static Path CreatePlayGlyph(double size)
    {
        Path play = new()
        {
            Data = Geometry.Parse("M 0,0 L 14,8 L 0,16 Z"),
            Width = size >= 40 ? 18 : 14,
            Height = size >= 40 ? 20 : 16,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform(
                size >= 40 ? 3 : 2,
                0)
        };
        play.SetBinding(
            Shape.FillProperty,
            new Binding
            {
                Path = new PropertyPath(
                    ButtonAppearance.ForegroundProperty),
                RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor,
                    typeof(Button),
                    1)
            });
        return play;
    }

    /// <summary>
    /// Three dots stacked vertically, 3.2 units when size is at least 30, else 2.8, with 1.1
    /// between them; at size 28 the column is 3 × 2.8 + 2 × 1.1 = 10.6 units tall.
    /// </summary>
    public static StackPanel CreateMenuGlyph(double size)
    {
        StackPanel dots = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        for (int i = 0; i < 3; i++)
        {
            Ellipse dot = new()
            {
                Width = size >= 30 ? 3.2 : 2.8,
                Height = size >= 30 ? 3.2 : 2.8,
                Margin = new Thickness(0, i == 0 ? 0 : 1.1, 0, 0)
            };
            dot.SetBinding(
                Shape.FillProperty,
                new Binding
                {
                    Path = new PropertyPath(
                        ButtonAppearance.ForegroundProperty),
                    RelativeSource = new RelativeSource(
                        RelativeSourceMode.FindAncestor,
                        typeof(Button),
                        1)
                });
            dots.Children.Add(dot);
        }

        return dots;
    }
}
