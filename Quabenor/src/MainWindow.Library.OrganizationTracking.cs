using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow {
    /// <summary>
    /// An approved plan is saved with its tracking record: the media ids of its files, the library
    /// it belongs to, the series and its display groups. Members tracked before and absent from
    /// the plan are kept.
    /// </summary>
    private async Task<SeriesOrganizationOptions> TrackApprovedOrganizationAsync(
        SeriesOrganizationPlan plan,
        SeriesOrganizationSource[] sources,
        MediaLibraryData library) {
        var paths = sources.Select(static source => source.Path).ToArray();
        var ids = await ScheduleOrganizationWork(() => _mediaRepository.FindMediaIds(paths),
                                                 BackgroundResource.Sql,
                                                 BackgroundWorkPriority.Interaction,
                                                 CancellationToken.None);
        GetLibraryCardSnapshot(library, out _, out var metadata);
        var seriesId = sources.Select(static source => source.TmdbSeries ?? 0).FirstOrDefault(static id => id > 0);
        var groups = paths.Select(path => GetLibrarySeriesDisplayGroupKey(path, metadata.GetValueOrDefault(path), true, library))
                          .OfType<string>()
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToArray();
        var key = paths.Length == 0 ? null : SeriesOrganizationKey(paths[0], metadata.GetValueOrDefault(paths[0]), library);
        var previous = (key == null ? null : SeriesOrganizationStore.Get(key))?.Tracking?.Members ?? [];
        return WithOrganizationTracking(plan, sources, ids, library.NavigationId, LibraryIndexStore.GetLibraryKey(library),
                                        seriesId, groups, previous);
    }

    /// <summary>
    /// Follows the tracked files of one profile through renames and removals: each member is
    /// found again by its media id in the library snapshot and marked present or absent. An
    /// unchanged snapshot (same signature) does nothing. A profile whose files all carry their
    /// official numbering is retired; otherwise the updated tracking is saved if the profile did
    /// not change meanwhile.
    /// </summary>
    private async Task ReconcileOrganizationProfileAsync(
        string key,
        SeriesOrganizationOptions owner,
        MediaLibraryData library,
        string libraryKey,
        OrganizationLibrarySnapshot snapshot) {
        if (owner.Tracking is not { } tracking) return;
        var pathsById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in snapshot.Ids) pathsById.TryAdd(pair.Value, pair.Key);
        var members = tracking.Members.Select(member => pathsById.TryGetValue(member.MediaId, out var path)
                                                  ? member with { Source = member.Source with { Path = path }, Present = true }
                                                  : member with { Present = false })
                              .ToArray();
        var signature = libraryKey + "\n" + string.Join("\n", members.Select(static member => $"{member.MediaId}|{member.Present}|{member.Source.Path}"));
        if (_organizationTrackingSignatures.GetValueOrDefault(key) == signature &&
            !(_organizationTrackingRetry.TryGetValue(key, out var due) && due <= DateTime.UtcNow)) return;
        var updated = owner with { Tracking = tracking with { Members = members } };
        var present = members.Where(static member => member.Present).ToArray();
        var paths = present.Select(static member => member.Source.Path).ToArray();
        var plan = SeriesOrganization.Build(present.Select(static member => member.Source), updated);
        if (await TryRetireAlignedOrganizationAsync(key, owner, updated, plan, library, snapshot, paths, tracking.SeriesId)) return;
        if (IsStartupStopping) return;
        var changed = !members.SequenceEqual(tracking.Members);
        var saved = !changed || await ScheduleOrganizationWork(() => SeriesOrganizationStore.SaveIfCurrent(key, owner, updated),
                                                               BackgroundResource.Disk,
                                                               BackgroundWorkPriority.Offscreen,
                                                               ApplicationStartup.Cancellation);
        if (!saved) return;
        _organizationTrackingSignatures[key] = signature;
        _organizationTrackingRetry.Remove(key);
        if (changed) {
            _localSeriesProjections.Clear();
            InvalidateLibraryPresentationCache(library);
        }
    }
}
