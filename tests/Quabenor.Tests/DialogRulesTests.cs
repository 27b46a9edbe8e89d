using FusePlayer;
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The rules the dialogs apply before handing a result to the window.
/// </summary>
public class DialogRulesTests
{
    [Theory]
    [InlineData("1:02:30.5", 3_750_500L)]
    [InlineData("02:30", 150_000L)]
    [InlineData("90", 90_000L)]
    [InlineData("75:00", 4_500_000L)]
    [InlineData("1:60:00", null)]
    [InlineData("2:75", null)]
    [InlineData("1::2", null)]
    [InlineData("abc", null)]
    public void Go_to_time_reads_hours_minutes_and_seconds(string text, long? expected)
    {
        bool read = PlaybackTimeText.TryParse(text, out var milliseconds);

        Assert.Equal(expected is not null, read);
        if (expected is { } value) Assert.Equal(value, milliseconds);
    }

    [Fact]
    public void A_library_needs_its_own_name_and_a_folder()
    {
        var others = new[] { new MediaLibraryData { Name = "Films" } };

        Assert.NotNull(MediaLibraryValidation.Validate("  ", ["C:/Séries"], others));
        Assert.NotNull(MediaLibraryValidation.Validate("films ", ["C:/Films 2"], others));
        Assert.NotNull(MediaLibraryValidation.Validate("Séries", [], others));
        Assert.Null(MediaLibraryValidation.Validate("Séries", ["C:/Séries"], others));
    }

    [Fact]
    public void Series_organization_choices_become_folder_rules_and_keep_tracking()
    {
        var tracking = new SeriesOrganizationTracking("lib", "key", 42, ["g"], []);
        var plan = new SeriesOrganizationPlan([], [], new SeriesOrganizationOptions(true, [], null, tracking), [], "");

        var options = SeriesOrganizationChoices.BuildOptions(plan, false, [("S1", " 1 ", " Saison 1 "), ("bonus", "0", "Spéciaux")]);

        Assert.NotNull(options);
        Assert.False(options.PreserveEpisodeNumbers);
        Assert.Same(tracking, options.Tracking);
        Assert.Equal(new SeriesOrganizationRule(1, "Saison 1"), options.Folders["s1"]);
        Assert.Equal(new SeriesOrganizationRule(0, "Spéciaux"), options.Folders["BONUS"]);
        Assert.Null(SeriesOrganizationChoices.BuildOptions(plan, true, [("S1", "un", "Saison 1")]));
    }

    [Fact]
    public void Storage_is_measured_per_cache_folder_with_the_data_beside_it()
    {
        var root = Directory.CreateTempSubdirectory("quabenor-storage-").FullName;
        var cache = Path.Combine(root, "metadata");
        Directory.CreateDirectory(Path.Combine(cache, "images", "posters"));
        File.WriteAllBytes(Path.Combine(cache, "images", "a.jpg"), new byte[300]);
        File.WriteAllBytes(Path.Combine(cache, "images", "posters", "b.jpg"), new byte[200]);
        File.WriteAllBytes(Path.Combine(cache, "index.json"), new byte[50]);
        File.WriteAllBytes(Path.Combine(root, "catalog.db"), new byte[100]);

        var report = StorageUsage.Measure(root, cache);

        Assert.Equal(["images", "Données de Quabenor", "Index du cache"], report.Categories.Select(category => category.Name));
        Assert.Equal([500L, 100L, 50L], report.Categories.Select(category => category.Bytes));
        Assert.Equal(2, report.Categories[0].Count);
        Assert.True(report.Categories[1].Protected);
        Assert.Equal(650L, report.TotalBytes);
    }
}
