/*
 * Defines attached properties that let a button declare a visual variant and receive brushes
 * computed by its chrome. Variant is public to read and write and defaults to Auto. Foreground and
 * AccentForeground can be read by anyone but set only inside this assembly through their keys.
 * Both inherit down the element tree, so elements inside a button can pick up the brushes
 * published on it.
 */
using System.Windows;
using System.Windows.Media;

namespace FusePlayer.Controls;

public static class ButtonAppearance
{
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.RegisterAttached("Variant", typeof(FuseButtonVariant),
            typeof(ButtonAppearance), new PropertyMetadata(FuseButtonVariant.Auto));

    /// <summary>
    /// Registering read-only returns a key, and only code holding the key can write the value. The
    /// Inherits flag makes a value set on a button flow to its descendants.
    /// </summary>
    private static readonly DependencyPropertyKey ForegroundPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("Foreground", typeof(Brush), typeof(ButtonAppearance),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty ForegroundProperty = ForegroundPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey AccentForegroundPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("AccentForeground", typeof(Brush), typeof(ButtonAppearance),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AccentForegroundProperty = AccentForegroundPropertyKey.DependencyProperty;

    public static FuseButtonVariant GetVariant(DependencyObject element)
        => (FuseButtonVariant)element.GetValue(VariantProperty);
    public static void SetVariant(DependencyObject element, FuseButtonVariant value)
        => element.SetValue(VariantProperty, value);

    public static Brush? GetForeground(DependencyObject element)
        => (Brush?)element.GetValue(ForegroundProperty);
    /// <summary>
    /// The write must go through the key, because calling SetValue with the public read-only
    /// ForegroundProperty throws.
    /// </summary>
    internal static void SetForeground(DependencyObject element, Brush? value)
        => element.SetValue(ForegroundPropertyKey, value);

    public static Brush? GetAccentForeground(DependencyObject element)
        => (Brush?)element.GetValue(AccentForegroundProperty);
    internal static void SetAccentForeground(DependencyObject element, Brush? value)
        => element.SetValue(AccentForegroundPropertyKey, value);
}
