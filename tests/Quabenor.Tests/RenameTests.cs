using FusePlayer;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public sealed class RenameTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quabenor-rename-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string File(string name, string content = "x")
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    private static MediaRenameCandidate Movie(string path, string title, string? year) =>
        new(path, null, null, "movie", title, null, year, null, null, null, null, null, null, null, null, null, null);

    private static MediaRenameCandidate Episode(string path, string series, int season, int episode, string title) =>
        new(path, null, null, "episode", series, null, null, series, season, episode, null, null, title, null, null, null, null);

    private static MediaRenameRow[] Preview(MediaRenameOptions options, bool addSuffix, params MediaRenameCandidate[] candidates) =>
        MediaRenameService.CreatePreview(candidates, options, [], CancellationToken.None, null, addSuffix);

    [Fact]
    public void A_planned_rename_is_applied_on_disk_and_undone()
    {
        var source = File("dune.2021.1080p.mkv");
        var options = new MediaRenameOptions { Template = MediaRenameService.TemplateFor(MediaRenamePreset.Movie) };

        var row = Assert.Single(Preview(options, false, Movie(source, "Dune: Part One", "2021")));

        Assert.Equal(Path.Combine(_folder, "Dune Part One (2021).mkv"), row.ProposedPath);
        Assert.True(row.CanApply);
        Assert.True(MediaRenameService.ApprovedPreviewStillMatches([row]));
        MediaRenameService.ApplyPhysical([new MediaRenameMove(row.CurrentPath, row.ProposedPath, false, row.ExpectedLength, row.ExpectedWrittenTicks)]);
        Assert.True(System.IO.File.Exists(row.ProposedPath));
        Assert.False(System.IO.File.Exists(source));
        var changes = MediaRenameService.RenameNeedsCatalogueChange([row]);
        Assert.False(MediaRenameService.CatalogueChangeMatchesAny([row], changes));

        var operations = new[] { new PhysicalRenameOperation(source, row.ProposedPath, false) };
        MediaRenameService.Undo(operations);
        Assert.True(MediaRenameService.VerifyTargetsAbsentAndSourcesPresent(operations));
        Assert.True(MediaRenameService.CatalogueChangeMatchesAny([row], changes));
    }

    [Fact]
    public void Series_numbers_take_width_and_labels_and_empty_values_leave_no_separator()
    {
        var options = new MediaRenameOptions { Template = MediaRenameService.TemplateFor(MediaRenamePreset.Series) };
        var rows = Preview(options, false,
            Episode(File("a.mkv"), "Show", 1, 2, "Pilot"),
            Episode(File("b.mkv"), "Show", 1, 3, ""));

        Assert.Equal(["Show - S01E02 - Pilot.mkv", "Show - S01E03.mkv"], rows.Select(row => row.ProposedName));
    }

    [Fact]
    public void Two_files_aiming_at_one_name_conflict_unless_a_suffix_is_added()
    {
        var options = new MediaRenameOptions { Template = "%titre%.%extension%" };
        var candidates = new[] { Movie(File("1.mkv"), "Same", null), Movie(File("2.mkv"), "Same", null) };

        var plain = Preview(options, false, candidates);
        Assert.Equal(["Prêt", "Conflit"], plain.Select(row => row.Status));
        Assert.False(plain[1].CanApply);

        var suffixed = Preview(options, true, candidates);
        Assert.Equal(["Same.mkv", "Same (2).mkv"], suffixed.Select(row => row.ProposedName));
        Assert.All(suffixed, row => Assert.True(row.CanApply));
    }

    [Fact]
    public void An_existing_file_blocks_a_target_unless_the_batch_moves_it_away()
    {
        var first = File("a.mkv");
        var second = File("b.mkv");
        var options = new MediaRenameOptions { Template = "%titre%.%extension%" };

        // a → b is free only because b itself moves on to c in the same batch.
        var rows = Preview(options, false, Movie(first, "b", null), Movie(second, "c", null));
        Assert.All(rows, row => Assert.True(row.CanApply));
        var blocked = Preview(options, false, Movie(first, "b", null));
        Assert.Equal("Conflit", Assert.Single(blocked).Status);

        // Applied in dependency order: b → c runs before a → b.
        MediaRenameService.ApplyPhysical(rows.Select(row => new MediaRenameMove(row.CurrentPath, row.ProposedPath, false)).ToArray());
        Assert.Equal("x", System.IO.File.ReadAllText(Path.Combine(_folder, "c.mkv")));
        Assert.False(System.IO.File.Exists(first));
    }

    [Fact]
    public void A_changed_source_stops_the_batch_and_earlier_moves_are_reversed()
    {
        var first = File("a.mkv");
        var second = File("b.mkv");
        var options = new MediaRenameOptions { Template = "%titre%.%extension%" };
        var rows = Preview(options, false, Movie(first, "one", null), Movie(second, "two", null));
        System.IO.File.WriteAllText(second, "changed after the preview");

        Assert.False(MediaRenameService.ApprovedPreviewStillMatches(rows));
        Assert.Throws<IOException>(() => MediaRenameService.ApplyPhysical(rows.Select(row =>
            new MediaRenameMove(row.CurrentPath, row.ProposedPath, false, row.ExpectedLength)).ToArray()));
        Assert.True(System.IO.File.Exists(first));
        Assert.False(System.IO.File.Exists(Path.Combine(_folder, "one.mkv")));
    }

    [Fact]
    public void A_subtitle_follows_its_video_and_keeps_its_language_suffix()
    {
        var video = File("raw.mkv");
        var subtitle = File("raw.fr.srt");
        var options = new MediaRenameOptions { Template = "%titre%.%extension%", IncludeSubtitles = true };
        var associated = Movie(subtitle, "ignored", null) with { IsAssociated = true, ParentPath = video };

        var rows = Preview(options, false, Movie(video, "Film", null), associated);

        Assert.Equal(["Film.mkv", "Film.fr.srt"], rows.Select(row => row.ProposedName));
    }

    [Fact]
    public void Name_passes_replace_number_and_trim_the_name_but_keep_the_extension()
    {
        var options = new MediaRenameOptions
        {
            UseTemplate = false, Replace = true, Find = "_", Replacement = " ",
            Numbering = true, NumberPattern = "%name% %num%", NumberNameOverride = "Clip", Start = 7, Digits = 3,
            Delete = true, DeleteMode = 2, DeleteMarker = "Clip", DeleteCount = 1,
        };
        var row = Assert.Single(Preview(options, false, Movie(File("my_clip.mp4"), "t", null)));
        Assert.Equal("Clip007.mp4", row.ProposedName);

        var invalid = Assert.Single(Preview(new MediaRenameOptions { UseTemplate = false, Replace = true, Regex = true, Find = "(" },
            false, Movie(File("x.mp4"), "t", null)));
        Assert.Equal("Expression invalide", invalid.Status);
        Assert.False(invalid.CanApply);
    }

    [Theory]
    [InlineData("%titre% (%année%).%extension%", true)]
    [InlineData("{Titre}.{Extension}", true)]
    [InlineData("%inconnu%", false)]
    [InlineData("%titre%?", false)]
    [InlineData("%titre:00%", false)]
    [InlineData("%titre", false)]
    [InlineData("%extension%", false)]
    public void Templates_are_checked_before_use(string template, bool valid) =>
        Assert.Equal(valid, MediaRenameService.ValidateTemplate(template) is null);

    [Fact]
    public void Editor_labels_and_widths_are_written_into_the_stored_pattern()
    {
        var stored = MediaRenameService.CaptureNumberPresentation("%série% - %saison%%épisode% - %titreepisode%",
            new() { ["saison"] = 2, ["episode"] = 2 }, new() { ["saison"] = "S", ["episode"] = "E" });

        Assert.Equal(MediaRenameService.NameOnlyTemplate(MediaRenameService.TemplateFor(MediaRenamePreset.Series)), stored);
        Assert.Equal("%saison%", MediaRenameService.WithoutNumericFormat("%saison:000%", "saison"));
        Assert.Throws<ArgumentException>(() => MediaRenameService.CaptureNumberPresentation("%saison%",
            new(), new() { ["saison"] = "%x%" }));
    }

    [Fact]
    public void Rename_settings_are_saved_and_loaded_per_context_and_invalid_ones_refused()
    {
        var state = new MediaRenamePreferences { Context = "series", Family = "series", TokenOverrides = { ["serie"] = "Show" } };
        Assert.True(MediaRenamePreferenceStore.Save(state));
        Assert.Equal("Show", MediaRenamePreferenceStore.Load("series").State!.TokenOverrides["serie"]);

        Assert.False(MediaRenamePreferenceStore.Save(state with { Context = "series", TokenOverrides = new() { ["nom"] = "x" } }));
        Assert.Equal((null, false), MediaRenamePreferenceStore.Load("folders"));
    }

    [Fact]
    public void Containment_is_strictly_below_the_folder()
    {
        Assert.True(MediaRenameService.IsBelow(Path.Combine(_folder, "a", "b.mkv"), _folder));
        Assert.False(MediaRenameService.IsBelow(_folder, _folder));
        Assert.False(MediaRenameService.IsBelow(_folder + "x/b.mkv", _folder));
    }
}
