/*
 * Keeps two navigation records: an in-memory Back/Forward list of up to 160 entries with a cursor,
 * and a durable recent-pages list loaded from and queued back to a NavigationHistoryStore.
 * Displayed pages enter through CaptureDisplayed, which updates or pushes a history entry and then
 * folds the page into the recent list by a canonical destination key. Restores are two-phase:
 * BeginRestore or BeginRestoreRecent marks one entry as restoring, and CommitRestore or
 * RejectRestore must follow with what was actually shown; meanwhile CaptureDisplayed is ignored.
 * Revisiting a known recent page is held as a pending visit and reorders the list only when
 * navigation moves to another destination, and pages older than the retention window are pruned
 * and reported through RecentPagesChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FusePlayer.Models;
namespace FusePlayer.Services;

/// Session navigation model: every committed result pushes one entry, back/forward
/// retrace result entries, and a new result after using Back clears Forward.
internal sealed class NavigationService
{
    /// <summary>
    /// Maximum Back/Forward entries; a push beyond it drops the oldest entry.
    /// </summary>
    private const int Capacity = 160;
    private readonly List<NavigationHistoryEntry> _history = [];
    /// <summary>
    /// Cursor into _history; -1 means nothing was captured yet, so Current is null and neither
    /// direction is available.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Non-null while a restore is outstanding; it blocks CaptureDisplayed and further restores
    /// until CommitRestore or RejectRestore clears it.
    /// </summary>
    private Guid? _restoringId;
    /// <summary>
    /// Set only by BeginRestoreRecent; CommitRestore compares against its state in preference to
    /// the history entry with the same id.
    /// </summary>
    private NavigationHistoryEntry? _restoringRecentEntry;
    private readonly NavigationHistoryStore _recentStore;
    private readonly List<RecentNavigationPage> _recentPages = [];
    private readonly IReadOnlyList<RecentNavigationPage> _recentView;
    /// <summary>
    /// Canonical detail path to canonical media id, so a later state carrying only the path
    /// resolves to the same media identity.
    /// </summary>
    private readonly Dictionary<string, string> _recentMediaIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key of the destination currently shown; reaching it again neither finalizes nor defers a
    /// visit, and BeginRestoreRecent refuses it.
    /// </summary>
    private NavigationDestinationKey? _activeRecentIdentity;
    /// <summary>
    /// Revisit not yet applied to its page's Order and VisitedUtc; it is saved with the snapshot
    /// and applied by FinalizeRecentVisit on the next move elsewhere.
    /// </summary>
    private RecentNavigationVisit? _pendingRecentVisit;
    /// <summary>
    /// Sequence that only grows; a new page or deferred visit takes the next value, so a higher
    /// Order means more recent.
    /// </summary>
    private long _recentOrder;
    /// <summary>
    /// Set on every RememberRecentPage call and cleared by QueueRecentSave, so FlushRecentAsync
    /// saves only when a change was not already queued.
    /// </summary>
    private bool _recentDirty;
    /// <summary>
    /// Set by FlushRecentAsync; afterwards recent pages are not recorded, restored or pruned and no
    /// expiration is reported.
    /// </summary>
    private bool _recentClosing;
    private System.Numerics.BigInteger _recentRetentionDays;
    /// <summary>
    /// Incremented whenever the recent list's visible content changes, so observers can detect a
    /// change by comparing versions.
    /// </summary>
    internal long RecentContentVersion { get; private set; }
    internal IReadOnlyList<RecentNavigationPage> Recent => _recentView;
    internal NavigationDestinationKey? ActiveRecentIdentity => _activeRecentIdentity;
    internal string StartupRecoveryDescription => _recentStore.RecoveryDescription;
    public NavigationService(
        bool temporary = false,
        System.Numerics.BigInteger? retentionDays = null)
    {
        // Retention defaults to one day; negative values clamp to zero, which disables pruning.
        _recentRetentionDays = System.Numerics.BigInteger.Max(
            System.Numerics.BigInteger.Zero,
            retentionDays ?? System.Numerics.BigInteger.One);
        _recentView = _recentPages.AsReadOnly();
        _recentStore = new NavigationHistoryStore(temporary);
        NavigationRecentSnapshot recent = _recentStore.Load();
        RecentNavigationPage[] stored = recent.Entries;
        // Media ids are learned from every stored page first, so a page saved with only a path can
        // merge with one saved with the media id of that path.
        foreach (RecentNavigationPage page in stored)
            RememberRecentMediaId(page.State);
        // Recomputes each identity under the current rules and keeps, per identity, the page with
        // the highest Order, later VisitedUtc breaking ties; the result is newest first. Example:
        // stored pages for one media with Orders 4 and 9 collapse to the Order 9 page.
        RecentNavigationPage[] merged = stored
            .Select(page => page with { Identity = RecentIdentity(page.State, page.Id) })
            .GroupBy(page => page.Identity)
            .Select(group => group.OrderByDescending(page => page.Order)
                .ThenByDescending(page => page.VisitedUtc).First())
            .OrderByDescending(page => page.Order)
            .ThenByDescending(page => page.VisitedUtc).ToArray();
        _recentPages.AddRange(merged);
        // A stored pending visit survives only if its page, or the page that absorbed it in the
        // merge, remains and the visit is newer than that page; it is then re-pointed at the
        // survivor.
        if (recent.PendingVisit is { } pending)
        {
            RecentNavigationPage? original = stored
                .FirstOrDefault(page => page.Id == pending.EntryId);
            RecentNavigationPage? survivor = original is null
                ? null
                : merged.FirstOrDefault(page =>
                    page.Identity == RecentIdentity(original.State, original.Id));
            if (survivor is not null && pending.Order > survivor.Order)
                _pendingRecentVisit = pending with { EntryId = survivor.Id };
        }
        // Resumes the sequence above both the largest stored Order and the pending visit's Order,
        // or 0 when there are none.
        _recentOrder = Math.Max(merged.Select(page => page.Order).DefaultIfEmpty(0).Max(),
            _pendingRecentVisit?.Order ?? 0);
        if (merged.Length > 0)
            RecentContentVersion++;
        // Writes back only when merging changed the entries or the pending visit was dropped or
        // re-pointed.
        if (!stored.SequenceEqual(merged) || recent.PendingVisit != _pendingRecentVisit)
            QueueRecentSave();
        PruneExpiredRecentPages();
        UiPerformanceTrace.Event("NAV_RECENT_LOADED",
            $"pages={_recentPages.Count} retention_days={_recentRetentionDays}");
    }
    /// <summary>
    /// Trimmed, upper-cased key form; null becomes the empty string.
    /// </summary>
    private static string Canonical(string? value) => value?.Trim().ToUpperInvariant() ?? "";
    /// <summary>
    /// Absolute, upper-cased path without a trailing separator, so differently spelled references
    /// compare equal; blank input gives an empty string and an unresolvable path falls back to
    /// Canonical.
    /// </summary>
    private static string CanonicalPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        try
        {
            return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            return Canonical(value);
        }
    }
    /// <summary>
    /// Records the link only when both values are present; a newer state for the same path
    /// overwrites the id.
    /// </summary>
    private void RememberRecentMediaId(LibraryNavigationState state)
    {
        if (!string.IsNullOrWhiteSpace(state.MediaId) && !string.IsNullOrWhiteSpace(state.DetailPath))
            _recentMediaIds[CanonicalPath(state.DetailPath)] = Canonical(state.MediaId);
    }
    /// <summary>
    /// Builds the key deciding which recent pages are the same place. The item part prefers the
    /// media id, given or learned from the path, then the canonical path, else "unresolved:" plus
    /// the fallback id, which keeps such a page distinct. Example: every Media page with SeriesId 7
    /// in one library keys as series:7 and shares one entry, while a Media page without a series
    /// keys as media:&lt;id&gt; with no library.
    /// </summary>
    private NavigationDestinationKey RecentIdentity(LibraryNavigationState state, Guid fallback)
    {
        string library = Canonical(state.LibraryKey);
        string path = CanonicalPath(state.DetailPath);
        string? mediaId = !string.IsNullOrWhiteSpace(state.MediaId)
            ? Canonical(state.MediaId)
            : _recentMediaIds.GetValueOrDefault(path);
        string identity = !string.IsNullOrWhiteSpace(mediaId)
            ? "media:" + mediaId
            : path.Length == 0 ? "unresolved:" + fallback : "path:" + path;
        string genre = LibraryGenreViewState.FromNavigation(state);
        // Arm order matters: Playlist and Person with a usable id come before their unresolved
        // arm, and Season or Media with a series before the generic Media arm.
        var key = state.Page switch
        {
            NavigationPage.Home or NavigationPage.Playlists
                => new NavigationDestinationKey(state.Page, "", "", null, null),
            NavigationPage.Playlist when !string.IsNullOrWhiteSpace(state.PlaylistId)
                => new NavigationDestinationKey(state.Page, "", "playlist:" + Canonical(state.PlaylistId), null, null),
            NavigationPage.Person when state.PersonId > 0
                => new NavigationDestinationKey(state.Page, "", "person:" + state.PersonId, null, null),
            NavigationPage.Playlist or NavigationPage.Person
                => new NavigationDestinationKey(state.Page, library, "unresolved:" + fallback, null, null),
            NavigationPage.Library => new NavigationDestinationKey(state.Page, library,
                library.Length == 0 ? "unresolved:" + fallback
                : genre is null ? "library" : "library:genre:" + Canonical(genre), null, null),
            NavigationPage.Season when state.SeriesId > 0
                => new NavigationDestinationKey(state.Page, library,
                    "series:" + state.SeriesId, state.SeasonNumber, null),
            NavigationPage.Media when state.SeriesId > 0
                => new NavigationDestinationKey(state.Page, library,
                    "series:" + state.SeriesId, null, null),
            NavigationPage.Media or NavigationPage.Episode
                => new NavigationDestinationKey(state.Page, "", identity, null, null),
            _ => new NavigationDestinationKey(state.Page, library, identity, state.SeasonNumber, null)
        };
        return key;
    }
    /// <summary>
    /// Folds a history entry into the recent list; navigation is true for a real move and false for
    /// an in-place update, and an update alone never creates a page. Matches share the key, have a
    /// recomputed key that now matches, or are enriched by this state with a series id.
    /// </summary>
    private void RememberRecentPage(NavigationHistoryEntry entry, bool navigation)
    {
        if (_recentClosing) return;
        RememberRecentMediaId(entry.State);
        NavigationDestinationKey key = RecentIdentity(entry.State, entry.Id);
        RecentNavigationPage[] existing = _recentPages.Where(page => page.Identity == key
            || RecentIdentity(page.State, page.Id) == key
             || IsRecentIdentityEnrichment(page.State, entry.State)).ToArray();
        // The match holding the pending visit is kept so the visit stays attached; otherwise the
        // highest-Order match is kept.
        RecentNavigationPage? invalidated = existing.FirstOrDefault(page =>
            page.Id == _pendingRecentVisit?.EntryId);
        var previous = invalidated ?? existing.OrderByDescending(page => page.Order).FirstOrDefault();
        if (!navigation && previous is null) return;
        // Only a move from another destination finalizes the outstanding pending visit, and not
        // when that visit belongs to the page being reached.
        bool identityAlreadyActive = _activeRecentIdentity == key
            || existing.Any(page => page.Identity == _activeRecentIdentity);
        bool finalizedPrevious = navigation && !identityAlreadyActive;
        bool clearedSession = finalizedPrevious && FinalizeRecentVisit(previous?.Id);
        // A matched page keeps its id, visit time and Order, so a revisit does not reorder the
        // list yet; only a new page takes the next Order and the current time.
        var page = new RecentNavigationPage(
            key, previous?.Id ?? Guid.NewGuid(), entry.State, previous?.VisitedUtc ?? DateTime.UtcNow,
            previous?.Order ?? ++_recentOrder);
        // Visible change: new page, merged duplicates, changed key or title, or an applied pending
        // visit.
        bool changed = previous is null || existing.Length > 1
            || previous.Identity != key
            || previous.State.Title != page.State.Title
            || clearedSession;
        if (previous is not null)
        {
            int index = _recentPages.IndexOf(previous);
            _recentPages[index] = page;
            foreach (RecentNavigationPage duplicate in existing.Where(other => !ReferenceEquals(other, previous)))
                _recentPages.Remove(duplicate);
        }
        else _recentPages.Add(page);
        // Revisiting a known page records the visit with a fresh Order now, but the page keeps its
        // old position until FinalizeRecentVisit applies it.
        if (finalizedPrevious && previous is not null)
        {
            _pendingRecentVisit = new RecentNavigationVisit(
                page.Id, DateTime.UtcNow, ++_recentOrder);
            UiPerformanceTrace.Event("NAV_RECENT_VISIT_DEFERRED",
                $"entry={page.Id} sequence={_pendingRecentVisit.Order}");
        }
        // Newest-first sorting is needed only after an Order changed or a page was appended; an
        // in-place replacement keeps its slot.
        if (clearedSession || previous is null)
            _recentPages.Sort((a, b) => b.Order.CompareTo(a.Order));
        _activeRecentIdentity = key;
        _recentDirty = true;
        if (changed)
            RecentContentVersion++;
        if (changed || finalizedPrevious)
        {
            QueueRecentSave();
            if (previous is null)
                UiPerformanceTrace.Event("NAV_RECENT_VISITED",
                    $"entry={page.Id} sequence={page.Order} pages={_recentPages.Count}");
        }
        // Drops learned media ids whose path no longer belongs to any recent page.
        var paths = _recentPages.Select(page => CanonicalPath(page.State.DetailPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in _recentMediaIds.Keys.Where(path => !paths.Contains(path)).ToArray())
            _recentMediaIds.Remove(path);
        // Pruning raises RecentPagesChanged itself with the removed keys; otherwise an empty list
        // signals a change with nothing removed.
        if (PruneExpiredRecentPages() == 0 && (changed || finalizedPrevious))
            RecentPagesChanged?.Invoke(Array.Empty<NavigationDestinationKey>());
    }
    /// <summary>
    /// Returns null while closing, during another restore, for the active destination or an unknown
    /// key. The entry reuses the id of the latest history entry with the same key so CommitRestore
    /// moves the cursor there; with a new id, CommitRestore pushes the page instead.
    /// </summary>
    internal NavigationHistoryEntry? BeginRestoreRecent(NavigationDestinationKey identity)
    {
        PruneExpiredRecentPages();
        if (_recentClosing || IsRestoring || identity == _activeRecentIdentity) return null;
        if (_recentPages.FirstOrDefault(page => page.Identity == identity) is not { } page) return null;
        Guid sessionId = _history.LastOrDefault(entry =>
            RecentIdentity(entry.State, entry.Id) == identity)?.Id ?? Guid.NewGuid();
        var durable = new NavigationHistoryEntry(sessionId, page.State, page.VisitedUtc);
        _restoringRecentEntry = durable;
        _restoringId = durable.Id;
        UiPerformanceTrace.Event("NAV_HISTORY_JUMP", $"entry={durable.Id} page={durable.State.Page} durable=true");
        return durable;
    }
    private void QueueRecentSave()
    {
        // Hands the store a copy of the list and the pending visit, then clears the dirty flag.
        _recentStore.QueueSave(new NavigationRecentSnapshot(
            _recentPages.ToArray(), _pendingRecentVisit));
        _recentDirty = false;
    }
    internal async Task FlushRecentAsync()
    {
        // Closing is set before the final save, so later navigation cannot alter the list being
        // flushed.
        _recentClosing = true;
        if (_recentDirty) QueueRecentSave();
        await _recentStore.FlushAsync();
    }
    /// <summary>
    /// Applies the pending visit's time and Order to its page. It stays pending when it targets
    /// nextEntryId; otherwise it is cleared even if its page is gone or the visit is not newer, and
    /// true is returned only when the page's Order changed.
    /// </summary>
    private bool FinalizeRecentVisit(Guid? nextEntryId)
    {
        if (_pendingRecentVisit is not { } visit || visit.EntryId == nextEntryId) return false;
        _pendingRecentVisit = null;
        int index = _recentPages.FindIndex(page => page.Id == visit.EntryId);
        if (index < 0) return false;
        RecentNavigationPage page = _recentPages[index];
        if (visit.Order <= page.Order) return false;
        _recentPages[index] = page with { VisitedUtc = visit.VisitedUtc, Order = visit.Order };
        UiPerformanceTrace.Event("NAV_RECENT_VISIT_FINALIZED",
            $"entry={page.Id} sequence={visit.Order}");
        return true;
    }
    private static bool IsRecentIdentityEnrichment(
        LibraryNavigationState old, LibraryNavigationState current)
    {
        // True when current is the same Season or Media page as old but now has a series id old
        // lacked: same kind, season and library, and equal media ids or, when either lacks one,
        // the same non-blank canonical path. Its key changes to series:<id>, and this lets the old
        // entry be replaced rather than duplicated.
        if (old.Page != current.Page
            || current.Page is not NavigationPage.Season and not NavigationPage.Media
            || old.SeriesId > 0 || current.SeriesId <= 0
            || old.SeasonNumber != current.SeasonNumber
            || !Equal(old.LibraryKey, current.LibraryKey)) return false;
        return string.IsNullOrWhiteSpace(old.MediaId) || string.IsNullOrWhiteSpace(current.MediaId)
            ? !string.IsNullOrWhiteSpace(old.DetailPath)
              && CanonicalPath(old.DetailPath) == CanonicalPath(current.DetailPath)
            : Equal(old.MediaId, current.MediaId);
    }
    /// A confirmed rename changes only the durable identity of an affected item.
    internal void RemapPaths(Func<string, string> map)
    {
        // Rewrites paths in every history entry and the pending restore state; map is applied only
        // to non-null paths.
        for (int i = 0; i < _history.Count; i++) _history[i] = _history[i] with { State = Map(_history[i].State) };
        if (_restoringRecentEntry is { } restoring)
            _restoringRecentEntry = restoring with { State = Map(restoring.State) };
        // Re-keys learned media ids under the mapped canonical paths so identity lookups below
        // still find them.
        var mediaIds = _recentMediaIds.ToArray();
        _recentMediaIds.Clear();
        foreach (var pair in mediaIds)
            _recentMediaIds[CanonicalPath(map(pair.Key))] = pair.Value;
        bool changed = false;
        for (int i = 0; i < _recentPages.Count; i++)
        {
            RecentNavigationPage page = _recentPages[i];
            LibraryNavigationState state = Map(page.State);
            NavigationDestinationKey identity = RecentIdentity(state, page.Id);
            // The active identity follows its page, so the shown destination stays recognized
            // after its key changes.
            if (_activeRecentIdentity == page.Identity) _activeRecentIdentity = identity;
            _recentPages[i] = page with { State = state, Identity = identity };
            // Only path, focused path or selection differences count; if none changed, no version
            // bump, save or event happens.
            changed |= state.DetailPath != page.State.DetailPath
                || state.FocusedMediaPath != page.State.FocusedMediaPath
                || !state.Selection.SequenceEqual(page.State.Selection);
        }
        if (!changed) return;
        RecentContentVersion++;
        QueueRecentSave();
        RecentPagesChanged?.Invoke(Array.Empty<NavigationDestinationKey>());
        LibraryNavigationState Map(LibraryNavigationState state) => state with
        {
            DetailPath = state.DetailPath == null ? null : map(state.DetailPath),
            FocusedMediaPath = state.FocusedMediaPath == null ? null : map(state.FocusedMediaPath),
            Selection = state.Selection.Select(item => item with { Path = map(item.Path) }).ToArray()
        };
    }
    /// <summary>
    /// Carries the keys of removed recent pages, or an empty list when pages changed without
    /// removal.
    /// </summary>
    internal event Action<IReadOnlyList<NavigationDestinationKey>>? RecentPagesChanged;
    internal void SetRecentRetentionDays(System.Numerics.BigInteger days)
    {
        // Clamps negatives to zero and prunes at once under the new window; listeners hear of the
        // change even when nothing expired.
        _recentRetentionDays = System.Numerics.BigInteger.Max(
            System.Numerics.BigInteger.Zero, days);
        if (PruneExpiredRecentPages() == 0)
            RecentPagesChanged?.Invoke(Array.Empty<NavigationDestinationKey>());
    }

    /// <summary>
    /// Unspecified is taken as already UTC and Local is converted, so stored times compare on one
    /// scale.
    /// </summary>
    internal static DateTime NormalizeVisitUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
    /// <summary>
    /// A page counts as visited at the later of its own time and its pending visit's time, so a
    /// revisited page not yet reordered does not expire early.
    /// </summary>
    private DateTime EffectiveRecentVisitUtc(RecentNavigationPage page)
    {
        DateTime visited = NormalizeVisitUtc(page.VisitedUtc);
        return _pendingRecentVisit is { } pending && pending.EntryId == page.Id
            && NormalizeVisitUtc(pending.VisitedUtc) > visited
                ? NormalizeVisitUtc(pending.VisitedUtc) : visited;
    }
    /// <summary>
    /// Earliest expiry of any page, or null when closing, retention is zero, the list is empty, or
    /// the moment would pass DateTime.MaxValue. Example: one-day retention and an oldest visit at
    /// 10:00 UTC give 10:00 UTC the next day.
    /// </summary>
    internal DateTime? NextRecentExpirationUtc
    {
        get
        {
            if (_recentClosing || _recentRetentionDays.IsZero || _recentPages.Count == 0) return null;
            DateTime oldest = _recentPages.Min(EffectiveRecentVisitUtc);
            // Compares in whole days before casting, so a huge retention yields null rather than
            // overflowing the tick arithmetic.
            return _recentRetentionDays
                > (DateTime.MaxValue.Ticks - oldest.Ticks) / TimeSpan.TicksPerDay
                ? null : oldest.AddTicks((long)_recentRetentionDays * TimeSpan.TicksPerDay);
        }
    }
    /// <summary>
    /// Removes pages whose effective visit precedes now minus the window and returns the count.
    /// Example: 30-day retention at day 100 removes pages last visited before day 70; a window
    /// longer than now's age in days removes nothing.
    /// </summary>
    internal int PruneExpiredRecentPages(DateTime? nowUtc = null)
    {
        if (_recentClosing || _recentRetentionDays.IsZero || _recentPages.Count == 0) return 0;
        DateTime now = NormalizeVisitUtc(nowUtc ?? DateTime.UtcNow);
        if (_recentRetentionDays > now.Ticks / TimeSpan.TicksPerDay)
            return 0;
        long cutoffTicks = now.Ticks - (long)_recentRetentionDays * TimeSpan.TicksPerDay;
        RecentNavigationPage[] expired = _recentPages.Where(
            page => EffectiveRecentVisitUtc(page).Ticks < cutoffTicks).ToArray();
        if (expired.Length == 0) return 0;
        var ids = expired.Select(page => page.Id).ToHashSet();
        _recentPages.RemoveAll(page => ids.Contains(page.Id));
        // A pending visit for a removed page is dropped with it.
        if (_pendingRecentVisit is { } pending && ids.Contains(pending.EntryId))
            _pendingRecentVisit = null;
        RecentContentVersion++;
        QueueRecentSave();
        UiPerformanceTrace.Event("NAV_RECENT_EXPIRED",
            $"removed={expired.Length} remaining={_recentPages.Count} retention_days={_recentRetentionDays}");
        RecentPagesChanged?.Invoke(expired.Select(page => page.Identity).ToArray());
        return expired.Length;
    }

    public bool IsRestoring => _restoringId != null;
    /// <summary>
    /// Back needs an entry before the cursor; Forward needs one after it.
    /// </summary>
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index >= 0 && _index + 1 < _history.Count;
    public NavigationHistoryEntry? Current => _index < 0 ? null : _history[_index];
    /// <summary>
    /// Gives a library without a navigation id one built from its index key with a "legacy:"
    /// prefix, mutating the library.
    /// </summary>
    internal static string EnsureLibraryIdentity(MediaLibraryData library)
    {
        if (string.IsNullOrWhiteSpace(library.NavigationId))
            library.NavigationId = "legacy:" + LibraryIndexStore.GetLibraryKey(library);
        return library.NavigationId;
    }
    public string GetLibraryIdentity(MediaLibraryData library) =>
        EnsureLibraryIdentity(library);
    /// <summary>
    /// Makes ids unique ignoring case, in enumeration order: the first keeps its id and repeats get
    /// ":1", ":2" and so on. Example: two libraries with id A become A and A:1.
    /// </summary>
    internal static void EnsureDistinctLibraryIdentities(IEnumerable<MediaLibraryData> libraries)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MediaLibraryData library in libraries)
        {
            string candidate = EnsureLibraryIdentity(library);
            string unique = candidate; int suffix = 0;
            while (!used.Add(unique)) unique = candidate + ":" + ++suffix;
            library.NavigationId = unique;
        }
    }
    /// <summary>
    /// Null or empty id gives null; matching may assign missing ids as a side effect.
    /// </summary>
    public MediaLibraryData? ResolveLibrary(
        string? id, IEnumerable<MediaLibraryData> current)
    {
        return string.IsNullOrEmpty(id) ? null : current.FirstOrDefault(library =>
            Equal(GetLibraryIdentity(library), id));
    }
    /// <summary>
    /// A state for the current page replaces that entry in place; otherwise Forward entries are
    /// discarded, a new entry is pushed and the cursor moves to it. Ignored during a restore, so
    /// the restorer's intermediate states push nothing.
    /// </summary>
    public void CaptureDisplayed(LibraryNavigationState state)
    {
        if (IsRestoring) return;
        var existing = Current;
        if (existing is not null && SamePage(existing.State, state))
        {
            _history[_index] = existing with { State = state };
            RememberRecentPage(_history[_index], false);
            return;
        }
        if (CanGoForward)
        {
            // Example: with 5 entries and the cursor at 2, entries 3 and 4 are removed before the
            // push.
            int removed = _history.Count - _index - 1;
            _history.RemoveRange(_index + 1, removed);
            UiPerformanceTrace.Event("NAV_HISTORY_BRANCH_CLEARED", $"entries={removed}");
        }
        var entry = new NavigationHistoryEntry(Guid.NewGuid(), state, DateTime.UtcNow);
        _history.Add(entry);
        // After dropping the oldest entry the cursor is set to the last index, so it stays on the
        // new entry.
        if (_history.Count > Capacity) _history.RemoveAt(0);
        _index = _history.Count - 1;
        RememberRecentPage(entry, true);
        UiPerformanceTrace.Event("NAV_HISTORY_PUSH", $"entry={entry.Id} page={state.Page}");
    }
    /// <summary>
    /// Targets cursor plus direction, or the entry with entryId; the cursor moves only in
    /// CommitRestore. Returns null during another restore, outside the list, or for the current
    /// entry.
    /// </summary>
    public NavigationHistoryEntry? BeginRestore(int direction, Guid? entryId = null)
    {
        if (IsRestoring) return null;
        int target = entryId is null
            ? _index + direction
            : _history.FindIndex(entry => entry.Id == entryId.Value);
        if (target < 0 || target >= _history.Count || target == _index) return null;
        var entry = _history[target];
        _restoringId = entry.Id;
        UiPerformanceTrace.Event(entryId is null ? direction < 0 ? "NAV_HISTORY_BACK" : "NAV_HISTORY_FORWARD" : "NAV_HISTORY_JUMP",
            $"entry={entry.Id} page={entry.State.Page}");
        return entry;
    }
    public bool CommitRestore(LibraryNavigationState displayed)
    {
        // -1 when the restore came from a recent page whose id matches no history entry.
        int target = _history.FindIndex(entry => entry.Id == _restoringId);
        // Only the terminal displayed snapshot created by the structural restorer
        // is accepted. An unrelated first-ready refresh may replace the shell but
        // must never consume or advance the history cursor.
        LibraryNavigationState? expected = _restoringRecentEntry?.State
            ?? (target < 0 ? null : _history[target].State);
        if (expected is null || !SamePage(expected, displayed)) return false;
        // Ends the restore before calling CaptureDisplayed, which would otherwise ignore the page,
        // and pushes it as a new entry.
        if (target < 0)
        {
            _restoringId = null;
            _restoringRecentEntry = null;
            CaptureDisplayed(displayed);
            return true;
        }
        // The cursor jumps to the restored entry without truncating Forward entries, and its state
        // and visit time come from what was shown.
        _index = target;
        _history[target] = _history[target] with
        {
            State = displayed, VisitedUtc = DateTime.UtcNow
        };
        _restoringId = null;
        _restoringRecentEntry = null;
        RememberRecentPage(_history[target], true);
        return true;
    }
    public void RejectRestore(LibraryNavigationState displayed)
    {
        // Removing an entry at or before the cursor shifts the cursor down. Example: cursor 3 with
        // entry 1 removed gives cursor 2.
        int index = _history.FindIndex(entry => entry.Id == _restoringId);
        if (index >= 0)
        {
            // The structural restorer proved this exact durable page is gone. Keep
            // other Back/Forward entries reachable; truncating the tail here would
            // stop navigation at the first stale entry.
            UiPerformanceTrace.Event("NAV_HISTORY_INVALID_ENTRY", $"entry={_restoringId} page={_history[index].State.Page}");
            _history.RemoveAt(index);
            if (index <= _index) _index--;
        }
        _restoringId = null;
        _restoringRecentEntry = null;
        // Points the cursor at the first entry for the page actually shown, or pushes it as new.
        int existing = _history.FindIndex(entry => SamePage(entry.State, displayed));
        if (existing >= 0)
        {
            _index = existing;
            _history[existing] = _history[existing] with { State = displayed };
            RememberRecentPage(_history[existing], true);
        }
        else CaptureDisplayed(displayed);
    }
    /// <summary>
    /// Same page when kind, library, season, episode and playlist id match ignoring case, genres
    /// match on Library pages, person ids on Person pages, and otherwise media ids when both have
    /// one, else detail paths.
    /// </summary>
    private static bool SamePage(LibraryNavigationState a, LibraryNavigationState b)
        => a.Page == b.Page && Equal(a.LibraryKey, b.LibraryKey)
        && (a.Page != NavigationPage.Library || Equal(
            LibraryGenreViewState.FromNavigation(a),
            LibraryGenreViewState.FromNavigation(b)))
        && (a.Page == NavigationPage.Person  ? a.PersonId == b.PersonId
           : !string.IsNullOrEmpty(a.MediaId) && !string.IsNullOrEmpty(b.MediaId)
            ? Equal(a.MediaId, b.MediaId) : Equal(a.DetailPath, b.DetailPath))
        && a.SeasonNumber == b.SeasonNumber && a.EpisodeNumber == b.EpisodeNumber
        && Equal(a.PlaylistId, b.PlaylistId);
    /// <summary>
    /// Ordinal, case-insensitive; two nulls are equal.
    /// </summary>
    private static bool Equal(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Filter of the newest Library page, ranking a page with a pending visit by the later of the
    /// two Orders; null when there is none.
    /// </summary>
    internal string? LastKnownLibraryFilterForMigration =>
        _recentPages.Where(page => page.State.Page == NavigationPage.Library)
            .OrderByDescending(page => page.Id == _pendingRecentVisit?.EntryId
                ? Math.Max(page.Order, _pendingRecentVisit.Order) : page.Order)
            .FirstOrDefault()?.State.Filter;
}
