namespace FusePlayer.Services;

/// <summary>Identifie une page navigable pour restaurer son état au retour.</summary>
internal sealed record NavigationDestinationKey(
    NavigationPage Page,
    string Owner,
    string Object,
    int? Season = null,
    int? Episode = null);

/// <summary>Décrit l'état vivant de la page à mémoriser.</summary>
internal sealed record RecentNavigationPage(
    NavigationDestinationKey Identity,
    Guid Id,
    LibraryNavigationState State,
    DateTime VisitedUtc,
    long Order);

/// <summary>
/// EntryId has the same type as RecentNavigationPage.Id. Order sits beside VisitedUtc in both
/// records.
/// </summary>
internal sealed record RecentNavigationVisit(
    Guid EntryId,
    DateTime VisitedUtc,
    long Order);

/// <summary>
/// PendingVisit is nullable, while Entries is always an array.
/// </summary>
internal sealed record NavigationRecentSnapshot(
    RecentNavigationPage[] Entries,
    RecentNavigationVisit? PendingVisit);
