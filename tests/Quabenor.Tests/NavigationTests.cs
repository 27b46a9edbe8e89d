using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Library navigation: session Back/Forward and the recent pages kept in navigation-history.json.
/// Each test has its own data root, so the store file is its own.
/// </summary>
[Collection("StorageRoot")]
public sealed class NavigationTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("quabenor-navigation-").FullName;

    public NavigationTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_home, recursive: true);
    }

    private static string HistoryFile => Path.Combine(StorageRootService.Root, "navigation-history.json");

    private static LibraryNavigationState Media(string id, string library = "films") => new()
    {
        Page = NavigationPage.Media, LibraryKey = library, MediaId = id,
        DetailPath = "/media/" + id + ".mkv", Title = id
    };

    private static LibraryNavigationState Library(string key, string genre = "") => new()
    {
        Page = NavigationPage.Library, LibraryKey = key, LocalGenre = genre, Title = key
    };

    [Fact]
    public void Back_and_forward_retrace_results_and_a_new_result_clears_forward()
    {
        var navigation = new NavigationService(temporary: true);
        navigation.CaptureDisplayed(Library("films"));
        navigation.CaptureDisplayed(Media("a"));
        navigation.CaptureDisplayed(Media("b"));

        var back = navigation.BeginRestore(-1);
        Assert.Equal("a", back!.State.MediaId);
        Assert.True(navigation.CommitRestore(back.State));
        Assert.True(navigation.CanGoForward);

        var forward = navigation.BeginRestore(+1);
        Assert.Equal("b", forward!.State.MediaId);
        Assert.True(navigation.CommitRestore(forward.State));
        Assert.False(navigation.CanGoForward);

        Assert.True(navigation.CommitRestore(navigation.BeginRestore(-1)!.State));
        navigation.CaptureDisplayed(Media("c"));
        Assert.False(navigation.CanGoForward);
        Assert.Equal("a", navigation.BeginRestore(-1)!.State.MediaId);
    }

    [Fact]
    public void A_refresh_of_the_same_page_replaces_the_entry_and_a_genre_makes_another_library_page()
    {
        var navigation = new NavigationService(temporary: true);
        navigation.CaptureDisplayed(Library("films"));
        navigation.CaptureDisplayed(Library("FILMS") with { VerticalOffset = 300 });
        Assert.False(navigation.CanGoBack);
        Assert.Equal(300, navigation.Current!.State.VerticalOffset);

        // "Tous les genres" is no genre; a real genre is a result of its own.
        navigation.CaptureDisplayed(Library("films", "Tous les genres"));
        Assert.False(navigation.CanGoBack);
        navigation.CaptureDisplayed(Library("films", "Drame"));
        Assert.True(navigation.CanGoBack);
    }

    [Fact]
    public void A_restore_commits_only_the_page_it_asked_for_and_a_stale_entry_is_dropped()
    {
        var navigation = new NavigationService(temporary: true);
        navigation.CaptureDisplayed(Media("a"));
        navigation.CaptureDisplayed(Media("gone"));
        navigation.CaptureDisplayed(Media("b"));

        var entry = navigation.BeginRestore(-1)!;
        Assert.Null(navigation.BeginRestore(-1));
        Assert.False(navigation.CommitRestore(Media("a")));
        Assert.True(navigation.IsRestoring);

        // The page behind "gone" no longer exists: the restorer shows "b" again instead.
        navigation.RejectRestore(Media("b"));
        Assert.False(navigation.IsRestoring);
        Assert.NotEqual(entry.Id, navigation.Current!.Id);
        Assert.Equal("b", navigation.Current.State.MediaId);
        Assert.Equal("a", navigation.BeginRestore(-1)!.State.MediaId);
    }

    [Fact]
    public void Recent_pages_merge_one_media_across_libraries_and_a_revisit_moves_up_once_left()
    {
        var navigation = new NavigationService(temporary: true);
        navigation.CaptureDisplayed(Media("a"));
        navigation.CaptureDisplayed(Media("b"));
        navigation.CaptureDisplayed(Media("a", "autre"));
        Assert.Equal(["b", "a"], navigation.Recent.Select(page => page.State.MediaId));

        navigation.CaptureDisplayed(Media("c"));
        Assert.Equal(["c", "a", "b"], navigation.Recent.Select(page => page.State.MediaId));
        Assert.Equal("autre", navigation.Recent[1].State.LibraryKey);
    }

    [Fact]
    public async Task Recent_pages_are_saved_and_read_back_by_the_next_session()
    {
        var first = new NavigationService();
        first.CaptureDisplayed(Library("films"));
        first.CaptureDisplayed(Media("a"));
        await first.FlushRecentAsync();
        Assert.True(File.Exists(HistoryFile));

        var next = new NavigationService();
        Assert.Equal([NavigationPage.Media, NavigationPage.Library], next.Recent.Select(page => page.State.Page));
        Assert.Null(next.StartupRecoveryDescription);
        var restored = next.BeginRestoreRecent(next.Recent[1].Identity)!;
        Assert.True(next.CommitRestore(restored.State));
        Assert.Equal("films", next.Current!.State.LibraryKey);
        // Flushed as the app does at close, so the save the restore queued lands before the data
        // root is removed.
        await next.FlushRecentAsync();
    }

    [Fact]
    public async Task A_damaged_history_file_falls_back_to_the_backup_and_is_kept_aside()
    {
        var first = new NavigationService();
        first.CaptureDisplayed(Media("a"));
        await first.FlushRecentAsync();
        File.Copy(HistoryFile, HistoryFile + ".bak");
        File.WriteAllText(HistoryFile, "{ not json");

        var next = new NavigationService();
        Assert.Equal("a", Assert.Single(next.Recent).State.MediaId);
        Assert.NotNull(next.StartupRecoveryDescription);
        Assert.Single(Directory.GetFiles(StorageRootService.Root, "navigation-history.json.before-startup-recovery-*"));
    }

    [Fact]
    public async Task When_no_copy_can_be_read_the_store_never_overwrites_it()
    {
        Directory.CreateDirectory(StorageRootService.Root);
        File.WriteAllText(HistoryFile, "{\"Version\":9}");

        var navigation = new NavigationService();
        Assert.Empty(navigation.Recent);
        navigation.CaptureDisplayed(Media("a"));
        await navigation.FlushRecentAsync();
        Assert.Equal("{\"Version\":9}", File.ReadAllText(HistoryFile));
    }

    [Fact]
    public void Recent_pages_expire_after_the_retention_and_zero_keeps_them()
    {
        var navigation = new NavigationService(temporary: true);
        navigation.CaptureDisplayed(Media("a"));
        Assert.Equal(0, navigation.PruneExpiredRecentPages(DateTime.UtcNow.AddHours(23)));

        navigation.SetRecentRetentionDays(0);
        Assert.Null(navigation.NextRecentExpirationUtc);
        Assert.Equal(0, navigation.PruneExpiredRecentPages(DateTime.UtcNow.AddDays(400)));

        navigation.SetRecentRetentionDays(1);
        Assert.Equal(1, navigation.PruneExpiredRecentPages(DateTime.UtcNow.AddDays(2)));
        Assert.Empty(navigation.Recent);
    }
}
