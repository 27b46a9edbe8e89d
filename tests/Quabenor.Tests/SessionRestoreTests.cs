using System.Text.Json.Nodes;
using FusePlayer;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// What the window takes back from session.json at start and what its closing save may write,
/// through the classes it uses for that.
/// </summary>
public sealed class SessionRestoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-restore-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        ForgetRestoration();
    }

    /// <summary>
    /// A restore marks the whole process as restored, and every later write of the app then stops;
    /// the test classes after one that restores run as in a new process.
    /// </summary>
    internal static void ForgetRestoration() =>
        typeof(QuabenorBackupService).GetProperty(nameof(QuabenorBackupService.RestorationAppliedThisProcess))!
            .SetValue(null, false);

    [Fact]
    public void A_new_or_older_session_plays_with_sound_and_steps_and_every_shortcut_bound()
    {
        var fresh = new SessionStore(_root).Load();
        Assert.Equal((100, 10, 10), (fresh.Volume, fresh.RewindSeconds, fresh.ForwardSeconds));
        Assert.True(fresh.AutoPlayOnOpen && fresh.ResumePlayback && fresh.PlayNextMediaAutomatically);
        Assert.All(ShortcutCatalog.Definitions, definition =>
            Assert.Equal(definition.Default, ShortcutCatalog.WithDefaults(fresh.KeyboardShortcuts)[definition.Id]));

        // A session saved before these keys existed gets the defaults; what the user bound or
        // cleared stays as it is.
        File.WriteAllText(Path.Combine(_root, "session.json"),
            """{ "Libraries": [], "KeyboardShortcuts": { "play-pause": "K", "mute": "" } }""");
        var older = new SessionStore(_root).Load();
        var bindings = ShortcutCatalog.WithDefaults(older.KeyboardShortcuts);
        Assert.Equal((100, 10), (older.Volume, older.ForwardSeconds));
        Assert.Equal(("K", "", "F"), (bindings["play-pause"], bindings["mute"], bindings["fullscreen"]));
        Assert.Equal(ShortcutCatalog.Definitions.Count, bindings.Count);
    }

    [Fact]
    public void Saved_progress_comes_back_at_start_even_from_a_session_file_that_lost_it()
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".mkv");
        var store = new SessionStore(_root);
        store.Save(new PlayerSession
        {
            // A newer revision than the catalogue's: its progress is taken into the catalogue.
            MediaStateRevision = DateTime.UtcNow.Ticks + TimeSpan.TicksPerDay,
            LibraryMediaProgress = { [path] = new MediaWatchProgressData { PositionMilliseconds = 5000, DurationMilliseconds = 60000, IsWatched = true } }
        });
        var session = store.Load();
        MediaRepository.Shared.LoadSessionMediaState(session);
        Assert.Equal(5000, session.LibraryMediaProgress[path].PositionMilliseconds);

        // The next start reads a session.json whose progress was written empty: the catalogue
        // keeps it.
        var later = new PlayerSession { MediaStateRevision = session.MediaStateRevision };
        MediaRepository.Shared.LoadSessionMediaState(later);
        Assert.True(later.LibraryMediaProgress[path].IsWatched);
        Assert.Equal(60000, later.LibraryMediaProgress[path].DurationMilliseconds);
    }

    [Fact]
    public async Task A_restore_of_one_scope_stops_the_closing_save_from_undoing_it()
    {
        var sessionPath = Path.Combine(StorageRootService.Root, "session.json");
        Directory.CreateDirectory(StorageRootService.Root);
        File.WriteAllText(sessionPath, """{ "Volume": 35, "Libraries": [], "CustomPlaylists": [] }""");
        var service = new QuabenorBackupService();
        var (snapshot, _) = await service.CreateAsync(QuabenorBackupKind.Manual, "");
        File.WriteAllText(sessionPath, """{ "Volume": 90, "Libraries": [], "CustomPlaylists": [] }""");

        await service.RestoreAsync(snapshot, QuabenorRestoreScope.Settings);

        Assert.Equal(35, JsonNode.Parse(File.ReadAllText(sessionPath))!["Volume"]!.GetValue<int>());
        // PersistSession, the window's closing save, writes nothing once this is set.
        Assert.True(QuabenorBackupService.RestorationAppliedThisProcess);
    }

    [Fact]
    public async Task A_second_start_hands_its_files_to_the_running_window_and_only_to_one()
    {
        var noWindow = await ExternalOpenChannel.TrySendAsync([@"C:\Films\a.mkv"], TimeSpan.FromMilliseconds(300));
        Assert.False(noWindow);

        using var stop = new CancellationTokenSource();
        var received = new TaskCompletionSource<string[]>();
        var listening = ExternalOpenChannel.ListenAsync(locations => received.TrySetResult(locations), stop.Token);
        // A later instance waits while the first one serves the pipe and gets nothing.
        var waiting = ExternalOpenChannel.ListenAsync(_ => received.TrySetException(new InvalidOperationException()), stop.Token);

        Assert.True(await ExternalOpenChannel.TrySendAsync([@"C:\Films\a.mkv", @"C:\Films\b c.mkv"], TimeSpan.FromSeconds(10)));
        Assert.Equal([@"C:\Films\a.mkv", @"C:\Films\b c.mkv"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        await Task.WhenAll(listening, waiting).WaitAsync(TimeSpan.FromSeconds(10));
    }
}
