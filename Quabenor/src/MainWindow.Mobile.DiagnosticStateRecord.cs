/*
 * Declares an immutable record of five flags describing mobile playback state.
 */
using System.Windows;

namespace FusePlayer;

public partial class MainWindow : Window
{
    internal sealed record MobileDiagnosticState(bool Ready, bool Closing, bool Available, bool Paused, bool Stopped);
}
