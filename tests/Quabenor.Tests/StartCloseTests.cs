using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// A start on a new profile, off WPF: the settings the window takes from a session.json that does
/// not exist yet, and the first save it writes once the start is complete.
/// </summary>
public sealed class StartCloseTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-start-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_new_profile_starts_on_defaults_and_its_first_save_reads_back_the_same()
    {
        // What RestoreSession makes of the session a new profile loads.
        var store = new SessionStore(_root);
        var session = store.Load();
        var menus = new ContextMenuConfigurationService();
        menus.Load(session.ContextMenus);
        var homeSections = HomeSectionSettingsCatalog.Normalize(session.HomeSections ?? []);
        Assert.Empty(session.Libraries);
        Assert.Contains(homeSections, section => section.Enabled);

        // What the first PersistSession writes from it, with a backup of a file that is not there.
        session.KeyboardShortcuts = new(ShortcutCatalog.WithDefaults(session.KeyboardShortcuts));
        session.ChapterSkip = (session.ChapterSkip ?? new()).ValidatedCopy();
        session.DisplayRefresh = (session.DisplayRefresh ?? new()).ValidatedCopy();
        session.Theme = (session.Theme ?? new()).ValidatedCopy();
        session.StatisticsView = (session.StatisticsView ?? new()).ValidatedCopy();
        session.TextDisclosure ??= new();
        session.ContextMenus = menus.Snapshot;
        session.CardQuickActions = CardQuickActionCatalog.Normalize(session.CardQuickActions);
        session.HomeSections = homeSections;
        Assert.True(CardQuickActionCatalog.IsDefault(session.CardQuickActions));
        Assert.True(store.Save(session, createBackup: true));

        var next = new SessionStore(_root).Load();
        Assert.Equal(session.KeyboardShortcuts, next.KeyboardShortcuts);
        Assert.Equal(homeSections.Select(section => (section.Id, section.Enabled)),
            HomeSectionSettingsCatalog.Normalize(next.HomeSections!).Select(section => (section.Id, section.Enabled)));
        Assert.Equal((session.Volume, session.InterfaceLanguage, session.Theme.Selected),
            (next.Volume, next.InterfaceLanguage, next.Theme!.Selected));
    }
}
