/*
 * Reads a media file name into a cleaned title, a title that may still carry its year, an optional
 * year and an optional sequel number, then scores candidate titles against that reading. Analyze
 * builds the Input. Rank, or Evaluate for a single search result, compares every candidate title
 * through Key and returns Evidence. Evidence then adds a runtime adjustment on request.
 * GetLocalMinutesAsync finds sibling part files and sums their probed durations, so a film split
 * over several files can be compared with one runtime.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

internal static class MovieAssociationMatchingService
{
    private const RegexOptions IgnoreCase =
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Finds the first release tag: resolution, source, codec, audio or language. Everything from
    /// that tag onward is cut from the title. The lookarounds forbid a letter or digit on either
    /// side, so "Movie 1080p" matches but a tag inside a longer word does not.
    /// </summary>
    private static readonly Regex Technical = new(
        @"(?<![\p{L}\p{N}])(?:\d{3,4}[pi]|[248]k|web[ ._-]?(?:dl|rip)|blu[ ._-]?ray|b[dr]rip|remux|hdtv|dvd(?:rip)?|[xh][ ._-]?26[45]|hevc|av1|xvid|hdr10\+?|hdr|dolby[ ._-]?vision|dts(?:[ ._-]?hd)?|truehd|aac|multi(?:lang)?|vostfr|vf[fiq]?)(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a cd, disc, disk or part marker with an index from 1 to 9, optionally zero-padded.
    /// It must follow a separator or an opening bracket and end at a separator or the end of the
    /// text. The space group records any whitespace between the word and the index, which
    /// IsFilePartMarker inspects.
    /// </summary>
    private static readonly Regex Part = new(
        @"(?:[ ._-]+|[\[(])(?<kind>cd|disc|disk|part)(?<space>\s*)(?<index>0?[1-9])[\])]?(?=$|[ ._-])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a trailing year from 1800 to 2099, written either as "(1999)" or "[1999]" or after
    /// whitespace. It is anchored to the end of the text.
    /// </summary>
    private static readonly Regex Year = new(
        @"(?:\s*[\[(](?<year>(?:18|19|20)\d{2})[\])]|\s+(?<year>(?:18|19|20)\d{2}))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits a title into a base and a trailing number: digits up to 99, Roman letters I, V and X,
    /// or English and French number words. An optional marker word such as "part" or "chapter" may
    /// come first. The lazy base takes the shortest prefix for which the number ends the text or is
    /// followed by a colon or dash, so "Saw: Part 3" gives base "Saw", number "3" and a marker.
    /// </summary>
    private static readonly Regex Sequel = new(
        @"^(?<base>.+?)(?:\s*[:–—-]\s*|\s+)(?:(?<marker>chapter|chapitre|episode|épisode|part|partie|volume|vol)\s+)?(?<number>[1-9]\d?|[IVX]{1,5}|one|two|three|four|five|six|seven|eight|nine|un|deux|trois|quatre|cinq|sept|huit|neuf)(?=$|\s*[:–—-]|\s+(?:–|—|-))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Removes one trailing edition tag, bracketed or after a separator, such as an extended or
    /// director's cut label.
    /// </summary>
    private static readonly Regex Edition = new(
        @"(?:[ ._\[(\-]+)(?:director['’]s[ ._-]+cut|extended(?:[ ._-]+(?:edition|cut))?|version[ ._-]+longue|special[ ._-]+edition|unrated)(?:[\])])?$",
        IgnoreCase);

    /// <summary>
    /// Matches whole words of three or more letters. RightToLeft makes Matches list them from the
    /// last word to the first.
    /// </summary>
    private static readonly Regex TitleWord = new(
        @"(?<![\p{L}\p{N}])\p{L}{3,}(?![\p{L}\p{N}])",
        RegexOptions.RightToLeft | RegexOptions.CultureInvariant);

    /// <summary>
    /// Short French and English function words. Word-overlap weighting and final-s query variants
    /// skip them, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> CommonTitleWords =
        new(
            StringComparer.OrdinalIgnoreCase
        )
        {
            "avec",
            "aux",
            "chez",
            "dans",
            "des",
            "les",
            "mes",
            "par",
            "pas",
            "pour",
            "sans",
            "ses",
            "sur",
            "une",
            "and",
            "are",
            "for",
            "from",
            "has",
            "the",
            "with",
        };

    internal static Input Analyze(string text, int? preferredYear = null)
    {
        // FormKC folds compatibility characters. Dots and underscores become spaces, so
        // "The.Movie.2010" reads "The Movie 2010".
        var title = Regex
            .Replace(
                text.Normalize(NormalizationForm.FormKC),
                @"[._]+",
                " "
            )
            .Trim();
        var technical = Technical.Match(title);
        // Index > 0 keeps a name that starts with a tag from being cut to nothing.
        if (technical.Success && technical.Index > 0)
        {
            title = title[..technical.Index].TrimEnd(' ', '-', '[', '(');
            // With the tags gone, a leading bracketed group of up to 32 characters is dropped, but
            // only when it does not start with a digit and real text follows it. This runs only
            // when a tag was found.
            title = Regex.Replace(
                title,
                @"^\[[^\]\d][^\]]{0,31}\]\s+(?=\S)",
                ""
            );
        }
        // Edition tags go first, so a year before them becomes trailing and Year can see it.
        title = Edition.Replace(title, "");
        title = Compact(title);
        // Kept so a "part" marker can be restored into the year-bearing title further down.
        var titleBeforePart = title;
        var part = Part.Match(title);
        // A marker only counts after some text and when IsFilePartMarker accepts it. For example,
        // "Movie CD1" becomes "Movie".
        var fileHasPart = part.Success
            && part.Index > 0
            && IsFilePartMarker(part);
        if (fileHasPart)
            title = Compact(title.Remove(part.Index, part.Length));
        var baseTitle = title;
        var year = Year.Match(title);
        int? parsedYear = null;
        int? bracketedYear = preferredYear;
        // A year is taken only if it is not the whole title and is no later than the current UTC
        // year plus 3. A title such as "1917" alone has Index 0 and stays the title.
        if (
            year.Success
            && year.Index > 0
            && int.TryParse(year.Groups["year"].Value, out var value)
            && value <= DateTime.UtcNow.Year + 3
        )
        {
            // A bracketed year is removed from both titles and becomes the explicit year unless
            // the caller supplied one. A bare year is removed only from title: "Movie 1999" gives
            // title "Movie", year-bearing title "Movie 1999", Year 1999 and no explicit year.
            var bracketed = year.Value.Contains('(') || year.Value.Contains('[');
            parsedYear = value;
            if (bracketed)
            {
                baseTitle = Compact(title[..year.Index]);
                bracketedYear ??= parsedYear;
            }
            title = Compact(title[..year.Index]);
        }
        // For a "part" marker, the year-bearing title keeps the part text, because "Part2" may
        // belong to the real name. Only a bracketed trailing year is stripped from it.
        if (
            fileHasPart
            && part.Groups["kind"].Value.Equals(
                "part",
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            var trailingYear = Year.Match(titleBeforePart);
            baseTitle = trailingYear.Success
                && (
                    trailingYear.Value.Contains('(')
                    || trailingYear.Value.Contains('[')
                )
                    ? Compact(titleBeforePart[..trailingYear.Index])
                    : titleBeforePart;
        }
        // Falls back to the raw trimmed text when every step stripped the title away.
        if (title.Length == 0)
            title = text.Trim();
        // Input receives Analyze's local baseTitle as OriginalTitle, and the sequel-free title
        // from ReadNumber as BaseTitle.
        var (baseWithoutNumber, number, explicitNumber) = ReadNumber(title);
        return new Input(
            title,
            baseTitle,
            preferredYear ?? parsedYear,
            bracketedYear,
            baseWithoutNumber,
            number,
            explicitNumber
        );
    }

    /// <summary>
    /// cd, disc and disk always split a file. "part" does so only when glued to its index ("Part2")
    /// or bracketed ("[Part 2]"), so "Movie Part 2" stays title text.
    /// </summary>
    private static bool IsFilePartMarker(Match part) =>
        !part.Groups["kind"].Value.Equals("part", StringComparison.OrdinalIgnoreCase)
        || part.Groups["space"].Length == 0 || part.Value.Contains('[') || part.Value.Contains('(');

    /// <summary>
    /// Returns default (null base, null number, no marker) when Sequel fails or the number maps to
    /// 0. Roman strings missing from the table, such as "XI", fall to int.TryParse, fail, and give
    /// default too.
    /// </summary>
    private static (string BaseTitle, int? Number, bool Explicit) ReadNumber(string title)
    {
        var match = Sequel.Match(title);
        if (!match.Success) return default;
        var raw = match.Groups["number"].Value;
        // True only when a marker word such as "Part" or "Chapter" came before the number.
        var explicitNumber = match.Groups["marker"].Success;
        int number = raw.ToLowerInvariant() switch
        {
            "one" or "un" or "i" => 1,
            "two" or "ii" or "deux" => 2,
            "iii" or "three" or "trois" => 3,
            "iv" or "four" or "quatre" => 4,
            "five" or "cinq" or "v" => 5,
            "six" or "vi" => 6,
            "vii" or "sept" or "seven" => 7,
            "viii" or "huit" or "eight" => 8,
            "ix" or "nine" or "neuf" => 9,
            "x" => 10,
            _ => int.TryParse(raw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
        };
        // Because the base is Compacted, "Alien - 3" yields "Alien".
        return number <= 0 ? default : (Compact(match.Groups["base"].Value), number, explicitNumber);
    }

    /// <summary>
    /// Title is the cleaned title. OriginalTitle may still hold a bare year. BaseTitle is the title
    /// without its sequel number, null when there is none. Year is the preferred or parsed year,
    /// and ExplicitYear is the preferred or bracketed one.
    /// </summary>
    internal sealed record Input(
        string Title,
        string OriginalTitle,
        int? Year,
        int? ExplicitYear,
        string BaseTitle,
        int? Number,
        bool ExplicitNumber
    )
    {
        /// <summary>
        /// Drops blank values and case-insensitive duplicates, keeping the order Title,
        /// OriginalTitle, BaseTitle.
        /// </summary>
        internal IEnumerable<string> Variants() =>
            new[] { Title, OriginalTitle, BaseTitle }
                .Where(query => !string.IsNullOrWhiteSpace(query))
                .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each distinct non-blank candidate title is classified on the ladder below, and the highest
    /// value wins. The year, an original-title bonus, a collection or number bonus and a
    /// number-conflict penalty are then added.
    /// </summary>
    internal static Evidence Rank(Input input, IEnumerable<string> titles,
        int? year, double? localMinutes, bool usesActualDuration, int? runtime, string? collection,
        int? position, bool collectionFamily, bool interactive = false)
    {
        var inputTitle = Key(input.Title);
        var originalTitle = Key(input.OriginalTitle);
        var baseTitle = Key(input.BaseTitle);
        var score = 0;
        string? matched = null;
        var matchKind = "Unverified";
        var exactStoredTitle = false;
        var numberMismatch = false;
        // Distinct here is case-sensitive; Key merges case differences when comparing.
        foreach (var titleValue in titles.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct())
        {
            var title = Key(titleValue);
            if (title.Length == 0) continue;
            var titleNumber = ReadNumber(titleValue);
            // A candidate without a number has a null base whose Key is "", and the input base is
            // "" when the input has no number. In both cases sameBase is false.
            var sameBase = baseTitle.Length > 0 && Key(titleNumber.BaseTitle) == baseTitle;
            // Input "Saw 3" and candidate "Saw: Part 3" share base "saw" and number 3, and the
            // candidate's marker makes this a NumberedTitle match worth 100.
            var exactNumber = sameBase && titleNumber.Number == input.Number
                && (titleNumber.Explicit || input.ExplicitNumber || collectionFamily);
            // Against that input, "Saw: Part 4" sets numberMismatch.
            numberMismatch |= sameBase && titleNumber.Number != input.Number
                && (titleNumber.Explicit || collectionFamily);
            int value;
            string kind;
            // The ladder is checked top-down. Exact key equality ranks above number agreement, and
            // the fuzzy steps run only in interactive mode.
            if (title == inputTitle || title == originalTitle)
            {
                value = 100;
                kind = "Exact";
            }
            else if (exactNumber)
            {
                value = 100;
                kind = "NumberedTitle";
            }
            else if (title == baseTitle)
            {
                value = 98;
                kind = "WithoutNumber";
            }
            else if (interactive && (HasOneFinalSDifference(inputTitle, title) || HasOneFinalSDifference(originalTitle, title)))
            {
                value = 92;
                kind = "FinalSVariant";
            }
            else if (interactive && (HasOneLetterEdit(inputTitle, title) || HasOneLetterEdit(originalTitle, title)))
            {
                value = 90;
                kind = "SingleLetterVariant";
            }
            else if (collectionFamily)
            {
                value = 64;
                kind = "Collection";
            }
            else if (SharesTitlePrefix(title, baseTitle.Length == 0 ? inputTitle : baseTitle))
            {
                value = 48;
                kind = "Partial";
            }
            else
            {
                value = 0;
                kind = "Unverified";
            }
            // The comparison is strict, so the first candidate keeps the lead on a tie.
            if (value > score)
            {
                score = value;
                matched = titleValue;
                matchKind = kind;
            }
            // && binds tighter than ||. An exact match confirms the number only when both sides
            // carry the same number on the same base.
            exactStoredTitle |= exactNumber
                || sameBase && titleNumber.Number == input.Number && kind == "Exact";
        }
        // The conflict is dropped when the best match is Exact or the number was confirmed. For an
        // input "Movie 2" placed at collection position 3, it applies and costs 50.
        var numberConflict = matchKind != "Exact"
            && !exactStoredTitle
            && (numberMismatch
                || collectionFamily && input.Number is not null && position is not null
                && input.Number != position);
        // Measured before any year or number adjustment, so every rank from Partial upward counts
        // as title evidence.
        var hasTitleEvidence = score >= 48;
        // The file had a bare year, for example "Movie 1999", and the best title equals that
        // year-bearing form. The year is then read as title text: no year comparison is made, and
        // 22 is added.
        var matchedOriginalTitle = input.Year is not null
            && input.ExplicitYear is null
            && originalTitle != inputTitle && Key(matched) == originalTitle;
        var expectedYear = matchedOriginalTitle ? null : input.Year;
        // Gives 27 for the same year and -12 for a one-year gap, so an expected 2010 against 2011
        // gives -12. Larger gaps give -32, and a missing year on either side gives 0.
        var yearValue = expectedYear is null || year is null
            ? 0
            : expectedYear == year ? 27 : Math.Abs(expectedYear.Value - year.Value) == 1 ? -12 : -32;
        if (matchedOriginalTitle) score += 22;
        // A confirmed number adds 6. Otherwise a collection position equal to the input number
        // adds 12.
        var numberValue = exactStoredTitle
            ? 6
            : collectionFamily && position is not null && position == input.Number ? 12 : 0;
        // An Exact match of the same year with no conflict gives 100 + 27 + 0 = 127.
        return new Evidence(
            score + yearValue + numberValue - (numberConflict ? 50 : 0),
            matched,
            matchKind,
            expectedYear,
            year,
            localMinutes,
            runtime,
            input.Number,
            collection,
            position,
            numberConflict,
            exactStoredTitle,
            usesActualDuration,
            hasTitleEvidence,
            interactive
        );
    }

    /// <summary>
    /// Scores one search result against the file: its title and original title, its search
    /// position, its runtime when known, and its collection, which makes it part of the family.
    /// </summary>
    internal static Evidence Evaluate(Input input, string? title, string? originalTitle, int? position,
        int? runtime, string? collection, string? releaseDate) =>
        Rank(input, new[] { title, originalTitle }.Where(value => !string.IsNullOrWhiteSpace(value))!,
            DateTime.TryParse(releaseDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date) ? date.Year : null,
            null, false, runtime, collection, position, collection is not null);

    /// <summary>
    /// BaseScore is Rank's total. Score adds the runtime adjustment for CandidateRuntime.
    /// </summary>
    internal sealed record Evidence(
        int BaseScore,
        string? MatchedTitle,
        string TitleMatch,
        int? ExpectedYear,
        int? CandidateYear,
        double? ReferenceMinutes,
        int? CandidateRuntime,
        int? Number,
        string? Collection,
        int? ReleasePosition,
        bool NumberConflict,
        bool NumberConfirmed,
        bool UsesActualDuration,
        bool HasTitleEvidence,
        bool Interactive
    )
    {
        internal bool Exact => TitleMatch is "Exact" or "NumberedTitle";
        internal bool YearMatches => ExpectedYear is not null && ExpectedYear == CandidateYear;
        internal bool YearConflict =>
            ExpectedYear is not null && CandidateYear is not null && !YearMatches;

        /// <summary>
        /// A missing difference is null, does not satisfy the pattern, and reads as not close.
        /// </summary>
        internal bool DurationClose => RuntimeDifference(CandidateRuntime) is <= 3;
        internal int Score => ScoreForRuntime(CandidateRuntime);

        /// <summary>
        /// Null unless both the reference minutes and the runtime are positive.
        /// </summary>
        internal double? RuntimeDifference(int? runtime) =>
            ReferenceMinutes is > 0 && runtime is > 0
                ? Math.Abs(ReferenceMinutes.Value - runtime.Value)
                : null;

        /// <summary>
        /// Runtime never rescues a candidate without title evidence, nor an interactive one with a
        /// number conflict. A null difference matches no relational arm and lands on the discard
        /// arm, giving 0, as do gaps from 15 to 35 minutes.
        /// </summary>
        internal int ScoreForRuntime(int? runtime)
        {
            if (!HasTitleEvidence || (Interactive && NumberConflict))
                return BaseScore;
            var difference = RuntimeDifference(runtime);
            // Measured durations in interactive mode weigh most: 118.5 local minutes against 120
            // differ by 1.5, which scores 28 there, 8 for interactive estimates and 10 otherwise.
            var runtimeScore = Interactive
                ? UsesActualDuration
                    ? (difference switch
                    {
                        <= 1 => 46,
                        <= 3 => 28,
                        <= 8 => 12,
                        <= 15 => 4,
                        > 35 => -12,
                        _ => 0,
                    })
                    : (difference switch
                    {
                        <= 1 => 12,
                        <= 3 => 8,
                        <= 8 => 4,
                        <= 15 => 2,
                        > 35 => -5,
                        _ => 0,
                    })
                : difference switch
                {
                    <= 3 => 10,
                    <= 8 => 6,
                    <= 15 => 2,
                    > 35 => -5,
                    _ => 0,
                };
            return BaseScore + runtimeScore;
        }
    }

    /// <summary>
    /// True when the titles are equal or one is the other followed by further whole words. "alien"
    /// and "alien resurrection" share a prefix, but "ali" and "alien" do not.
    /// </summary>
    internal static bool SharesTitlePrefix(string first, string second) =>
        first.Length > 0 && second.Length > 0
        && (first == second || first.StartsWith(second + " ", StringComparison.Ordinal)
            || second.StartsWith(first + " ", StringComparison.Ordinal));

    /// <summary>
    /// Title evidence independent of year and duration: exact names and whole
    /// words rank highest, and common-word overlap ranks lowest.
    /// </summary>
    internal static int? TitleProximity(
        string referenceKey,
        string localizedTitle,
        string originalTitle
    )
    {
        // Tiers run from 1000 for equality down to word overlap. Extra length lowers the prefix
        // tiers by up to 60 points: reference "alien" in "alien resurrection" scores 950 - 13 =
        // 937. That prefix check needs no space, so "aliens" scores 949.
        static int Weight(string title, string referenceKey)
        {
            if (title.Length == 0) return 0;
            if (title == referenceKey) return 1000;
            if (title.StartsWith(referenceKey, StringComparison.Ordinal))
                return 950 - Math.Min(60, title.Length - referenceKey.Length);
            if (HasOneLetterEdit(referenceKey, title)) return 850;
            if (title.Contains(" " + referenceKey, StringComparison.Ordinal)) return 780;
            if (referenceKey.StartsWith(title + " ", StringComparison.Ordinal))
                return 680 - Math.Min(60, referenceKey.Length - title.Length);
            // The fallback is a Dice overlap of non-common words scaled to 600, with the multiply
            // done before the integer division. One shared word between two two-word sets gives
            // 600 * 2 / 4 = 300.
            var importantReference = referenceKey.Split(' ')
                .Where(word => !CommonTitleWords.Contains(word))
                .ToHashSet(StringComparer.Ordinal);
            var importantTitle = title.Split(' ')
                .Where(word => !CommonTitleWords.Contains(word))
                .ToHashSet(StringComparer.Ordinal);
            var shared = importantTitle.Count(importantReference.Contains);
            return shared == 0 ? 0 : 600 * (2 * shared) / (importantReference.Count + importantTitle.Count);
        }

        // Null when there is no reference or both candidate titles key to empty. Otherwise the
        // better of the two weights.
        if (referenceKey.Length == 0) return null;
        var localized = Key(localizedTitle);
        var original = Key(originalTitle);
        return localized.Length == 0 && original.Length == 0
            ? null
            : Math.Max(Weight(localized, referenceKey), Weight(original, referenceKey));
    }

    /// <summary>
    /// After the swap, left is the shorter string. It must be at least 4 characters long and at
    /// most one shorter than right.
    /// </summary>
    private static bool HasOneLetterEdit(string left, string right)
    {
        if (left.Length > right.Length) (left, right) = (right, left);
        if (left.Length < 4 || right.Length - left.Length > 1) return false;
        // The scan stops at the first differing position. Equal-length strings must then differ in
        // exactly one letter, with letters on both sides. Otherwise the longer one has one extra
        // letter inserted there, so "amelie" and "amelia" count. Identical strings run index to
        // the end and return false.
        var index = 0;
        while (index < left.Length && left[index] == right[index]) index++;
        // The difference must be real text, not merely a deterministic
        // TMDB disambiguation suffix such as "The Maze Runner (2014)".
        if (index == right.Length || !char.IsLetter(right[index])) return false;
        return left.Length == right.Length
            ? char.IsLetter(left[index]) && left.AsSpan(index + 1).SequenceEqual(right.AsSpan(index + 1))
            : left.AsSpan(index).SequenceEqual(right.AsSpan(index + 1));
    }

    /// <summary>
    /// Uses the first two query variants. For each non-common word of at least three letters, it
    /// yields one query with that word's final s toggled, so "Toy Story" yields "Toys Story" and
    /// "Toy Storys".
    /// </summary>
    internal static IEnumerable<string> FinalSQueryVariants(Input input) =>
        input.Variants()
            .Take(2)
            .SelectMany(text => TitleWord.Matches(text).Cast<Match>()
                .Where(word => !CommonTitleWords.Contains(word.Value))
                .Select(word =>
                {
                    var value = word.Value;
                    // A trailing s is removed only from words longer than three letters. Otherwise
                    // "S" is appended to all-uppercase words and "s" to the rest. Word.Index
                    // points into text, so the edit lands in place.
                    if (value.EndsWith('s') || value.EndsWith('S'))
                        return value.Length <= 3
                            ? null
                            : text.Remove(word.Index + word.Length - 1, 1);
                    var suffix = value.All(char.IsUpper) ? "S" : "s";
                    return text.Insert(word.Index + word.Length, suffix);
                })
                .Where(query => query is not null)
                .Select(query => query!)
            )
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when the longer string equals the shorter with one lowercase "s" added at a word end
    /// after at least three letters, as in "ghost" and "ghosts". Key output is lowercase, so
    /// checking only "s" suffices there.
    /// </summary>
    private static bool HasOneFinalSDifference(string left, string right)
    {
        if (left.Length == 0 || Math.Abs(left.Length - right.Length) != 1) return false;
        var shorter = left.Length < right.Length ? left : right;
        var longer = left.Length < right.Length ? right : left;
        var index = 0;
        while (index < shorter.Length && shorter[index] == longer[index]) index++;
        // index >= 3 keeps the three letter checks inside the shorter string.
        return index >= 3 && longer[index] == 's'
            && (index + 1 == longer.Length || longer[index + 1] == ' ')
            && char.IsLetter(shorter[index-1]) && char.IsLetter(shorter[index-2])
            && char.IsLetter(shorter[index-3])
            && shorter.AsSpan(index).SequenceEqual(longer.AsSpan(index + 1));
    }

    /// <summary>
    /// FormKD splits accented letters into a base letter and marks, and the marks are dropped.
    /// Letters and digits are lowercased, and every other character becomes a space before
    /// compaction. "Amélie: Part 2" becomes "amelie part 2", and "Director's" becomes "director s".
    /// </summary>
    internal static string Key(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var output = new StringBuilder();
        foreach (var rune in value.Normalize(NormalizationForm.FormKD).EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune))
                output.Append(Rune.ToLowerInvariant(rune).ToString());
            else if (Rune.GetUnicodeCategory(rune) is not
                     (System.Globalization.UnicodeCategory.NonSpacingMark or
                      System.Globalization.UnicodeCategory.SpacingCombiningMark))
                output.Append(' ');
        }
        return Compact(output.ToString());
    }

    /// <summary>
    /// Collapses whitespace runs and trims spaces, hyphens, en dashes and em dashes from both ends.
    /// </summary>
    private static string Compact(string text) =>
        Regex.Replace(text, @"\s+", " ").Trim(new char[] { ' ', '-', '–', '—' });

    /// <summary>
    /// The duration of a film split into parts is the summed duration of the
    /// complete group of parts. An incomplete group fails closed.
    /// </summary>
    internal static async Task<double?> GetLocalMinutesAsync(
        string path,
        CancellationToken token
    )
    {
        // A name without an accepted part marker yields only itself. An incomplete group yields no
        // paths, so the count check below returns null.
        var paths = FindPartFiles(path);
        var durations = new List<MediaDurationProbe.ActualMediaDuration>();
        foreach (var candidate in paths)
        {
            var duration =
                await MediaDurationProbe.GetActualDurationAsync(candidate, token)
                    .ConfigureAwait(false);
            // One part without a probed duration makes the whole total unknown.
            if (duration is null) return null;
            durations.Add(duration);
        }
        // Every part must pass MediaDurationProbe.IsCurrent before the seconds are summed and
        // turned into minutes.
        return durations.Count > 0
            && durations.All(MediaDurationProbe.IsCurrent)
                ? durations.Sum(part => part.Seconds) / 60d
                : null;
    }

    /// <summary>
    /// Rebuilds the file name as a pattern in which only the index varies, and lists directory
    /// files sharing the text before the index.
    /// </summary>
    private static IReadOnlyList<string> FindPartFiles(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var match = Part.Match(name);
        if (!match.Success || match.Index == 0 || !IsFilePartMarker(match))
            return [path];
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
            return [path];
        var valueGroup = match.Groups["index"];
        // Prefix and suffix are escaped literally, and the suffix includes the extension, so
        // "Movie CD2.mkv" matches "Movie CD1.mkv" and "Movie CD02.mkv".
        var pattern = "^" + Regex.Escape(name[..valueGroup.Index])
            + @"(?<index>0?[1-9])"
            + Regex.Escape(name[(valueGroup.Index + valueGroup.Length)..] + Path.GetExtension(path))
            + "$";
        try
        {
            var parts = Directory.EnumerateFiles(
                    directory,
                    Path.GetFileName(path)[..valueGroup.Index] + "*"
                )
                .Select(file => (File: file, Match: Regex.Match(Path.GetFileName(file), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                .Where(item => item.Match.Success)
                .Select(item => (item.File, int.Parse(item.Match.Groups["index"].Value,
                    System.Globalization.CultureInfo.InvariantCulture)))
                .OrderBy(item => item.Item2)
                .ToArray();
            // The group counts only with at least two files, numbered exactly 1..n once each, and
            // including the given path. CD1 with CD3, or CD1 with CD01, returns empty.
            return parts.Length > 1
                && parts.Select(item => item.Item2).SequenceEqual(Enumerable.Range(1, parts.Length))
                && parts.Any(item =>
                    string.Equals(item.File, path, StringComparison.OrdinalIgnoreCase))
                    ? parts.Select(item => item.File).ToArray()
                    : Array.Empty<string>();
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return Array.Empty<string>();
        }
    }
}
