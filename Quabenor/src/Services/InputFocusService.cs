/*
 * Tracks whether the user is navigating with the keyboard or a pointer by watching each input that
 * WPF stages before routing it. A single shared instance does the work. Initialize hooks its
 * handler to InputManager's PreProcessInput, and Shutdown unhooks it. The initialized flag makes
 * repeated calls to either method do nothing. Only a change of mode raises PropertyChanged and
 * Changed, so listeners hear about flips and not about every key press or click.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace FusePlayer.Services;

/// <summary>
/// Suit le mode de navigation courant (clavier ou pointeur) d'après les entrées reçues par l'application.
/// </summary>
public sealed class InputFocusService : INotifyPropertyChanged
{
    public static InputFocusService Current { get; } = new();

    /// <summary>
    /// Starts false, so pointer mode holds until the first key press is seen.
    /// </summary>
    private bool _isKeyboardNavigation;
    private bool _initialized;

    public bool IsKeyboardNavigation => _isKeyboardNavigation;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;

    private InputFocusService() { }

    internal static void Initialize()
    {
        if (Current._initialized)
        {
            return;
        }

        InputManager.Current.PreProcessInput += Current.ObserveInput;
        Current._initialized = true;
    }

    internal static void Shutdown()
    {
        if (!Current._initialized)
        {
            return;
        }

        InputManager.Current.PreProcessInput -= Current.ObserveInput;
        Current._initialized = false;
    }

    private void ObserveInput(object sender, PreProcessInputEventArgs args)
    {
        var input = args.StagingItem.Input;
        // True means a key press and false means a pointer press, wheel, stylus or touch down.
        // Null covers input that says nothing about the mode, such as key up, mouse move or a
        // button release.
        var keyboardNavigation = input switch
        {
            KeyEventArgs { RoutedEvent: var routedEvent } when routedEvent == Keyboard.PreviewKeyDownEvent => (bool?)true,
            MouseButtonEventArgs { ButtonState: MouseButtonState.Pressed } => false,
            MouseWheelEventArgs => false,
            StylusEventArgs { RoutedEvent: var routedEvent } when routedEvent == Stylus.PreviewStylusDownEvent => false,
            TouchEventArgs { RoutedEvent: var routedEvent } when routedEvent == UIElement.PreviewTouchDownEvent => false,
            _ => null
        };

        // Returning on null or on an unchanged value keeps both events from firing on every key
        // press while already in keyboard mode.
        if (keyboardNavigation is not bool value || value == _isKeyboardNavigation)
        {
            return;
        }

        _isKeyboardNavigation = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKeyboardNavigation)));
        Changed?.Invoke();
    }
}
