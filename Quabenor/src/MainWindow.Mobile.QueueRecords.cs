/*
 * Defines value-equal records for a queue of media entries and the settings that go with it.
 */
using System.IO;
using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window
{
    internal sealed record MobileQueueEntry(string Id, string Path, string Title, long Duration);
    /// <summary>
    /// Holds two separate revision strings next to the entries, current id, libraries, shuffle and
    /// repeat flags and a state string.
    /// </summary>
    internal sealed record MobileQueueSnapshot(
        string Revision,
        string OrderRevision,
        MobileQueueEntry[] Items,
        string CurrentId,
        MobileLibrary[] Libraries,
        bool Shuffle,
        bool Repeat,
        string State);
}
