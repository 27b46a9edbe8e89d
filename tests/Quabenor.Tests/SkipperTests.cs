using System.Text.Json;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The intro skipper: hand marks and references kept in skipper.json against file stamps, intros
/// learned from neighbouring episodes and found again in other episodes by their audio.
/// </summary>
public sealed class SkipperTests : IDisposable
{
    private const string Season = "series:7\nseason:1";
    private static string CatalogPath => Path.Combine(StorageRootService.ConfigRoot, "skipper.json");
    private readonly string _folder = Directory.CreateTempSubdirectory("quabenor-skipper-").FullName;

    public SkipperTests() => DeleteCatalog();

    private static void DeleteCatalog()
    {
        if (File.Exists(CatalogPath)) File.Delete(CatalogPath);
    }

    public void Dispose()
    {
        DeleteCatalog();
        Directory.Delete(_folder, recursive: true);
    }

    private SkipperFile Episode(string name, string? season = Season)
    {
        var path = Path.Combine(_folder, name + ".mkv");
        if (!File.Exists(path)) File.WriteAllText(path, name);
        return new SkipperFile("path:" + path, path, season);
    }

    /// <summary>Fingerprint frames as DecodeAsync gives them: sounding frames carry bit 31.</summary>
    private static uint[] Frames(int count, int seed)
    {
        var random = new Random(seed);
        return [.. Enumerable.Range(0, count).Select(_ => (uint)random.Next() | 1u << 31)];
    }

    private static uint[] WithIntro(uint[] episode, uint[] intro, int offset)
    {
        var result = (uint[])episode.Clone();
        intro.CopyTo(result, offset);
        return result;
    }

    [Fact]
    public void A_hand_mark_is_kept_for_its_file_until_the_file_changes()
    {
        var file = Episode("e1");
        var stamp = file.ReadStamp()!;
        new SkipperCatalog().SetMark(file, stamp, new SkipperRange(5_000, 65_000));

        // A new catalogue reads skipper.json again.
        Assert.Equal(new SkipperRange(5_000, 65_000), new SkipperCatalog().Read(file, stamp).Manual?.Range);

        File.AppendAllText(file.Path, "changed");
        var changed = file.ReadStamp()!;
        Assert.NotEqual(stamp, changed);
        Assert.Null(new SkipperCatalog().Read(file, changed).Manual);

        File.Delete(file.Path);
        Assert.Null(file.ReadStamp());
    }

    [Fact]
    public void A_reference_marked_in_one_episode_is_found_in_another()
    {
        var catalog = new SkipperCatalog();
        var marked = Episode("e1");
        var other = Episode("e2");
        var stamp = marked.ReadStamp()!;
        var range = new SkipperRange(64_000, 64_000 + 400 * 64);
        var intro = Frames(400, 1);
        catalog.SetMark(marked, stamp, range);
        Assert.True(catalog.SetReference(marked, stamp, range, intro));

        var otherStamp = other.ReadStamp()!;
        var reference = catalog.Read(other, otherStamp).Reference!;
        var found = SkipperAudio.Match(reference, WithIntro(Frames(6_000, 2), intro, 1_500), 1_800_000, default);
        Assert.Equal(new SkipperRange(1_500 * 64, 1_500 * 64 + 400 * 64 - 6 * 64), found);

        catalog.SaveMatch(other, new SkipperMatch(reference.Id, otherStamp, found, 15));
        Assert.Equal(found, new SkipperCatalog().Read(other, otherStamp).Match?.Range);
    }

    [Fact]
    public void An_intro_shared_by_three_episodes_is_learned_for_the_season()
    {
        var intro = Frames(600, 3);
        var episode = WithIntro(Frames(6_000, 4), intro, 300);
        var first = WithIntro(Frames(6_000, 5), intro, 500);
        var second = WithIntro(Frames(6_000, 6), intro, 200);

        var learned = SkipperAudio.Discover(episode, first, second, 300_000, 1_500_000, default)!;
        Assert.InRange(learned.Range.Start, 300 * 64 - 400, 300 * 64);
        Assert.InRange(learned.Range.End, 900 * 64 - 2_000, 900 * 64);

        var file = Episode("e3");
        var stamp = file.ReadStamp()!;
        var catalog = new SkipperCatalog();
        var reference = catalog.TryLearnReference(file, stamp, learned);
        Assert.NotNull(reference);
        var stored = new SkipperCatalog().Read(Episode("e4"), Episode("e4").ReadStamp()!).Reference;
        Assert.Equal((reference.Id, true, learned.Range), (stored?.Id, stored?.Learned, stored?.Range));
        // A usable reference is never replaced by another learned one.
        Assert.Null(catalog.TryLearnReference(Episode("e5"), Episode("e5").ReadStamp()!, learned));
    }

    [Fact]
    public void An_intro_shared_by_three_episodes_is_learned_from_their_chromaprints()
    {
        var intro = Frames(400, 14);
        var learned = SkipperAudio.DiscoverChromaprint(WithIntro(Frames(3_000, 15), intro, 100),
            WithIntro(Frames(3_000, 16), intro, 300), WithIntro(Frames(3_000, 17), intro, 50), 300_000, 1_500_000, default)!;

        var step = 1000d * 1365 / 11025;
        Assert.True(learned.Chromaprint);
        Assert.InRange(learned.Range.Start, 98 * step, 100 * step + 680);
        Assert.InRange(learned.Range.End, 500 * step - 250, 502 * step);
    }

    [Fact]
    public void An_intro_heard_twice_in_the_opening_is_not_matched()
    {
        var intro = Frames(300, 7);
        var reference = new SkipperReference(Guid.NewGuid(), "path:x", new SkipperFileStamp(1, 1),
            new SkipperRange(0, 300 * 64), intro, false, 0, false);
        var episode = WithIntro(WithIntro(Frames(6_000, 8), intro, 100), intro, 2_000);

        Assert.Null(SkipperAudio.Match(reference, episode, 1_800_000, default));
        // Past the opening limit the second copy is not searched, so the first one is found.
        Assert.Equal(100 * 64, SkipperAudio.Match(reference, episode, 1_800_000, default, 1_000 * 64)?.Start);
    }

    [Fact]
    public void A_chromaprint_reference_is_found_with_its_margins()
    {
        var intro = Frames(400, 9);
        var reference = new SkipperReference(Guid.NewGuid(), "path:x", new SkipperFileStamp(1, 1),
            new SkipperRange(0, 50_000), intro, true, 2, true);
        var found = SkipperAudio.MatchChromaprint(reference, WithIntro(Frames(3_000, 10), intro, 200), 1_800_000, default, 300_000);

        var step = 1000d * 1365 / 11025;
        Assert.Equal(new SkipperRange((long)Math.Round(200 * step) + 680, (long)Math.Round(600 * step) - 250), found);
    }

    [Fact]
    public void A_reference_copies_an_existing_mark_of_an_episode_with_a_season()
    {
        var catalog = new SkipperCatalog();
        var file = Episode("e1");
        var stamp = file.ReadStamp()!;
        var range = new SkipperRange(10_000, 40_000);
        var audio = Frames(400, 11);

        Assert.False(catalog.SetReference(file, stamp, range, audio));
        catalog.SetMark(file, stamp, range);
        Assert.False(catalog.SetReference(file, stamp, range with { End = 41_000 }, audio));
        Assert.False(catalog.SetReference(file, stamp, range, audio[..191]));
        Assert.False(catalog.SetReference(Episode("film", season: null), stamp, range, audio));
        Assert.True(catalog.SetReference(file, stamp, range, audio));

        // Moving the mark of the reference's own file drops the reference.
        catalog.SetMark(file, stamp, range with { End = 42_000 });
        Assert.Null(catalog.Read(file, stamp).Reference);
    }

    [Fact]
    public void Matches_count_only_for_their_stamp_and_the_current_reference_but_an_ignore_stays()
    {
        var catalog = new SkipperCatalog();
        var marked = Episode("e1");
        var stamp = marked.ReadStamp()!;
        var range = new SkipperRange(10_000, 40_000);
        catalog.SetMark(marked, stamp, range);
        catalog.SetReference(marked, stamp, range, Frames(400, 12));
        var first = catalog.Read(marked, stamp).Reference!.Id;
        var matched = Episode("e2");
        var matchedStamp = matched.ReadStamp()!;
        var ignored = Episode("e3");
        var ignoredStamp = ignored.ReadStamp()!;

        catalog.SaveMatch(matched, new SkipperMatch(first, matchedStamp, range, 15));
        // A match against another reference than the season's is not stored.
        catalog.SaveMatch(matched, new SkipperMatch(Guid.NewGuid(), matchedStamp, null, 15));
        Assert.Equal(range, catalog.Read(matched, matchedStamp).Match?.Range);
        Assert.Null(catalog.Read(matched, new SkipperFileStamp(0, 0)).Match);

        catalog.SaveMatch(ignored, new SkipperMatch(first, ignoredStamp, null, 0, true));
        catalog.SaveMatch(ignored, new SkipperMatch(first, ignoredStamp, range, 15));
        Assert.True(catalog.Read(ignored, ignoredStamp).Match?.Ignored);

        // A new reference for the season leaves the old match aside; the ignore stays.
        catalog.SetReference(marked, stamp, range, Frames(400, 13));
        Assert.Null(catalog.Read(matched, matchedStamp).Match);
        Assert.True(catalog.Read(ignored, ignoredStamp).Match?.Ignored);
    }

    [Fact]
    public void A_damaged_catalogue_is_refused()
    {
        var file = Episode("e1");
        Directory.CreateDirectory(StorageRootService.ConfigRoot);
        File.WriteAllText(CatalogPath, "{\"Marks\":{},\"References\":{},\"Matches\":null}");
        Assert.Throws<InvalidDataException>(() => new SkipperCatalog().Read(file, file.ReadStamp()!));
        File.WriteAllText(CatalogPath, "{");
        Assert.ThrowsAny<JsonException>(() => new SkipperCatalog().Read(file, file.ReadStamp()!));
    }
}
