using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>What a new profile's player starts with, as the window reads it from session.json.</summary>
public sealed class PlayerDefaultsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-player-defaults-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_new_profile_keeps_the_bars_cursor_and_volume_shown_for_a_few_seconds()
    {
        var fresh = new SessionStore(_root).Load();
        Assert.All(new[] { fresh.TopBarAutoHideDelayMilliseconds, fresh.BottomBarAutoHideDelayMilliseconds,
                fresh.CursorAutoHideDelayMilliseconds, fresh.VolumePopupHideDelayMilliseconds,
                fresh.VolumeIndicatorHideDelayMilliseconds },
            delay => Assert.InRange(delay, 1000, 10000));
    }

    [Fact]
    public void Every_default_shortcut_reaches_its_command_past_the_monitor_move()
    {
        var defaults = ShortcutCatalog.Definitions.Select(definition => definition.Default.ToLowerInvariant()).ToList();
        // Ctrl+arrow moves the window to the next monitor before the shortcut lookup, and the
        // first binding of a key wins, so neither such a default nor a repeated one ever fires.
        Assert.DoesNotContain(defaults, binding => binding is "ctrl+left" or "ctrl+right" or "ctrl+up" or "ctrl+down");
        Assert.Equal(defaults.Count, defaults.Distinct().Count());
    }
}
