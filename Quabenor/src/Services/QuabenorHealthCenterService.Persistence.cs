/*
 * Keeps the health center's saved state and runs the actor checks. A saved scan is read from disk
 * when first needed, then migrated, filtered and cached in _latestScan. Every read path passes the
 * scan through WithStartupRecoveries, which adds live issues for a scheduler incident and for
 * recovered startup errors without storing them. Ignored issue ids are held in a cached set
 * guarded by _ignoredGate, and the whole set is written back on each change.
 * ObserveSchedulerDiagnostics starts a new analysis whenever the scheduler's incident changes, and
 * BuildActorDiagnostics walks each person with local credits, adding at most one issue per person.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    public QuabenorHealthCenterService(
        MediaRepository repository,
        BackgroundTaskScheduler scheduler,
        TmdbMetadataService metadataService)
    {
        _repository = repository;
        _scheduler = scheduler;
        _tmdb = metadataService;
        // This helper is built from the fields assigned just above, so it must stay after them; it
        // uses the shared local availability service rather than one passed in.
        _completenessRepair = new(_tmdb, LocalAvailabilityService.Shared, _scheduler);
    }

    /// <summary>
    /// Holding _resultGate lets only one caller at a time read the disk and fill the cache. The
    /// recoveries are applied anew on every call, so a scheduler incident or startup observation
    /// shows up even when no scan was ever saved.
    /// </summary>
    public QuabenorHealthScanResult? LoadLastScan()
    {
        lock (_resultGate)
        {
            return WithStartupRecoveries(LoadLastScanLocked());
        }
    }

    /// <summary>
    /// Reads the cached scan without the lock and without touching the disk. Until LoadLastScan or
    /// an analysis has filled _latestScan, only the live recovery issues can appear here.
    /// </summary>
    internal QuabenorHealthScanResult? LatestScan =>
        WithStartupRecoveries(System.Threading.Volatile.Read(in _latestScan));


    internal void ObserveSchedulerDiagnostics()
    {
        // Both callbacks share previous through the closure, so an analysis starts only when the
        // incident differs from the last one either callback saw; a repeated TasksChanged with the
        // same incident does nothing.
        BackgroundSchedulerIncident? previous = null;
        _scheduler.TasksChanged += () =>
        {
            BackgroundSchedulerIncident? current = _scheduler.SchedulerIncident;
            if (Equals(previous, current))
            {
                return;
            }

            previous = current;
            // The analysis runs on the thread pool and is not awaited, so the event raiser is not
            // blocked; its result and exceptions are not observed here.
            _ = Task.Run(() => AnalyzeAsync(forceRefresh: false));
        };
        // Runs the same check once when the completeness token is cancelled, or right away if it
        // is already cancelled.
        _completenessCancellation.Token.Register(() =>
        {
            BackgroundSchedulerIncident? current = _scheduler.SchedulerIncident;
            if (Equals(previous, current))
                return;
            previous = current;
            _ = Task.Run(() => AnalyzeAsync(false));
        });
    }

    private QuabenorHealthScanResult? WithStartupRecoveries(QuabenorHealthScanResult? scan)
    {
        scan = WithLocalCompleteness(scan);
        scan = WithSeriesCountCorrections(scan);
        // Any stored stall issue is dropped first. A stale one then disappears once the scheduler
        // stops reporting an incident, and at most one is present when it does report one.
        if (scan is not null)
            scan = scan with
            {
                Issues = scan.Issues.Where(static issue => issue.Rule != "background-scheduler-stall").ToArray(),
            };
        BackgroundSchedulerIncident? schedulerIncident = _scheduler.SchedulerIncident;
        if (schedulerIncident is not null)
        {
            // With an incident but no saved scan, an empty result is created so the stall can
            // still be shown.
            scan ??= new(1, DateTime.UtcNow, false, 0, [], 7);
            scan = scan with { Issues = scan.Issues.Where(static issue => issue.Rule != "background-scheduler-stall")
                .Append(new(
                    "background-scheduler-stall",
                    "background-scheduler-stall",
                    QuabenorHealthCategory.Tasks,
                    QuabenorHealthSeverity.Critical,
                    "Planificateur de tâches en arrière-plan bloqué",
                    "Une attente incohérente ou répétée a été détectée. Consultez le Centre des tâches et ses raisons d’attente.",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "Planificateur",
                    "",
                    "",
                    schedulerIncident.Details,
                    null,
                    "",
                    null,
                    "",
                    "",
                    null,
                    "",
                    null,
                    schedulerIncident.ObservedUtc,
                    "",
                    "",
                    null,
                    false,
                    null,
                    ""))
                .ToArray() };
        }
        IReadOnlyList<StartupHealthObservation> observations =
            StartupDiagnosticStore.ActiveObservations();
        // Null comes back only when there is no scan, no incident and no active startup
        // observation; an incident alone has already made scan non-null by this point.
        if (scan == null && observations.Count == 0)
            return null;
        scan ??= new(1, DateTime.UtcNow, false, 0, [], 7);
        // Startup-recovery issues are replaced the same way, one per active observation. Each uses
        // the observation's id as its issue id, so each keeps its own ignore state.
        return scan with { Issues = scan.Issues.Where(static issue => issue.Rule != "startup-recovery")
            .Concat(observations.Select(static item => new QuabenorHealthIssue(
                item.Id,
                "startup-recovery",
                QuabenorHealthCategory.System,
                QuabenorHealthSeverity.Critical,
                "Quabenor a récupéré d’une erreur de démarrage",
                item.Summary,
                "",
                item.Path ?? "",
                "",
                "",
                "",
                "Démarrage Quabenor",
                "Démarrage récupéré",
                "",
                "Phase : " + item.Phase + "\nDiagnostic : " + item.Id,
                null,
                "",
                null,
                "",
                "",
                null,
                "",
                null,
                item.CreatedUtc,
                "",
                "",
                null,
                false,
                null,
                "")))
            .ToArray() };
    }

    private QuabenorHealthScanResult? LoadLastScanLocked()
    {
        // A cached scan is returned as it is. A null cache sends every call back to the file.
        if (_latestScan != null)
            return _latestScan;
        try
        {
            QuabenorHealthScanResult? json = ReadState<QuabenorHealthScanResult>(LastScanPath);
            // A missing file, an unreadable result or one without an Issues list leaves the cache
            // null, so it is read again next time. Otherwise the scan is migrated and its resolved
            // issues are filtered out before it is cached.
            return _latestScan = json?.Issues == null ? null : FilterResolved(MigrateScan(json)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught here; they are traced and reported as no
            // scan, and the cache stays empty so the next call retries.
            UiPerformanceTrace.Event("HEALTH_CACHE_READ_FAILED", ex.ToString());
            return null;
        }
    }

    public bool IsIgnored(QuabenorHealthIssue issue)
    {
        // Completeness issues can never be ignored, matching SetIgnored, which skips them.
        if (issue.Rule == CompletenessRule) return false;
        // If the ignored file cannot be read, the issue counts as not ignored.
        lock (_ignoredGate) return LoadIgnored().Contains(issue.Id);
    }

    public void SetIgnored(QuabenorHealthIssue issue, bool ignored)
    {
        SetIgnored([ issue ], ignored);
    }

    public void SetIgnored(IReadOnlyList<QuabenorHealthIssue> issues, bool ignored)
    {
        lock (_ignoredGate)
        {
            HashSet<string> values = LoadIgnored();
            // A failed read is not cached; nothing is written then, so the stored ids are kept.
            if (_ignored == null) return;
            // values is the cached set itself, so the loop below changes the cache in place; this
            // copy lets a failed write restore the old contents.
            HashSet<string> previous = new(values);
            // Example: ignoring two issues, one with the completeness rule, adds only the other's
            // id. Adding an id already present or removing an absent one changes nothing.
            foreach (QuabenorHealthIssue issue in issues.Where(item => item.Rule != CompletenessRule))
            {
                if (ignored) values.Add(issue.Id); else values.Remove(issue.Id);
            }
            // The whole set is serialized on every change. If the write throws, the cache goes
            // back to its earlier contents and the caller gets the exception.
            try { WriteAtomically(IgnoredPath, JsonSerializer.Serialize(values)); }
            catch { _ignored = previous; throw; }
        }

        // Tracing happens outside the lock, once for each issue passed, completeness ones
        // included. Nothing is traced when the read failed or the write threw.
        foreach (QuabenorHealthIssue issue in issues)
            UiPerformanceTrace.Event(ignored ? "HEALTH_ISSUE_IGNORED" : "HEALTH_ISSUE_UNIGNORED",
                $"id={issue.Id} rule={issue.Rule}");
    }

    private HashSet<string> LoadIgnored()
    {
        // Once a read succeeds, the set is kept for as long as this service lives and the file is
        // not read again.
        if (_ignored != null)
            return _ignored;
        try
        {
            // A null read result becomes an empty set only when the file is missing: ReadState
            // also returns null for a file it could not read.
            _ignored = ReadState<HashSet<string>>(IgnoredPath)
                ?? (File.Exists(IgnoredPath) ? throw new IOException("ignored.json illisible.") : []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            UiPerformanceTrace.Event("HEALTH_IGNORED_READ_FAILED", ex.ToString());
            // The empty set is not cached, so a failed read is retried on the next call.
            return [];
        }
        return _ignored;
    }

    /// <summary>Diagnostique les crédits locaux et les acteurs qui y sont rattachés.</summary>
    private static IReadOnlyList<QuabenorHealthIssue> BuildActorDiagnostics(
        HealthRepositorySnapshot data,
        IReadOnlyList<MediaLibraryData> libraries,
        System.Threading.CancellationToken token,
        IProgress<QuabenorHealthScanProgress>? progress = null,
        AnalysisJournal? journal = null)
    {
        // Cast, People, the library lookups and ActorIssueFor all come from this one context built
        // from the snapshot.
        DiagnosticContext context = new(data, libraries);
        List<QuabenorHealthIssue> issues = [];
        int completed = 0;
        foreach ((int personId, HealthCast[] credits) in context.Cast)
        {
            // Cancellation is checked before each person, so a cancelled scan stops between
            // persons. The journal unit gets the person key plus the inputs the result depends on,
            // including the diagnostics version, cache policy and library languages.
            token.ThrowIfCancellationRequested();
            using AnalysisJournal.UnitScope? unit = journal?.Unit(
                "person:" + personId.ToString(),
                new
                {
                    ActionableDiagnosticsVersion,
                    Credits = credits,
                    People = context.People.GetValueOrDefault(personId),
                    SourceEvidence = context.SourceEvidenceRows(personId),
                    Assets = PersonAssetStamp(context.People.GetValueOrDefault(personId) ?? []),
                    CreditAssets = credits.Select(credit => AssetStamp(credit.PortraitPath, "person")).ToArray(),
                    Associations = credits.Select(credit => new
                    {
                        Association = context.AssociationFor(credit.Path, false),
                        Libraries = context.LibrariesFor(credit.Path),
                    }).ToArray(),
                    Languages = context.LibraryLanguages,
                    Policy = CacheProfileService.Current,
                },
                issues, context.Cast.Count);
            // A cached unit skips the work for this person; the using still disposes the unit when
            // the iteration ends.
            if (unit?.IsCached == true) continue;
            QuabenorHealthIssue? actorIssue = context.ActorIssueFor(personId);
            if (actorIssue != null) issues.Add(actorIssue);
            // Progress is reported only when there is no journal, every 50 persons and after the
            // last one. For 120 persons it is reported at 50, 100 and 120.
            if (journal == null && (++completed % 50 == 0 || completed == context.Cast.Count))
                progress?.Report(new("Acteurs et relations", completed, context.Cast.Count));
        }
        return issues;
    }

    /// <summary>
    /// Returns null when the source reports the profile as unavailable or when nothing missing
    /// remains. credits must hold at least one entry, since the first credit's path becomes the
    /// issue path.
    /// </summary>
    private static QuabenorHealthIssue? BuildActorIssue(
        DiagnosticContext context,
        int personId,
        HealthCast[] credits)
    {
        // The preferred language belongs to the first library, in credit order, that has one
        // configured; if none has, it falls back to fr-FR.
        string preferredLanguage = credits
            .SelectMany(credit => context.LibrariesFor(credit.Path))
            .Select(name => context.LibraryLanguages.GetValueOrDefault(name))
            .FirstOrDefault(language => language != null) ?? "fr-FR";
        TmdbPersonMetadata? cached = null;
        string cachedLanguage = preferredLanguage;
        bool invalidPayload = false;
        // Rows in the preferred language are tried first, and the loop stops at the first payload
        // that decodes to this person's id. invalidPayload records whether any earlier row failed
        // to decode or named another person.
        foreach (HealthPerson row in (context.People.GetValueOrDefault(personId) ?? [])
            .OrderBy(person => person.Language == preferredLanguage ? 0 : 1))
        {
            try
            {
                TmdbPersonMetadata? decoded = JsonSerializer.Deserialize<TmdbPersonMetadata>(
                    row.Payload);
                if (decoded?.TmdbId != personId)
                {
                    invalidPayload = true;
                    continue;
                }
                cached = decoded;
                cachedLanguage = row.Language;
                break;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                invalidPayload = true;
            }
        }

        // From here on, the person and language come from the store's resolution over all of the
        // person's rows, using the normalized preferred language. Of the loop above, only
        // invalidPayload is used below.
        cachedLanguage = TmdbPersonStore.NormalizeLanguage(preferredLanguage);
        cached = TmdbPersonStore.ResolveLocalized(personId, cachedLanguage,
            (context.People.GetValueOrDefault(personId) ?? [])
            .Select(row => (row.Language, row.Payload, row.UpdatedTicks)))?.Person;

        Dictionary<string, SourceDataEvidence> evidenceData =
            context.EvidenceFor(personId, cachedLanguage, cached);
        // A profile the source reports as unavailable produces no issue at all.
        if (SourceData.IsUnavailable(evidenceData, "Profile")) return null;
        // Done before the evaluation, which receives both the person and the same evidence.
        if (cached != null)
            cached.SourceData = evidenceData;
        LocalAvailabilityResult availability = LocalAvailabilityService.Shared.EvaluatePerson(
            personId, cached, false, cachedLanguage, evidenceData);
        // An item counts as missing only when it is not ready and its data is confirmed available
        // at the source. Fiche checks Profile, the high-resolution portrait and thumbnails check
        // Portrait, Portrait, Biographie and Filmographie check their own keys, and any other name
        // checks the empty key.
        List<string> incomplete = availability.Items
            .Where(item => !item.Ready && (item.Name == "Fiche"
                ? SourceData.IsAvailable(evidenceData, "Profile")
                : item.Name is "Portrait haute résolution" or "Miniatures du portrait"
                    ? SourceData.IsAvailable(evidenceData, "Portrait")
                    : SourceData.IsAvailable(evidenceData,
                        item.Name switch { "Portrait" => "Portrait", "Biographie" => "Biography",
                            "Filmographie" => "Filmography", _ => "" })))
            .Select(item => item.Name == "Fiche" ? "Métadonnées de la fiche" : item.Name)
            .ToList();
        // An unreadable local row is reported only when no person could be resolved at all.
        if (cached == null && invalidPayload && SourceData.IsAvailable(evidenceData, "Profile"))
            incomplete.Add("Fiche locale illisible ou incohérente");
        if (incomplete.Count == 0) return null;

        // Example: [Biographie] gives "Biographie acteur non mise en cache", and [Portrait,
        // Biographie] gives "Fiche acteur incomplète — Portrait + Biographie".
        string subject = incomplete.Count == 1
            ? incomplete[0] switch
            {
                "Portrait" => "Portrait acteur non synchronisé",
                "Biographie" => "Biographie acteur non mise en cache",
                "Filmographie" => "Filmographie acteur non mise en cache",
                _ => "Fiche acteur incomplète — " + incomplete[0]
            }
            : "Fiche acteur incomplète — " + string.Join(" + ", incomplete);
        // The id is a SHA-256 hex digest of the rule and person id alone. It therefore stays the
        // same across scans whatever items are missing, which keeps an ignored actor ignored.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "actor-local-state|" + personId.ToString())));
        // Severity is Critical when a local row was invalid or the evaluation ended in Error,
        // otherwise Warning. The name falls back from the resolved person to the credit names and
        // then to a fixed text.
        return context.Enrich(new QuabenorHealthIssue(id, "actor-local-state", QuabenorHealthCategory.Metadata,
            invalidPayload || availability.State == LocalAvailabilityState.Error
                ? QuabenorHealthSeverity.Critical : QuabenorHealthSeverity.Warning, subject,
            availability.Explanation.Length > 0
                ? availability.Explanation
                : "État calculé à partir des données locales et du profil de cache actuel. Une donnée vide confirmée par TMDB n’est pas assimilée à un téléchargement manquant.",
            personId.ToString(), credits[0].Path, "", "", "", "", "", "", "", null, "", personId,
            cached?.Name is { Length: > 0 } ? cached.Name : context.Names.GetValueOrDefault(personId,
                "Nom non disponible dans les crédits locaux"), availability.Label, incomplete,
            cachedLanguage, null, default, "", "", null, true, null, ""));
    }
}
