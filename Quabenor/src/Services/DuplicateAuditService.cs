/*
 * Models the results of a duplicate audit as records and turns them into localized display text.
 * DuplicateMediaItem holds one indexed entry and builds a multi-line Summary, one formatted line
 * per field. When the TMDB id is not positive, the size is negative, the duration is not positive
 * or the file is absent, that line shows a DuplicateDisplay placeholder instead. DuplicateGroup
 * collects such items under a kind, a confidence and an optional decision. Its ListTitle puts the
 * localized confidence in front of the title, preceded by a decision tag when the decision is one
 * of the two recognized values.
 */
namespace FusePlayer.Services;

/// <summary>
/// One indexed media item, enriched with library membership and on-disk presence.
/// </summary>
internal sealed record DuplicateMediaItem(
    string MediaId,
    string Path,
    string Title,
    string Year,
    int TmdbId,
    string MediaType,
    long Size,
    bool Exists,
    IReadOnlyList<string> Libraries,
    long DurationMilliseconds = 0,
    string EditionHint = "")
{
    /// <summary>Human-readable block describing this item in the report.</summary>
    public string Summary =>
        string.Join(Environment.NewLine,
            $"{Title} ({Year})",
            LocalizationService.FormatKey("Library.Duplicates.MediaIdLine", MediaId),
            LocalizationService.FormatKey("Library.Duplicates.PathLine", Path),
            LocalizationService.FormatKey("Library.Duplicates.TmdbLine",
                TmdbId > 0 ? TmdbId.ToString(LocalizationService.CurrentCulture) : DuplicateDisplay.Missing),
            LocalizationService.FormatKey("Library.Duplicates.SizeLine",
                Size >= 0 ? LocalizationService.FormatKey("Common.Megabytes", Size / 1048576.0) : DuplicateDisplay.Unknown),
            LocalizationService.FormatKey("Library.Duplicates.DurationLine",
                DurationMilliseconds > 0 ? TimeSpan.FromMilliseconds(DurationMilliseconds).ToString(@"h\:mm\:ss") : DuplicateDisplay.Unknown),
            LocalizationService.FormatKey("Library.Duplicates.EditionLine",
                EditionHint.Length > 0 ? EditionHint : LocalizationService.GetKey("Library.Duplicates.NotSpecified")),
            LocalizationService.FormatKey("Library.Duplicates.FileLine",
                Exists ? LocalizationService.GetKey("Library.Duplicates.Present") : DuplicateDisplay.Missing),
            LocalizationService.FormatKey("Library.Duplicates.LibraryLine", string.Join(", ", Libraries)));
}

/// <summary>
/// One group of entries that may be the same real work.
/// </summary>
internal sealed record DuplicateGroup(
    string Id,
    string Signature,
    DuplicateKind Kind,
    DuplicateConfidence Confidence,
    string Title,
    string Evidence,
    string Recommendation,
    IReadOnlyList<DuplicateMediaItem> Items,
    string Decision = "")
{
    /// <summary>List title, prefixed with the manual decision when one is recorded.</summary>
    public string ListTitle =>
        (IsMarked ? $"[{DuplicateDisplay.Decision(Decision)}] " : "") + $"[{DuplicateDisplay.Confidence(Confidence)}] {Title}";

    /// <summary>Whether a manual decision has been recorded for this group.</summary>
    public bool IsMarked => Decision is "version" or "edition";
}

/// <summary>
/// Each member calls LocalizationService on every access rather than storing a result, so labels
/// are looked up afresh whenever a Summary or ListTitle is read.
/// </summary>
internal static class DuplicateDisplay
{
    /// <summary>
    /// Summary shows this for a negative Size or a DurationMilliseconds of zero or less. A duration
    /// of 5400000 ms instead shows as 1:30:00.
    /// </summary>
    internal static string Unknown => LocalizationService.GetKey("Common.Unknown");
    /// <summary>
    /// This one label covers two cases in Summary: a TmdbId of zero or less, and a file whose
    /// Exists flag is false.
    /// </summary>
    internal static string Missing => LocalizationService.GetKey("Library.Duplicates.Missing");

    internal static string YesNo(bool value) => value
        ? LocalizationService.GetKey("Common.Yes")
        : LocalizationService.GetKey("Common.No");

    /// <summary>
    /// Any value not matched above, LibraryOverlap included, falls through to the LibraryOverlap
    /// label.
    /// </summary>
    internal static string Kind(DuplicateKind kind) => kind switch
    {
        DuplicateKind.PhysicalExact => LocalizationService.GetKey("Library.Duplicates.Kind.PhysicalExact"),
        DuplicateKind.SameWork => LocalizationService.GetKey("Library.Duplicates.Kind.SameWork"),
        DuplicateKind.Probable => LocalizationService.GetKey("Library.Duplicates.Kind.Probable"),
        DuplicateKind.Ghost => LocalizationService.GetKey("Library.Duplicates.Kind.Ghost"),
        DuplicateKind.IdentityConflict => LocalizationService.GetKey("Library.Duplicates.Kind.IdentityConflict"),
        DuplicateKind.AssociationConflict => LocalizationService.GetKey("Library.Duplicates.Kind.AssociationConflict"),
        _ => LocalizationService.GetKey("Library.Duplicates.Kind.LibraryOverlap")
    };

    /// <summary>
    /// Only Certain and VeryLikely get their own labels, and every other confidence reads as
    /// Possible.
    /// </summary>
    internal static string Confidence(DuplicateConfidence confidence) => confidence switch
    {
        DuplicateConfidence.Certain => LocalizationService.GetKey("Library.Duplicates.Confidence.Certain"),
        DuplicateConfidence.VeryLikely => LocalizationService.GetKey("Library.Duplicates.Confidence.VeryLikely"),
        _ => LocalizationService.GetKey("Library.Duplicates.Confidence.Possible")
    };

    /// <summary>
    /// These are the same two strings IsMarked accepts, so ListTitle only reaches the first two
    /// arms. Any other text is returned unchanged. For example, "edition" maps to the Editions
    /// label, while "skip" comes back as "skip".
    /// </summary>
    internal static string Decision(string decision) => decision switch
    {
        "version" => LocalizationService.GetKey("Library.Duplicates.Decision.Versions"),
        "edition" => LocalizationService.GetKey("Library.Duplicates.Decision.Editions"),
        _ => decision
    };
}
