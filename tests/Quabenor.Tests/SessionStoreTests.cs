using System.Text.Json;
using FusePlayer;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public sealed class SessionStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-session-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string SessionPath => Path.Combine(_root, "session.json");

    private static PlayerSession Session(string libraryName) => new()
    {
        AutoAnalyzeLibraries = false,
        Libraries = [new MediaLibraryData { Name = libraryName, Type = "movie", Folders = [@"D:\Films"], Files = [@"E:\one.mkv"] }],
        LibraryMediaProgress = { [@"D:\Films\a.mkv"] = new MediaWatchProgressData { PositionMilliseconds = 4200, IsWatched = true } }
    };

    [Fact]
    public void A_saved_session_reads_back_in_the_shape_the_library_host_reads()
    {
        File.WriteAllText(SessionPath, """{ "SelectedLibraryName": { "x.mkv": { "Audio": 2 } } }""");
        var store = new SessionStore(_root);
        var session = store.Load();
        session.Libraries = Session("Films").Libraries;
        session.AutoAnalyzeLibraries = false;
        Assert.True(store.Save(session));

        var loaded = new SessionStore(_root).Load();
        Assert.False(loaded.AutoAnalyzeLibraries);
        Assert.Equal(@"D:\Films", Assert.Single(Assert.Single(loaded.Libraries).Folders));

        // LibraryCatalogMonitor reads Libraries[].Folders/Files/Name/Type and AutoAnalyzeLibraries;
        // keys the session does not model are written back as they were read.
        using var json = JsonDocument.Parse(File.ReadAllText(SessionPath));
        var library = json.RootElement.GetProperty("Libraries")[0];
        Assert.Equal(@"E:\one.mkv", library.GetProperty("Files")[0].GetString());
        Assert.Equal("movie", library.GetProperty("Type").GetString());
        Assert.False(json.RootElement.GetProperty("AutoAnalyzeLibraries").GetBoolean());
        Assert.Equal(2, json.RootElement.GetProperty("SelectedLibraryName").GetProperty("x.mkv").GetProperty("Audio").GetInt32());
    }

    [Fact]
    public void Load_falls_back_to_the_backup_of_a_validated_start()
    {
        var store = new SessionStore(_root);
        Assert.True(store.Load().AutoAnalyzeLibraries);

        store.Save(Session("Validated"));
        store.MarkCurrentValidated();
        // A later save without a backup leaves the validated copy in session.json.bak.
        store.Save(Session("Unvalidated"));
        File.WriteAllText(SessionPath, "{ \"Libraries\": [ broken");
        Assert.Equal("Validated", Assert.Single(store.Load().Libraries).Name);

        // A save that asks for a backup moves the replaced session into session.json.bak.
        store.Save(Session("First"));
        store.Save(Session("Second"), createBackup: true);
        File.Delete(SessionPath);
        var fromBackup = store.Load();
        Assert.Equal("First", Assert.Single(fromBackup.Libraries).Name);
        Assert.True(fromBackup.LibraryMediaProgress[@"D:\Films\a.mkv"].IsWatched);
    }

    [Fact]
    public void Partial_saves_keep_the_rest_and_never_overwrite_an_unreadable_session()
    {
        var store = new SessionStore(_root);
        store.Save(Session("Films"));
        Assert.True(store.SaveMediaInformationPresentation(true));
        Assert.True(store.SaveInterfacePresentation(new ThemeSettings { Selected = FuseTheme.Light }, new ContextMenuSettings(),
            new CardQuickActionSettings(), new TextDisclosureSettings { MediaSynopsisEnabled = false }, 7));
        var loaded = store.Load();
        Assert.True(loaded.ShowAdditionalMediaInformation);
        Assert.Equal((FuseTheme.Light, false, 7), (loaded.Theme!.Selected, loaded.TextDisclosure!.MediaSynopsisEnabled, (int)loaded.NavigationHistoryRetentionDays));
        Assert.Equal("Films", Assert.Single(loaded.Libraries).Name);

        File.WriteAllText(SessionPath, "not json");
        File.WriteAllText(SessionPath + ".bak", "not json either");
        Assert.False(store.SaveInterfacePresentation(new ThemeSettings(), new ContextMenuSettings(),
            new CardQuickActionSettings(), new TextDisclosureSettings(), 30));
        Assert.Equal("not json", File.ReadAllText(SessionPath));
    }
}
