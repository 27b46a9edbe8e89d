namespace FusePlayer.Services;

/// <summary>Which write window an atomic organization details write belongs to.</summary>
internal enum OrganizationDetailsAtomicHistory
{
    TmdbSeasonWindow
}

internal sealed partial record OrganizationEpisodeDetails
{
    /// <summary>Trimmed texts, never null, and no still path when it is blank.</summary>
    internal static OrganizationEpisodeDetails Normalize(OrganizationEpisodeDetails row) => row with
    {
        Name = row.Name?.Trim() ?? string.Empty,
        Overview = row.Overview?.Trim() ?? string.Empty,
        AirDate = row.AirDate?.Trim() ?? string.Empty,
        StillLocalPath = string.IsNullOrWhiteSpace(row.StillLocalPath) ? null! : row.StillLocalPath
    };
}

/// <summary>
/// Writes of details that build on what is stored: a write is accepted only while its options
/// are still a current profile, and a mutation only while the stored details carry the same
/// fingerprint as when it began.
/// </summary>
internal static partial class SeriesOrganizationDetailsStore
{
    /// <summary>True while some profile key still holds this very options object.</summary>
    internal static bool IsOwnerActive(SeriesOrganizationOptions owner) =>
        SeriesOrganizationStore.Snapshot().Any(pair => ReferenceEquals(pair.Value, owner));

    /// <summary>Stored details exist for the key under the owner's fingerprint.</summary>
    internal static bool HasCompatibleHistory(string key, SeriesOrganizationOptions owner, out string detailFingerprint)
    {
        Snapshot? snapshot = Volatile.Read(ref _snapshots).GetValueOrDefault(key);
        detailFingerprint = snapshot?.Data.Fingerprint ?? string.Empty;
        return snapshot is not null && snapshot.Data.Fingerprint == Fingerprint(owner);
    }

    /// <summary>
    /// Replaces the stored rows by mutate(stored rows), keeping the stored language, unless the
    /// stored fingerprint changed since detailFingerprint was read. completeness is the complete
    /// flag written.
    /// </summary>
    internal static Task<bool> MutateAsync(string key, SeriesOrganizationOptions owner,
        Func<OrganizationEpisodeDetails[], OrganizationEpisodeDetails[]> mutate, Action? changed, CancellationToken cancellation,
        string? detailFingerprint = null, bool immutableCompleteness = false) =>
        WriteAsync(key, owner, changed, cancellation, () =>
        {
            Snapshot? snapshot = Volatile.Read(ref _snapshots).GetValueOrDefault(key);
            if (snapshot is null || detailFingerprint is not null && snapshot.Data.Fingerprint != detailFingerprint) return false;
            return Save(key, owner, snapshot.Data.Language ?? string.Empty, mutate(snapshot.Data.Episodes ?? []), immutableCompleteness);
        });

    /// <summary>Writes a full, complete set of rows at once; a set of another size is refused.</summary>
    internal static Task<bool> WriteAtomicAsync(OrganizationDetailsAtomicHistory history, string key, SeriesOrganizationOptions owner,
        OrganizationEpisodeDetails[] rows, int expectedCount, Action? changed, CancellationToken cancellation) =>
        WriteAsync(key, owner, changed, cancellation, () =>
        {
            if (rows.Length != expectedCount) return false;
            string language = Volatile.Read(ref _snapshots).GetValueOrDefault(key)?.Data.Language ?? string.Empty;
            UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_ATOMIC", $"history={history} rows={rows.Length}");
            return Save(key, owner, language, rows, true);
        });

    private static async Task<bool> WriteAsync(string key, SeriesOrganizationOptions owner, Action? changed,
        CancellationToken cancellation, Func<bool> write)
    {
        bool saved = await BackgroundTaskScheduler.Shared.Schedule("series.organization.details-save",
            BackgroundWorkPriority.Offscreen, BackgroundResource.Disk, _ => { lock (Gate) return write(); },
            cancellationToken: cancellation).ConfigureAwait(false);
        if (saved) changed?.Invoke();
        return saved;
    }
}
