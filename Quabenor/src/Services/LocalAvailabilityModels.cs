/*
 * Two records describe how fully one media item is available locally. LocalAvailabilityResult
 * holds an overall state, the per-field items and optional target lists, and LocalAvailabilityItem
 * holds one field's readiness, synchronization state and failure kind. Display text comes from
 * LocalizationService keys and LocalAvailabilityCopy. StatusLabel and IsUnavailableAtSource have
 * no JsonIgnore, so System.Text.Json writes them alongside the constructor values, while the
 * localized Display properties are left out.
 */
using System.Windows;
using System.Text.Json.Serialization;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>Canonical listing and detail result for one local media item.</summary>
internal sealed record LocalAvailabilityResult(
    LocalAvailabilityState State,
    IReadOnlyList<LocalAvailabilityItem> Items,
    string Explanation = "",
    IReadOnlyList<int>? FailedPersonIds = null,
    IReadOnlyList<LocalAvailabilityTarget>? SynchronizationTargets = null,
    IReadOnlyList<LocalAvailabilityTarget>? VerificationTargets = null,
    int UnavailableCount = 0,
    IReadOnlyList<LocalAvailabilityItem>? BlockingItems = null)
{
    /// <summary>
    /// Init-only and outside the primary constructor, so it stays null unless set through an object
    /// initializer or a with-expression.
    /// </summary>
    internal IReadOnlyList<LocalAvailabilityItem>? ObservedItems { get; init; }
    /// <summary>
    /// A null target list counts as zero rather than throwing.
    /// </summary>
    internal int SynchronizableCount => SynchronizationTargets?.Count ?? 0;
    internal bool IsComplete => State == LocalAvailabilityState.Complete;
    internal string DisplayExplanation => LocalAvailabilityCopy.Explanation(Explanation);
    /// <summary>
    /// Any state not listed here falls back to the Incomplete key.
    /// </summary>
    internal string Label => State switch
    {
        LocalAvailabilityState.Complete => LocalizationService.GetKey("Library.Availability.Complete"),
        LocalAvailabilityState.MetadataReady => LocalizationService.GetKey("Library.Availability.MetadataReady"),
        LocalAvailabilityState.PartialImages => LocalizationService.GetKey("Library.Availability.PartialImages"),
        LocalAvailabilityState.IncompleteActors => LocalizationService.GetKey("Library.Availability.IncompleteActors"),
        LocalAvailabilityState.Downloading => LocalizationService.GetKey("Library.Availability.Downloading"),
        LocalAvailabilityState.Error => LocalizationService.GetKey("Library.Availability.Error"),
        LocalAvailabilityState.Stale => LocalizationService.GetKey("Library.Availability.Stale"),
        _ => LocalizationService.GetKey("Library.Availability.Incomplete")
    };

    /// <summary>
    /// Builds a multi-line text: the label, a fixed data-only line, the explanation, then one line
    /// per item.
    /// </summary>
    internal string Details
    {
        get
        {
            // Blank values among the first three lines are dropped, so an empty Explanation adds
            // no empty line. Item lines are always kept. The dash suffix is only added when the
            // raw Detail is non-blank, but the text it appends is the translated DisplayDetail.
            var lines = new[] { Label, LocalizationService.GetKey("Library.Availability.DataOnly"), DisplayExplanation }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Concat(Items.Select(item => LocalizationService.FormatKey("Library.Availability.FieldStatus", item.DisplayName, item.DisplayStatusLabel)
                    + (string.IsNullOrWhiteSpace(item.Detail) ? "" : " — " + item.DisplayDetail)));
            // With no items and a blank explanation, this yields just the label and the data-only
            // line.
            return string.Join(Environment.NewLine, lines);
        }
    }
}

/// <summary>One availability field with localization-neutral source data.</summary>
internal sealed record LocalAvailabilityItem(
    string Name,
    bool Ready,
    string Detail = "",
    SynchronizationDataState? SynchronizationState = null,
    LocalAvailabilityTarget? Target = null,
    bool SourceVerifiedAvailable = false,
    SourceFailureKind FailureKind = SourceFailureKind.None,
    string ResourcePath = "",
    LocalDataFileState FileState = LocalDataFileState.None,
    bool RequiredAtSource = false)
{
    /// <summary>
    /// A null SynchronizationState gives false.
    /// </summary>
    public bool IsUnavailableAtSource => SynchronizationState == SynchronizationDataState.UnavailableAtSource;
    [JsonIgnore]
    public string DisplayName => LocalAvailabilityCopy.Name(Name);
    [JsonIgnore]
    public string DisplayDetail => LocalAvailabilityCopy.Detail(Detail);
    /// <summary>
    /// This is fixed French text, unlike the localized DisplayStatusLabel below. Ready is only
    /// consulted when the state is null or not listed. For example, Ready=true with a Failed state
    /// and a RateLimited failure still gives the rate-limit text.
    /// </summary>
    public string StatusLabel => SynchronizationState switch
    {
        SynchronizationDataState.UnavailableAtSource => "Non disponible",
        SynchronizationDataState.Failed => FailureKind switch
        {
            SourceFailureKind.RateLimited => "Limitation de requêtes — à réessayer",
            SourceFailureKind.Network or SourceFailureKind.SourceTemporary => "Erreur temporaire — à réessayer",
            SourceFailureKind.LocalFile => "Erreur locale",
            SourceFailureKind.Authentication => "Accès TMDB refusé",
            _ => "Erreur"
        },
        SynchronizationDataState.Stale => "Obsolète",
        SynchronizationDataState.Unknown => "À vérifier",
        SynchronizationDataState.Synchronizing => "Synchronisation en cours…",
        _ => Ready ? "Disponible localement" : "Manquant"
    };
    /// <summary>
    /// Uses the same branch order as StatusLabel, so both labels pick the same case for any given
    /// item.
    /// </summary>
    [JsonIgnore]
    public string DisplayStatusLabel => SynchronizationState switch
    {
        SynchronizationDataState.UnavailableAtSource => LocalizationService.GetKey("Library.Availability.Status.Unavailable"),
        SynchronizationDataState.Failed => FailureKind switch
        {
            SourceFailureKind.RateLimited => LocalizationService.GetKey("Library.Availability.Status.RateLimited"),
            SourceFailureKind.Network or SourceFailureKind.SourceTemporary => LocalizationService.GetKey("Library.Availability.Status.TemporaryError"),
            SourceFailureKind.LocalFile => LocalizationService.GetKey("Library.Availability.Status.LocalError"),
            SourceFailureKind.Authentication => LocalizationService.GetKey("Library.Availability.Status.AccessDenied"),
            _ => LocalizationService.GetKey("Library.Availability.Status.Error")
        },
        SynchronizationDataState.Stale => LocalizationService.GetKey("Library.Availability.Status.Stale"),
        SynchronizationDataState.Unknown => LocalizationService.GetKey("Library.Availability.Status.ToCheck"),
        SynchronizationDataState.Synchronizing => LocalizationService.GetKey("Library.Availability.Status.Synchronizing"),
        _ => Ready ? LocalizationService.GetKey("Library.Availability.Status.Available") : LocalizationService.GetKey("Library.Availability.Status.Missing")
    };
    /// <summary>
    /// All three conditions must hold. For example, a Failed item whose source was not verified as
    /// available gives false, and the UnavailableAtSource and Synchronizing states never qualify.
    /// </summary>
    internal bool CanSynchronize => Target != null
        && SourceVerifiedAvailable
        && SynchronizationState is SynchronizationDataState.Unknown or SynchronizationDataState.Failed or SynchronizationDataState.Stale;
}
