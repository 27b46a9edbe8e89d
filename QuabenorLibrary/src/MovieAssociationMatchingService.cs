/*
 * Turns local movie file names and TMDB titles into comparable title, year and sequel-number data,
 * scores candidates against it, and measures local playing time. Analyze strips technical tags,
 * edition suffixes, file-part markers and trailing years, then ReadNumber splits off a sequel
 * number. The resulting Input feeds Rank, which compares Key forms of each candidate title and
 * returns an Evidence record. Evidence adds a runtime bonus only when the title evidence is strong
 * enough. GetLocalMinutesAsync uses FindPartFiles to gather sibling cd, disc or part files and
 * sums their probed durations; shared state is limited to static patterns and a word list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FusePlayer.Services;

/// <summary>Pure title/date/part evidence used before a manual local match is accepted.</summary>
internal static class MovieAssociationMatchingService
{
    private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Matches a release tag such as a resolution, source, codec, HDR or audio label, or a language
    /// tag, but only when it is not embedded in a longer word; Analyze cuts the title at the first
    /// hit.
    /// </summary>
    private static readonly Regex Technical = new(@"(?<![\p{L}\p{N}])(?:\d{3,4}[pi]|[248]k|web[ ._-]?(?:dl|rip)|blu[ ._-]?ray|b[dr]rip|remux|hdtv|dvd(?:rip)?|[xh][ ._-]?26[45]|hevc|av1|xvid|hdr10\+?|hdr|dolby[ ._-]?vision|dts(?:[ ._-]?hd)?|truehd|aac|multi(?:lang)?|vostfr|vf[fiq]?)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a cd, disc, disk or part marker numbered 1 to 9, optionally zero-padded, after a
    /// separator or opening bracket and before the end or a separator; the space group lets
    /// IsFilePartMarker tell "part2" from "part 2".
    /// </summary>
    private static readonly Regex Part = new(@"(?:[ ._-]+|[\[(])(?<kind>cd|disc|disk|part)(?<space>\s*)(?<index>0?[1-9])[\])]?(?=$|[ ._-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a year from 1800 to 2099 at the very end, either bracketed or after whitespace;
    /// Analyze treats the bracketed form as more explicit.
    /// </summary>
    private static readonly Regex Year = new(@"(?:\s*[\[(](?<year>(?:18|19|20)\d{2})[\])]|\s+(?<year>(?:18|19|20)\d{2}))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits a title into a base and a trailing number: 1 to 99, a Roman numeral of I, V and X, or
    /// an English or French number word, with an optional marker such as chapter or volume. The
    /// number must end the text or come before another dash or colon, and the lazy base stops at
    /// the first position where this holds.
    /// </summary>
    private static readonly Regex Sequel = new(@"^(?<base>.+?)(?:\s*[:–—-]\s*|\s+)(?:(?<marker>chapter|chapitre|episode|épisode|part|partie|volume|vol)\s+)?(?<number>[1-9]\d?|[IVX]{1,5}|one|two|three|four|five|six|seven|eight|nine|un|deux|trois|quatre|cinq|sept|huit|neuf)(?=$|\s*[:–—-]|\s+(?:–|—|-))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches one edition label such as director's cut, extended or unrated, only at the end of
    /// the title, together with its leading separator and an optional closing bracket.
    /// </summary>
    private static readonly Regex Edition = new(@"(?:[ ._\[(\-]+)(?:director['’]s[ ._-]+cut|extended(?:[ ._-]+(?:edition|cut))?|version[ ._-]+longue|special[ ._-]+edition|unrated)(?:[\])])?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds words of three or more letters; RightToLeft makes FinalSQueryVariants visit them from
    /// the last word backwards.
    /// </summary>
    private static readonly Regex TitleWord = new(@"(?<![\p{L}\p{N}])\p{L}{3,}(?![\p{L}\p{N}])", RegexOptions.RightToLeft | RegexOptions.CultureInvariant);
    /// <summary>
    /// Short English and French function words; they are left out of word overlap and never get an
    /// s variant.
    /// </summary>
    private static readonly HashSet<string> CommonTitleWords = new(StringComparer.OrdinalIgnoreCase) { "avec", "aux", "chez", "dans", "des", "les", "mes", "par", "pas", "pour", "sans", "ses", "sur", "une", "and", "are", "for", "from", "has", "the", "with" };

    /// <summary>Extracts explicit metadata from a local file name or TMDB title.</summary>
    internal static Input Analyze(string text, int? preferredYear = null)
    {
        // Compatibility normalization folds full-width and other variant characters first, then
        // dots and underscores become spaces, so "Movie.Title.2010" reads "Movie Title 2010".
        var title = Regex.Replace(text.Normalize(NormalizationForm.FormKC), @"[._]+", " ").Trim();
        var technical = Technical.Match(title);
        // A tag at index 0 is left in place, because cutting there would leave no title.
        if (technical.Success && technical.Index > 0)
        {
            title = title[..technical.Index].TrimEnd(' ', '-', '[', '(');
            // After a cut, drops a leading bracketed group tag of up to 32 characters whose first
            // character is not a digit, so a bracketed year at the start stays.
            title = Regex.Replace(title, @"^\[[^\]\d][^\]]{0,31}\]\s+(?=\S)", "");
        }
        title = Edition.Replace(title, "");
        title = Compact(title);
        // queryTitle keeps any part marker so that a "part" title word can be restored into the
        // TMDB query below.
        var queryTitle = title;
        var fileMarker = Part.Match(title);
        // A marker at index 0 is never treated as a file part.
        var filePart = fileMarker.Success && fileMarker.Index > 0 && IsFilePartMarker(fileMarker);
        if (filePart) title = Compact(title.Remove(fileMarker.Index, fileMarker.Length));
        var tmdbTitle = title;
        var year = Year.Match(title);
        int? parsedYear = null, effectiveYear = preferredYear;
        // A year at the very start, or more than three years past the current UTC year, is left as
        // title text.
        if (year.Success && year.Index > 0 && int.TryParse(year.Groups["year"].Value, out var value) && value <= DateTime.UtcNow.Year + 3)
        {
            var parenthesized = year.Value.Contains('(') || year.Value.Contains('[');
            parsedYear = value;
            // Only a bracketed year is removed from the TMDB title and becomes the explicit year
            // when the caller gave none. A bare trailing year stays in OriginalTitle, so "Name
            // 1999" can still match a candidate whose title contains that number.
            if (parenthesized)
            {
                tmdbTitle = Compact(title[..year.Index]);
                effectiveYear ??= parsedYear;
            }
            title = Compact(title[..year.Index]);
        }
        // A "part" marker that counted as a file part may still be a title word, so the TMDB title
        // is rebuilt from queryTitle with only a bracketed year removed.
        if (filePart && fileMarker.Groups["kind"].Value.Equals("part", StringComparison.OrdinalIgnoreCase))
        {
            var queryYear = Year.Match(queryTitle);
            tmdbTitle = queryYear.Success && (queryYear.Value.Contains('(') || queryYear.Value.Contains('[')) ? Compact(queryTitle[..queryYear.Index]) : queryTitle;
        }
        // Falls back to the raw text when stripping left nothing.
        if (title.Length == 0) title = text.Trim();
        var (baseTitle, number, label) = ReadNumber(title);
        // Year prefers the caller's year over the parsed one; ExplicitYear comes only from the
        // caller or from a bracketed year.
        return new Input(title, tmdbTitle, preferredYear ?? parsedYear, effectiveYear, baseTitle, number, label);
    }

    /// <summary>
    /// Disc and cd markers always count as file parts; "part" counts only when written tight, as in
    /// "part2", or inside brackets, so a spaced, unbracketed "Part 2" stays in the title for
    /// ReadNumber.
    /// </summary>
    private static bool IsFilePartMarker(Match part) =>
        !part.Groups["kind"].Value.Equals("part", StringComparison.OrdinalIgnoreCase)
        || part.Groups["space"].Length == 0
        || part.Value.Contains('[') || part.Value.Contains('(');

    private static (string BaseTitle, int? Number, bool Label) ReadNumber(string title)
    {
        var match = Sequel.Match(title);
        // Returns the default tuple, with a null base, no number and no label, when the title has
        // no trailing number; callers treat a null or empty base as absent.
        if (!match.Success) return default;
        var raw = match.Groups["number"].Value;
        var label = match.Groups["marker"].Success;
        var number = raw.ToLowerInvariant() switch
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
            _ => int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0
        };
        // For "Saga II" this gives base "Saga", number 2, label false; "Saga: Chapter 3" gives
        // "Saga", 3, true.
        return number <= 0 ? default : (Compact(match.Groups["base"].Value), number, label);
    }

    internal sealed record Input(string Title, string OriginalTitle, int? Year, int? ExplicitYear, string BaseTitle, int? Number, bool ExplicitNumber)
    {
        internal IEnumerable<string> Variants()
        {
            // Gives the search queries in the order Title, OriginalTitle, BaseTitle, dropping
            // blanks and case-insensitive duplicates; FinalSQueryVariants relies on this order.
            return new[] { Title, OriginalTitle, BaseTitle }.Where(query => !string.IsNullOrWhiteSpace(query)).Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Ranks one local/TMDB movie candidate without biasing towards an exact runtime.</summary>
    internal static Evidence Rank(Input input, IEnumerable<string?> titles, int? year, double? localMinutes, bool usesActualDuration, int? runtime, string? collection, int? position, bool collectionFamily, bool interactive = false)
    {
        // All comparisons use Key forms, so case, accents and punctuation do not matter.
        var normalized = Key(input.Title);
        var original = Key(input.OriginalTitle);
        var base_ = Key(input.BaseTitle);
        var bestScore = 0;
        string? bestTitle = null;
        var bestMatch = "Unverified";
        var numbered = false;
        var numberedMatch = false;
        // Each distinct candidate title is scored on its own; the highest score wins and an
        // earlier title keeps ties.
        foreach (var title in titles.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct())
        {
            var candidate = Key(title!);
            if (candidate.Length == 0) continue;
            var (candidateBase, candidateNumber, candidateLabel) = ReadNumber(title!);
            // A candidate is numbered when its base after ReadNumber equals the input base; an
            // input without a sequel number never has one.
            var candidateNumbered = base_.Length > 0 && Key(candidateBase) == base_;
            // Same base and same number count as an exact numbered title only if a marker word
            // appears on either side or the candidate belongs to a collection family, so a bare
            // trailing number on both sides is not enough.
            var exactNumberedTitle = candidateNumbered && candidateNumber == input.Number && (candidateLabel || input.ExplicitNumber || collectionFamily);
            // Records that some candidate names a different entry of the same series.
            if (candidateNumbered && (candidateLabel || collectionFamily) && candidateNumber != input.Number) numbered = true;
            // Scores fall through from exact key equality (100) to numbered title (100), the bare
            // base title (98), interactive-only final-s and one-letter variants (92, 90),
            // collection family (64) and a whole-word prefix of the base or full title (48).
            var (score, match) = candidate == normalized || candidate == original ? (100, "Exact")
                : exactNumberedTitle ? (100, "NumberedTitle")
                : !exactNumberedTitle && candidate == base_ ? (98, "WithoutNumber")
                : interactive && (HasOneFinalSDifference(normalized, candidate) || HasOneFinalSDifference(original, candidate)) ? (92, "FinalSVariant")
                : interactive && (HasOneLetterEdit(normalized, candidate) || HasOneLetterEdit(original, candidate)) ? (90, "SingleLetterVariant")
                : collectionFamily ? (64, "Collection")
                : SharesTitlePrefix(candidate, base_.Length == 0 ? normalized : base_) ? (48, "Partial")
                : (0, "Unverified");
            if (score > bestScore) { bestScore = score; bestTitle = title; bestMatch = match; }
            // An exact match on the full title that also agrees on the number confirms the number
            // even without a marker word.
            if (exactNumberedTitle || (candidateNumbered && candidateNumber == input.Number && match == "Exact")) numberedMatch = true;
        }
        // A number conflict needs a best match other than Exact and no confirmed number, plus
        // either a series sibling with another number or a collection position that differs from
        // the input number.
        var conflict = bestMatch != "Exact" && !numberedMatch && (numbered || (collectionFamily && input.Number.HasValue && position.HasValue && input.Number != position));
        // When the year came only from a bare trailing number and the best title equals
        // OriginalTitle, which still contains it, that number belongs to the title: no year is
        // expected and 22 points are added instead.
        var originalTitleMatch = input.Year != null && input.ExplicitYear == null && original != normalized && Key(bestTitle) == original;
        var expected = originalTitleMatch ? null : input.Year;
        // Same year adds 27, one year apart costs 12, further apart costs 32, and an unknown year
        // on either side adds nothing; an exact title with a matching year scores 100 + 27 = 127.
        var yearScore = expected is not { } year_expected || year is not { } year_candidate
            ? 0
            : year_expected == year_candidate ? 27 : Math.Abs(year_expected - year_candidate) == 1 ? -12 : -32;
        if (originalTitleMatch) bestScore += 22;
        // A confirmed number adds 6; otherwise a collection position equal to the input number
        // adds 12.
        var numbering = numberedMatch ? 6 : collectionFamily && position != null && input.Number == position ? 12 : 0;
        // HasTitleEvidence uses the score after the 22-point bonus but before year, numbering and
        // the 50-point conflict penalty.
        return new Evidence(bestScore + yearScore + numbering - (conflict ? 50 : 0), bestTitle, bestMatch, expected, year, localMinutes, runtime, input.Number, collection, position, conflict, numberedMatch, usesActualDuration, bestScore >= 48, interactive);
    }

    /// <summary>
    /// Matches only whole leading words: "dark road" shares a prefix with "dark road home", but
    /// "dark" does not with "darkness".
    /// </summary>
    internal static bool SharesTitlePrefix(string first, string second) =>
        first.Length > 0 && second.Length > 0 && (first == second || first.StartsWith(second + " ", StringComparison.Ordinal) || second.StartsWith(first + " ", StringComparison.Ordinal));

    /// <summary>Measures how close a candidate's localized or original title is to the local file name.</summary>
    internal static int? TitleProximity(string referenceKey, string? localizedTitle, string? originalTitle)
    {
        // Weights one key on a descending ladder: equal 1000, extension of the reference 890 to
        // 949 by extra length, one-letter edit 850, reference as a later word run 780, prefix of
        // the reference 620 to 679, otherwise word overlap up to 600.
        int Weight(string title)
        {
            if (title.Length == 0) return 0;
            if (title == referenceKey) return 1000;
            if (title.StartsWith(referenceKey, StringComparison.Ordinal)) return 950 - Math.Min(60, title.Length - referenceKey.Length);
            if (HasOneLetterEdit(referenceKey, title)) return 850;
            if (title.Contains(" " + referenceKey, StringComparison.Ordinal)) return 780;
            if (referenceKey.StartsWith(title + " ", StringComparison.Ordinal)) return 680 - Math.Min(60, referenceKey.Length - title.Length);
            var keys = referenceKey.Split(' ').Where(word => !CommonTitleWords.Contains(word)).ToHashSet(StringComparer.Ordinal);
            var candidate = title.Split(' ').Where(word => !CommonTitleWords.Contains(word)).ToHashSet(StringComparer.Ordinal);
            var overlap = candidate.Count(keys.Contains);
            // Overlap is a Dice ratio scaled to 600 in integer arithmetic over non-common words:
            // reference {red, river, night} against {red, river} gives 600 * 4 / 5 = 480.
            return overlap == 0 ? 0 : 600 * (2 * overlap) / (keys.Count + candidate.Count);
        }

        // Returns null when the reference or both titles are empty; otherwise the better of the
        // localized and original weights.
        if (referenceKey.Length == 0) return null;
        var localized = Key(localizedTitle);
        var original = Key(originalTitle);
        return localized.Length == 0 && original.Length == 0
            ? null
            : Math.Max(Weight(localized), Weight(original));
    }

    /// <summary>
    /// True when the strings differ by exactly one substituted or inserted letter and the shorter
    /// has at least four characters; identical strings give false.
    /// </summary>
    private static bool HasOneLetterEdit(string left, string right)
    {
        if (left.Length > right.Length) (left, right) = (right, left);
        if (left.Length < 4 || right.Length - left.Length > 1) return false;
        var index = 0;
        while (index < left.Length && left[index] == right[index]) index++;
        // Reaching the end means no difference, and a differing non-letter such as a digit is
        // rejected, so "rocky 2" against "rocky 3" is not a variant.
        if (index == right.Length || !char.IsLetter(right[index])) return false;
        // Equal lengths need a letter replaced by a letter; otherwise the rest of the shorter must
        // equal the longer after its inserted letter. "house" and "horse" pass.
        return left.Length == right.Length
            ? char.IsLetter(left[index]) && left.AsSpan(index + 1).SequenceEqual(right.AsSpan(index + 1))
            : left.AsSpan(index).SequenceEqual(right.AsSpan(index + 1));
    }

    /// <summary>
    /// For the first two query variants, builds one query per significant word with its final s
    /// toggled: "The Silent Night" yields "The Silent Nights", then "The Silents Night".
    /// </summary>
    internal static IEnumerable<string> FinalSQueryVariants(Input input) =>
        input.Variants().Take(2).SelectMany(text => TitleWord.Matches(text)
            .Cast<Match>()
            .Where(word => !CommonTitleWords.Contains(word.Value))
            .Select(word =>
            {
                var value = word.Value;
                // Three-letter words ending in s give no variant, because removing the s would
                // leave two letters.
                if (value.EndsWith('s') || value.EndsWith('S'))
                    return value.Length <= 3 ? null : text.Remove(word.Index + word.Length - 1, 1);
                // An all-capitals word gets a capital S to keep its style.
                return text.Insert(word.Index + word.Length, value.All(char.IsUpper) ? "S" : "s");
            })
            .Where(query => query != null)
            .Select(query => query!)).Distinct(StringComparer.OrdinalIgnoreCase);

    private static bool HasOneFinalSDifference(string left, string right)
    {
        // Only a length difference of exactly one can qualify; Key forms are lowercase, so the
        // extra letter must be a lowercase s.
        if (left.Length == 0 || Math.Abs(left.Length - right.Length) != 1) return false;
        var shorter = left.Length < right.Length ? left : right;
        var longer = left.Length < right.Length ? right : left;
        var index = 0;
        while (index < shorter.Length && shorter[index] == longer[index]) index++;
        // The extra s must come after at least three matching characters and end a word, being
        // last or followed by a space, so an s inserted inside a word is rejected.
        if (index < 3 || longer[index] != 's' || index + 1 != longer.Length && longer[index + 1] != ' ') return false;
        // The three characters before it must be letters and the rest must match, so "heat" and
        // "heats" pass while "zone2" and "zone2s" do not.
        return char.IsLetter(shorter[index - 1]) && char.IsLetter(shorter[index - 2]) && char.IsLetter(shorter[index - 3]) && shorter.AsSpan(index).SequenceEqual(longer.AsSpan(index + 1));
    }

    /// <summary>
    /// Builds the comparison key: accents removed, letters and digits lowercased, every other
    /// character turned into a single space, so "Café Noir (2001)" becomes "cafe noir 2001" and
    /// "Bob's" becomes "bob s".
    /// </summary>
    internal static string Key(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var result = new StringBuilder();
        // FormKD splits accented letters into base letters and combining marks, and the marks are
        // dropped instead of becoming spaces.
        foreach (var rune in value.Normalize(NormalizationForm.FormKD).EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune)) result.Append(Rune.ToLowerInvariant(rune));
            else if (Rune.GetUnicodeCategory(rune) is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark)) result.Append(' ');
        return Compact(result.ToString());
    }

    /// <summary>
    /// Collapses whitespace runs and trims spaces, hyphens, en dashes and em dashes from both ends,
    /// clearing separators left by removed tags.
    /// </summary>
    private static string Compact(string text) => Regex.Replace(text, @"\s+", " ").Trim(' ', '-', '–', '—');

    /// <summary>Gets the complete local duration. Multi-part DVD folders must be added together.</summary>
    internal static async Task<double?> GetLocalMinutesAsync(string path, CancellationToken token)
    {
        // A file without a part set gives a one-item list, while an incomplete set or a directory
        // error gives an empty list, which ends in null below.
        var paths = FindPartFiles(path);
        var durations = new List<MediaDurationProbe.ActualMediaDuration>();
        foreach (var part in paths)
        {
            var duration = await MediaDurationProbe.GetActualDurationAsync(part, token).ConfigureAwait(false);
            // Parts are probed one after another, and any part that cannot be probed makes the
            // total unknown instead of partial.
            if (duration == null) return null;
            durations.Add(duration);
        }
        // Every duration must pass MediaDurationProbe.IsCurrent; the seconds are summed and
        // returned as minutes, so 3000 s plus 2400 s gives 90.
        return durations.Count > 0 && durations.All(MediaDurationProbe.IsCurrent)
            ? durations.Sum(part => part.Seconds) / 60d : null;
    }

    private static IReadOnlyList<string> FindPartFiles(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var marker = Part.Match(name);
        // A name without a file-part marker, or with one at the start, is measured alone.
        if (!marker.Success || marker.Index == 0) return new[] { path };
        if (!IsFilePartMarker(marker)) return new[] { path };
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory)) return new[] { path };
        var number = marker.Groups["index"];
        // Keeps the name around the index digits and accepts any index 1 to 9 with an optional
        // leading zero, plus the same extension, case-insensitively: "Film.cd1.avi" also matches
        // "Film.CD2.avi".
        var pattern = "^" + Regex.Escape(name[..number.Index]) + @"(?<index>0?[1-9])" + Regex.Escape(name[(number.Index + number.Length)..] + Path.GetExtension(path)) + "$";
        try
        {
            // The search filter uses the file name up to the index, narrowing the directory scan
            // before the exact pattern is applied.
            var items = Directory.EnumerateFiles(directory, Path.GetFileName(path)[..number.Index] + "*")
                .Select(file => (file, match: Regex.Match(Path.GetFileName(file), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                .Where(item => item.match.Success)
                .Select(item => (item.file, value: int.Parse(item.match.Groups["index"].Value, CultureInfo.InvariantCulture)))
                .OrderBy(item => item.value)
                .ToArray();
            // The set is accepted only with at least two files numbered 1 to n without gaps or
            // duplicates that include the given path; otherwise the result is empty, not the
            // single path, so "cd1" with "cd3" but no "cd2" gives no duration.
            return items.Length > 1 && items.Select(item => item.value).SequenceEqual(Enumerable.Range(1, items.Length)) && items.Any(item => string.Equals(item.file, path, StringComparison.OrdinalIgnoreCase))
                ? items.Select(item => item.file).ToArray() : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return Array.Empty<string>(); }
    }

    /// <summary>Evidence that must be translated into an absolute local decision by the resolver.</summary>
    internal sealed record Evidence(int BaseScore, string? MatchedTitle, string TitleMatch, int? ExpectedYear, int? CandidateYear, double? ReferenceMinutes, int? CandidateRuntime, int? Number, string? Collection, int? ReleasePosition, bool NumberConflict, bool NumberConfirmed, bool UsesActualDuration, bool HasTitleEvidence, bool Interactive)
    {
        /// <summary>
        /// NumberedTitle counts as exact, so a sequel matched by base and number carries the same
        /// weight as an exact title.
        /// </summary>
        internal bool Exact => TitleMatch is "Exact" or "NumberedTitle";

        /// <summary>True only when both TMDB and file metadata name the same year.</summary>
        internal bool YearMatches => ExpectedYear.HasValue && CandidateYear == ExpectedYear;

        /// <summary>True when both years are known and differ.</summary>
        internal bool YearConflict => ExpectedYear.HasValue && CandidateYear.HasValue && !YearMatches;

        /// <summary>True when duration corroborates but cannot identify a movie by itself.</summary>
        internal bool DurationClose
        {
            get
            {
                var difference = RuntimeDifference(CandidateRuntime);
                // A missing difference does not match the pattern, so an unknown duration is never
                // close.
                return difference is <= 3;
            }
        }

        /// <summary>Duration affects ordering, but never creates a match without title/year evidence.</summary>
        internal int Score => ScoreForRuntime(CandidateRuntime);

        /// <summary>
        /// Null unless both the local minutes and the runtime are positive.
        /// </summary>
        internal double? RuntimeDifference(int? runtime) => ReferenceMinutes is > 0 && runtime > 0
            ? Math.Abs(ReferenceMinutes.Value - runtime.Value) : null;

        internal int ScoreForRuntime(int? runtime)
        {
            // Without title evidence, or in interactive mode with a number conflict, runtime
            // cannot move the score.
            if (!HasTitleEvidence || (Interactive && NumberConflict)) return BaseScore;
            var difference = RuntimeDifference(runtime);
            // An unknown difference falls to the default arm and adds nothing. Interactive ranking
            // with a measured duration weighs runtime most, adding 46 within one minute and 28
            // within three, while automatic ranking adds at most 10; a gap over 35 minutes costs
            // 5, or 12 with a measured duration.
            var durationScore = !Interactive
                ? difference switch { <= 3 => 10, <= 8 => 6, <= 15 => 2, > 35 => -5, _ => 0 }
                : UsesActualDuration
                    ? difference switch { <= 1 => 46, <= 3 => 28, <= 8 => 12, <= 15 => 4, > 35 => -12, _ => 0 }
                    : difference switch { <= 1 => 12, <= 3 => 8, <= 8 => 4, <= 15 => 2, > 35 => -5, _ => 0 };
            return BaseScore + durationScore;
        }
    }
}
