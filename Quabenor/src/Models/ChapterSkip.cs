namespace FusePlayer.Models;

public sealed record ChapterSkipProfile(
    bool? SkipIntro = null,
    bool? SkipRecap = null,
    IReadOnlyList<ChapterSkipName>? Names = null,
    IReadOnlyList<string>? RemovedNames = null,
    bool? SkipCredits = null,
    bool? SkipProtectedScenes = null)
{
    internal bool HasEnabledSkips() =>
        SkipIntro == true || SkipRecap == true || SkipCredits == true
        || SkipProtectedScenes == true;

    /// <summary>
    /// Keeps only defined kinds and normalized names of 1 to 120 characters; names differing only
    /// by case collapse to the last one.
    /// </summary>
    public ChapterSkipProfile ValidatedCopy() => this with
    {
        Names = (Names ?? [])
            .Where(name => name is not null && Enum.IsDefined(name.Kind))
            .Select(name => name with { Name = NormalizeName(name.Name) })
            .Where(name => name.Name is { Length: > 0 and <= 120 })
            .Select(name => name with { Language = ChapterSkipVocabulary.StoredLanguage(name) })
            .GroupBy(name => name.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray(),
        RemovedNames = (RemovedNames ?? [])
            .Select(NormalizeName)
            .Where(name => name is { Length: > 0 and <= 120 })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray(),
    };

    /// <summary>
    /// Whitespace runs become single spaces with ends trimmed, curly apostrophes become straight,
    /// then composed form: "  Theme’s\tEnd " gives "Theme's End".
    /// </summary>
    public static string NormalizeName(string? value) => string.Join(' ',
            (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
        .Replace('’', '\'')
        .Normalize(System.Text.NormalizationForm.FormC);
}

public sealed record ChapterSkipName(
    string Name,
    ChapterSkipKind Kind,
    bool Enabled = true,
    string? Language = null);

/// <summary>
/// Global defaults plus whole-series and whole-film overrides.
/// </summary>
public sealed record ChapterSkipSettings(
    ChapterSkipProfile? Global = null,
    IReadOnlyDictionary<string, ChapterSkipProfile>? Series = null,
    bool? DetectByAudio = null,
    bool? DetectByChapters = null,
    IReadOnlyDictionary<string, ChapterSkipProfile>? Films = null)
{
    public ChapterSkipSettings ValidatedCopy() => this with
    {
        Global = (Global ?? new ChapterSkipProfile()).ValidatedCopy(),
        Series = ValidateProfiles(Series),
        Films = ValidateProfiles(Films),
    };

    /// <summary>
    /// Blank keys and null profiles are dropped; keys differing only by case keep the later
    /// profile.
    /// </summary>
    private static Dictionary<string, ChapterSkipProfile> ValidateProfiles(
        IReadOnlyDictionary<string, ChapterSkipProfile>? profiles)
    {
        Dictionary<string, ChapterSkipProfile> validated = new(StringComparer.OrdinalIgnoreCase);
        if (profiles != null) foreach ((string key, ChapterSkipProfile profile) in profiles)
        {
            if (!string.IsNullOrWhiteSpace(key) && profile != null) validated[key] = profile.ValidatedCopy();
        }
        return validated;
    }

    internal const string FilmKeyPrefix = "film:";
    private static bool IsFilmKey(string key) =>
        key.StartsWith(FilmKeyPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key the playing media's choices are read under: an episode's series (seriesKey), a
    /// film's "film:" and media id, the key its card menu writes; null when neither is known.
    /// </summary>
    internal static string? PlaybackKey(PlaybackMediaContext? context, Func<PlaybackMediaContext, string?> seriesKey) =>
        context is { IsEpisode: true } ? seriesKey(context)
            : context?.MediaId is { Length: > 0 } mediaId ? FilmKeyPrefix + mediaId : null;

    /// <summary>
    /// Keys starting with "film:" in any case read Films, others Series; a missing or null key
    /// yields an empty profile.
    /// </summary>
    public ChapterSkipProfile ForMedia(string? key) =>
        key != null && ((IsFilmKey(key) ? Films : Series)?.TryGetValue(key, out var p) == true)
            ? p : new ChapterSkipProfile();

    public IReadOnlyDictionary<string, ChapterSkipName> EffectiveNames(
        string? key,
        bool inheritedOnly = false)
    {
        Dictionary<string, ChapterSkipName> rules =
            ChapterSkipVocabulary.Defaults.ToDictionary(
                static alias => alias.Name,
                StringComparer.OrdinalIgnoreCase);
        void Apply(ChapterSkipProfile? profile)
        {
            // Removals run before additions, so one profile can drop a default and redefine it.
            foreach (string removed in profile?.RemovedNames ?? [])
            {
                rules.Remove(removed);
            }

            foreach (ChapterSkipName rule in profile?.Names ?? [])
            {
                // A rule without a language keeps the language of the entry it replaces.
                string? language = rule.Language
                    ?? rules.GetValueOrDefault(rule.Name)?.Language;
                rules[rule.Name] = rule with { Language = language };
            }
        }

        // With inheritedOnly, a key gets only Global applied and no key gets the bare defaults.
        if (!inheritedOnly || key != null) Apply(Global);
        if (!inheritedOnly && key != null) Apply(ForMedia(key));
        return rules;
    }

    public ChapterSkipSettings WithMedia(string key, ChapterSkipProfile profile)
    {
        bool film = IsFilmKey(key);
        var source = (film ? Films : Series) ?? new Dictionary<string, ChapterSkipProfile>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ChapterSkipProfile> m = new(source, StringComparer.OrdinalIgnoreCase);
        profile = profile.ValidatedCopy();
        // A profile with no overrides deletes the entry instead of storing an empty one.
        if (profile.SkipIntro == null && profile.SkipRecap == null && profile.SkipCredits == null
            && profile.SkipProtectedScenes == null
            && profile.Names?.Count == 0 && profile.RemovedNames?.Count == 0) m.Remove(key);
        else m[key] = profile;
        return film ? this with { Films = m } : this with { Series = m };
    }
}
