using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Duplicate findings from a catalogue snapshot over real files in a temporary folder.
/// </summary>
public sealed class DuplicateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-duplicates-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string File(string name, string content)
    {
        var path = Path.Combine(_root, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    private static HealthMediaMetadata Movie(string path, string title, int tmdbId) =>
        new(path, title, "1999", "movie", tmdbId, null, null, null, "", "", "{}");

    private static IReadOnlyList<DuplicateGroup> Analyze(
        IReadOnlyList<string> paths, IReadOnlyList<HealthMediaMetadata> metadata, bool deep) =>
        DuplicateAssistantService.Analyze(
            new HealthRepositorySnapshot("ok", false,
                paths.Select((path, index) => new HealthMediaEntity("m" + index, path)).ToArray(),
                metadata, [], [], [], [], [], [], [], []),
            [], new Dictionary<string, DuplicateDecision>(), deep, CancellationToken.None);

    [Fact]
    public void Same_tmdb_film_and_identical_content_are_found_and_a_missing_file_is_not()
    {
        var first = File("The.Matrix.1999.1080p.mkv", new string('a', 2000));
        var second = File("The Matrix (1999).mkv", new string('a', 2000));
        var gone = Path.Combine(_root, "The Matrix remux.mkv");

        var groups = Analyze([first, second, gone],
            [Movie(first, "The Matrix", 603), Movie(second, "The Matrix", 603), Movie(gone, "The Matrix", 603)], deep: true);

        var sameWork = Assert.Single(groups, group => group.Kind == DuplicateKind.SameWork);
        Assert.Equal(new[] { second, first }.Order(StringComparer.OrdinalIgnoreCase), sameWork.Items.Select(item => item.Path));
        var exact = Assert.Single(groups, group => group.Kind == DuplicateKind.PhysicalExact);
        Assert.Equal(2, exact.Items.Count);
        Assert.DoesNotContain(groups.SelectMany(group => group.Items), item => item.Path == gone && item.Exists);
    }

    [Fact]
    public void Untagged_files_with_one_title_are_probable_and_only_a_deep_scan_hashes_them()
    {
        var first = File("Alien.1979.mkv", new string('b', 1000));
        var second = File("Alien 1979 bluray.mkv", new string('c', 1000));

        var quick = Analyze([first, second], [], deep: false);
        var probable = Assert.Single(quick);
        Assert.Equal(DuplicateKind.Probable, probable.Kind);
        // The sizes match but no duration is known, so the confidence stays low.
        Assert.Equal(DuplicateConfidence.Low, probable.Confidence);

        // Same size, different bytes: hashing finds no identical copy.
        Assert.DoesNotContain(Analyze([first, second], [], deep: true), group => group.Kind == DuplicateKind.PhysicalExact);
    }
}
